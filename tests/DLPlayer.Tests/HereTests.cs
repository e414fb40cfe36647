/*
 * Exercises the player application hosted in the test process: each test starts a Session with
 * StartHere, drives it with typed commands and screen text, and calls application code directly on
 * its dispatcher through Session.Run. Generated ASF and MP4 files and a loopback Server stand in
 * for media and licence services, covering installation, licence addresses and acquisition,
 * embedding, beacons, failures, playback speed and file mode. Tests that set the static
 * AppDL.is_no_file_list restore it in finally so later tests start without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Json;
using System.Text;
using System.Windows;
using Garteria;
using Microsoft.SilverlightMediaFramework.Plugins.Primitives;
using Xunit;

namespace DLPlayer.Tests
{
    /// <summary>
    /// The application run on a thread of the test process through the launcher's entry, so the
    /// tests can also call into it. One at a time: the runtime's Application.Current is one.
    /// </summary>
    [Collection("in process")]
    public class HereTests
    {
        static HereTests()
        {
            // One storage folder for the whole class, put into the process environment before any
            // session starts, since in-process sessions read the test process environment.
            Environment.SetEnvironmentVariable("SL_STORAGE", Media.NewFolder());
        }

        /// <summary>
        /// The random path segment gives each call a different origin, while the install test
        /// reuses one origin for two sessions so the second sees what the first did.
        /// </summary>
        static string Origin(string host = "127.0.0.1:9") { return "/origin:http://" + host + "/" + Guid.NewGuid().ToString("N") + "/DLPlayer_branovik.xap"; }

        static Session InBrowser(params string[] init_params)
        {
            // Init params are joined with commas, e.g. ("A=1", "B=2") gives "/initParams:A=1,B=2".
            return Session.StartHere("/browser", Origin(), "/initParams:" + string.Join(",", init_params));
        }

        /// <summary>A player page as PlayerTool makes it, loaded as a web embed is, with init params.</summary>
        static WSPlayer Embed(Session app, IPlaySpeedControl speed, params string[] init_params)
        {
            // Built on the dispatcher because it creates and shows UI elements.
            return app.Run(() =>
            {
                PlayerPage page = PlayerTool.CreatePlayerPage(new Features());
                page.Player.play_speed_control = speed;
                var init = new Dictionary<string, string>();
                foreach (string kv in init_params)
                {
                    init[kv.Substring(0, kv.IndexOf('='))] = kv.Substring(kv.IndexOf('=') + 1);
                }
                page.Player.LoadInitParams(init);
                UserControlContainer.SwitchControl(page);
                return page.Player;
            });
        }

        /// <summary>
        /// Speed bounds 0.9 to 1.2 with no combo entries, used where tests need a speed control
        /// present.
        /// </summary>
        class SpeedControl : IPlaySpeedControl
        {
            public decimal Minimum { get { return 0.9M; } }
            public decimal Maximum { get { return 1.2M; } }
            public decimal[] ComboItems { get { return new decimal[0]; } }
        }

        static string Base64Url(string s)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_', trailing '=' removed.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void InBrowser_InstallGoesToInstallSucceeded_ThenInstalled_AndErrorsReachThePage()
        {
            // Both sessions share this origin so the second launch finds the installation made by
            // the first.
            string origin = Origin();
            string init = "/initParams:Installed=http://h/installed.html,InstallSucceeded=http://h/succeeded.html,InstallFailed=http://h/failed.html";
            using (var app = Session.StartHere("/browser", origin, init))
            {
                Assert.Contains("InstallPage", app.Screen());
                app.Send("click Install");
                app.WaitFor("[page] navigate http://h/succeeded.html");
                app.Close();
            }
            using (var app = Session.StartHere("/browser", origin, init))
            {
                app.WaitFor("[page] navigate http://h/installed.html");
                // Thrown on the dispatcher and left unhandled, so the application's global error
                // handling must report it.
                Deployment.Current.Dispatcher.BeginInvoke(() => { throw new InvalidOperationException("say \"no\"\r\nnow"); });
                // The reported message has the double quotes turned into single quotes and the CR
                // LF into an escaped \n inside the script string.
                app.WaitFor("[page] eval throw new Error(\"Unhandled Error in Silverlight Application say 'no'\\nnow");
                Assert.Contains("InstallPage", app.Screen());
                app.Close();
            }
        }

        [Fact]
        public void CheckLaUrl_DecidesWhichFilesPlay_AndWithWhichLicenceAddress()
        {
            string dir = Media.NewFolder();
            string old_request = "http://license.drm-provider.example/branovik/request/?id=1";
            string rights = "http://wspr.drm-provider.example/wsprapi/rightsmanager/un/gigadoga/";
            string text = Path.Combine(dir, "c.txt");
            File.WriteAllText(text, "neither");
            var features = new Features();
            // Wraps the out parameter so each case compares accepted flag and licence address at
            // once.
            Func<string, Tuple<bool, string>> check = path =>
            {
                string la_url;
                bool ok = PlayerTool.CheckLaUrl(out la_url, features, path);
                return Tuple.Create(ok, la_url);
            };
            using (var app = InBrowser())
            {
                Assert.Equal(Tuple.Create(true, (string)null), check(Media.Mp4(dir, "a.mp4", 1)));
                // An old-style request address plus a known distributor is rewritten to the rights
                // manager address, ending in a name built from the distributor.
                Assert.Equal(Tuple.Create(true, rights + "zeu00002003_wm"), check(Media.Asf(dir, "known.wspyv", Media.Header4(old_request), "00002003")));
                // The same header with an unknown distributor is refused.
                Assert.False(check(Media.Asf(dir, "unknown.wspyv", Media.Header4(old_request), "00009999")).Item1);
                string v2 = "<WRMHEADER version=\"2.0.0.0\"><DATA><CID>c2</CID><LAINFO>" + rights + "abc_wm</LAINFO><KID>k</KID></DATA></WRMHEADER>";
                // A version 2 header's LAINFO is used as given, whatever the distributor.
                Assert.Equal(Tuple.Create(true, rights + "abc_wm"), check(Media.Asf(dir, "v2.wmv", v2, "00009999")));
                // An ASF file without a DRM header plays with no licence address, as does a plain
                // MP4.
                Assert.Equal(Tuple.Create(true, (string)null), check(Media.Asf(dir, "plain.wmv", null, "00002003")));
                // A file that is neither MP4 nor ASF is refused.
                Assert.False(check(text).Item1);
                app.Close();
            }
            using (var app = Session.StartHere("/browser", Origin("wspr-staging.localhost:9")))
            {
                // A staging host in the origin switches the licence host to the staging one, and
                // distributor 00002002 gets its own name prefix.
                Assert.Equal("http://wspr-staging.drm-provider.example/wsprapi/rightsmanager/un/gigadoga/gig00002002_wm",
                    check(Media.Asf(dir, "staging.wspyv", Media.Header4(old_request), "00002002")).Item2);
                app.Close();
            }
        }

        [Fact]
        public void ChallengeCustomData_CarriesTheAuthTokenOfValidInitDataOnly()
        {
            using (var app = InBrowser())
            {
                // Decodes the base64 custom data and parses it as a JSON object.
                Func<string, JsonObject> custom_data = init => (JsonObject)JsonValue.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(WSPRLicenseAcquirer.GetChallengeCustomData(init))));
                JsonObject good = custom_data(Base64Url("{\"auth_token\":\"t>?~\",\"other\":1}"));
                Assert.Equal("t>?~", (string)good["auth_token"]);
                // Only the auth token is copied from the init data; other fields are dropped and
                // xap_path is added.
                Assert.False(good.ContainsKey("other"));
                Assert.EndsWith("/DLPlayer_branovik.xap", (string)good["xap_path"]);
                JsonObject bad = custom_data("not base64url!");
                Assert.False(bad.ContainsKey("auth_token"));
                // Init data that is not valid base64url gives no token, but client info is still
                // present.
                Assert.True(bad.ContainsKey("client_info"));
                app.Close();
            }
        }

        [Fact]
        public void Licence_ChallengeIsPostedToTheItemAddress_AndALicenceIsHandedToTheAcquirer()
        {
            string asf = Media.Asf(Media.NewFolder(), "p.wspyv", Media.Header4("http://127.0.0.1:9/header"), "00002003");
            using (var server = new Server())
            using (var app = InBrowser())
            {
                server.Answer = (url, body) => Tuple.Create(200, "<Envelope><Licenses xmlns=\"http://schemas.microsoft.com/DRM/2007/03/protocols\"><License>x</License></Licenses></Envelope>");
                // The LAUrl init param wins over the header's LA_URL, which points at an unused
                // local port, so the challenge reaches the test server.
                Embed(app, null, "MediaUrl=" + new Uri(asf).AbsoluteUri, "LAUrl=" + server.Url("/la?p=1"));
                string request = server.NextRequest();
                // The recorded request is method, path and body, so the body begins right after
                // the path with the XML challenge.
                Assert.StartsWith("POST /la?p=1 <?xml", request);
                Assert.Contains("<KID>AAECAwQFBgcICQoLDA0ODw==</KID>", request);
                // The licence reaches the acquirer; with no DRM client here it is not accepted.
                app.WaitFor("[page] onMediaFailed(6001");
                Assert.Contains("TextBlock \"Error: 6001\"", app.Screen());
                app.Close();
            }
        }

        [Fact]
        public void Licence_RedirectShowsTheSignInPage_OnlyTheLicenceDomainMayRetry()
        {
            string asf = Media.Asf(Media.NewFolder(), "p.wspyv", Media.Header4("http://127.0.0.1:9/header"), "00002003");
            using (var server = new Server())
            using (var app = InBrowser())
            {
                // The first POST gets a redirect to a sign-in page; the retry, carrying
                // custom_data, gets 403, so acquisition ends in the failure message.
                server.Answer = (url, body) => url.Contains("custom_data") ? Tuple.Create(403, "") : Tuple.Create(200, "<Response><RedirectUrl>https://media-license.example/signin</RedirectUrl></Response>");
                Embed(app, null, "MediaUrl=" + new Uri(asf).AbsoluteUri, "LAUrl=" + server.Url("/la"));
                Assert.StartsWith("POST /la ", server.NextRequest());
                app.WaitFor("[page] iframe.src = https://media-license.example/signin");
                // Laid out, the iframe stands over the player, at its size.
                app.WaitFor("[page] iframe.style.left = 0px\n[page] iframe.style.top = 0px\n[page] iframe.style.width = 800px\n[page] iframe.style.height = 600px");
                app.Send("message https://evilmedia-license.example stolen");
                app.Send("message notanorigin stolen");
                // A lookalike domain and a non-URL origin are ignored; only a host under the
                // licence domain has its data used, as custom_data on the retry.
                app.Send("message https://id.media-license.example token-1");
                // Had the ignored messages caused requests, NextRequest would have returned them
                // before this one.
                Assert.StartsWith("POST /la?custom_data=token-1 ", server.NextRequest());
                app.WaitFor("TextBlock \"Failed in acquiring license.\"");
                app.Close();
            }
        }

        [Fact]
        public void Licence_OutOfBrowser_RedirectOpensTheBrowser_OnlyTheLicenceDomainMayRetry()
        {
            string asf = Media.Asf(Media.NewFolder(), "p.wspyv", Media.Header4("http://127.0.0.1:9/header"), "00002003");
            // Set before the session starts so the out-of-browser app opens on PlayerPage rather
            // than a file list.
            AppDL.is_no_file_list = true;
            try
            {
                using (var server = new Server())
                using (var app = Session.StartHere(Origin()))
                {
                    server.Answer = (url, body) => url.Contains("custom_data") ? Tuple.Create(403, "") : Tuple.Create(200, "<Response><RedirectUrl>https://media-license.example/signin</RedirectUrl></Response>");
                    app.WaitFor("PlayerPage");
                    app.Run(() =>
                    {
                        PlayerPage page = PlayerTool.CreatePlayerPage(new Features());
                        // The licence address comes from the playlist item itself instead of init
                        // params.
                        PlayerTool.StartPlayer(page, new WSPlaylistItem { la_url = server.Url("/la"), MediaSource = new Uri(asf), DeliveryMethod = DeliveryMethods.ProgressiveDownload });
                        return 0;
                    });
                    Assert.StartsWith("POST /la ", server.NextRequest());
                    app.WaitFor("[browser] redirect(https://media-license.example/signin)");
                    Assert.Contains("WebBrowser", app.Screen());
                    // Out of browser the sign-in answer arrives as a JSON notification with origin
                    // and data; the lookalike origin is ignored.
                    app.Send("notify {\"origin\":\"https://evilmedia-license.example\",\"data\":\"stolen\"}");
                    app.Send("notify {\"origin\":\"https://media-license.example\",\"data\":\"token-2\"}");
                    Assert.StartsWith("POST /la?custom_data=token-2 ", server.NextRequest());
                    app.WaitFor("TextBlock \"Failed in acquiring license.\"");
                    app.Close();
                }
            }
            finally
            {
                AppDL.is_no_file_list = false;
            }
        }

        [Fact]
        public void Embed_BeaconsWhilePlaying_ReportsPauseAndCompletion()
        {
            string a = Media.Mp4(Media.NewFolder(), "a.mp4", 4.0);
            using (var app = InBrowser())
            {
                // Beacons every second over a 4-second clip.
                Embed(app, null, "MediaUrl=" + new Uri(a).AbsoluteUri, "BeaconInterval=1");
                app.WaitFor("[page] movieBeacon(0:00:0");
                // Clicking the player toggles pause, reported as movieStop; the second click
                // resumes.
                app.Send("click MouseClickTargetElement");
                app.WaitFor("[page] movieStop(0:00:0");
                Assert.Contains("WSPlayer \"Paused\"", app.Screen());
                app.Send("click MouseClickTargetElement");
                app.WaitFor("[page] movieBeacon(");
                app.WaitFor("[page] movieComplete(0:00:04)");
                app.Close();
            }
        }

        [Fact]
        public void Embed_PauseOnEnd_PausesInsteadOfCompleting()
        {
            string a = Media.Mp4(Media.NewFolder(), "a.mp4", 1.0);
            using (var app = InBrowser())
            {
                Embed(app, null, "MediaUrl=" + new Uri(a).AbsoluteUri, "BeaconInterval=1", "PauseOnEnd=true");
                // With PauseOnEnd the end of a 1-second clip reports movieStop at position and
                // duration both 0:00:01.
                string seen = app.WaitFor("[page] movieStop(0:00:01, 0:00:01)");
                // Neither the text up to the stop nor the next screen mentions completion.
                Assert.DoesNotContain("movieComplete", seen + app.Screen());
                Assert.Contains("MediaElement \"a.mp4 Paused", app.Screen());
                app.Close();
            }
        }

        [Fact]
        public void Embed_AutoPlayOff_WaitsForTheBigPlayButton_ThenPlaysFromStartPosition()
        {
            string a = Media.Mp4(Media.NewFolder(), "a.mp4", 4.0);
            using (var app = InBrowser())
            {
                Embed(app, null, "MediaUrl=" + new Uri(a).AbsoluteUri, "AutoPlay=false", "BigPlayButton=true", "StartPosition=00:00:02");
                app.WaitFor("Button #Big_Play_Button");
                // With AutoPlay off no MediaElement exists until the big play button is clicked.
                Assert.DoesNotContain("MediaElement", app.Screen());
                app.Send("click Big_Play_Button");
                // Playback then starts at the 2-second StartPosition.
                app.WaitFor("a.mp4 Playing 00:00:02");
                app.Close();
            }
        }

        [Fact]
        public void Embed_FailuresShowTheirCode_AndCallThePage()
        {
            string dir = Media.NewFolder(), text = Path.Combine(dir, "c.txt");
            File.WriteAllText(text, "neither");
            using (var app = InBrowser())
            {
                Embed(app, null, "MediaUrl=" + new Uri(Path.Combine(dir, "missing.mp4")).AbsoluteUri);
                // A missing local file fails with network error 4001.
                app.WaitFor("[page] onMediaFailed(4001, 4001 AG_E_NETWORK_ERROR)");
                Assert.Contains("TextBlock \"Error: 4001\"", app.Screen());
                Embed(app, new SpeedControl(), "MediaUrl=" + new Uri(text).AbsoluteUri);
                // A file that is neither MP4 nor ASF fails with 3001.
                app.WaitFor("TextBlock \"Error: 3001\"");
                // A manifest source is adaptive streaming: the speed control goes, and the
                // failure message carries no code.
                Embed(app, new SpeedControl(), "MediaUrl=http://127.0.0.1:9/movie.ism/manifest");
                app.WaitFor("[page] onMediaFailed(0,");
                string screen = app.Screen();
                Assert.Contains("TextBlock \"Error\"", screen);
                Assert.DoesNotContain("PlaySpeedControlContainer", screen);
                // A player given only its template, no message line or sign-in host, takes a
                // full-screen change and still reports its failure to the page.
                WSPlayer bare = app.Run(() =>
                {
                    // A player holding only a template from a fresh page, shown on its own.
                    var player = new WSPlayer { Template = PlayerTool.CreatePlayerPage(new Features()).Player.Template };
                    UserControlContainer.SwitchControl(player);
                    return player;
                });
                // Switched to full screen before loading, so the failure is reported from that
                // state.
                app.Send("fullscreen");
                app.WaitFor("--- screen (full screen)");
                app.Run(() => { bare.LoadInitParams(new Dictionary<string, string> { { "MediaUrl", new Uri(Path.Combine(dir, "missing.mp4")).AbsoluteUri } }); return 0; });
                // The failure reaches the page and no unhandled error appears on the way.
                Assert.DoesNotContain("Unhandled Error", app.WaitFor("[page] onMediaFailed(4001"));
                app.Close();
            }
        }

        [Fact]
        public void Player_KeepsSpeedWithinBounds_OverlapsTheController_Fits720x480To16By9()
        {
            string a = Media.Mp4(Media.NewFolder(), "a.mp4", 10.0, 720, 480);
            using (var app = InBrowser())
            {
                app.Run(() =>
                {
                    var features = new Features();
                    PlayerPage page = PlayerTool.CreatePlayerPage(features);
                    page.Player.play_speed_control = new SpeedControl();
                    PlayerTool.StartPlayer(page, PlayerTool.CreatePlaylistItem(features, a, 0, "a"));
                    return 0;
                });
                // 720 by 480 is fitted into a 16:9 area of the 800-wide player: 800 * 9 / 16 = 450
                // high, leaving 600 - 450 = 150, split as 75 above and below.
                Assert.Contains("MediaElement [margin 0,75,0,75]", app.WaitFor("a.mp4 Playing"));
                app.WaitFor("Grid #ControllerContainer [row 0]");
                // Past a bound a press is refused, so the press back lands one step inside it.
                foreach (string press in new[] { "Up", "Up", "Up", "Up", "Dn" }) app.Send("click PlaySpeed" + press + "Btn");
                app.WaitFor("#PlaySpeedTB \"x 1.2\"");
                app.WaitFor("#PlaySpeedTB \"x 1.1\"", 10);
                // From 1.1: two Dn presses reach 0.9, the third is refused, and Up brings it to
                // 1.0.
                foreach (string press in new[] { "Dn", "Dn", "Dn", "Up" }) app.Send("click PlaySpeed" + press + "Btn");
                app.WaitFor("#PlaySpeedTB \"x 0.9\"");
                app.WaitFor("#PlaySpeedTB \"x 1.0\"", 10);
                app.Close();
            }
        }

        [Fact]
        public void FileMode_ReturnOpensTheMenuAtTheButton_OpenFileAndDropPlay()
        {
            string dir = Media.NewFolder();
            string a = Media.Mp4(dir, "a.mp4", 5.0), b = Media.Mp4(dir, "b.mp4", 5.0);
            // Starts the out-of-browser app on PlayerPage without a file list.
            AppDL.is_no_file_list = true;
            try
            {
                using (var app = Session.StartHere(Origin()))
                {
                    app.WaitFor("PlayerPage");
                    app.Send("click ReturnElement");
                    // The menu opens positioned at the return button.
                    app.WaitFor("Grid [margin 0,0,760,600]");
                    app.WaitFor("TextBlock \"Settings...\"");
                    app.Send("click Open File...");
                    // The typed line answers the open-file prompt with the path to play.
                    app.Send(a);
                    app.WaitFor("a.mp4 Playing");
                    // Dropping two paths joined by '|' plays the first one, b.mp4.
                    app.Send("drop " + b + "|" + a);
                    app.WaitFor("b.mp4 Playing");
                    app.Close();
                }
            }
            finally
            {
                AppDL.is_no_file_list = false;
            }
        }
    }
}
