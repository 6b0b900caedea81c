/*
 * Carries the details of an available update as plain fields; the strings start empty rather than
 * null, while Version stays null until set.
 */
using System;

namespace BridaVia
{
    // ------------------------------------------------------------------
    // Informacja o dostępnej aktualizacji
    // ------------------------------------------------------------------
    public class UpdateInfo
    {
        public Version Version;
        public long Size;
        public string VersionText = "";
        public string Url = "";
        public string Sha256 = "";
        public string Signature = "";
        public string Notes = "";
    }
}
