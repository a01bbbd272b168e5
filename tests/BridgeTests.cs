using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using StandIn.CorelDraw;
using Xunit;

namespace Zennedex.CalligraphyMaker.Tests
{
    public class BridgeTests
    {
        /// <summary>
        /// Posts can come from other threads, and BlockingCollection lets NextPost wait for them.
        /// </summary>
        private readonly BlockingCollection<string> _posted = new BlockingCollection<string>();

        /// <summary>
        /// Bridge as its constructor makes it, less the WPF owner, which cannot load under Mono.
        /// </summary>
        private Bridge NewBridge(object app = null)
        {
            // GetUninitializedObject skips the constructor, so every field not set below stays
            // null or zero.
            var bridge = (Bridge)FormatterServices.GetUninitializedObject(typeof(Bridge));
            // The names must match Bridge's private fields; if one is renamed, GetField returns
            // null and this line throws.
            typeof(Bridge).GetField("_corel", Private).SetValue(bridge, new CorelAdapter(app));
            typeof(Bridge).GetField("_post", Private).SetValue(bridge, new Action<string>(_posted.Add));
            typeof(Bridge).GetField("_loopback", Private).SetValue(bridge, new Loopback());
            return bridge;
        }

        private const System.Reflection.BindingFlags Private =
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

        private Dictionary<string, object> NextPost()
        {
            // The wait is bounded at 10000 ms, so a post that never comes fails the test instead
            // of hanging it.
            Assert.True(_posted.TryTake(out string json, 10000), "nothing was posted to the page");
            return Parse(json);
        }

        [Fact]
        public void LogPutsOnePanelLineInTheSharedLog()
        {
            // A fresh marker picks out this test's line among the lines of earlier runs in the
            // shared log.
            string marker = Guid.NewGuid().ToString("N");
            Assert.Equal("ok", NewBridge().Log(marker + "\nb"));
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zennedex", "CalligraphyMaker", "CalligraphyMaker.log");
            var lines = File.ReadAllLines(file).Where(l => l.Contains(marker)).ToList();
            Assert.Single(lines);
            // The newline comes back as a space behind the [panel] tag, so one call gives exactly
            // one line.
            Assert.EndsWith("[panel] " + marker + " b", lines[0]);
        }

        [Fact]
        public void FetchSendsTheRequestAndPostsTheAnswerById()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port + "/";
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // The server answers two requests in order: the first gets 200 with body pong and
                // records what it saw, and the second gets 404.
                var served = Task.Run(() =>
                {
                    var context = server.GetContext();
                    var request = context.Request;
                    string seen = request.HttpMethod + " " + request.Url.AbsolutePath + " " + request.Headers["X-Test"]
                        + " " + request.ContentType + " " + new StreamReader(request.InputStream).ReadToEnd();
                    byte[] answer = Encoding.UTF8.GetBytes("pong");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                    context = server.GetContext();
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return seen;
                });
                var bridge = NewBridge();
                // Fetch answers queued at once and posts the result later, tagged with this id.
                Assert.Equal("queued", bridge.Fetch("r1", "POST", url + "designs",
                    "{\"X-Test\":\"yes\",\"Content-Type\":\"application/json\"}", "{\"a\":1}"));
                var posted = NextPost();
                // JavaScriptSerializer gives JSON numbers as int and true as bool, so the expected
                // values use those types.
                Assert.Equal(new object[] { "fetch", "r1", true, 200, "pong" },
                    new[] { posted["type"], posted["id"], posted["ok"], posted["status"], posted["body"] });

                bridge.Fetch("r2", "GET", url + "missing", "", null);
                posted = NextPost();
                Assert.Equal(new object[] { "r2", false, 404 }, new[] { posted["id"], posted["ok"], posted["status"] });
                Assert.True(served.Wait(10000));
                // The custom header reached the request, Content-Type went to the body's headers,
                // and the body arrived unchanged.
                Assert.Equal("POST /designs yes application/json {\"a\":1}", served.Result);
            }

