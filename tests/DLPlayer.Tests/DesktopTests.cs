/*
 * Starts the desktop application as a separate launcher process per session against a local HTTP
 * server, then drives it with text commands and checks the screen dumps it prints. Media supplies
 * throwaway folders and short MP4 files, Server records and answers the application's requests,
 * and Session starts, feeds, waits on and closes the process. Passing the same storage folder and
 * origin to a later Session is how the tests check what a closed run saved. Each test builds its
 * own folders, server and origin.
 */
using System;
using System.IO;
using System.Linq;
using DLPlayer.Tests;
using Xunit;

namespace DLPlayer.Tests
{
    /// <summary>The desktop application, each run a launcher process of its own.</summary>
    public class DesktopTests
    {
        /// <summary>
        /// A fresh GUID path segment makes every origin URL distinct. The returned string starts
        /// with the 8-character "/origin:" switch, which is why callers strip it with Substring(8).
        /// </summary>
        static string Origin(Server server, string query = "")
        {
            return "/origin:" + server.Url("/" + Guid.NewGuid().ToString("N") + "/DLPlayer_branovik.xap" + query);
        }

        /// <summary>
        /// Overwrites the settings file with the launcher's tab-separated format: key, a type
        /// letter ("d" for double, "u" for uint), then the value. None of these keys or values
        /// contain characters that would need escaping.
        /// </summary>
        static void SetPlacement(string settings_file, int left, int top, int width, int height)
        {
            File.WriteAllLines(settings_file, new[] { "WindowLeft\td\t" + left, "WindowTop\td\t" + top, "WindowWidth\td\t" + width, "WindowHeight\td\t" + height, "WindowState\tu\t0" });
        }

        /// <summary>
        /// Keeps only the latest screen dump, from its last "--- screen" header on. If there is no
        /// header, LastIndexOf gives -1 and Substring throws.
        /// </summary>
        static string LastScreen(string seen) { return seen.Substring(seen.LastIndexOf("--- screen")); }

        [Fact]
        public void Start_ShowsFileList_ChecksForUpdate_RestoresOnlyAValidPlacement()
        {
            string storage = Media.NewFolder();
            using (var server = new Server())
            {
                // The "?x=1" query checks that the version request ignores it: AbsolutePath drops
                // the query, so the expected request is the bare path plus ".ver.txt".
                string origin = Origin(server, "?x=1");
                using (var app = Session.Start(storage, origin))
                {
                    app.WaitFor("FileListPage");
                    string path = new Uri(origin.Substring(8)).AbsolutePath;
                    Assert.Equal("GET " + path + ".ver.txt ", server.NextRequest());
                    Assert.DoesNotContain("\"Update\"", app.Screen());
                    Assert.Equal(0, app.Close());
                }
                // The first run created exactly one settings file for this origin, and Single
                // fails if there are none or several. The next runs reuse that file with a
                // placement written by hand.
                string settings_file = Directory.GetFiles(storage, "*.settings").Single();
                SetPlacement(settings_file, 30, 40, 640, 480);
                using (var app = Session.Start(storage, origin))
                {
                    Assert.Contains("30,40 640x480 Normal Visible", LastScreen(app.WaitFor("FileListPage")));
                    app.Close();
                }
                // A 100x80 window counts as invalid, so the application ignores the stored values
                // and opens at 100,100 800x600.
                SetPlacement(settings_file, 30, 40, 100, 80);
                using (var app = Session.Start(storage, origin))
                {
                    Assert.Contains("100,100 800x600 Normal Visible", LastScreen(app.WaitFor("FileListPage")));
                    app.Close();
                }
            }
        }

        [Fact]
        public void SecondInstance_MakesTheFirstSaveAndClose()
        {
            string storage = Media.NewFolder();
            using (var server = new Server())
            {
                string origin = Origin(server);
                using (var first = Session.Start(storage, origin))
                {
                    first.WaitFor("FileListPage");
                    // While the first instance runs, nothing has been written yet. The settings
                    // file appears only after the second instance's start makes the first one exit
                    // with code 0.
                    Assert.Empty(Directory.GetFiles(storage, "*.settings"));
                    using (var second = Session.Start(storage, origin))
                    {
                        Assert.Equal(0, first.WaitExit());
                        Assert.Single(Directory.GetFiles(storage, "*.settings"));
                        second.WaitFor("FileListPage");
                        second.Close();
                    }
                }
            }
        }

        [Fact]
        public void FileList_PlaysTheSelectedFileThenTheNext_RefusesAnUnplayableOne()
        {
            string dir = Media.NewFolder();
            string a = Media.Mp4(dir, "a.mp4", 1.0), b = Media.Mp4(dir, "b.mp4", 1.0), text = Path.Combine(dir, "c.txt");
            File.WriteAllText(text, "not a movie");
            using (var server = new Server())
            using (var app = Session.Start(Media.NewFolder(), Origin(server)))
            {
                app.WaitFor("FileListPage");
                app.Send("click Open File...");
                app.Send(a);
                app.Send("drop " + b);
                app.Send("drop " + text);
                app.WaitFor("- c.txt");
                // Selecting b.mp4 and then a.mp4 makes a.mp4 the current item. Playback then
                // starts there and moves on to b.mp4.
                app.Send("select b.mp4");
                app.Send("select a.mp4");
                app.Send("click Play");
                app.WaitFor("a.mp4 Playing");
                app.WaitFor("b.mp4 Playing");
                app.Send("click ReturnElement");
                app.WaitFor("FileListPage");
                // c.txt was accepted into the list, but playing it shows the "not supported"
                // message box and leaves the file list on screen.
                app.Send("select c.txt");
                app.Send("click Play");
                app.WaitFor("[MessageBox] DLPlayer: Not supported file.");
                Assert.Contains("FileListPage", app.Screen());
            }
        }

