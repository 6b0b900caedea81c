/*
 * Issues short-lived per-origin session tokens, and provides the settings dialog and
 * notification-area icon of a printing program. SessionAccess keeps two dictionaries under one
 * lock: one maps tokens to sessions, the other maps origin-plus-nonce keys to tokens, so a
 * repeated request reuses its token. Every Open and Validate first applies the policy revision and
 * the enabled switch, then drops expired sessions. SettingsForm loads Config into controls, and on
 * save validates the update address, writes the values back, persists them and updates the Windows
 * Run entry. TrayIcon builds the menu, runs test prints on pool threads and posts the results back
 * to the UI context it captured, throttling repeated balloon messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BridaVia
{
    // ------------------------------------------------------------------
    // Dostęp per strona. Token sesji jest wydawany wyłącznie dozwolonemu
    // origin. Wygasa po 5 min, ma limit, a odłączenie unieważnia go
    // natychmiast.
    // ------------------------------------------------------------------
    public sealed class SessionAccess
    {
        /// <summary>
        /// Holds one issued token's state: the canonical origin it is bound to, the
        /// origin-plus-nonce key that maps back to it in _nonceTokens, and the UTC instant after
        /// which Cleanup drops it.
        /// </summary>
        private sealed class Session
        {
            public string Origin;
            public string NonceKey;
            public DateTime Expires;
        }

        private readonly Func<bool> _enabled;
        private readonly Func<DateTime> _now;
        private readonly Func<long> _policyRevision;
        private readonly object _gate = new object();
        /// <summary>
        /// Maps each token to its session; ordinal comparison means a token must match exactly,
        /// including case.
        /// </summary>
        private readonly Dictionary<string, Session> _sessions =
            new Dictionary<string, Session>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each origin-plus-nonce key to its token and is kept in step with _sessions, so
        /// every entry points at a live session; ClearSessions and Cleanup always remove from both
        /// maps together.
        /// </summary>
        private readonly Dictionary<string, string> _nonceTokens =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at long.MinValue so the first ApplyPolicy call always sees a changed revision,
        /// clears the still-empty store and records the current revision.
        /// </summary>
        private long _knownRevision = long.MinValue;

        /// <summary>
        /// Only autoConnectEnabled is required; the clock defaults to DateTime.UtcNow and the
        /// revision source to a constant 0, so without a revision source no revision change ever
        /// clears sessions.
        /// </summary>
        public SessionAccess(
            Func<bool> autoConnectEnabled,
            Func<DateTime> utcNow = null,
            Func<long> policyRevision = null)
        {
            if (autoConnectEnabled == null) throw new ArgumentNullException("autoConnectEnabled");
            _enabled = autoConnectEnabled;
            _now = utcNow ?? delegate { return DateTime.UtcNow; };
            _policyRevision = policyRevision ?? delegate { return 0L; };
        }

        /// <summary>
        /// Checks origin and nonce outside the lock and answers 400 for a malformed origin or
        /// nonce, 403 for an origin that is not allowed or a disabled switch, and 429 at 128 live
        /// sessions; otherwise it approves with a token valid for 300 seconds.
        /// </summary>
        public SessionReply Open(string origin, string nonce)
        {
            string canonical = Origins.Canonical(origin);
            if (canonical == null || !ValidNonce(nonce)) return Reply("denied", 400);
            if (!Origins.IsAutomaticAllowed(canonical)) return Reply("denied", 403);
            lock (_gate)
            {
                // Runs before cleanup and lookup, so a disabled switch or a new revision empties
                // the store before any existing token could be handed out.
                if (!ApplyPolicy()) return Reply("denied", 403);
                DateTime now = _now();
                Cleanup(now);
                // The newline keeps origin and nonce apart in the key; a valid nonce is hex-only,
                // so it cannot contain the separator.
                string nonceKey = canonical + "\n" + nonce;
                string existingToken;
                // Repeating Open with the same origin and nonce returns the token already issued,
                // without extending its expiry and without taking a new slot.
                if (_nonceTokens.TryGetValue(nonceKey, out existingToken))
                {
                    Session existing = _sessions[existingToken];
                    // Remaining lifetime is truncated to whole seconds and floored at 1, so a
                    // session with 0.4 s left reports 1 rather than 0; Cleanup has already removed
                    // sessions at or past expiry.
                    return new SessionReply {
                        Status = "approved", Token = existingToken,
                        ExpiresInSeconds = Math.Max(1, (int)(existing.Expires - now).TotalSeconds),
                        HttpStatus = 200
                    };
                }
                // The cap counts live sessions after cleanup; the 129th distinct request is
                // refused with 429 until one expires or everything is revoked.
                if (_sessions.Count >= 128) return Reply("busy", 429);
                // 32 random bytes give 64 hex characters, so a token is 66 characters long
                // including the prefix.
                string token = "s_" + RandomHex();
                _sessions.Add(token, new Session { Origin = canonical,
                    NonceKey = nonceKey, Expires = now.AddSeconds(300) });
                _nonceTokens.Add(nonceKey, token);
                return new SessionReply {
                    Status = "approved", Token = token, ExpiresInSeconds = 300, HttpStatus = 200
                };
            }
        }

        /// <summary>
        /// Returns true only when the token names a live session bound to the same canonical
        /// origin; a token issued to one origin fails for any other, and a disabled switch or a
        /// revision change invalidates every token at once.
        /// </summary>
        public bool Validate(string origin, string token)
        {
            string canonical = Origins.Canonical(origin);
            if (canonical == null || !Origins.IsAutomaticAllowed(canonical) || string.IsNullOrEmpty(token)) return false;
            lock (_gate)
            {
                if (!ApplyPolicy()) return false;
                Cleanup(_now());
                Session s;
                return _sessions.TryGetValue(token, out s) && s.Origin == canonical;
            }
        }

        /// <summary>
        /// Empties both maps, so every issued token fails its next Validate.
        /// </summary>
        public void RevokeAll() { lock (_gate) ClearSessions(); }

        /// <summary>
        /// Returns whether sessions may exist at all; a revision change empties the store once, and
        /// a disabled switch empties it on every call for as long as it stays off.
        /// </summary>
        private bool ApplyPolicy()
        {
            long revision = _policyRevision();
            if (revision != _knownRevision)
            {
                ClearSessions();
                _knownRevision = revision;
            }
            if (_enabled()) return true;
            ClearSessions();
            return false;
        }

        private void ClearSessions()
        {
            _sessions.Clear();
            _nonceTokens.Clear();
        }

        /// <summary>
        /// Expired keys are collected first because a Dictionary cannot be modified while it is
        /// being enumerated; each removal also drops the matching nonce key.
        /// </summary>
        private void Cleanup(DateTime now)
        {
            List<string> expired = new List<string>();
            foreach (var pair in _sessions) if (pair.Value.Expires <= now) expired.Add(pair.Key);
            foreach (string token in expired)
            {
                _nonceTokens.Remove(_sessions[token].NonceKey);
                _sessions.Remove(token);
            }
        }

        /// <summary>
        /// Accepts 32 to 64 hex digits in either case; case is kept, so the same digits in another
        /// case form a different nonce key.
        /// </summary>
        private static bool ValidNonce(string nonce)
        {
            if (nonce == null || nonce.Length < 32 || nonce.Length > 64) return false;
            foreach (char c in nonce)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) return false;
            return true;
        }

        internal static string RandomHex()
        {
            byte[] bytes = new byte[32];
            // Uses the cryptographic generator; BitConverter yields pairs such as "0A-FF", so
            // stripping dashes and lowering case gives 64 lowercase hex characters.
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Denial replies carry only a status and an HTTP code; Token stays unset.
        /// </summary>
        private static SessionReply Reply(string status, int httpStatus)
        {
            return new SessionReply { Status = status, HttpStatus = httpStatus };
        }
    }

    // ------------------------------------------------------------------
    // Okno ustawień
    // ------------------------------------------------------------------
    public class SettingsForm : Form
    {
        /// <summary>
        /// Edited only in Apply, so Cancel leaves it untouched apart from what the disconnect
        /// button does immediately.
        /// </summary>
        private readonly Config _config;
        /// <summary>
        /// Per-user Windows Run key; a value named RunValue holding the quoted executable path
        /// starts the program at logon.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "BridaVia";

        private readonly ComboBox _printer = new ComboBox();
        private readonly TextBox _port = new TextBox();
        private readonly CheckBox _autostart = new CheckBox();
        private readonly CheckBox _autoConnect = new CheckBox();
        private readonly CheckBox _saveFiles = new CheckBox();
        private readonly TextBox _keepDays = new TextBox();
        private readonly CheckBox _autoUpdate = new CheckBox();
        private readonly TextBox _updateUrl = new TextBox();

        /// <summary>
        /// Lays controls out top to bottom with a running y that each section advances past its
        /// last control plus a gap; the client size is computed from the final y.
        /// </summary>
        public SettingsForm(Config config)
        {
            _config = config;
            this.AutoScaleMode = AutoScaleMode.None;
            this.Text = "Pelrilio printer – ustawienia";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = Dpi.UiFont(9f);
            try { this.Icon = Resources.AppIcon(SystemInformation.IconSize.Width); } catch { }

            int left = Dpi.S(12f);
            int fieldWidth = Dpi.S(496f);
            int gap = Dpi.S(12f);
            int y = Dpi.S(12f);

            y = AddLabel("Program łączy się automatycznie z panelem Pelrilio.", y, false);
            y = AddLabel("Drukarka i ustawienia należą do tego komputera.", y, true);
            y += gap;

            // Drukarka
            y = AddLabel("Drukarka etykiet:", y, false);
            // Index 0 is a placeholder for the Windows default printer, which SelectedPrinter
            // turns into an empty string.
            _printer.DropDownStyle = ComboBoxStyle.DropDownList;
            _printer.Items.Add("(domyślna drukarka Windows)");
            foreach (string p in PrinterSettings.InstalledPrinters) _printer.Items.Add(p);
            _printer.SelectedIndex = 0;
            // With no saved printer and exactly one installed printer (the placeholder plus one
            // item), that printer is preselected; a saved printer missing from the list leaves the
            // placeholder selected.
            if (string.IsNullOrEmpty(config.DefaultPrinter) && _printer.Items.Count == 2)
                _printer.SelectedIndex = 1;
            if (!string.IsNullOrEmpty(config.DefaultPrinter))
            {
                int i = _printer.Items.IndexOf(config.DefaultPrinter);
                if (i >= 0) _printer.SelectedIndex = i;
            }
            Controls.Add(_printer);
            _printer.SetBounds(left, y + Dpi.S(2f), fieldWidth, _printer.Height);
            y = _printer.Bottom + gap;

            // Port
            y = AddLabel("Port (po zmianie uruchom program ponownie):", y, false);
            // Apply ignores a non-numeric or out-of-range port and keeps the previous value.
            _port.Text = config.Port.ToString();
            Controls.Add(_port);
            _port.SetBounds(left, y + Dpi.S(2f), Dpi.S(100f), _port.Height);
            y = _port.Bottom + gap;

            _autoConnect.AutoSize = true;
            _autoConnect.Text = "Łącz automatycznie ze stronami Pelrilio";
            _autoConnect.Checked = config.AutoConnectEnabled;
            Controls.Add(_autoConnect);
            _autoConnect.Location = new Point(left, y);
            _autoConnect.Size = _autoConnect.PreferredSize;
            y = _autoConnect.Bottom + Dpi.S(10f);

            Button disconnect = new Button { Text = "Odłącz wszystkie połączenia" };
            disconnect.SetBounds(left, y, Dpi.S(245f), ButtonHeight());
            // Acts at once, not on save: with a running server it disconnects through it,
            // otherwise it clears trusted origins in the config; the checkbox is then unchecked so
            // a later save does not turn auto-connect back on.
            disconnect.Click += delegate {
                try {
                    if (Program.Server != null) Program.Server.Disconnect(); else config.ClearTrustedOrigins();
                    _autoConnect.Checked = false;
                    disconnect.Text = "Automatyczne łączenie wyłączone";
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, "Pelrilio printer",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            Controls.Add(disconnect);
            y = disconnect.Bottom + Dpi.S(16f);

            // Autostart
            _autostart.AutoSize = true;
            _autostart.Text = "Uruchamiaj automatycznie przy starcie Windows";
            // Reads the actual registry state rather than the config, so the box reflects the Run
            // entry as it is.
            _autostart.Checked = IsAutostartEnabled();
            Controls.Add(_autostart);
            _autostart.Location = new Point(left, y);
            _autostart.Size = _autostart.PreferredSize;
            y = _autostart.Bottom + Dpi.S(10f);

            // Kopie plików - historia wydruków
            _saveFiles.AutoSize = true;
            _saveFiles.Text = "Zapisuj kopie drukowanych plików przez";
            _saveFiles.Checked = config.HistorySaveFiles;
            // The days field is editable only while saving copies is on.
            _saveFiles.CheckedChanged += delegate { _keepDays.Enabled = _saveFiles.Checked; };
            Controls.Add(_saveFiles);
            _saveFiles.Location = new Point(left, y);
            _saveFiles.Size = _saveFiles.PreferredSize;

            _keepDays.Text = config.HistoryKeepDays.ToString();
            _keepDays.Enabled = config.HistorySaveFiles;
            _keepDays.TextAlign = HorizontalAlignment.Center;
            Controls.Add(_keepDays);
            // The days field and its label sit to the right of the checkbox, centred vertically on
            // it; the next row starts below whichever is taller.
            _keepDays.SetBounds(_saveFiles.Right + Dpi.S(6f),
                                _saveFiles.Top + (_saveFiles.Height - _keepDays.Height) / 2, Dpi.S(46f), _keepDays.Height);

            Label dniLabel = new Label { AutoSize = true, Text = "dni" };
            Controls.Add(dniLabel);
            dniLabel.Size = dniLabel.PreferredSize;
            dniLabel.Location = new Point(_keepDays.Right + Dpi.S(6f),
                                          _saveFiles.Top + (_saveFiles.Height - dniLabel.Height) / 2);
            y = Math.Max(_saveFiles.Bottom, _keepDays.Bottom) + Dpi.S(10f);

            // Aktualizacje
            Button checkNow = new Button { Text = "Sprawdź aktualizacje" };
            int checkWidth = Dpi.S(160f); int checkHeight = ButtonHeight();
            _autoUpdate.AutoSize = true;
            _autoUpdate.Text = "Aktualizuj automatycznie (wersja " + Updater.CurrentVersionText + ")";
            _autoUpdate.Checked = config.AutoUpdate;
            Controls.Add(_autoUpdate);
            _autoUpdate.Size = _autoUpdate.PreferredSize;
            // The checkbox is centred vertically on the button height, and the button is
            // right-aligned to the field width.
            _autoUpdate.Location = new Point(left, y + (checkHeight - _autoUpdate.Height) / 2);
            checkNow.SetBounds(left + fieldWidth - checkWidth, y, checkWidth, checkHeight);
            checkNow.Click += delegate {
                // Without an update manager the check cannot run here, so the user is told
                // instead.
                if (Program.Updates != null) Program.Updates.CheckNow();
                else MessageBox.Show(this, "Aktualizacje będą dostępne po zamknięciu tego okna.", "Pelrilio printer");
            };
            Controls.Add(checkNow);
            y = Math.Max(_autoUpdate.Bottom, checkNow.Bottom) + Dpi.S(10f);

            y = AddLabel("Adres, z którego program sprawdza aktualizacje:", y, false);
            _updateUrl.Text = config.UpdateUrl;
            Controls.Add(_updateUrl);
            _updateUrl.SetBounds(left, y + Dpi.S(2f), fieldWidth, _updateUrl.Height);
            y = _updateUrl.Bottom + Dpi.S(20f);

            // Przyciski
            int buttonH = ButtonHeight();
            Button test = new Button();
            test.Text = "Wydruk testowy";
            test.SetBounds(left, y, Dpi.S(130f), buttonH);
            test.Click += delegate { TestPrint(); };
            Controls.Add(test);

            Button history = new Button();
            history.Text = "Historia wydruków";
            history.SetBounds(test.Right + Dpi.S(8f), y, Dpi.S(140f), buttonH);
            // Opened modally over this dialog and disposed when closed.
            history.Click += delegate { using (var h = new HistoryForm(_config)) h.ShowDialog(this); };
            Controls.Add(history);

            Button cancel = new Button();
            cancel.Text = "Anuluj";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(left + fieldWidth - Dpi.S(90f), y, Dpi.S(90f), buttonH);
            Controls.Add(cancel);

            Button save = new Button();
            save.Text = "Zapisz";
            save.SetBounds(cancel.Left - Dpi.S(8f) - Dpi.S(90f), y, Dpi.S(90f), buttonH);
            save.Click += delegate {
                // Apply returns false for an invalid update address or a failed save, which keeps
                // the dialog open.
                if (Apply()) { this.DialogResult = DialogResult.OK; this.Close(); }
            };
            Controls.Add(save);

            // Enter runs Save and therefore validation; Escape closes with Cancel and writes
            // nothing.
            this.AcceptButton = save;
            this.CancelButton = cancel;
            this.ClientSize = new Size(left + fieldWidth + left, y + buttonH + gap);
        }

        /// <summary>
        /// Adds a wrapping label at the left margin, grey when hint is set, and returns the y just
        /// below it for the next control.
        /// </summary>
        private int AddLabel(string text, int y, bool hint)
        {
            Label l = new Label();
            l.AutoSize = true;
            l.MaximumSize = new Size(Dpi.S(496f), 0);
            l.Text = text;
            if (hint) l.ForeColor = SystemColors.GrayText;
            Controls.Add(l);
            l.Location = new Point(Dpi.S(12f), y);
            l.Size = l.PreferredSize;
            return l.Bottom + Dpi.S(1f);
        }

        private int LinesHeight(int lines)
        {
            return this.Font.Height * lines + Dpi.S(8f);
        }

        /// <summary>
        /// Buttons have a fixed minimum height but grow with the font height.
        /// </summary>
        private int ButtonHeight()
        {
            return Math.Max(Dpi.S(30f), this.Font.Height + Dpi.S(12f));
        }

        /// <summary>
        /// An empty string stands for the Windows default printer.
        /// </summary>
        private string SelectedPrinter()
        {
            return _printer.SelectedIndex > 0 ? _printer.SelectedItem.ToString() : "";
        }

        /// <summary>
        /// Resolves the printer on the UI thread before queuing, because the combo box must not be
        /// read from a pool thread; the print itself runs off the UI thread under a wait cursor.
        /// </summary>
        private void TestPrint()
        {
            string printer = _config.PrinterOrDefault(SelectedPrinter());
            this.Cursor = Cursors.WaitCursor;
            ThreadPool.QueueUserWorkItem(delegate {
                string error = null;
                try { PrintService.PrintTest(_config, printer, "ustawienia"); }
                catch (Exception ex) { error = ex.Message; }
                try {
                    // If the form was closed before the print finished, BeginInvoke throws and the
                    // empty catch drops the result.
                    this.BeginInvoke((MethodInvoker)delegate {
                        this.Cursor = Cursors.Default;
                        if (error == null)
                            MessageBox.Show(this, "Wysłano wydruk testowy na: " + printer, "Pelrilio printer",
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        else
                            MessageBox.Show(this, error, "Pelrilio printer – błąd",
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                } catch { }
            });
        }

        private bool Apply()
        {
            // Adres aktualizacji musi być https (albo http dla localhost).
            string url = _updateUrl.Text.Trim();
            Uri parsed;
            // Requires https, with plain http allowed only for a loopback host; an http address on
            // any other host fails, and nothing is written.
            bool urlOk = Uri.TryCreate(url, UriKind.Absolute, out parsed)
                         && (parsed.Scheme == Uri.UriSchemeHttps
                             || (parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback));
            if (!urlOk)
            {
                MessageBox.Show(this, "Adres aktualizacji musi zaczynać się od https:// " +
                    "(adres localhost może być http://).\r\n\r\nWpisano: " + url, "Pelrilio printer",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _updateUrl.Focus();
                return false;
            }
            _config.DefaultPrinter = SelectedPrinter();
            _config.HistorySaveFiles = _saveFiles.Checked;
            _config.AutoUpdate = _autoUpdate.Checked;
            _config.UpdateUrl = url;
            int days;
            // A non-numeric value or one outside 1 to 365, such as 0 or 400, is ignored silently
            // and the previous retention stays.
            if (int.TryParse(_keepDays.Text.Trim(), out days) && days > 0 && days <= 365) _config.HistoryKeepDays = days;
            int port;
            // The new port takes effect only after a restart, as the label says.
            if (int.TryParse(_port.Text.Trim(), out port) && port > 0 && port < 65536)
                _config.Port = port;

            // A changed auto-connect switch goes through the server when it is running, otherwise
            // through the config; only an unchanged switch calls Save directly here, and any
            // exception keeps the dialog open with an error.
            try { if (_autoConnect.Checked != _config.AutoConnectEnabled) { if (Program.Server != null) Program.Server.SetAutoConnectEnabled(_autoConnect.Checked); else _config.SetAutoConnectEnabled(_autoConnect.Checked); } else _config.Save(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Nie udało się zapisać ustawień:\r\n" + ex.Message,
                    "Pelrilio printer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // Runs only after the settings were stored; a registry failure here goes unreported
            // because SetAutostart discards the error text.
            SetAutostart(_autostart.Checked);
            // Retention settings are applied and old history is pruned right away.
            PrintHistory.Apply(_config);
            PrintHistory.Cleanup();
            return true;
        }

        /// <summary>
        /// Any registry error counts as autostart being off.
        /// </summary>
        public static bool IsAutostartEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue(RunValue) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Discards the error text; callers that need it use TrySetAutostart.
        /// </summary>
        public static void SetAutostart(bool enabled)
        {
            string ignored;
            TrySetAutostart(enabled, out ignored);
        }

        // Zwraca false i ustawia błąd, gdy zapis do HKCU Run się nie powiedzie.
        public static bool TrySetAutostart(bool enabled, out string error)
        {
            error = null;
            try
            {
                // CreateSubKey opens the key, or creates it if it is missing.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (key == null) throw new InvalidOperationException("Brak dostępu do ustawień startu Windows");
                    // The path is quoted so a folder name containing spaces still starts the right
                    // file; when disabling, the value is deleted only if present.
                    if (enabled) key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
                    else if (key.GetValue(RunValue) != null) key.DeleteValue(RunValue, false);
                }
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
    }

    // ------------------------------------------------------------------
    // Ikona przy zegarku
    // ------------------------------------------------------------------
    public class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly Config _config;
        private readonly SynchronizationContext _ui;
        /// <summary>
        /// Counts identical balloons dropped since the last one shown; it is reset whenever a
        /// balloon is shown.
        /// </summary>
        private int _suppressedCount;
        /// <summary>
        /// Window within which the same error text is not shown again.
        /// </summary>
        private static readonly TimeSpan ErrorCooldown = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan InfoCooldown = TimeSpan.FromSeconds(5);
        private UpdateManager _updates;
        /// <summary>
        /// True only while the last balloon came from an update-available message; clicking that
        /// balloon installs the pending update.
        /// </summary>
        private bool _balloonOffersUpdate;
        /// <summary>
        /// The single non-modal history window, or null when none is open.
        /// </summary>
        private HistoryForm _history;

        public TrayIcon(Config config, HttpServer server)
        {
            _config = config;
            ContextMenuStrip menu = new ContextMenuStrip();
            // The object must be built on the UI thread: worker results and server errors are
            // posted to this context, and they are dropped when it is null.
            _ui = SynchronizationContext.Current;
            ToolStripItem info = menu.Items.Add("Pelrilio printer " + Updater.CurrentVersionText +
                            " – port " + config.Port);
            info.Enabled = false;
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Ustawienia...", null, delegate { ShowSettings(); });
            menu.Items.Add("Historia wydruków...", null, delegate { ShowHistory(); });
            menu.Items.Add("Wydruk testowy", null, delegate { TestPrint(); });
            menu.Items.Add("Wydruk testowy PDF", null, delegate { TestPdf(); });
            ToolStripMenuItem tokenMenu = new ToolStripMenuItem("Starsza integracja");
            tokenMenu.DropDownItems.Add("Kopiuj token starszej integracji", null,
                delegate { Clipboard.SetText(_config.Token); });
            menu.Items.Add(tokenMenu);
            menu.Items.Add("Sprawdź aktualizacje", null, delegate {
                if (_updates != null) _updates.CheckNow(); });
            menu.Items.Add("Otwórz plik konfiguracji", null, delegate {
                // Errors starting Notepad are swallowed.
                try { Process.Start("notepad.exe", Config.FilePath); } catch { }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Zakończ", null, delegate { Application.Exit(); });

            _icon = new NotifyIcon();
            _icon.Icon = Resources.AppIcon(SystemInformation.SmallIconSize.Width);
            _icon.Text = "Pelrilio printer";
            _icon.ContextMenuStrip = menu;
            _icon.Visible = true;
            _icon.DoubleClick += delegate { ShowSettings(); };
            // Server errors can arrive from other threads, so each one is cut to 250 characters
            // and posted to the UI context; it also clears the update-click flag, so clicking an
            // error balloon installs nothing.
            server.Error += delegate(string message) {
                string text = message.Length <= 250 ? message : message.Substring(0, 250);
                if (_ui != null)
                    _ui.Post(delegate {
                        _balloonOffersUpdate = false;
                        ShowBalloon("Pelrilio printer - błąd", text, ToolTipIcon.Error, ErrorCooldown);
                    }, null);
            };
        }

        private readonly object _balloonLock = new object();
        private string _lastBalloonText = "";
        private DateTime _lastBalloonAt = DateTime.MinValue;

        /// <summary>
        /// Drops a balloon whose text equals the last one shown within the given cooldown and
        /// counts it; the next repeat that is shown carries the count. Example: error X shown at 0
        /// s, dropped at 10 s and 20 s (count 2), shown at 70 s with 2 appended. Different text
        /// resets the count without reporting it.
        /// </summary>
        private void ShowBalloon(string title, string text, ToolTipIcon icon, TimeSpan cooldown)
        {
            lock (_balloonLock)
            {
                DateTime now = DateTime.UtcNow;
                if (text == _lastBalloonText && (now - _lastBalloonAt) < cooldown) { _suppressedCount++; return; }
                string toShow = text;
                if (text == _lastBalloonText && _suppressedCount > 0)
                    toShow = text + " (powtórzyło się jeszcze " + _suppressedCount +
                        " raz(y) - pełna historia w oknie \"Historia wydruków\")";
                _suppressedCount = 0; _lastBalloonText = text; _lastBalloonAt = now;
                // Error balloons request 8 seconds of display, others 4.
                _icon.ShowBalloonTip(icon == ToolTipIcon.Error ? 8000 : 4000, title, toShow, icon);
            }
        }

        private void ShowSettings()
        {
            using (SettingsForm f = new SettingsForm(_config)) f.ShowDialog();
        }

        /// <summary>
        /// Turns update messages into balloons; an info message starting with "Dostępna" while an
        /// update is pending makes the balloon clickable, and a click clears that mark before
        /// installing, so each balloon installs at most once.
        /// </summary>
        public void AttachUpdates(UpdateManager updates)
        {
            _updates = updates;
            updates.Message += delegate(string text, bool error) {
                _balloonOffersUpdate = !error && updates.Pending != null
                    && text.StartsWith("Dostępna");
                ShowBalloon("Pelrilio printer", text,
                    error ? ToolTipIcon.Error : ToolTipIcon.Info,
                    error ? ErrorCooldown : InfoCooldown);
            };
            _icon.BalloonTipClicked += delegate {
                if (_balloonOffersUpdate && _updates != null)
                {
                    _balloonOffersUpdate = false;
                    _updates.InstallPending();
                }
            };
        }

        public void ShowStartupError(string text)
        {
            ShowBalloon("Pelrilio printer – błąd uruchamiania", text, ToolTipIcon.Error,
                        ErrorCooldown);
        }

        public void ShowInfo(string text)
        {
            _balloonOffersUpdate = false;
            ShowBalloon("Pelrilio printer", text, ToolTipIcon.Info, InfoCooldown);
        }

        private void ShowHistory()
        {
            // Brings an open history window forward instead of opening a second one; closing it
            // disposes it and clears the field.
            if (_history != null && !_history.IsDisposed) { _history.Activate(); return; }
            _history = new HistoryForm(_config);
            _history.FormClosed += delegate { _history.Dispose(); _history = null; };
            _history.Show();
        }

        /// <summary>
        /// Sends the built-in test PDF from a pool thread; on success a balloon names the printer
        /// PrintService returned, on failure a message box shows the error.
        /// </summary>
        private void TestPdf()
        {
            ThreadPool.QueueUserWorkItem(delegate {
                string printer = null;
                string error = null;
                try {
                    printer = PrintService.Print(_config, "pdf", Resources.TestPdf(), null, 1,
                                                 "Wydruk testowy PDF", "menu przy zegarze");
                } catch (Exception ex) { error = ex.Message; }
                if (_ui != null)
                    _ui.Post(delegate {
                        if (error == null)
                            ShowBalloon("Pelrilio printer", "Wysłano testowy PDF na: " + printer,
                                        ToolTipIcon.Info, InfoCooldown);
                        else
                            MessageBox.Show(error, "Pelrilio printer – błąd druku PDF",
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }, null);
            });
        }

        private void TestPrint()
        {
            ThreadPool.QueueUserWorkItem(delegate {
                // Resolved on the pool thread from the saved setting, unlike the settings dialog,
                // which passes its current selection.
                string printer = _config.PrinterOrDefault(null);
                string error = null;
                try { PrintService.PrintTest(_config, printer, "menu przy zegarze"); }
                catch (Exception ex) { error = ex.Message; }
                if (_ui != null)
                    _ui.Post(delegate {
                if (error == null) ShowBalloon("Pelrilio printer",
                    "Wysłano wydruk testowy na: " + printer, ToolTipIcon.Info, InfoCooldown);
                else MessageBox.Show(error, "Pelrilio printer – błąd",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }, null);
            });
        }

        /// <summary>
        /// Hiding the icon before disposing it removes it from the notification area at once.
        /// </summary>
        public void Dispose()
        {
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
