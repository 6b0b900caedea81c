/*
 * Runs the built BridaVia.exe as a separate process to check its startup, then drives SettingsForm
 * and the Json helper inside the test process. The startup test writes a config.json holding a
 * free port and a known token into a temporary XDG_CONFIG_HOME. It polls /status until the server
 * answers, then starts a second copy on the same folder, which must exit while the first keeps
 * running. The settings test sets the form's private controls through reflection, clicks save and
 * reloads Config from disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BridaVia.Tests
{
    // ------------------------------------------------------------------
    // Start, ustawienia i JSON
    // ------------------------------------------------------------------
    public class ProgramTests
    {
        [Fact]
        public void ProgramStartsOnceServesItsPortAndLoadsItsSettings()
        {
            // A unique folder per run, so the launched process reads only this config.json. The
            // app looks in its BridaVia subfolder.
            string home = Path.Combine(Path.GetTempPath(), "bridavia-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "BridaVia"));
            int port = Support.FreePort();
            File.WriteAllText(Path.Combine(home, "BridaVia", "config.json"),
                "{\"port\": " + port + ", \"token\": \"t0ken\", \"autoUpdate\": false}");
            using (Process first = Start(home))
            {
                try
                {
                    string reply = "";
                    // Up to 100 tries 300 ms apart, about 30 seconds, for the process to start
                    // listening. Connection errors during startup are swallowed, and the loop
                    // stops once the body mentions version.
                    for (int i = 0; i < 100 && !reply.Contains("version"); i++)
                    {
                        System.Threading.Thread.Sleep(300);
                        try { Support.Request(port, "GET", "/status", "X-Token: t0ken\r\n", null, out reply); } catch { }
                    }
                    // The whole body is compared, so the reply must carry the version and nothing
                    // else.
                    Assert.Equal("{\"version\": \"" + Updater.CurrentVersionText + "\"}", reply);
                    using (Process second = Start(home))
                        Assert.True(second.WaitForExit(20000), "druga kopia programu nie zakończyła się");
                    Assert.False(first.HasExited);
                }
                finally { first.Kill(); }
            }
        }

        /// <summary>
        /// Starts the exe from the test output folder. When the tests themselves run on Mono, found
        /// by the Mono.Runtime type, it goes through the mono command; otherwise the exe is started
        /// directly.
        /// </summary>
        private static Process Start(string home)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BridaVia.exe");
            ProcessStartInfo psi = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo("mono", "\"" + exe + "\"") : new ProcessStartInfo(exe);
            // EnvironmentVariables only reaches the child when UseShellExecute is false.
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            return Process.Start(psi);
        }

        [Fact]
        public void SettingsSaveWritesTheChangedValuesToConfigJson()
        {
            Config config = Support.FreshConfig();
            using (SettingsForm form = new SettingsForm(config))
            {
                form.Show();
                // Support.Field reads private fields by name, so renaming a control field in
                // SettingsForm breaks this test.
                Support.Field<ComboBox>(form, "_printer").SelectedItem = Support.Printer;
                Support.Field<TextBox>(form, "_port").Text = "9333";
                Support.Field<CheckBox>(form, "_autoConnect").Checked = false;
                Support.Field<CheckBox>(form, "_saveFiles").Checked = true;
                Support.Field<TextBox>(form, "_keepDays").Text = "7";
                Support.Field<CheckBox>(form, "_autoUpdate").Checked = false;
                Support.Field<TextBox>(form, "_updateUrl").Text = "https://example.pl/latest.json";
                // Only the form's top-level controls are searched, by caption. The click must
                // close the dialog with DialogResult.OK.
                foreach (Control c in form.Controls)
                    if (c is Button && c.Text == "Zapisz") ((Button)c).PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            // Load reads from the XDG_CONFIG_HOME that FreshConfig set, so it sees what the form
            // wrote.
            Config saved = Config.Load();
            Assert.Equal(Support.Printer, saved.DefaultPrinter);
            Assert.Equal(9333, saved.Port);
            Assert.False(saved.AutoConnectEnabled);
            Assert.True(saved.HistorySaveFiles);
            Assert.Equal(7, saved.HistoryKeepDays);
            Assert.False(saved.AutoUpdate);
            Assert.Equal("https://example.pl/latest.json", saved.UpdateUrl);
            // The form never shows the token, and saving must keep it unchanged.
            Assert.Equal(config.Token, saved.Token);
        }

        [Fact]
        public void JsonReadsAFlatObjectWithEscapesAndRefusesNesting()
        {
            // Numbers and booleans come back as their text, and JSON null comes back as a null
            // value.
            var d = Json.Parse("{ \"version\" : \"1.6.0\", \"size\": 1234, \"beta\": true, \"notes\": null,\n" +
                               " \"url\": \"a\\/b \\\"c\\\" \\\\ \\u0105\\n\" }");
            Assert.Equal("1.6.0", d["version"]);
            Assert.Equal("1234", d["size"]);
            Assert.Equal("true", d["beta"]);
            Assert.Null(d["notes"]);
            Assert.Equal("a/b \"c\" \\ \u0105\n", d["url"]);
            // Writing the decoded value and parsing it again must give the same string.
            Assert.Equal(d["url"], Json.Parse(Json.Write("url", d["url"]))["url"]);
            // A nested object and a missing closing brace both raise FormatException.
            Assert.Throws<FormatException>(delegate { Json.Parse("{\"a\": {\"b\": 1}}"); });
            Assert.Throws<FormatException>(delegate { Json.Parse("{\"a\": \"b\""); });
        }
    }
}