        [Fact]
        public void LauncherStartWithAFile_ListsAndPlaysIt_WithoutUpdateCheck()
        {
            string a = Media.Mp4(Media.NewFolder(), "movie a.mp4", 2.0);
            // With sll=1 and a filepath query, the application lists and plays that file at once.
            // The empty request log shows that no update check was made.
            using (var server = new Server())
            using (var app = Session.Start(Media.NewFolder(), Origin(server, "?sll=1&filepath=" + Uri.EscapeDataString(a))))
            {
                app.WaitFor("movie a.mp4 Playing");
                app.Send("click ReturnElement");
                app.WaitFor("> movie a.mp4");
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void FullScreenSetting_AppliesAtPlaybackStart_ShiftInvertsIt()
        {
            string a = Media.Mp4(Media.NewFolder(), "a.mp4", 5.0);
            using (var server = new Server())
            using (var app = Session.Start(Media.NewFolder(), Origin(server)))
            {
                app.WaitFor("FileListPage");
                app.Send("drop " + a);
                app.Send("click Play");
                // A screen header followed directly by a newline means playback is not in full
                // screen. "(full screen)" appears in the header after the setting is checked.
                Assert.StartsWith("--- screen\n", LastScreen(app.WaitFor("a.mp4 Playing")));
                app.Send("click ReturnElement");
                app.Send("click Settings...");
                app.Send("check Full screen at playback start");
                app.Send("click OK");
                app.Send("click Play");
                Assert.StartsWith("--- screen (full screen)", LastScreen(app.WaitFor("a.mp4 Playing")));
                app.Send("fullscreen");
                app.Send("click ReturnElement");
                // Holding Shift while clicking Play inverts the saved full-screen setting, so this
                // run plays in a window.
                app.Send("shift click Play");
                Assert.StartsWith("--- screen\n", LastScreen(app.WaitFor("a.mp4 Playing")));
            }
        }

        [Fact]
        public void VolumeAndMute_AreSavedAndAppliedAtTheNextOpen()
        {
            string storage = Media.NewFolder(), a = Media.Mp4(Media.NewFolder(), "a.mp4", 5.0);
            using (var server = new Server())
            {
                string origin = Origin(server);
                using (var app = Session.Start(storage, origin))
                {
                    app.WaitFor("FileListPage");
                    app.Send("drop " + a);
                    app.Send("click Play");
                    app.WaitFor("a.mp4 Playing");
                    app.Send("volume 0.3");
                    app.Send("click VolumeElement");
                    app.WaitFor("\"volume 0.3 muted\"");
                    app.Close();
                }
                // The second session reuses the same storage folder and origin. The 0.3 volume and
                // mute state saved by the first session must therefore reappear without being set
                // again.
                using (var app = Session.Start(storage, origin))
                {
                    app.WaitFor("FileListPage");
                    app.Send("drop " + a);
                    app.Send("click Play");
                    app.WaitFor("a.mp4 Playing");
                    app.WaitFor("\"volume 0.3 muted\"");
                }
            }
        }

        [Fact]
        public void UpdateCheck_MinimumAboveTheApplication_UpdatesAtOnce()
        {
            using (var server = new Server())
            {
                // The version file uses CRLF line endings here and LF in the next test, so both
                // forms are parsed. A minimum version above the application's own forces the
                // update without asking.
                server.Answer = (url, body) => Tuple.Create(200, url.EndsWith(".ver.txt") ? "current=99.0.0.0\r\nminimum=99.0.0.0\r\n" : "a newer xap");
                using (var app = Session.Start(Media.NewFolder(), Origin(server)))
                {
                    app.WaitFor("[MessageBox] DLPlayer: Important update available.");
                    app.WaitFor("[MessageBox] DLPlayer: Exit for completing update.");
                    Assert.Equal(0, app.WaitExit());
                }
            }
        }

        [Fact]
        public void UpdateCheck_CurrentAboveTheApplication_ShowsTheUpdateButton()
        {
            using (var server = new Server())
            {
                // Only "current" is above the application here, so the update is offered through
                // the Update button rather than forced.
                server.Answer = (url, body) => Tuple.Create(200, url.EndsWith(".ver.txt") ? "current=99.0.0.0\nminimum=1.0.0.0\n" : "a newer xap");
                using (var app = Session.Start(Media.NewFolder(), Origin(server)))
                {
                    app.WaitFor("Button \"Update\"");
                    app.Send("click Update");
                    app.WaitFor("[MessageBox] DLPlayer: Exit for completing update.");
                    Assert.Equal(0, app.WaitExit());
                }
            }
        }
    }
}