            // Nothing is expected to listen on a port that was just freed, so the connection is
            // refused and the answer has status 0 and an error text.
            NewBridge().Fetch("r3", "GET", "http://127.0.0.1:" + FreePort() + "/", null, null);
            var refused = NextPost();
            Assert.Equal(new object[] { "r3", false, 0 }, new[] { refused["id"], refused["ok"], refused["status"] });
            Assert.False(string.IsNullOrEmpty((string)refused["error"]));
        }

        [Fact]
        public void FetchAnswersBadCallsAtOnce()
        {
            var bridge = NewBridge();
            // These checks answer directly, before anything is queued, so nothing is posted.
            Assert.Equal("missing id", bridge.Fetch("", "GET", "http://127.0.0.1/", null, null));
            Assert.StartsWith("bad headers: ", bridge.Fetch("r1", "GET", "http://127.0.0.1/", "not json", null));
            Assert.Empty(_posted);
        }

        [Fact]
        public void WriteStoreWritesAndReplacesTheNamedFile()
        {
            string name = "cm-test-" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Zennedex", "CalligraphyMaker", name + ".json");
            var bridge = NewBridge();
            try
            {
                // The é puts a non-ASCII character in the first write, and the second write must
                // replace the file completely.
                Assert.Equal("ok", bridge.WriteStore(name, "{\"a\":\"é\"}"));
                Assert.Equal("ok", bridge.WriteStore(name, "{\"b\":2}"));
                Assert.Equal("{\"b\":2}", File.ReadAllText(file, Encoding.UTF8));
                // Store.Write throws on an empty name, and the bridge turns that into an answer
                // that starts with "error: ".
                Assert.StartsWith("error: ", bridge.WriteStore("", "{}"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SaveDownloadNeverOverwritesAndFallsBackToAName()
        {
            string stem = "cm-test-" + Guid.NewGuid().ToString("N");
            string data = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            var bridge = NewBridge();
            var made = new List<string>();
            try
            {
                // A second save under the same name gets -2 before the extension, and a name that
                // is only an extension falls back to calligraphy, numbered if that file exists.
                made.Add(bridge.SaveDownload(stem + ".png", data));
                made.Add(bridge.SaveDownload(stem + ".png", data));
                made.Add(bridge.SaveDownload(".png", data));
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                Assert.Equal(Path.Combine(downloads, stem + ".png"), made[0]);
                Assert.Equal(Path.Combine(downloads, stem + "-2.png"), made[1]);
                Assert.Matches(@"^calligraphy(-\d+)?\.png$", Path.GetFileName(made[2]));
                // The data arrives as base64 and is written decoded.
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(made[1]));
            }
            finally
            {
                made.ForEach(File.Delete);
            }
        }

        [Fact]
        public void LoopbackPostsOnlyTheRedirectWithItsState()
        {
            var bridge = NewBridge();
            // StartLoopback answers the port as text, and the state is appended to this URL below.
            string url = "http://127.0.0.1:" + bridge.StartLoopback("s1") + "/callback?code=abc&state=";
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                // The wrong state gets 400 and leaves the listener open, so the right state that
                // follows still gets 200.
                Assert.Equal(HttpStatusCode.BadRequest, client.GetAsync(url + "s2").Result.StatusCode);
                Assert.Equal(HttpStatusCode.OK, client.GetAsync(url + "s1").Result.StatusCode);
            }
            var posted = NextPost();
            Assert.Equal(new object[] { "loopback", "abc", "s1" }, new[] { posted["type"], posted["code"], posted["state"] });
            // The 400 posted nothing and the 200 posted exactly once.
            Assert.Empty(_posted);

            int port = int.Parse(bridge.StartLoopback("s2"));
            Assert.Equal("ok", bridge.CancelLoopback());
            // After CancelLoopback nothing listens on the port, so the connect throws.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void InsertSvgFitsOneNamedShapeAndOpensADocumentWhenNoneIs()
        {
            var app = new Application("CorelDRAW", "Version 24.5", 24);
            var bridge = NewBridge(app);
            string name = "cm-test-" + Guid.NewGuid().ToString("N");
            // With no active document, one is created and the answer says so. The group is fitted
            // to 60% of the 210 mm page width, 210 × 0.6 = 126, and the SVG's 100 by 50 aspect
            // gives a height of 63, centred at 105, 148.5.
            Assert.Equal("OK:grouped curves · 60% of the page (new document)",
                bridge.InsertSvg(Svg("<g><path d=\"M0 0H100\"/></g>"), name));
            var selection = app.ActiveDocument.SelectionRange;
            var shape = selection.Item(1);
            Assert.Equal(1, selection.Count);
            Assert.Equal("Calligraphy Maker · " + name, shape.Name);
            Assert.Equal(new[] { 126, 63, 105, 148.5 },
                new[] { shape.SizeWidth, shape.SizeHeight, shape.CenterX, shape.CenterY }.Select(v => Math.Round(v, 6)));

            // Two top-level paths give two shapes that are grouped into one, and the open document
            // is reused, so there is still one document and one selected shape.
            Assert.Equal("OK:grouped curves · 60% of the page",
                bridge.InsertSvg(Svg("<path d=\"M0 0H100\"/><path d=\"M0 50H100\"/>"), name));
            Assert.Single(app.Documents);
            Assert.Equal(1, app.ActiveDocument.SelectionRange.Count);
            // No file named after the design is left in the add-in's temp folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "Zennedex", "CalligraphyMaker"), name + "*"));
        }

        [Fact]
        public void InsertAnswersBitmapsAndEachError()
        {
            var bridge = NewBridge(new Application("CorelDRAW", "Version 24.5", 24));
            Assert.Equal("OK:bitmap · 60% of the page (new document)", bridge.InsertPng(OnePixelPng, "dot"));
            // Bad base64, an empty SVG and a failed import each come back as an ERR: answer, not
            // an exception.
            Assert.Equal("ERR:bad image data", bridge.InsertPng("not base64!", "dot"));
            Assert.Equal("ERR:empty design", bridge.InsertSvg("", "dot"));
            // The import's own message, not the one of the reflection call around it.
            Assert.Equal("ERR:not a PNG file", bridge.InsertPng(Convert.ToBase64String(Encoding.ASCII.GetBytes("hello")), "dot"));
        }

        [Fact]
        public void HostInfoReportsTheHostAndKeepsTheRestWhenAReadFails()
        {
            // The leading word is dropped from the version text, versionMajor comes as a number,
            // and docker is the Docker.Version constant.
            var info = Parse(NewBridge(new Application("CorelDRAW", "Version 24.5", 24)).HostInfo());
            Assert.Equal(new object[] { "CorelDRAW", "24.5", 24, Docker.Version },
                new[] { info["app"], info["version"], info["versionMajor"], info["docker"] });
            // A Version read that throws blanks only the version; app and versionMajor are still
            // reported.
            info = Parse(NewBridge(new NoVersion()).HostInfo());
            Assert.Equal(new object[] { "CorelDRAW", "", 24 }, new[] { info["app"], info["version"], info["versionMajor"] });
        }

        /// <summary>A host whose version cannot be read.</summary>
        public class NoVersion : Application
        {
            public NoVersion() : base("CorelDRAW", "Version 24.5", 24) { }
            public new string Version { get { throw new InvalidOperationException("no version"); } }
        }

        private const string OnePixelPng =
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        private static string Svg(string content)
        {
            // A fixed 100 by 50 canvas, whose aspect the expected sizes in the insert tests depend
            // on.
            return "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"100\" height=\"50\">" + content + "</svg>";
        }

        private static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// Binds port 0 to learn a free port and releases it at once, so the caller can bind it
        /// again.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
