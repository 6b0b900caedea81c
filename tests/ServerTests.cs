/*
 * Runs a real HttpServer on a free loopback port for each test and talks to it in raw HTTP through
 * Support.Request. The constructor starts the server with a fresh config and Dispose stops it, so
 * every fact has its own port and data folder. Two credentials are used. The config's token works
 * without an Origin and is logged as "starsza integracja". Session tokens starting with "s_" are
 * issued when a page POSTs a nonce to /session and are bound to that page's origin.
 * Origins.Canonical and IsAutomaticAllowed are called directly.
 */
using System;
using System.IO;
using Xunit;

namespace BridaVia.Tests
{
    // ------------------------------------------------------------------
    // Serwer na localhost, sesje stron i reguły origin
    // ------------------------------------------------------------------
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Each header ends in CRLF because it is pasted straight into the request head that
        /// Support.Request builds.
        /// </summary>
        private const string Panel = "Origin: https://panel.pelrilio.pl\r\n";
        private const string Nonce = "{\"nonce\": \"0123456789abcdef0123456789ABCDEF\"}";
        private readonly Config _config = Support.FreshConfig();
        private readonly HttpServer _server;

        public ServerTests()
        {
            _config.Port = Support.FreePort();
            _server = new HttpServer(_config);
            _server.Start();
        }

        public void Dispose() { _server.Stop(); }

        private int Send(string method, string path, string headers, string body, out string reply)
        {
            return Support.Request(_config.Port, method, path, headers, body, out reply);
        }

        /// <summary>
        /// Opens a session as the panel origin and returns its token. A second call from that
        /// origin gets the same token back.
        /// </summary>
        private string OpenSession()
        {
            string reply;
            Assert.Equal(200, Send("POST", "/session", Panel, Nonce, out reply));
            return Json.Parse(reply)["token"];
        }

        [Fact]
        public void StatusAnswersTheVersionOnlyWithAToken()
        {
            string reply;
            Assert.Equal(200, Send("GET", "/status", "X-Token: " + _config.Token + "\r\n", null, out reply));
            Assert.Equal(Updater.CurrentVersionText, Json.Parse(reply)["version"]);
            // A missing token and an unknown s_ token both give 401.
            Assert.Equal(401, Send("GET", "/status", "", null, out reply));
            Assert.Equal(401, Send("GET", "/status", "X-Token: s_nieznany\r\n" + Panel, null, out reply));
        }

        [Fact]
        public void APelrilioPageOpensASessionAndPrintsWithIt()
        {
            string reply, token = OpenSession();
            Assert.StartsWith("s_", token);
            Assert.Equal(token, OpenSession());
            // An origin outside pelrilio.pl is refused with 403 and gets no token.
            Assert.Equal(403, Send("POST", "/session", "Origin: https://example.com\r\n", Nonce, out reply));
            Assert.Equal(400, Send("POST", "/session", Panel, "{\"nonce\": \"123\"}", out reply));
            // The token only works from the origin that opened it. Another pelrilio.pl subdomain
            // still gets 401.
            Assert.Equal(401, Send("GET", "/status", "Origin: https://sklep.pelrilio.pl\r\nX-Token: " + token + "\r\n", null, out reply));
            // An OPTIONS preflight to /print gets 204 without any token.
            Assert.Equal(204, Send("OPTIONS", "/print", Panel, null, out reply));

            string[] before = Support.Jobs();
            string pdf = Convert.ToBase64String(Resources.TestPdf());
            // "%%%" is not valid base64, so the request is rejected with 400.
            Assert.Equal(400, Send("POST", "/print", Panel + "X-Token: " + token + "\r\n", "{\"format\": \"pdf\", \"data\": \"%%%\"}", out reply));
            Assert.Equal(200, Send("POST", "/print", Panel + "X-Token: " + token + "\r\n",
                "{\"format\": \"pdf\", \"data\": \"" + pdf + "\", \"printer\": \"" + Support.Printer + "\"}", out reply));
            // The reply names the printer the job went to.
            Assert.Equal(Support.Printer, Json.Parse(reply)["printer"]);
            Assert.Equal(Resources.TestPdf(), File.ReadAllBytes(Support.NewJobs(before, 1)[0]));
            // History records the session's origin as the source.
            Assert.Equal("https://panel.pelrilio.pl", PrintHistory.Read()[0]["source"]);
        }

