// STAND-IN: this is not the printer maker's PicClr driver SDK, which fronts the printer driver
// of a real device and is served by no package registry. It is a plain replacement with only
// the members that EpsonPvcPrinter and TestPicClr call, so their driver set-up runs without the
// printer. It selects printers whose name begins with "EPSON", keeps the driver's source, page
// and media tables below, stages Set* values, commits them in SetToDriver and reads the
// committed settings back as a Windows DEVMODEW and as PrintingInfo.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace epc
{
    public class PicClr : IDisposable
    {
        // The stand-in's device resolution, in dots per inch.
        private const int RESOLUTION = 720;
        // The standard margin (SetMargins(1)), in millimetres.
        private const double STANDARD_MARGIN_MM = 3.0;

        private static readonly Dictionary<int, string> SourceNames = new Dictionary<int, string>
        {
            { 4, "Disc/ID Card Tray" },
            { 261, "Rear Paper Feeder" },
        };

        // Page ID -> name, width and height in mm.
        private static readonly Dictionary<int, Tuple<string, double, double>> Pages = new Dictionary<int, Tuple<string, double, double>>
        {
            { 9, Tuple.Create("A4 210 x 297 mm", 210.0, 297.0) },
            { 12, Tuple.Create("4x6 in / 10x15 cm", 101.6, 152.4) },
        };

        private static readonly Dictionary<int, string> MediaNames = new Dictionary<int, string>
        {
            { 1, "Plain Paper" },
            { 325, "Premium Glossy Photo Paper" },
            { 396, "Glossy Photo Paper" },
            { 451, "PVC ID Card with Borders" },
            { 452, "PVC ID Card Borderless" },
        };

        // Source ID -> the pages and media the driver accepts from it.
        private static readonly Dictionary<int, int[]> PagesBySource = new Dictionary<int, int[]>
        {
            { 4, new[] { 9 } },
            { 261, new[] { 9, 12 } },
        };

        private static readonly Dictionary<int, int[]> MediaBySource = new Dictionary<int, int[]>
        {
            { 4, new[] { 451, 452 } },
            { 261, new[] { 1, 325, 396 } },
        };

        // 1 off, 4 DCM_APF, 6 APF_LUT, 9 EC_LUT.
        private static readonly int[] ColorManagementIds = { 1, 4, 6, 9 };

        private class Settings
        {
            public int SourceId = 261;
            public int PageId = 9;
            public int MediaId = 1;
            public int Margins = 1;
            public int QualityId = 2;
            public int ColorManagementId = 1;

            public Settings Copy()
            {
                return (Settings)MemberwiseClone();
            }
        }

        public class PrintingInfo
        {
            public Size xyPaperSize;
            public Size xyResolution;
            public Size xyRealResolution;
            public int PhysicalOffsetX;
            public int PhysicalOffsetY;
            public int lOrientation;
        }

        private string printerName;
        private Settings staged = new Settings();
        private Settings committed = new Settings();

        /// <summary>
        /// Selects the driver for a printer. Returns 0 when it is selected and -1 when the name
        /// is not one of the driver's printers.
        /// </summary>
        public int PrinterSpecifies(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || !name.StartsWith("EPSON", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }
            printerName = name;
            staged = new Settings();
            committed = new Settings();
            return 0;
        }

        public void SetSourceId(int id) { staged.SourceId = id; }
        public void SetPageId(int id) { staged.PageId = id; }
        public void SetMediaId(int id) { staged.MediaId = id; }
        public void SetMargins(int margins) { staged.Margins = margins; }
        public void SetQualityId(int id) { staged.QualityId = id; }
        public void SetColorManagementId(int id) { staged.ColorManagementId = id; }

        /// <summary>Commits the staged values to the driver.</summary>
        public void SetToDriver()
        {
            committed = staged.Copy();
        }

        public int[] GetSourceIds() { return SourceNames.Keys.ToArray(); }
        public int[] GetEnablePageIds() { return Lookup(PagesBySource, committed.SourceId); }
        public int[] GetEnableMediaIds() { return Lookup(MediaBySource, committed.SourceId); }
        public int[] GetEnableColorManagementIds() { return (int[])ColorManagementIds.Clone(); }

        public string GetSourceName(int id) { return SourceNames.TryGetValue(id, out string n) ? n : ""; }
        public string GetPageName(int id) { return Pages.TryGetValue(id, out var p) ? p.Item1 : ""; }
        public string GetMediaName(int id) { return MediaNames.TryGetValue(id, out string n) ? n : ""; }

        public PrintingInfo GetPrintingInfo()
        {
            Pages.TryGetValue(committed.PageId, out var page);
            int offset = committed.Margins == 0 ? 0 : ToDots(STANDARD_MARGIN_MM);
            return new PrintingInfo
            {
                xyPaperSize = page == null ? Size.Empty : new Size(ToDots(page.Item2), ToDots(page.Item3)),
                xyResolution = new Size(RESOLUTION, RESOLUTION),
                xyRealResolution = new Size(RESOLUTION, RESOLUTION),
                PhysicalOffsetX = offset,
                PhysicalOffsetY = offset,
                lOrientation = 1 // DMORIENT_PORTRAIT
            };
        }

        /// <summary>
        /// The committed settings as a Windows DEVMODEW: its public 220 bytes, no driver-private
        /// part.
        /// </summary>
        public byte[] GetDevmode()
        {
            byte[] dm = new byte[220];
            string name = printerName ?? "";
            Encoding.Unicode.GetBytes(name.Length > 31 ? name.Substring(0, 31) : name).CopyTo(dm, 0); // dmDeviceName
            BitConverter.GetBytes((ushort)0x0401).CopyTo(dm, 64); // dmSpecVersion
            BitConverter.GetBytes((ushort)dm.Length).CopyTo(dm, 68); // dmSize
            // DM_ORIENTATION | DM_PAPERSIZE | DM_DEFAULTSOURCE | DM_PRINTQUALITY | DM_ICMMETHOD | DM_MEDIATYPE
            BitConverter.GetBytes(0x00000001 | 0x00000002 | 0x00000200 | 0x00000400 | 0x00800000 | 0x02000000).CopyTo(dm, 72);
            BitConverter.GetBytes((short)1).CopyTo(dm, 76); // dmOrientation: portrait
            BitConverter.GetBytes((short)committed.PageId).CopyTo(dm, 78); // dmPaperSize
            BitConverter.GetBytes((short)committed.SourceId).CopyTo(dm, 88); // dmDefaultSource
            BitConverter.GetBytes((short)(committed.QualityId == 1 ? -1 : -4)).CopyTo(dm, 90); // dmPrintQuality: DMRES_DRAFT / DMRES_HIGH
            BitConverter.GetBytes(committed.ColorManagementId == 1 ? 1 : 3).CopyTo(dm, 188); // dmICMMethod: none / driver
            BitConverter.GetBytes(committed.MediaId).CopyTo(dm, 196); // dmMediaType
            return dm;
        }

        public void Dispose()
        {
            printerName = null;
        }

        private static int[] Lookup(Dictionary<int, int[]> table, int sourceId)
        {
            return table.TryGetValue(sourceId, out int[] ids) ? (int[])ids.Clone() : new int[0];
        }

        private static int ToDots(double mm)
        {
            return (int)(mm / 25.4 * RESOLUTION);
        }
    }
}
