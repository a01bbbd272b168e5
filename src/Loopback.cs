/*
 * Waits on the loopback address for a sign-in redirect that carries a given state. Start binds a
 * TcpListener to a port the system picks and runs Accept on a pool thread, which gives each
 * connection its own Answer task. Answer reads the request line, answers 200 or 400, and for the
 * first match stops the listener and posts the query fields as one JSON message. Start, Stop and
 * Answer's match check each lock _gate, so they agree on which listener is live.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// The sign-in callback: listens on 127.0.0.1 for the browser's redirect that carries the
    /// state it was started with, and posts that redirect's query to the page.
    /// </summary>
    public class Loopback
    {
        /// <summary>
        /// Stop is called while Start or Answer already holds this lock; C# lock is reentrant on
        /// the same thread, so this does not deadlock.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// The live listener, or null; Answer compares its own listener to this one to refuse
        /// redirects to a listener already replaced or stopped.
        /// </summary>
        private TcpListener _listener;

        /// <summary>
        /// Listens on a port the system picks and returns it; one listening already is stopped first.
        /// </summary>
        public int Start(string state, Action<string> post)
        {
            lock (_gate)
            {
                Stop();
                // Port 0 lets the system choose a free port, which is read back below.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                _listener = listener;
                // Accept gets this listener rather than the field, so it keeps serving the one it
                // was started for even after Start runs again.
                Task.Run(() => Accept(listener, state, post));
                return ((IPEndPoint)listener.LocalEndpoint).Port;
            }
        }

        /// <summary>Stops listening; does nothing when nothing listens.</summary>
        public void Stop()
        {
            lock (_gate)
            {
                if (_listener == null) return;
                _listener.Stop();
                _listener = null;
            }
        }

        private void Accept(TcpListener listener, string state, Action<string> post)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                // A separate task per connection keeps an idle client from holding up the next
                // one.
                Task.Run(() => Answer(listener, client, state, post));
            }
        }

        private void Answer(TcpListener listener, TcpClient client, string state, Action<string> post)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Only the request line is used: "GET /callback?code=abc&state=s1 HTTP/1.1"
                    // splits into method, target and version, and a closed stream gives an empty
                    // line and no match.
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    // Reads through the headers up to the blank line before answering; any body is
                    // ignored.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    int q = request.Length > 1 && request[0] == "GET" ? request[1].IndexOf('?') : -1;
                    var query = Query(q < 0 ? "" : request[1].Substring(q + 1));
                    string got;
                    // The state must equal the one given to Start exactly; a query without state,
                    // or no query at all, is refused.
                    bool ours = q >= 0 && query.TryGetValue("state", out got) && got == state;
                    lock (_gate)
                    {
                        // Only the first matching redirect counts; it ends the listening.
                        ours = ours && _listener == listener;
                        if (ours) Stop();
                    }
                    Respond(stream, ours ? "200 OK" : "400 Bad Request", ours
                        ? "Sign-in is done. You can close this window."
                        : "This is not the sign-in callback.");
                    if (!ours) return;
                    // Example: query code=abc&state=s1 posts
                    // {"type":"loopback","code":"abc","state":"s1"}.
                    var fields = new List<string> { "type", Json.Str("loopback") };
                    foreach (var pair in query)
                    {
                        fields.Add(pair.Key);
                        fields.Add(Json.Str(pair.Value));
                    }
                    post(Json.Obj(fields.ToArray()));
                }
            }
            catch (Exception e)
            {
                Log.Error("loopback", e);
            }
        }

        private static Dictionary<string, string> Query(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string part in query.Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                // A part with no '=' maps to an empty value, and a repeated name keeps its last
                // value: a=1&a=2&b gives a=2 and b="".
                result[Decode(eq < 0 ? part : part.Substring(0, eq))] = eq < 0 ? "" : Decode(part.Substring(eq + 1));
            }
            return result;
        }

        private static string Decode(string s)
        {
            // '+' becomes a space before percent-decoding, so %2B still decodes to a plus.
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static void Respond(Stream stream, string status, string text)
        {
            byte[] page = Encoding.UTF8.GetBytes("<!DOCTYPE html><meta charset=\"utf-8\"><title>Calligraphy Maker</title><p>" + text + "</p>");
            // Content-Length is the UTF-8 byte count of the page, not the length of its text.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                + page.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(page, 0, page.Length);
        }
    }
}
