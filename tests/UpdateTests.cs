/*
 * Tests the update path through Updater and UpdateManager: reading a manifest, checking its RSA
 * signature, downloading with a SHA-256 check, and swapping the executable while keeping a backup.
 * Manifests are built by Manifest with Json.Write. The manual-check test serves each manifest once
 * through Support.ServeOnce and collects UpdateManager messages. The signature test makes its own
 * RSA key so it can pass the public key in. The download and swap tests work in a new temporary
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BridaVia.Tests
{
    // ------------------------------------------------------------------
    // Aktualizacje: sprawdzanie, podpis, pobieranie, podmiana plików
    // ------------------------------------------------------------------
    public class UpdateTests
    {
        /// <summary>
        /// A fixed 64-hex-digit hash. The download test relies on it not matching the test file's
        /// content.
        /// </summary>
        private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        private static string Manifest(string version, string url, string signature)
        {
            // The hash is uppercased here, yet the signature test signs the lowercase form and
            // still expects verification to pass, so hex case must not matter.
            return Json.Write("version", version, "url", url, "sha256", Hash.ToUpperInvariant(), "signature", signature, "size", 10);
        }

        [Fact]
        public void ManualCheckReportsTheNewestVersionAndRefusesABadSignature()
        {
            Config config = Support.FreshConfig();
            // Version 1.0.0 is not newer than the running build, so the reply is the up-to-date
            // message even though the signature AAAA is bogus.
            config.UpdateUrl = Support.ServeOnce(Manifest("1.0.0", "BridaVia.exe", "AAAA"));
            Assert.Equal("Masz najnowszą wersję (" + Updater.CurrentVersionText + ").", Check(config));

            // Version 99.0 is newer, so the signature is checked and fails. The failure also
            // becomes the newest print history entry.
            config.UpdateUrl = Support.ServeOnce(Manifest("99.0", "BridaVia.exe", "AAAA"));
            Assert.Contains("nieprawidłowy podpis", Check(config));
            Assert.Contains("nieprawidłowy podpis", PrintHistory.Read()[0]["result"]);
        }

        /// <summary>
        /// A manual check's outcome; messages come through the thread pool, so the progress note
        /// may come before or after it.
        /// </summary>
        private static string Check(Config config)
        {
            // A plain SynchronizationContext posts to the thread pool, so messages arrive on other
            // threads, and the BlockingCollection hands them to the test thread.
            UpdateManager updates = new UpdateManager(config, new HttpServer(config), new SynchronizationContext());
            BlockingCollection<string> said = new BlockingCollection<string>();
            updates.Message += delegate(string text, bool error) { said.Add(text); };
            updates.CheckNow();
            string reply;
            while (said.TryTake(out reply, 10000)) if (reply != "Sprawdzam aktualizacje...") return reply;
            return null;
        }

        [Fact]
        public void OnlyASignatureOfTheVersionAndHashWithTheKeyIsAccepted()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                // Signs the text that SignedText builds from the version and hash, using SHA-256
                // and the new key. Only the public part is exported for verification.
                byte[] text = Encoding.UTF8.GetBytes(Updater.SignedText("2.0.0", Hash));
                string signature = Convert.ToBase64String(rsa.SignData(text, CryptoConfig.MapNameToOID("SHA256")));
                string key = rsa.ToXmlString(false);
                Uri from = new Uri("https://pelrilio.pl/bridavia/latest.json");

                UpdateInfo info = Updater.ParseManifest(Manifest("2.0.0", "files/BridaVia.exe", signature), from);
                // A relative url is resolved against the manifest address: files/BridaVia.exe sits
                // under /bridavia/.
                Assert.Equal("https://pelrilio.pl/bridavia/files/BridaVia.exe", info.Url);
                Assert.Equal(new Version(2, 0, 0), info.Version);
                Assert.True(Updater.VerifySignature(info, key));
                // Without the test's key, the same signature must not verify.
                Assert.False(Updater.VerifySignature(info));
                // Changing the version to 2.0.1 breaks the signature because the version is part
                // of the signed text. A signature that is not base64 gives false rather than an
                // exception.
                Assert.False(Updater.VerifySignature(Updater.ParseManifest(Manifest("2.0.1", "a.exe", signature), from), key));
                Assert.False(Updater.VerifySignature(Updater.ParseManifest(Manifest("2.0.0", "a.exe", "nie-base64!"), from), key));
                // An absolute http url is refused with an exception, and so is a version that is
                // not numeric.
                Assert.Throws<Exception>(delegate { Updater.ParseManifest(Manifest("2.0.0", "http://pelrilio.pl/a.exe", signature), from); });
                Assert.Throws<Exception>(delegate { Updater.ParseManifest(Manifest("dwa", "a.exe", signature), from); });
            }
        }

        [Fact]
        public void DownloadWithAWrongSha256LeavesNoFile()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string source = Path.Combine(dir, "serwer.exe"), target = Path.Combine(dir, "BridaVia.nowa.exe");
            File.WriteAllText(source, "nowa wersja");
            // A file: URI lets Download read the local file, and the fixed Hash cannot match "nowa
            // wersja".
            UpdateInfo info = new UpdateInfo { Url = new Uri(source).AbsoluteUri, Sha256 = Hash };
            Exception e = Assert.Throws<Exception>(delegate { Updater.Download(info, target); });
            Assert.Contains("Suma kontrolna", e.Message);
            // After a checksum mismatch, neither the target nor its .part file may remain.
            Assert.False(File.Exists(target) || File.Exists(target + ".part"));

            // With the real checksum the download must land at the target path.
            info.Sha256 = Updater.Sha256File(source);
            Updater.Download(info, target);
            Assert.Equal("nowa wersja", File.ReadAllText(target));

            // A folder in the part file's place gives the access error of a folder that cannot be written.
            Directory.CreateDirectory(target + ".part");
            // Assert.Throws needs the exact type, so the access error must pass through unwrapped.
            Assert.Throws<UnauthorizedAccessException>(delegate { Updater.Download(info, target); });
        }

        [Fact]
        public void SwapPutsTheNewFileInPlaceAndRollbackBringsTheOldBack()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string exe = Path.Combine(dir, "BridaVia.exe"), staged = Path.Combine(dir, "BridaVia.nowa.exe"), backup = Path.Combine(dir, "BridaVia.old");
            File.WriteAllText(exe, "stara");
            File.WriteAllText(staged, "nowa");
            // After the swap, exe holds the new content, backup holds the old content and the
            // staged file is gone.
            Updater.SwapFiles(exe, staged, backup);
            Assert.Equal("nowa", File.ReadAllText(exe));
            Assert.Equal("stara", File.ReadAllText(backup));
            Assert.False(File.Exists(staged));
            // Rollback puts the backup back in place and removes it, leaving only exe in the
            // folder.
            Updater.Rollback(exe, backup);
            Assert.Equal("stara", File.ReadAllText(exe));
            Assert.Equal(new[] { exe }, Directory.GetFiles(dir));
        }
    }
}
