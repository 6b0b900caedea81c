/*
 * Exercises PrintService against the printer named Support.Printer, whose jobs show up as files in
 * Support.PrinterFolder, and checks what PrintHistory records. Each test finds new jobs by listing
 * that folder with Support.Jobs before printing, then polling with Support.NewJobs for files not
 * in that list. The tests expect history to start empty and expect index 0 of PrintHistory.Read to
 * be the newest entry.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace BridaVia.Tests
{
    // ------------------------------------------------------------------
    // Drukowanie na drukarce zastępczej i historia wydruków
    // ------------------------------------------------------------------
    public class PrintTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every fact, so each test gets its own empty data
        /// folder and a fresh history.
        /// </summary>
        private readonly Config _config = Support.FreshConfig();

        [Fact]
        public void TestPageReachesThePrinter()
        {
            string[] before = Support.Jobs();
            PrintService.PrintTest(_config, Support.Printer, "test");
            string[] jobs = Support.NewJobs(before, 1);
            Assert.Single(jobs);
            // The generated test page must be PostScript, so the job file has to begin with the
            // %!PS header.
            Assert.StartsWith("%!PS", Encoding.ASCII.GetString(File.ReadAllBytes(jobs[0])));
            Assert.Equal("OK", PrintHistory.Read()[0]["result"]);
        }

        [Fact]
        public void PdfReachesThePrinterUnchangedOnceACopyAndItsCopyIsKept()
        {
            // FreshConfig already applied the earlier values, so the changed setting is handed to
            // PrintHistory again with Apply.
            _config.HistorySaveFiles = true;
            PrintHistory.Apply(_config);
            string[] before = Support.Jobs();
            byte[] pdf = Resources.TestPdf();
            // Print returns the printer it used. With 2 copies, the same PDF bytes must arrive
            // unchanged as two separate jobs.
            Assert.Equal(Support.Printer, PrintService.Print(_config, "pdf", pdf, Support.Printer, 2, "Etykieta", "test"));
            string[] jobs = Support.NewJobs(before, 2);
            Assert.Equal(2, jobs.Length);
            foreach (string job in jobs) Assert.Equal(pdf, File.ReadAllBytes(job));
            // The entry's file field is the path of the kept copy, which must match the sent PDF
            // byte for byte.
            Assert.Equal(pdf, File.ReadAllBytes(PrintHistory.Read()[0]["file"]));
            Assert.True(PrintService.IdleFor > TimeSpan.Zero);
        }

        [Fact]
        public void FailedPrintsGoIntoTheHistoryNewestFirst()
        {
            byte[] pdf = Resources.TestPdf();
            Assert.Throws<Exception>(delegate { PrintService.Print(_config, "zpl", pdf, Support.Printer, 1, "Etykieta", "test"); });
            Exception e = Assert.Throws<Exception>(delegate { PrintService.Print(_config, "pdf", pdf, "brak-takiej", 1, "Etykieta", "test"); });
            Assert.ThrowsAny<Exception>(delegate { PrintService.PrintTest(_config, "brak-takiej", "test"); });
            var history = PrintHistory.Read();
            // Three failed attempts give three entries. Newest first means index 0 is the test
            // page, 1 the PDF sent to the unknown printer, and 2 the zpl attempt.
            Assert.Equal(3, history.Count);
            Assert.Equal("brak-takiej", history[1]["printer"]);
            // A failure is stored as "BŁĄD: " followed by the exception message.
            Assert.Equal("BŁĄD: " + e.Message, history[1]["result"]);
            Assert.Contains("zpl", history[2]["result"]);
        }

        [Fact]
        public void CleanupRemovesOnlyCopiesOlderThanTheDaysSet()
        {
            // With 5 days kept, a copy last written 6 days ago is over the limit and one written 4
            // days ago is not. The files are empty because only their timestamps matter.
            _config.HistoryKeepDays = 5;
            PrintHistory.Apply(_config);
            string old = Path.Combine(PrintHistory.CopiesFolder, "stara.pdf"), recent = Path.Combine(PrintHistory.CopiesFolder, "nowa.pdf");
            Directory.CreateDirectory(PrintHistory.CopiesFolder);
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-6));
            File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-4));
            PrintHistory.Cleanup();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }
    }
}
