/*
 * Bridge is the COM-visible object that the panel's page script calls, and its instance methods
 * hand results back as text. Host details and design inserts go through the CorelAdapter. HTTP
 * requests and the sign-in loopback run in the background and send their answers to the page
 * through the post callback. Designs are written to a temporary file, imported, then deleted.
 * Downloads go to the user's Downloads folder under a name that does not clash with an existing
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// The object exposed to the panel's script; its public methods are
    /// callable from the page and return their results as text.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class Bridge
    {
        private readonly CorelAdapter _corel;
        private readonly Dispatcher _ui;
        /// <summary>
        /// Pushes a message to the page; both the background fetch task and the loopback use it to
        /// deliver results after the call has returned.
        /// </summary>
        private readonly Action<string> _post;
        /// <summary>
        /// A single instance per bridge, so CancelLoopback stops the same listener that
        /// StartLoopback opened.
        /// </summary>
        private readonly Loopback _loopback = new Loopback();

        /// <summary>
        /// app is the host application object the adapter works against.
        /// </summary>
        public Bridge(object app, Docker owner, Action<string> postToPage)
        {
            _corel = new CorelAdapter(app);
            _ui = owner.Dispatcher;
            _post = postToPage;
        }

        /// <summary>Client diagnostics folded into the shared log.</summary>
        public string Log(string line)
        {
            // Newlines are flattened so that each panel message stays on one log line, and a null
            // line is logged as empty.
            Zennedex.CalligraphyMaker.Log.Write("[panel] " + (line ?? "").Replace("\n", " "));
            return "ok";
        }

        /// <summary>Host identity as JSON.</summary>
        public string HostInfo()
        {
            try
            {
                return _corel.InfoJson();
            }
            catch (Exception e)
            {
                Zennedex.CalligraphyMaker.Log.Error("hostInfo", e);
                // The fallback keeps the same fields, with a blank version and major "0", so the
                // page can still read a host description.
                return Json.Obj("app", Json.Str("CorelDRAW"), "version", Json.Str(""),
                    "versionMajor", "0", "docker", Json.Str(Docker.Version));
            }
        }

        /// <summary>Open a URL in the default browser.</summary>
        public string OpenUrl(string url)
        {
            OpenInBrowser(url);
            return "ok";
        }

        /// <summary>
        /// Detached request so the call returns at once. The response comes
        /// back through the message channel as {type:"fetch", id, ...}.
        /// </summary>
        public string Fetch(string id, string method, string url, string headersJson, string body)
        {
            // The id is the only thing that lets the page match the later fetch message to this
            // request.
            if (string.IsNullOrEmpty(id)) return "missing id";
            Dictionary<string, string> headers;
            try
            {
                // Malformed headers are reported straight away, and no request is queued.
                headers = Json.ParseStringMap(headersJson);
            }
            catch (Exception e)
            {
                return "bad headers: " + e.Message;
            }
            // The task is not awaited, so "queued" returns before the request finishes.
            Task.Run(async () =>
            {
                var res = await Http.Send(method, url, headers, body).ConfigureAwait(false);
                // Substring(1) drops the opening brace of the response object, splicing its fields
                // after type and id: {"status":200} becomes
                // {"type":"fetch","id":"7","status":200}.
                _post("{\"type\":\"fetch\",\"id\":" + Json.Str(id) + "," + res.Substring(1));
            });
            return "queued";
        }

        /// <summary>Persist a named JSON store.</summary>
        public string WriteStore(string name, string json)
        {
            try { Store.Write(name, json); return "ok"; } catch (Exception e) { return "error: " + e.Message; }
        }

        /// <summary>Start the sign-in callback loopback; returns its port.</summary>
        public string StartLoopback(string state)
        {
            try
            {
                return _loopback.Start(state ?? "", _post).ToString();
            }
            catch (Exception e)
            {
                Zennedex.CalligraphyMaker.Log.Error("loopback start", e);
                // "0" tells the page the listener did not start.
                return "0";
            }
        }

        public string CancelLoopback()
        {
            _loopback.Stop();
            return "ok";
        }

        /// <summary>
        /// Insert the design as an SVG file imported into the document.
        /// </summary>
        public string InsertSvg(string svg, string name)
        {
            // An empty design is rejected before any file is touched; failures are returned with
            // an "ERR:" prefix.
            if (string.IsNullOrEmpty(svg)) return "ERR:empty design";
            return InsertBytes(System.Text.Encoding.UTF8.GetBytes(svg), "svg", name);
        }

        public string InsertPng(string pngBase64, string name)
        {
            byte[] bytes;
            try
            {
                // Null is treated as empty. Malformed base64 throws, and that becomes the bad
                // image error.
                bytes = Convert.FromBase64String(pngBase64 ?? "");
            }
            catch
            {
                return "ERR:bad image data";
            }
            return InsertBytes(bytes, "png", name);
        }

        private string InsertBytes(byte[] bytes, string ext, string name)
        {
            string file = null;
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "Zennedex", "CalligraphyMaker");
                Directory.CreateDirectory(dir);
                string safe = SafeFile(name, "design");
                // The millisecond timestamp keeps inserts made close together apart, e.g.
                // "My:Logo" becomes "My-Logo-" plus 17 digits plus ".svg".
                file = Path.Combine(dir, safe + "-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "." + ext);
                File.WriteAllBytes(file, bytes);
                return _corel.Insert(file, safe);
            }
            catch (Exception e)
            {
                Zennedex.CalligraphyMaker.Log.Error("insert " + ext, e);
                return "ERR:the design file could not be written";
            }
            finally
            {
                // The temporary file is removed whether the import succeeded or threw. file stays
                // null if the failure came before a path was built, and delete errors are ignored.
                if (file != null) try { File.Delete(file); } catch { }
            }
        }

        /// <summary>Save a file into the user's Downloads folder under a free name.</summary>
        public string SaveDownload(string filename, string base64)
        {
            // Nothing here is caught, so write or decode failures reach the caller.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            string ext = Path.GetExtension(filename ?? "");
            string safe = SafeFile(Path.GetFileNameWithoutExtension(filename ?? ""), "calligraphy");
            string path = Path.Combine(dir, safe + ext);
            // Numbering starts at 2: if "art.png" exists, it tries "art-2.png", then "art-3.png",
            // until a free name is found.
            for (int n = 2; File.Exists(path); n++)
            {
                path = Path.Combine(dir, safe + "-" + n + ext);
            }
            File.WriteAllBytes(path, Convert.FromBase64String(base64 ?? ""));
            return path;
        }

        private static string SafeFile(string s, string fallback)
        {
            // Null or whitespace-only names get the caller's fallback.
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            var chars = s.Trim().ToCharArray();
            var bad = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                // Each invalid character becomes '-' rather than being removed, so "a/b" becomes
                // "a-b".
                if (Array.IndexOf(bad, chars[i]) >= 0) chars[i] = '-';
            }
            string r = new string(chars);
            // The name is cut to 60 characters after trimming.
            return r.Length > 60 ? r.Substring(0, 60) : r;
        }

        /// <summary>
        /// Open a URL in the user's default browser. Only http/https URLs are opened.
        /// </summary>
        public static void OpenInBrowser(string url)
        {
            try
            {
                // Only http and https schemes, checked case-insensitively, are opened; anything
                // else returns silently.
                if (string.IsNullOrEmpty(url) ||
                    !(url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                      url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                // UseShellExecute lets the shell pick the default browser for the URL.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so OpenUrl reports "ok" even when nothing
                // opened.
                Zennedex.CalligraphyMaker.Log.Error("open url", e);
            }
        }
    }
}
