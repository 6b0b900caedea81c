using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BridaVia
{
    // ------------------------------------------------------------------
    // Drukowanie: strona testowa i pliki PDF wysyłane wprost do drukarki
    // ------------------------------------------------------------------
    public static class PrintService
    {
        /// <summary>
        /// Every print holds this lock, so prints run one at a time and the updater can keep new
        /// ones from starting.
        /// </summary>
        public static readonly object PrintLock = new object();
        private static volatile bool _printing;
        private static long _lastEndTicks = DateTime.MinValue.Ticks;

        /// <summary>
        /// Time since the last print ended; zero while one runs.
        /// </summary>
        public static TimeSpan IdleFor
        {
            get { return _printing ? TimeSpan.Zero : new TimeSpan(DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastEndTicks)); }
        }

        public static void PrintTest(Config config, string printer, string source)
        {
            printer = config.PrinterOrDefault(printer);
            Run(printer, "Wydruk testowy", source, null, delegate {
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.PrinterSettings.PrinterName = printer;
                    if (!doc.PrinterSettings.IsValid) throw new Exception("Nie znaleziono drukarki: " + printer);
                    doc.DocumentName = "Pelrilio printer – wydruk testowy";
                    doc.PrintController = new StandardPrintController();
                    string text = "Pelrilio printer – wydruk testowy\nDrukarka: " + printer +
                        "\nCzas: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                        "\nWersja: " + Updater.CurrentVersionText + "\nŹródło: " + source;
                    doc.PrintPage += delegate(object sender, PrintPageEventArgs e) {
                        using (Font font = new Font(FontFamily.GenericSansSerif, 12f))
                            e.Graphics.DrawString(text, font, Brushes.Black, e.MarginBounds.Location);
                    };
                    doc.Print();
                }
            });
        }

        /// <summary>
        /// Sends a PDF unchanged to the printer through the spooler, once per copy, and returns
        /// the printer used.
        /// </summary>
        public static string Print(Config config, string format, byte[] data, string printer, int copies,
                                   string title, string source)
        {
            printer = config.PrinterOrDefault(printer);
            Run(printer, title, source, data, delegate {
                if (!string.Equals(format, "pdf", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Nieobsługiwany format wydruku: " + format + " (program drukuje pliki pdf)");
                for (int i = 0; i < copies; i++) SendRaw(printer, title ?? "Pelrilio printer", data);
            });
            return printer;
        }

        public static void LogUpdate(string level, string versions, string message)
        {
            PrintHistory.Add("aktualizacja", versions, "", level + ": " + message, null);
        }

        private static void Run(string printer, string title, string source, byte[] file, Action print)
        {
            lock (PrintLock)
            {
                _printing = true;
                try
                {
                    print();
                    PrintHistory.Add(source, title, printer, "OK", file);
                }
                catch (Exception ex)
                {
                    PrintHistory.Add(source, title, printer, "BŁĄD: " + ex.Message, null);
                    throw;
                }
                finally
                {
                    Interlocked.Exchange(ref _lastEndTicks, DateTime.UtcNow.Ticks);
                    _printing = false;
                }
            }
        }

        private static void SendRaw(string printer, string title, byte[] data)
        {
            IntPtr handle;
            if (!OpenPrinter(printer, out handle, IntPtr.Zero))
                throw SpoolerError("Nie można otworzyć drukarki: " + printer);
            try
            {
                if (StartDocPrinter(handle, 1, new DocInfo { Name = title, DataType = "RAW" }) == 0)
                    throw SpoolerError("Drukarka " + printer + " nie przyjęła zlecenia");
                int written;
                bool sent = WritePrinter(handle, data, data.Length, out written) && written == data.Length;
                if (!EndDocPrinter(handle) || !sent)
                    throw SpoolerError("Nie udało się wysłać pliku na drukarkę " + printer);
            }
            finally { ClosePrinter(handle); }
        }

        private static Exception SpoolerError(string message)
        {
            return new Exception(message + " (kod " + Marshal.GetLastWin32Error() + ")");
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class DocInfo
        {
            public string Name;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo info);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] data, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);
    }

    // ------------------------------------------------------------------
    // Historia wydruków i kopie drukowanych plików
    // ------------------------------------------------------------------
    public static class PrintHistory
    {
        private static readonly object _lock = new object();
        private static bool _saveFiles;
        private static int _keepDays = 30;

        public static string CopiesFolder { get { return Path.Combine(Config.Folder, "kopie"); } }
        private static string FilePath { get { return Path.Combine(Config.Folder, "historia.txt"); } }

        public static void Apply(Config config)
        {
            _saveFiles = config.HistorySaveFiles;
            _keepDays = config.HistoryKeepDays;
        }

        /// <summary>
        /// Removes saved copies older than the days set.
        /// </summary>
        public static void Cleanup()
        {
            if (!Directory.Exists(CopiesFolder)) return;
            DateTime limit = DateTime.UtcNow.AddDays(-_keepDays);
            foreach (string file in Directory.GetFiles(CopiesFolder))
                if (File.GetLastWriteTimeUtc(file) < limit) Updater.TryDelete(file);
        }

        /// <summary>
        /// Adds one line to the history; with copies on, a given file is kept beside it.
        /// </summary>
        public static void Add(string source, string title, string printer, string result, byte[] file)
        {
            lock (_lock)
            {
                DateTime now = DateTime.Now;
                string copy = "";
                if (file != null && _saveFiles)
                {
                    Directory.CreateDirectory(CopiesFolder);
                    copy = Path.Combine(CopiesFolder, now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
                    File.WriteAllBytes(copy, file);
                }
                File.AppendAllText(FilePath, Json.Write("time", now.ToString("yyyy-MM-dd HH:mm:ss"), "source", source,
                    "title", title, "printer", printer, "result", result, "file", copy) + "\r\n", Encoding.UTF8);
            }
        }

        /// <summary>
        /// All entries, newest first.
        /// </summary>
        public static List<Dictionary<string, string>> Read()
        {
            List<Dictionary<string, string>> entries = new List<Dictionary<string, string>>();
            lock (_lock)
            {
                if (!File.Exists(FilePath)) return entries;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    if (line.Trim().Length > 0) entries.Add(Json.Parse(line));
            }
            entries.Reverse();
            return entries;
        }
    }

    // ------------------------------------------------------------------
    // Okno historii wydruków
    // ------------------------------------------------------------------
    public class HistoryForm : Form
    {
        private static readonly string[] Columns = { "time", "source", "title", "printer", "result" };

        public HistoryForm(Config config)
        {
            this.AutoScaleMode = AutoScaleMode.None;
            this.Text = "Pelrilio printer – historia wydruków";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = Dpi.UiFont(9f);
            this.ClientSize = new Size(Dpi.S(780f), Dpi.S(420f));
            try { this.Icon = Resources.AppIcon(SystemInformation.IconSize.Width); } catch { }

            ListView list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
            list.Columns.Add("Czas", Dpi.S(140f));
            list.Columns.Add("Źródło", Dpi.S(140f));
            list.Columns.Add("Tytuł", Dpi.S(150f));
            list.Columns.Add("Drukarka", Dpi.S(120f));
            list.Columns.Add("Wynik", Dpi.S(220f));
            foreach (Dictionary<string, string> entry in PrintHistory.Read())
            {
                string[] cells = new string[Columns.Length];
                for (int i = 0; i < cells.Length; i++) cells[i] = Json.Value(entry, Columns[i]);
                list.Items.Add(new ListViewItem(cells));
            }
            Controls.Add(list);

            Label copies = new Label { Dock = DockStyle.Bottom, Height = Dpi.S(28f), Padding = new Padding(Dpi.S(6f)) };
            copies.Text = config.HistorySaveFiles
                ? "Kopie drukowanych plików są przechowywane przez " + config.HistoryKeepDays + " dni w: " + PrintHistory.CopiesFolder
                : "Kopie drukowanych plików nie są zapisywane (można to włączyć w ustawieniach).";
            Controls.Add(copies);
        }
    }
}
