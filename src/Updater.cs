/*
 * Checks a JSON manifest for a newer build, verifies its RSA signature and SHA-256 hash, and
 * replaces the running executable in place. UpdateManager drives the flow: a timer or a user
 * request calls Run, which fetches and checks the manifest through Updater and then either stores
 * it as Pending or calls Install. Install downloads to a staged file, waits for printing to go
 * idle, and swaps the files under the print lock. It then stops the local HTTP server, releases
 * the single-instance hold, starts the new executable and polls its /status endpoint until it
 * reports the expected version. Otherwise it kills that process, rolls the files back and restores
 * the server and the instance hold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BridaVia
{
    public class UpdateManager : IDisposable
    {
        /// <summary>
        /// Passed to the relaunched executable followed by the old version text, for example
        /// "--po-aktualizacji 1.5.0".
        /// </summary>
        public const string UpdatedArg = "--po-aktualizacji";

        private readonly Config _config;
        private readonly HttpServer _server;
        private readonly SynchronizationContext _ui;
        private System.Threading.Timer _timer;
        /// <summary>
        /// 0 means idle and 1 means a check or install is running. It is swapped with
        /// Interlocked.Exchange, so the timer, CheckNow and InstallPending never run Run or Install
        /// at the same time.
        /// </summary>
        private int _busy;
        /// <summary>
        /// Version text whose new process failed to start. Automatic runs skip it, while manual
        /// checks still try it again.
        /// </summary>
        private string _failedVersion = "";

        /// <summary>
        /// Set only by an automatic run with AutoUpdate off, after the signature has passed. It is
        /// cleared when the server offers nothing newer.
        /// </summary>
        public UpdateInfo Pending { get; private set; }
        /// <summary>
        /// Receives the text and whether it is an error. Say posts it to the UI context.
        /// </summary>
        public event Action<string, bool> Message;

        public UpdateManager(Config config, HttpServer server, SynchronizationContext ui)
        {
            _config = config;
            _server = server;
            _ui = ui;
        }

        public void Start()
        {
            // The first check runs 120 s after Start and then every 6 hours. If the variable is
            // set but is not a number, TryParse leaves firstDelay at 0 and the first check fires
            // at once.
            int firstDelay = 120;
            string dbg = Environment.GetEnvironmentVariable("SYLETIX_UPDATE_DELAY_S");
            if (!string.IsNullOrEmpty(dbg)) int.TryParse(dbg, out firstDelay);
            _timer = new System.Threading.Timer(delegate { Run(false); }, null,
                TimeSpan.FromSeconds(firstDelay), TimeSpan.FromHours(6));
        }

        public void CheckNow()
        {
            // Runs on a thread-pool thread with manual=true, so progress and "up to date" messages
            // are shown and a previously failed version is retried.
            ThreadPool.QueueUserWorkItem(delegate { Run(true); });
        }

        public void InstallPending()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateInfo info = Pending;
                // With nothing pending, this falls back to a manual check, which installs any
                // newer signed version it finds.
                if (info == null) { Run(true); return; }
                // The signature was verified when Pending was set, so a free flag leads straight
                // to Install.
                if (Interlocked.Exchange(ref _busy, 1) == 1) return;
                try { Install(info, true); }
                catch (Exception ex) { Fail(info, ex, true); }
                finally { Interlocked.Exchange(ref _busy, 0); }
            });
        }

        private void Run(bool manual)
        {
            // Another check or install holds the flag. Only manual callers are told about it.
            if (Interlocked.Exchange(ref _busy, 1) == 1)
            {
                if (manual) Say("Sprawdzanie aktualizacji już trwa.", false);
                return;
            }

            UpdateInfo info = null;
            try
            {
                if (manual) Say("Sprawdzam aktualizacje...", false);
                info = Updater.Fetch(_config.UpdateUrl);

                // If the server offers the same or an older version, for example 1.5.0 while 1.5.1
                // runs, Pending is cleared and nothing else happens.
                if (info.Version <= Updater.CurrentVersion)
                {
                    Pending = null;
                    if (manual) Say("Masz najnowszą wersję (" + Updater.CurrentVersionText + ").", false);
                    return;
                }
                // Wersja, która już raz się nie uruchomiła, nie jest ponawiana automatycznie.
                if (!manual && info.VersionText == _failedVersion) return;

                // Podpis nie zgadza się? Program odrzuca taką wersję i zostaje na obecnej.
                if (!Updater.VerifySignature(info))
                    throw new Exception("Wersja " + info.VersionText + " na serwerze ma nieprawidłowy podpis - nie zostanie zainstalowana.");

                if (!_config.AutoUpdate && !manual)
                {
                    // Announces once per version: later timer ticks that find the same VersionText
                    // update Pending without showing the message again.
                    bool announce = Pending == null || Pending.VersionText != info.VersionText;
                    Pending = info;
                    if (announce) Say("Dostępna jest wersja " + info.VersionText + ". Kliknij tutaj, aby zainstalować.", false);
                    return;
                }
                Install(info, manual);
            }
            catch (Exception ex)
            {
                // info is still null if Fetch threw, so Fail receives no version pair.
                Fail(info, ex, manual);
            }
            finally
            {
                // Runs on every path, including the early returns, so the next check is not
                // blocked.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private void Fail(UpdateInfo info, Exception ex, bool manual)
        {
            // For example "1.5.0 → 1.5.1". It is empty when the manifest was never parsed.
            string versions = info != null ? Updater.CurrentVersionText + " → " + info.VersionText : "";
            // Brak internetu przy cichym sprawdzaniu nie trafia do dziennika.
            bool offline = ex is WebException;
            if (manual || !offline) PrintService.LogUpdate("BŁĄD", versions, ex.Message);
            // The user sees the error for manual runs, or once a manifest was read. Signature,
            // download and startup failures are therefore shown even when the run was automatic.
            if (manual || info != null) Say("Aktualizacja nie powiodła się: " + ex.Message, true);
        }

        private void Install(UpdateInfo info, bool manual)
        {
            // The staged and backup files sit next to the executable, so every later File.Move
            // stays inside the program folder.
            string exe = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(exe);
            string staged = Path.Combine(dir, "BridaVia.nowa.exe");
            string backup = Path.Combine(dir, "BridaVia.old");

            Say("Pobieram wersję " + info.VersionText + "...", false);
            // The access error from Download is rethrown as a message that names the folder.
            try { Updater.Download(info, staged); }
            catch (UnauthorizedAccessException) { throw new Exception("Brak prawa zapisu w folderze programu (" + dir + "). Przenieś plik programu np. do Dokumentów."); }

            // Nie ucinaj wydruku w połowie - poczekaj do 15 minut na zakończenie bieżącego zlecenia.
            DateTime koniec = DateTime.UtcNow.AddMinutes(15);
            while (PrintService.IdleFor < TimeSpan.FromSeconds(20) && DateTime.UtcNow < koniec) Thread.Sleep(2000);

            // The whole swap-and-verify step runs under PrintService.PrintLock. Printing code that
            // takes the same lock waits until the new process is confirmed or rolled back.
            lock (PrintService.PrintLock)
            {
                Updater.SwapFiles(exe, staged, backup);
                // Stops the local server so that the port answering /status can be served by the
                // new process.
                _server.Stop();

                // Send blocks until the UI thread has released the single-instance hold, so the
                // release happens before the new process is started.
                _ui.Send(delegate { Program.ReleaseSingleInstance(); }, null);

                bool ok = false;
                string why = "";
                Process proc = null;
                try
                {
                    // The new process receives UpdatedArg and the old version text, for example
                    // "--po-aktualizacji 1.5.0".
                    proc = Process.Start(CreateStartInfo(exe, UpdatedArg + " " + Updater.CurrentVersionText));
                    DateTime limit = DateTime.UtcNow.AddSeconds(45);
                    while (DateTime.UtcNow < limit)
                    {
                        Thread.Sleep(500);
                        // Polls every 500 ms for up to 45 s. Success requires the process on the
                        // configured port to report info.Version. An early exit stops the wait and
                        // records the exit code as the reason.
                        if (SameVersion(RespondingVersion(), info.Version)) { ok = true; break; }
                        if (proc.HasExited) { why = "nowa wersja zamknęła się przy starcie (kod " + proc.ExitCode + ")"; break; }
                    }
                    if (!ok && why.Length == 0) why = "nowa wersja nie odpowiedziała w ciągu 45 s";
                }
                catch (Exception ex) { why = ex.Message; }

                if (!ok)
                {
                    // Errors are ignored here because the process can exit between the check and
                    // Kill.
                    try { if (proc != null && !proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); } }
                    catch { }
                    // Recorded so automatic checks do not keep retrying a build that would not
                    // start.
                    _failedVersion = info.VersionText;
                    // Files are restored before the instance hold and server are taken back. The
                    // exception then reaches Fail through the caller's catch.
                    Updater.Rollback(exe, backup);
                    _ui.Send(delegate { Program.AcquireSingleInstance(); }, null);
                    _server.Start();
                    throw new Exception("przywrócono wersję " + Updater.CurrentVersionText + ", bo " + why);
                }
            }

            // Nowa wersja działa i obsługuje port - stara się zamyka.
            _ui.Post(delegate { Application.Exit(); }, null);
        }

        // Co działający serwer zgłasza pod swoim portem. Błąd (ktoś inny zajął port) = brak odpowiedzi.
        private string RespondingVersion()
        {
            try
            {
                // Sends the configured token in X-Token. The 2 s timeout bounds each poll, and
                // Proxy=null keeps the localhost request from going through a system proxy.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://localhost:" + _config.Port + "/status");
                req.Headers["X-Token"] = _config.Token;
                req.Timeout = 2000;
                req.KeepAlive = false;
                req.Proxy = null;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    string v;
                    // A missing or null "version" gives "", as does any exception. SameVersion
                    // rejects "".
                    return Json.Parse(reader.ReadToEnd()).TryGetValue("version", out v) && v != null ? v : "";
                }
            }
            catch { return ""; }
        }

        private static bool SameVersion(string text, Version expected)
        {
            Version v;
            if (!Version.TryParse(text, out v)) return false;
            return Normalize(v) == Normalize(expected);   // 1.5.1.0 i 1.5.1 to ta sama wersja
        }

        private static Version Normalize(Version v)
        {
            // Version stores missing parts as -1, so 1.5.1 has Revision -1 and would not equal
            // 1.5.1.0. Clamping both to 0 makes them compare equal.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        private static ProcessStartInfo CreateStartInfo(string exe, string args)
        {
            // Testy mogą uruchamiać nową wersję przez zastępczy program podany w zmiennej środowiskowej.
            // Normalnie zmienna nie jest ustawiona.
            string sub = Environment.GetEnvironmentVariable("SYLETIX_TEST_LAUNCHER");
            // With the variable set, the launcher is started instead and gets the quoted
            // executable path as its first argument.
            ProcessStartInfo psi = !string.IsNullOrEmpty(sub)
                ? new ProcessStartInfo(sub, "\"" + exe + "\" " + args)
                : new ProcessStartInfo(exe, args);
            // Starts the executable directly rather than through the shell.
            psi.UseShellExecute = false;
            return psi;
        }

        private void Say(string text, bool error)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null. Messages are dropped when there is no subscriber or no UI
            // context.
            Action<string, bool> handler = Message;
            if (handler != null && _ui != null)
                _ui.Post(delegate { handler(text, error); }, null);
        }

        public void Dispose()
        {
            // Stops further timer ticks. A check already running is not awaited.
            if (_timer != null) _timer.Dispose();
        }
    }

    public static class Updater
    {
        // Publiczny klucz weryfikacji aktualizacji. Program akceptuje tylko paczki,
        // których podpis zgadza się z tym kluczem.
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>lBg8rdS8kbEPMrSseC5dDbVy2JXHKLyRtYBNZl5UPgXD4DHLUq/+ditg2mLqVDx6vGbd8Oamsnp0DeH+8zEAAplnjVlDmllmUWi7aAPTOhFly0vY89LQDNiU25R3LtdBPDFvzE7FXFXQJOghnfuOvQ1X8ZJBaJOH6cqIo1blNCQFCOeibakBbFy67fsvf2ez3b5qT10kW0ayNUn/WmF29le7XKRCicClq/BhJlkAEQYfq+ZWRSFiwdZfAtlS0z54NF36dGZ/9H9CGkZPZJVOcCjZ/te2u7EF0qCPgS+srSGzE6Lfsw08iPkNMb8Rd0Hjp95zQfpYxJI29bhsUKNmchs9VWeyYNhy+t81yALTdrDw3TYkSYGZz3aNL4yp8y3Su1C/XdF9jM5KIG0g43L96Jl1LXF1AqFMH4wUuqjudvOTx+NBcRQKZ6iX0B+Pr7tmJpGQ2zORKvhSc7BNVubCPcmJpzCwcX4NvwBxWiFqkFGhpYb8NQ7cg4O6PZYQ4zo/</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// 50 MiB, that is 52,428,800 bytes. Downloads that are empty or larger are rejected.
        /// </summary>
        private const long MaxDownloadBytes = 50L * 1024 * 1024;

        public static Version CurrentVersion { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        public static string CurrentVersionText { get { return Format(CurrentVersion); } }

        public static string Format(Version v)
        {
            if (v == null) return "?";
            return v.Revision > 0 ? v.ToString(4) : v.ToString(3);
        }

        public static void EnableModernTls()
        {
            // Włącza nowsze wersje TLS, jeśli system je obsługuje.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // Each protocol has its own try, so if Tls13 throws on an older runtime the Tls12 flag
            // stays set.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { }
        }

        public static UpdateInfo Fetch(string manifestUrl)
        {
            Uri uri = RequireSecureUrl(manifestUrl);
            string json;
            using (WebClient wc = NewClient())
            {
                // Omija pamięć podręczną CDN/proxy.
                string separator = uri.Query.Length > 0 ? "&" : "?";
                // Appends t=<ticks>, with "&" when the URL already has a query and "?" otherwise,
                // so each request has a distinct URL.
                json = wc.DownloadString(uri.AbsoluteUri + separator + "t=" + DateTime.UtcNow.Ticks);
            }
            return ParseManifest(json, uri);
        }

        public static UpdateInfo ParseManifest(string json, Uri manifestUri)
        {
            Dictionary<string, string> d = Json.Parse(json);
            UpdateInfo info = new UpdateInfo();
            // Get returns "" for missing keys, so an absent version, hash or signature fails the
            // checks below. Size stays 0 when absent or not a number.
            info.VersionText = Get(d, "version").Trim();
            info.Sha256 = Get(d, "sha256").Trim().ToLowerInvariant();
            info.Signature = Get(d, "signature").Trim();
            info.Notes = Get(d, "notes");
            long size; long.TryParse(Get(d, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
            info.Size = size;

            if (!Version.TryParse(info.VersionText, out info.Version))
                throw new Exception("Plik latest.json ma nieprawidłowy numer wersji: \"" + info.VersionText + "\"");
            // Only the length is checked here, 64 hex digits for 32 bytes. The content is compared
            // with the downloaded file in Download.
            if (info.Sha256.Length != 64)
                throw new Exception("Plik latest.json nie zawiera poprawnej sumy sha256");
            if (info.Signature.Length == 0)
                throw new Exception("Plik latest.json nie zawiera podpisu");

            string url = Get(d, "url").Trim();
            if (url.Length == 0) throw new Exception("Plik latest.json nie zawiera adresu pliku (url)");
            Uri resolved = new Uri(manifestUri, url);   // względny adres jest rozwiązywany względem manifestu
            // The resolved file address must meet the same https rule as the manifest.
            RequireSecureUrl(resolved.AbsoluteUri);
            info.Url = resolved.AbsoluteUri;
            return info;
        }

        public static string SignedText(string versionText, string sha256)
        {
            // The signature covers the manifest's version text exactly as written, plus the
            // lowercased hash. For example "BridaVia\n1.5.1\n" followed by 64 hex digits. Changing
            // this layout breaks every existing signature.
            return "BridaVia\n" + versionText + "\n" + sha256.ToLowerInvariant();
        }

        public static bool VerifySignature(UpdateInfo info) { return VerifySignature(info, PublicKeyXml); }
        /// <summary>
        /// Returns false instead of throwing for a signature that is not base64, key XML that
        /// cannot be read, or an error during verification.
        /// </summary>
        public static bool VerifySignature(UpdateInfo info, string publicKeyXml)
        {
            byte[] sig;
            try { sig = Convert.FromBase64String(info.Signature); }
            catch { return false; }

            // The UTF-8 bytes of SignedText are hashed with SHA-256. VerifyHash then checks the
            // PKCS#1 v1.5 signature against that hash using the SHA-256 OID.
            byte[] text = Encoding.UTF8.GetBytes(SignedText(info.VersionText, info.Sha256));
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(text);

            RSACryptoServiceProvider rsa = CreateRsa();
            try
            {
                rsa.FromXmlString(publicKeyXml);
                return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), sig);
            }
            catch
            {
                return false;
            }
            finally
            {
                // Releases the provider's resources whether verification succeeded or failed.
                rsa.Clear();
            }
        }

        // Pobiera do "<targetPath>.part", sprawdza rozmiar i sumę SHA-256, dopiero potem podstawia.
        public static void Download(UpdateInfo info, string targetPath)
        {
            string part = targetPath + ".part";
            // Removes any leftover partial file before downloading again.
            TryDelete(part);
            using (WebClient wc = NewClient())
            {
                // WebClient wraps a folder that cannot be written in a WebException; the access
                // error itself is passed on, so the caller names the folder.
                try { wc.DownloadFile(info.Url, part); }
                catch (WebException ex) { if (ex.InnerException is UnauthorizedAccessException) throw ex.InnerException; throw; }
            }

            FileInfo fi = new FileInfo(part);
            // A zero-length or oversized file is deleted before the exception, so no .part file is
            // left behind.
            if (fi.Length == 0 || fi.Length > MaxDownloadBytes)
            {
                TryDelete(part);
                throw new Exception("Pobrany plik ma nieprawidłowy rozmiar (" + fi.Length + " B)");
            }
            // Sha256File returns lowercase hex, and ParseManifest lowercased the manifest hash, so
            // a plain string comparison is enough.
            string actual = Sha256File(part);
            if (actual != info.Sha256)
            {
                TryDelete(part);
                throw new Exception("Suma kontrolna pobranego pliku się nie zgadza - plik odrzucono");
            }
            // A staged file from an earlier run is removed first, because File.Move fails when the
            // target exists.
            TryDelete(targetPath);
            File.Move(part, targetPath);
        }

        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha.ComputeHash(fs);
                // BitConverter produces "AB-CD-..."; removing the dashes and lowercasing gives the
                // 64-character form used in the manifest.
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        // Gdy podstawienie nowego pliku się nie uda, przywracany jest poprzedni.
        public static void SwapFiles(string exePath, string stagedPath, string backupPath)
        {
            TryDelete(backupPath);
            // Stops before touching the executable if the old backup could not be removed, because
            // File.Move onto it would fail.
            if (File.Exists(backupPath))
                throw new Exception("Nie można usunąć poprzedniej kopii zapasowej: " + backupPath);
            // The current executable is renamed to the backup name, not overwritten.
            File.Move(exePath, backupPath);
            // If placing the staged file fails, the backup is moved back so an executable stays at
            // exePath.
            try { File.Move(stagedPath, exePath); }
            catch { File.Move(backupPath, exePath); throw; }
        }

        // Przywraca starą wersję, gdy nowa się nie uruchomiła.
        public static void Rollback(string exePath, string backupPath)
        {
            // Without a backup there is nothing to restore, and the files are left as they are.
            if (File.Exists(backupPath))
            {
                string wadliwa = exePath + ".nieudana";
                TryDelete(wadliwa);
                // The failed build is first moved aside so the backup can take its name. It is
                // deleted afterwards, and if deletion fails it stays with the .nieudana suffix.
                if (File.Exists(exePath)) File.Move(exePath, wadliwa);
                File.Move(backupPath, exePath);
                TryDelete(wadliwa);
            }
        }

        public static void TryDelete(string path)
        {
            // Errors are ignored. Callers that depend on the file being gone, such as SwapFiles,
            // check File.Exists themselves.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private static Uri RequireSecureUrl(string url)
        {
            Uri uri;
            // Null becomes "", and empty or relative addresses fail TryCreate with
            // UriKind.Absolute.
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri))
                throw new Exception("Nieprawidłowy adres aktualizacji: " + url);
            if (uri.Scheme == Uri.UriSchemeHttps) return uri;
            if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) return uri;   // wyłącznie testy
            throw new Exception("Adres aktualizacji musi zaczynać się od https://");
        }

        private static WebClient NewClient()
        {
            WebClient wc = new WebClient();
            wc.Encoding = Encoding.UTF8;
            // Sends a User-Agent such as "BridaVia/1.5.1".
            wc.Headers[HttpRequestHeader.UserAgent] = "BridaVia/" + CurrentVersionText;
            wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return wc;
        }

        private static RSACryptoServiceProvider CreateRsa()
        {
            // Dostawca PROV_RSA_AES obsługuje SHA-256; gdy jest niedostępny, używany jest domyślny.
            RSACryptoServiceProvider rsa;
            try
            {
                CspParameters csp = new CspParameters(24);   // PROV_RSA_AES
                // Uses an ephemeral key, so no key container is created or kept for the imported
                // public key.
                csp.Flags = CspProviderFlags.CreateEphemeralKey;
                rsa = new RSACryptoServiceProvider(csp);
            }
            catch
            {
                rsa = new RSACryptoServiceProvider();
            }
            // Keeps the imported key out of any persisted container.
            rsa.PersistKeyInCsp = false;
            return rsa;
        }

        private static string Get(Dictionary<string, string> m, string key)
        {
            // A missing key or a null value both give "", so callers can call Trim without a null
            // check.
            string v; return m.TryGetValue(key, out v) && v != null ? v : "";
        }
    }
}
