using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BridaVia
{
    // ------------------------------------------------------------------
    // Odpowiedź na prośbę strony o sesję
    // ------------------------------------------------------------------
    public sealed class SessionReply
    {
        public string Status;
        public string Token;
        public int ExpiresInSeconds;
        public int HttpStatus;
    }

    // ------------------------------------------------------------------
    // Origin stron: postać kanoniczna i strony Pelrilio
    // ------------------------------------------------------------------
    public static class Origins
    {
        private static readonly char[] NotInOrigin = { '/', '?', '#', '@', '\\' };

        /// <summary>
        /// "scheme://host[:port]" in lower case without the default port, for an absolute http or
        /// https origin with no path, query or user; null for anything else.
        /// </summary>
        public static string Canonical(string origin)
        {
            Uri uri;
            int authority = origin == null ? -1 : origin.IndexOf("://", StringComparison.Ordinal);
            if (authority < 0 || origin.IndexOfAny(NotInOrigin, authority + 3) >= 0) return null;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out uri) || uri.Host.Length == 0) return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            return uri.Scheme + "://" + uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? "" : ":" + uri.Port);
        }

        /// <summary>
        /// https://pelrilio.pl and its https subdomains, on the default port only.
        /// </summary>
        public static bool IsAutomaticAllowed(string origin)
        {
            string c = Canonical(origin);
            return c == "https://pelrilio.pl" || (c != null && c.StartsWith("https://", StringComparison.Ordinal)
                                                  && c.EndsWith(".pelrilio.pl", StringComparison.Ordinal));
        }
    }

    // ------------------------------------------------------------------
    // Serwer HTTP na localhost dla stron Pelrilio i starszej integracji
    // ------------------------------------------------------------------
    public class HttpServer
    {
        private const string LegacySource = "starsza integracja";
        private readonly Config _config;
        private readonly SessionAccess _sessions;
        private TcpListener _listener;

        public event Action<string> Error;

        public HttpServer(Config config)
        {
            _config = config;
            _sessions = new SessionAccess(delegate { return config.AutoConnectEnabled; });
        }

        public void Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, _config.Port);
            listener.Start();
            _listener = listener;
            Thread accept = new Thread(delegate () { Accept(listener); });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            TcpListener listener = _listener;
            _listener = null;
            if (listener != null) listener.Stop();
        }

        /// <summary>
        /// Revokes every session and withdraws the trust, so that no page connects again until
        /// auto-connect is switched back on.
        /// </summary>
        public void Disconnect()
        {
            _sessions.RevokeAll();
            _config.ClearTrustedOrigins();
        }

        public void SetAutoConnectEnabled(bool enabled) { _config.SetAutoConnectEnabled(enabled); }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                // Stop() closes the listener, which ends the wait with an exception.
                try { client = listener.AcceptTcpClient(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 15000;
                    client.SendTimeout = 15000;
                    NetworkStream stream = client.GetStream();
                    string[] request = (ReadLine(stream) ?? "").Split(' ');
                    if (request.Length < 2) return;
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    byte[] body = new byte[Number(Json.Value(headers, "Content-Length"))];
                    for (int read = 0, n; read < body.Length; read += n)
                        if ((n = stream.Read(body, read, body.Length - read)) == 0) throw new IOException("Połączenie przerwane");

                    string origin = Json.Value(headers, "Origin");
                    string allowed = Origins.IsAutomaticAllowed(origin) ? origin : null;
                    string json;
                    int status = Handle(request[0], request[1].Split('?')[0], origin, Json.Value(headers, "X-Token"), body, out json);
                    Send(stream, status, json, allowed, request[0] == "OPTIONS" && status == 204);
                }
                catch (Exception ex)
                {
                    PrintHistory.Add("serwer", "", "", "BŁĄD: " + ex.Message, null);
                }
            }
        }

        private int Handle(string method, string path, string origin, string token, byte[] body, out string json)
        {
            json = null;
            if (method == "OPTIONS") return Origins.IsAutomaticAllowed(origin) ? 204 : 403;
            Dictionary<string, string> request = ParseBody(body);
            if (method == "POST" && path == "/session")
            {
                SessionReply reply = _sessions.Open(origin, Json.Value(request, "nonce"));
                json = reply.Token == null ? Json.Write("status", reply.Status)
                    : Json.Write("status", reply.Status, "token", reply.Token, "expiresIn", reply.ExpiresInSeconds);
                return reply.HttpStatus;
            }
            bool status = method == "GET" && path == "/status";
            if (!status && !(method == "POST" && path == "/print"))
            {
                json = Json.Write("error", "Nieznany adres: " + method + " " + path);
                return 404;
            }
            // The legacy integration shows its fixed token; a page shows the session token it got
            // for its own origin.
            bool legacy = !string.IsNullOrEmpty(token) && token == _config.Token;
            if (!legacy && !_sessions.Validate(origin, token))
            {
                json = Json.Write("error", "Brak dostępu: nieprawidłowy lub wygasły token");
                return 401;
            }
            if (status)
            {
                json = Json.Write("version", Updater.CurrentVersionText);
                return 200;
            }
            return Print(request, Origins.Canonical(origin) ?? LegacySource, out json);
        }

        private int Print(Dictionary<string, string> request, string source, out string json)
        {
            byte[] data = null;
            try { data = Convert.FromBase64String(Json.Value(request, "data")); } catch { }
            string copiesText = Json.Value(request, "copies");
            int copies = copiesText == null ? 1 : Number(copiesText);
            if (data == null || data.Length == 0 || copies < 1)
            {
                json = Json.Write("error", "Nieprawidłowe zlecenie druku: potrzebne są format, dane w base64 i liczba kopii od 1");
                return 400;
            }
            try
            {
                string printer = PrintService.Print(_config, Json.Value(request, "format"), data,
                    Json.Value(request, "printer"), copies, Json.Value(request, "title"), source);
                json = Json.Write("status", "printed", "printer", printer);
                return 200;
            }
            catch (Exception ex)
            {
                Action<string> handler = Error;
                if (handler != null) handler(ex.Message);
                json = Json.Write("error", ex.Message);
                return 500;
            }
        }

        private static void Send(Stream stream, int status, string json, string allowedOrigin, bool preflight)
        {
            byte[] body = Encoding.UTF8.GetBytes(json ?? "");
            StringBuilder head = new StringBuilder("HTTP/1.1 " + status + " " + (HttpStatusCode)status + "\r\n");
            if (json != null) head.Append("Content-Type: application/json; charset=utf-8\r\n");
            head.Append("Content-Length: " + body.Length + "\r\nConnection: close\r\n");
            if (allowedOrigin != null) head.Append("Access-Control-Allow-Origin: " + allowedOrigin + "\r\nVary: Origin\r\n");
            if (preflight) head.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                                       "Access-Control-Allow-Headers: Content-Type, X-Token\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Reads one header line byte by byte, so that the body stays in the stream.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') sb.Append((char)b);
            return b < 0 && sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// A body that is not a flat JSON object reads as an empty request.
        /// </summary>
        private static Dictionary<string, string> ParseBody(byte[] body)
        {
            try { return Json.Parse(Encoding.UTF8.GetString(body)); }
            catch (FormatException) { return new Dictionary<string, string>(); }
        }

        private static int Number(string text)
        {
            int n; return int.TryParse(text, out n) ? n : 0;
        }
    }
}