        [Fact]
        public void AFailedPrintAnswers500AndRaisesTheError()
        {
            string reply, raised = null;
            // The Error handler keeps the message, and the error field in the 500 body must equal
            // it.
            _server.Error += delegate(string message) { raised = message; };
            Assert.Equal(500, Send("POST", "/print", "X-Token: " + _config.Token + "\r\n",
                "{\"format\": \"zpl\", \"data\": \"AAAA\"}", out reply));
            Assert.Equal(Json.Parse(reply)["error"], raised);
            // A request carrying only the config token and no Origin is logged with source
            // "starsza integracja".
            Assert.Equal("starsza integracja", PrintHistory.Read()[0]["source"]);
        }

        [Fact]
        public void DisconnectRefusesTheTokenUntilAutoConnectIsBackOn()
        {
            string reply, token = OpenSession();
            // Disconnect rejects existing session tokens, refuses new sessions with 403 and saves
            // AutoConnectEnabled as false.
            _server.Disconnect();
            Assert.Equal(401, Send("GET", "/status", Panel + "X-Token: " + token + "\r\n", null, out reply));
            Assert.Equal(403, Send("POST", "/session", Panel, Nonce, out reply));
            Assert.False(Config.Load().AutoConnectEnabled);
            _server.SetAutoConnectEnabled(true);
            // After auto-connect is enabled again, the page gets a new token rather than the old
            // one.
            Assert.NotEqual(token, OpenSession());
            // The same instance must restart, and the config token must still work afterwards.
            _server.Stop();
            _server.Start();
            Assert.Equal(200, Send("GET", "/status", "X-Token: " + _config.Token + "\r\n", null, out reply));
        }

        [Fact]
        public void OriginsAreCanonicalAndOnlyPelrilioOverHttpsIsAllowed()
        {
            // Scheme and host are lowercased and a default port is dropped (443 for https, 80 for
            // http). A port like 8080 is kept.
            Assert.Equal("https://panel.pelrilio.pl", Origins.Canonical("HTTPS://Panel.Pelrilio.PL:443"));
            Assert.Equal("http://localhost:8080", Origins.Canonical("http://localhost:8080"));
            Assert.Equal("http://localhost", Origins.Canonical("http://localhost:80"));
            // Any path, a lone trailing slash, a query or user info makes the origin invalid, and
            // so do a missing or non-http scheme, null and empty.
            foreach (string bad in new[] { null, "", "pelrilio.pl", "https://pelrilio.pl/", "https://pelrilio.pl/a",
                                           "https://pelrilio.pl?a=1", "https://ja@pelrilio.pl", "ftp://pelrilio.pl" })
                Assert.Null(Origins.Canonical(bad));
            // Automatic sessions need https, the default port and pelrilio.pl or one of its
            // subdomains. A look-alike name, pelrilio.pl as a prefix of another domain, plain http
            // or another port are refused.
            Assert.True(Origins.IsAutomaticAllowed("https://pelrilio.pl"));
            Assert.True(Origins.IsAutomaticAllowed("https://panel.pelrilio.pl:443"));
            foreach (string refused in new[] { "http://pelrilio.pl", "https://pelrilio.pl:8443", "https://evilpelrilio.pl",
                                               "https://pelrilio.pl.evil.com", "https://pelrilio.pl/", null })
                Assert.False(Origins.IsAutomaticAllowed(refused));
        }
    }
}
