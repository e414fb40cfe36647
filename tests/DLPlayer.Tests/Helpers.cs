/*
 * Drives the player application for tests and builds the files and server it reads from. A Session
 * starts the app either as a child process or on a thread of the test process. Both ways feed it
 * lines from one blocking input queue and collect everything it prints into one StringWriter.
 * WaitFor scans that text forward from a moving mark, so each successful call consumes the text it
 * matched and later waits only see newer output. Server is a loopback HTTP listener that queues a
 * record of every request and replies through a replaceable Answer delegate. Media writes minimal
 * MP4 and ASF files byte by byte into fresh temporary folders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using Xunit;

namespace DLPlayer.Tests
{
    /// <summary>
    /// The application started through the launcher's own entry: as a process (Start) or on a
    /// thread of the test process (StartHere). Commands go in as typed lines, the screen comes back as text.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly; the launcher and the application dll are looked up beside
        /// it.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(typeof(Session).Assembly.Location);
        static readonly string AppPath = Path.Combine(Bin, "DLPlayer_branovik.dll");
        /// <summary>
        /// All text the application prints accumulates here; readers and the process event handlers
        /// take a lock on it because they run on different threads.
        /// </summary>
        readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Lines queued by Send; CompleteAdding in Dispose ends both the stdin forwarding loop and
        /// LineReader.
        /// </summary>
        readonly BlockingCollection<string> input = new BlockingCollection<string>();
        Process process;
        Thread thread;
        /// <summary>
        /// Offset into the output up to which WaitFor has already consumed text; searches start
        /// here.
        /// </summary>
        int mark;

        public static Session Start(string storage, params string[] args)
        {
            var s = new Session();
            // Every argument is quoted separately: launcher first, then the caller's arguments,
            // then the application dll last, e.g. Start(dir, "/browser") runs the launcher with
            // "/browser" and the dll path.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Bin, "sllauncher.exe") }.Concat(args).Concat(new[] { AppPath }).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Only the child process gets SL_STORAGE this way; StartHere inherits the test process
            // environment instead.
            psi.EnvironmentVariables["SL_STORAGE"] = storage;
            s.process = Process.Start(psi);
            // Standard output and error go into the same writer, interleaved in arrival order.
            s.process.OutputDataReceived += (o, e) => { lock (s.output) s.output.WriteLine(e.Data); };
            s.process.ErrorDataReceived += (o, e) => { lock (s.output) s.output.WriteLine(e.Data); };
            s.process.BeginOutputReadLine();
            s.process.BeginErrorReadLine();
            // Forwards each queued line to stdin and flushes it at once so the app sees it without
            // buffering; background so it never keeps the test run alive.
            new Thread(() => { foreach (string l in s.input.GetConsumingEnumerable()) { s.process.StandardInput.WriteLine(l); s.process.StandardInput.Flush(); } }) { IsBackground = true }.Start();
            return s;
        }

        public static Session StartHere(params string[] args)
        {
            var s = new Session();
            s.thread = new Thread(() =>
            {
                // An exception escaping the launcher is printed into the output, so a WaitFor
                // failure message shows it, and Ended turns true as the thread finishes.
                try { Launcher.Run(args.Concat(new[] { AppPath }).ToArray(), new LineReader(s.input), s.output); }
                catch (Exception e) { lock (s.output) s.output.WriteLine(e); }
            });
            s.thread.Start();
            // Waits until the first screen is printed, then rewinds the mark so the caller's first
            // WaitFor or Screen still finds that screen.
            s.WaitFor("--- screen");
            s.mark = 0;
            return s;
        }

        class LineReader : TextReader
        {
            readonly BlockingCollection<string> lines;
            public LineReader(BlockingCollection<string> lines) { this.lines = lines; }
            /// <summary>
            /// Take blocks until a line arrives; once adding is completed and the queue is empty it
            /// throws, and null is returned as the end of input.
            /// </summary>
            public override string ReadLine() { try { return lines.Take(); } catch (InvalidOperationException) { return null; } }
        }

        public bool Ended { get { return process != null ? process.HasExited : !thread.IsAlive; } }

        /// <summary>
        /// After Dispose has completed the queue, lines are dropped instead of making Add throw.
        /// </summary>
        public void Send(string line) { if (!input.IsAddingCompleted) input.Add(line); }

        /// <summary>Waits for text in the output after what was seen before, printing the screen again meanwhile.</summary>
        public string WaitFor(string text, double seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            for (;;)
            {
                // Ended is sampled before the output is read, so text printed just before exit is
                // still searched once before giving up.
                bool ended = Ended;
                string s;
                lock (output) s = output.ToString();
                int i = s.IndexOf(text, mark, StringComparison.Ordinal);
                if (i >= 0)
                {
                    // Returns the text from the old mark through the end of the match and moves
                    // the mark past it; e.g. mark 10 and "ab" found at 15 return characters 10 to
                    // 16 and set mark to 17.
                    string seen = s.Substring(mark, i + text.Length - mark);
                    mark = i + text.Length;
                    return seen;
                }
                // The failure message shows only the output not yet consumed.
                if (ended || DateTime.Now > end) throw new Xunit.Sdk.XunitException("Did not see \"" + text + "\" in:\n" + s.Substring(mark));
                // Between polls a blank line is sent every 150 ms, which is what keeps the screen
                // being printed again while waiting.
                Send("");
                Thread.Sleep(150);
            }
        }

        /// <summary>The next whole screen.</summary>
        public string Screen()
        {
            // Skips ahead to the next screen header, then returns from there up to and including
            // the next "\n---" line.
            WaitFor("--- screen");
            return WaitFor("\n---");
        }

        /// <summary>Runs f on the application's dispatcher (StartHere only).</summary>
        public T Run<T>(Func<T> f)
        {
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEvent(false);
            // f runs on the dispatcher thread; result and error are only read after the event is
            // set, and an error is rethrown wrapped so its own stack stays visible.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try { result = f(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            Assert.True(done.WaitOne(30000));
            if (error != null) throw new Exception("On the dispatcher", error);
            return result;
        }

        public int Close()
        {
            Send("close");
            // Sends the application's close command, then waits for it to end like WaitExit.
            return WaitExit();
        }

        public int WaitExit()
        {
            if (process != null)
            {
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
            Assert.True(thread.Join(30000));
            // A thread has no exit code, so in-process sessions always report 0.
            return 0;
        }

        public void Dispose()
        {
            // The queue is completed first so the input loops stop; the process then gets 10
            // seconds before it is killed, while the thread is only joined for up to 10 seconds.
            input.CompleteAdding();
            if (process != null && !process.WaitForExit(10000)) process.Kill();
            thread?.Join(10000);
        }
    }

    /// <summary>A local HTTP server on 127.0.0.1 answering each request with answer(path and query, body).</summary>
    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// One entry per request as "METHOD pathAndQuery body", in the order received.
        /// </summary>
        public readonly BlockingCollection<string> Requests = new BlockingCollection<string>();
        /// <summary>
        /// Maps (path and query, request body) to (status code, response text); read again for
        /// every request, so tests may replace it after the server has started.
        /// </summary>
        public Func<string, string, Tuple<int, string>> Answer = (url, body) => Tuple.Create(404, "");
        public readonly int Port;

        public Server()
        {
            // Starts at a random port from 20100 to 40099 and counts upward while binding fails;
            // the prefix is cleared before each retry so only one is ever registered.
            for (Port = 20100 + new Random().Next(20000); ; Port++)
            {
                try
                {
                    listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                    listener.Start();
                    break;
                }
                catch (HttpListenerException) { listener.Prefixes.Clear(); }
            }
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, which ends this thread.
                    try { c = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    string url = c.Request.Url.PathAndQuery;
                    // The request is recorded before Answer runs.
                    Requests.Add(c.Request.HttpMethod + " " + url + " " + body);
                    var answer = Answer(url, body);
                    // The reply text is sent as UTF-8 with the chosen status and no content type.
                    byte[] b = Encoding.UTF8.GetBytes(answer.Item2);
                    c.Response.StatusCode = answer.Item1;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string Url(string path) { return "http://127.0.0.1:" + Port + path; }

        public string NextRequest()
        {
            string r;
            // Takes the oldest unread request, failing the test if none comes within 30 seconds.
            Assert.True(Requests.TryTake(out r, 30000), "no request came");
            return r;
        }

        public void Dispose() { listener.Close(); }
    }

    /// <summary>Media files made for the tests.</summary>
    public static class Media
    {
        public static string NewFolder()
        {
            // A new unique folder under the temp directory; nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "dlplayer-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static byte[] Box(string type, params byte[][] content)
        {
            byte[] data = content.SelectMany(b => b).ToArray();
            return BE(8 + data.Length).Concat(Encoding.ASCII.GetBytes(type)).Concat(data).ToArray();
        }

        static byte[] BE(int v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        /// <summary>ftyp, then moov with mvhd (duration) and a trak whose tkhd gives the video size.</summary>
        public static string Mp4(string dir, string name, double seconds, int width = 640, int height = 360)
        {
            // Version 0 mvhd: zeroed version, flags and times, timescale 1000, duration in
            // milliseconds, then the remaining fields zeroed; e.g. 4.0 seconds gives duration
            // 4000, and fractions below a millisecond are truncated.
            byte[] mvhd = Box("mvhd", new byte[12], BE(1000), BE((int)(seconds * 1000)), new byte[80]);
            // Version 0 tkhd with everything zero except width and height, written as 16.16 fixed
            // point, e.g. 640 becomes 640 << 16.
            byte[] tkhd = Box("tkhd", new byte[76], BE(width << 16), BE(height << 16));
            string path = Path.Combine(dir, name);
            // The file is only ftyp with brand "isom", then moov holding mvhd and one trak with
            // its tkhd; it has no media data.
            File.WriteAllBytes(path, Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4]).Concat(Box("moov", mvhd, Box("trak", tkhd))).ToArray());
            return path;
        }

        static byte[] AsfObject(string guid, byte[] data)
        {
            // Each object is its 16-byte GUID in .NET byte order, a 64-bit little-endian size
            // counting the 24-byte header, then the data.
            return new Guid(guid).ToByteArray().Concat(BitConverter.GetBytes((long)(24 + data.Length))).Concat(data).ToArray();
        }

        /// <summary>An ASF header holding the DRM header (UTF-16LE) and the content distributor, when given.</summary>
        public static string Asf(string dir, string name, string drm_header, string distributor)
        {
            var children = new List<byte[]>();
            if (drm_header != null)
            {
                // The header text as UTF-16LE, preceded by its 32-bit byte length.
                byte[] h = Encoding.Unicode.GetBytes(drm_header);
                children.Add(AsfObject("298AE614-2622-4C17-B935-DAE07EE9289C", BitConverter.GetBytes(h.Length).Concat(h).ToArray()));
            }
            if (distributor != null)
            {
                // One attribute record: count 1, then name length and null-terminated UTF-16 name,
                // a zero type field, then value length and null-terminated UTF-16 value.
                byte[] n = Encoding.Unicode.GetBytes("WM/ContentDistributor\0"), v = Encoding.Unicode.GetBytes(distributor + "\0");
                children.Add(AsfObject("D2D0A440-E307-11D2-97F0-00A0C95EA850", BitConverter.GetBytes((ushort)1)
                    .Concat(BitConverter.GetBytes((ushort)n.Length)).Concat(n).Concat(BitConverter.GetBytes((ushort)0))
                    .Concat(BitConverter.GetBytes((ushort)v.Length)).Concat(v).ToArray()));
            }
            // The outer object holds the child count as 32 bits, the bytes 1 and 2, then the
            // children in order, so with both arguments given the count is 2.
            byte[] header = AsfObject("75B22630-668E-11CF-A6D9-00AA0062CE6C", BitConverter.GetBytes(children.Count).Concat(new byte[] { 1, 2 }).Concat(children.SelectMany(c => c)).ToArray());
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, header);
            return path;
        }

        public static string Header4(string la_url)
        {
            return "<WRMHEADER xmlns=\"http://schemas.microsoft.com/DRM/2007/03/PlayReadyHeader\" version=\"4.0.0.0\"><DATA><KID>AAECAwQFBgcICQoLDA0ODw==</KID><LA_URL>" + la_url + "</LA_URL><CID>cid-1</CID></DATA></WRMHEADER>";
        }
    }
}
