using System;
using System.IO;
using System.Text;

namespace EpsonPvcPrinter
{
    /// <summary>
    /// The tray print's own driver settings for the Epson L8050 ID card tray, used when the
    /// PicClr driver gives no full DevMode or its converted PrintTicket does not name the PVC
    /// media and the manual bin.
    /// </summary>
    internal static class OfficialDevMode
    {
        private const string DEVICE_NAME = "EPSON L8050 Series";
        private const short DMBIN_MANUAL = 4;          // PicClr source 4: Disc/ID Card Tray
        private const short DMPAPER_A4 = 9;            // PicClr page 9: the A4 tray carrier
        private const int MEDIA_PVC_BORDERLESS = 452;
        private const int MEDIA_PVC_BORDER = 451;
        private const short DMRES_HIGH = -4;
        private const short DMCOLOR_COLOR = 2;
        private const short DMORIENT_PORTRAIT = 1;

        // DEVMODEW dmFields bits
        private const int DM_ORIENTATION = 0x00000001;
        private const int DM_PAPERSIZE = 0x00000002;
        private const int DM_COPIES = 0x00000100;
        private const int DM_DEFAULTSOURCE = 0x00000200;
        private const int DM_PRINTQUALITY = 0x00000400;
        private const int DM_COLOR = 0x00000800;
        private const int DM_MEDIATYPE = 0x02000000;

        /// <summary>
        /// A Windows DEVMODEW (its public 220 bytes, no driver-private part) for the L8050's ID
        /// card tray with the values the PicClr path sets.
        /// </summary>
        public static byte[] GetL8050PvcDevMode(bool borderless, Action<string> log)
        {
            int mediaType = borderless ? MEDIA_PVC_BORDERLESS : MEDIA_PVC_BORDER;
            byte[] dm = new byte[220];
            Encoding.Unicode.GetBytes(DEVICE_NAME).CopyTo(dm, 0);                   // dmDeviceName
            BitConverter.GetBytes((ushort)0x0401).CopyTo(dm, 64);                    // dmSpecVersion
            BitConverter.GetBytes((ushort)dm.Length).CopyTo(dm, 68);                 // dmSize
            BitConverter.GetBytes(DM_ORIENTATION | DM_PAPERSIZE | DM_COPIES | DM_DEFAULTSOURCE | DM_PRINTQUALITY | DM_COLOR | DM_MEDIATYPE).CopyTo(dm, 72); // dmFields
            BitConverter.GetBytes(DMORIENT_PORTRAIT).CopyTo(dm, 76);                // dmOrientation
            BitConverter.GetBytes(DMPAPER_A4).CopyTo(dm, 78);                       // dmPaperSize
            BitConverter.GetBytes((short)1).CopyTo(dm, 86);                          // dmCopies
            BitConverter.GetBytes(DMBIN_MANUAL).CopyTo(dm, 88);                     // dmDefaultSource
            BitConverter.GetBytes(DMRES_HIGH).CopyTo(dm, 90);                       // dmPrintQuality
            BitConverter.GetBytes(DMCOLOR_COLOR).CopyTo(dm, 92);                    // dmColor
            BitConverter.GetBytes(mediaType).CopyTo(dm, 196);                        // dmMediaType

            log?.Invoke($"[DEVMODE] Built {dm.Length}-byte DEVMODEW for '{DEVICE_NAME}': Source={DMBIN_MANUAL} (ID Card Tray), Paper={DMPAPER_A4} (A4 carrier), MediaType={mediaType} ({(borderless ? "PVC ID Card Borderless" : "PVC ID Card with Borders")}), Quality=High, Color, Portrait.");
            return dm;
        }

        /// <summary>
        /// A Print Schema PrintTicket for the ID card tray: A4 carrier, manual bin, PVC media,
        /// borderless or not, portrait, colour.
        /// </summary>
        public static System.Printing.PrintTicket GetL8050PvcPrintTicket(int copies, bool borderless, Action<string> log)
        {
            string mediaOption = borderless ? "PVCIDCardBorderless" : "PVCIDCard";
            string xml =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<psf:PrintTicket xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" " +
                "xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\" " +
                "xmlns:pvc=\"http://schemas.epsonpvcprinter/printschema\" " +
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" version=\"1\">\n" +
                $"  <psf:ParameterInit name=\"psk:JobCopiesAllDocuments\"><psf:Value xsi:type=\"xsd:integer\">{copies}</psf:Value></psf:ParameterInit>\n" +
                "  <psf:Feature name=\"psk:JobInputBin\"><psf:Option name=\"psk:Manual\" /></psf:Feature>\n" +
                "  <psf:Feature name=\"psk:PageMediaSize\"><psf:Option name=\"psk:ISOA4\">" +
                "<psf:ScoredProperty name=\"psk:MediaSizeWidth\"><psf:Value xsi:type=\"xsd:integer\">210000</psf:Value></psf:ScoredProperty>" +
                "<psf:ScoredProperty name=\"psk:MediaSizeHeight\"><psf:Value xsi:type=\"xsd:integer\">297000</psf:Value></psf:ScoredProperty>" +
                "</psf:Option></psf:Feature>\n" +
                $"  <psf:Feature name=\"psk:PageMediaType\"><psf:Option name=\"pvc:{mediaOption}\" /></psf:Feature>\n" +
                $"  <psf:Feature name=\"psk:PageBorderless\"><psf:Option name=\"psk:{(borderless ? "Borderless" : "None")}\" /></psf:Feature>\n" +
                "  <psf:Feature name=\"psk:PageOrientation\"><psf:Option name=\"psk:Portrait\" /></psf:Feature>\n" +
                "  <psf:Feature name=\"psk:PageOutputColor\"><psf:Option name=\"psk:Color\" /></psf:Feature>\n" +
                "</psf:PrintTicket>\n";

            log?.Invoke($"[XPS_PRINT] Built PrintTicket XML: Copies={copies}, ISOA4, Manual bin, {mediaOption}, {(borderless ? "Borderless" : "Bordered")}, Portrait, Color.");
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return new System.Printing.PrintTicket(stream);
            }
        }
    }
}
