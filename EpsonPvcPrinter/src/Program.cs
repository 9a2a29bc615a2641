/*
 * Command-line tool that turns card artwork into a printable bitmap and sends it to a Windows
 * printer. It reports each outcome as one JSON line on standard output and writes diagnostics to
 * standard error and a log file. Main parses flags and then does one of three things: lists
 * printers, probes driver capabilities, or builds a bitmap. That bitmap is either a supplied image
 * or a 4248 x 4248 px tray canvas at 720 dpi, composed by ComposeTrayImage and DrawCard from one
 * or two slot images. Both print paths get a DevMode from a PicClr object connected by
 * ConnectPicClrToPrinter, turn it into a PrintTicket for the queue GetPrintQueueSafe resolves,
 * build one WPF FixedPage per copy and write the document through an XpsDocumentWriter. Log lines
 * collect in one static buffer that FlushLog appends to the file when Main's try block ends.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using epc;

namespace EpsonPvcPrinter
{
    /// <summary>
    /// All state is static: the calibration constants, which every layout method reads, and the log
    /// buffer with its file path, which Log and FlushLog share across the whole run.
    /// </summary>
    internal class Program
    {
        // ==========================================
        // MASTER TRAY CANVAS CALIBRATION CONSTANTS (720 DPI)
        // ==========================================
        private const double DPI = 720.0;
        /// <summary>
        /// At 720 dpi, 4248 px is 5.9 in (about 149.9 mm) on each side. PerformOfficialXpsTrayPrint
        /// keeps that physical size when it places this canvas on the A4-sized page.
        /// </summary>
        private const int TRAY_CANVAS_WIDTH = 4248;  // 720 DPI (inner content canvas)
        private const int TRAY_CANVAS_HEIGHT = 4248; // 720 DPI (inner content canvas)

        // ID Card/PVC Card slot size
        private const double SLOT_W_PX = 1530.0;
        /// <summary>
        /// At 720 dpi a slot of 1530 x 2438 px is 2.125 in wide and about 3.39 in tall (about 54.0
        /// x 86.0 mm). DrawCard fits each card into this box, or into the box plus BLEED_PX on
        /// every side when borderless.
        /// </summary>
        private const double SLOT_H_PX = 2438.0;

        // Calibrated Slot 1 & 2 Centers
        private const double SLOT1_CENTER_X_PX = 1068.0;
        /// <summary>
        /// Horizontal centres of the left and right slots; both use SLOT_CENTER_Y_PX. At 100 % the
        /// left card spans x 303 to 1833 and the right card x 2415 to 3945. Both span y 1099 to
        /// 3537, which lies inside the 4248 px canvas.
        /// </summary>
        private const double SLOT2_CENTER_X_PX = 3180.0;
        private const double SLOT_CENTER_Y_PX = 2318.0;
        /// <summary>
        /// At 720 dpi, 20 px is about 0.71 mm, so a borderless card's fit box grows to 1570 x 2478
        /// px.
        /// </summary>
        private const double BLEED_PX = 20.0; // Exactly 20px bleed on all sides

        // PicClr driver IDs
        private const int SOURCE_REAR_FEEDER = 261;
        /// <summary>
        /// These ids are passed straight to PicClr's SetSourceId, SetPageId and SetMediaId. The
        /// tray path uses the disc-tray source, the tray page id and one of the two ID-card media
        /// ids. The sheet path uses the rear-feeder source, the A4 or 4x6 page id and one of the
        /// three paper media ids.
        /// </summary>
        private const int SOURCE_DISC_TRAY = 4;
        private const int PAGEID_A4 = 9;
        private const int PAGEID_A4_TRAY = 9;
        private const int PAGEID_4X6 = 12;
        private const int MEDIA_PLAIN_PAPER = 1;
        private const int MEDIA_GLOSSY_PHOTO = 396;
        private const int MEDIA_PREMIUM_GLOSSY = 325;
        private const int MEDIATYPE_PLASTIC_IDCARD_BORDERLESS = 452;
        private const int MEDIATYPE_PLASTIC_IDCARD_BORDER = 451;

        // Diagnostics log buffer
        private static readonly StringBuilder LogBuffer = new StringBuilder();
        /// <summary>
        /// LogFilePath starts empty and Main sets it before the first Log call. While it stays
        /// empty, FlushLog writes nothing and leaves the buffer intact.
        /// </summary>
        private static string LogFilePath = "";

        // ==========================================
        // ENTRY POINT
        // ==========================================
        [STAThread]
        static int Main(string[] args)
        {
            // Bootstrap persistent diagnostics debug log file in %LocalAppData%\Callerix Technology\PVC Cropper Studio\pvc_printer_diagnostics.log
            try
            {
                // The log folder is created before anything is logged so that FlushLog has a
                // target at the end. If building the path or creating the folder throws, the catch
                // switches the log file to the temp folder, and any lines already buffered are
                // written there instead.
                string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Callerix Technology", "PVC Cropper Studio");
                Directory.CreateDirectory(appDataDir);
                LogFilePath = Path.Combine(appDataDir, "pvc_printer_diagnostics.log");
                Log("================================================================================");
                Log($"[START] EpsonPvcPrinter Native Engine Launch at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                Log($"[ARGS] {string.Join(" ", args)}");
            }
            catch
            {
                try
                {
                    LogFilePath = Path.Combine(Path.GetTempPath(), "pvc_printer_diagnostics.log");
                }
                catch { }
            }

            // Help exits with code 0 when there are no arguments or -h/--help is present. This
            // return sits before the try block, so FlushLog does not run on this path.
            if (args.Length == 0 || args.Contains("--help") || args.Contains("-h"))
            {
                PrintHelp();
                return 0;
            }

            try
            {
                // --list-printers and --check-driver take precedence over every render or print
                // flag. Each ends the run after writing its own JSON. --check-driver falls back to
                // the system default printer when --printer is absent.
                if (args.Contains("--list-printers"))
                {
                    ListPrinters();
                    return 0;
                }

                if (args.Contains("--check-driver"))
                {
                    string targetPrinter = GetArgValue(args, "--printer") ?? GetDefaultPrinterName();
                    CheckDriverCapabilities(targetPrinter);
                    return 0;
                }

                string slot1Path = GetArgValue(args, "--slot1");
                string slot2Path = GetArgValue(args, "--slot2");
                string directImagePath = GetArgValue(args, "--image");
                string printerName = GetArgValue(args, "--printer");
                // Mode defaults to DUAL and is upper-cased here. Later substring and exact-value
                // tests on mode therefore ignore how the user typed it.
                string mode = (GetArgValue(args, "--mode") ?? "DUAL").ToUpperInvariant();
                string outputPreviewPath = GetArgValue(args, "--output") ?? GetArgValue(args, "--out");
                
                bool testRender = args.Contains("--test-render");
                bool doPrint = args.Contains("--print");
                // Fit mode comes from --fit, then --fit-mode, then BLEED if --bleed is present,
                // else PERFECT. Only BLEED or BORDERLESS turns addBleed on, and --no-bleed turns
                // it off again. addBleed selects both the larger card box when composing and the
                // borderless media when printing.
                string fitMode = (GetArgValue(args, "--fit") ?? GetArgValue(args, "--fit-mode") ?? (args.Contains("--bleed") ? "BLEED" : "PERFECT")).ToUpperInvariant();
                bool addBleed = (fitMode == "BLEED" || fitMode == "BORDERLESS") && !args.Contains("--no-bleed");
                // A missing flag makes GetArgValue return null, so TryParse fails and the default
                // applies. For example, "--copies 0" parses as 0 and Math.Max raises it to 1, and
                // "--scale 150" is clamped to 130. Per-slot flags fall back to the global ones, so
                // "--shift-x 1.5 --slot2-shift-x 0" shifts only slot 1.
                int copies = int.TryParse(GetArgValue(args, "--copies"), out int cp) ? Math.Max(1, cp) : 1;
                double shiftX = double.TryParse(GetArgValue(args, "--shift-x"), out double sx) ? sx : 0;
                double shiftY = double.TryParse(GetArgValue(args, "--shift-y"), out double sy) ? sy : 0;
                double scale = double.TryParse(GetArgValue(args, "--scale"), out double sc) ? Clamp(sc, 70.0, 130.0) : 100.0;
                double s1ShiftX = double.TryParse(GetArgValue(args, "--slot1-shift-x"), out double s1x) ? s1x : shiftX;
                double s1ShiftY = double.TryParse(GetArgValue(args, "--slot1-shift-y"), out double s1y) ? s1y : shiftY;
                double s1Scale = double.TryParse(GetArgValue(args, "--slot1-scale"), out double s1s) ? Clamp(s1s, 70.0, 130.0) : scale;
                double s2ShiftX = double.TryParse(GetArgValue(args, "--slot2-shift-x"), out double s2x) ? s2x : shiftX;
                double s2ShiftY = double.TryParse(GetArgValue(args, "--slot2-shift-y"), out double s2y) ? s2y : shiftY;
                double s2Scale = double.TryParse(GetArgValue(args, "--slot2-scale"), out double s2s) ? Clamp(s2s, 70.0, 130.0) : scale;
                // source stays null when neither --feed nor --source is given. The
                // null-conditional operator skips ToUpperInvariant in that case.
                string source = (GetArgValue(args, "--feed") ?? GetArgValue(args, "--source"))?.ToUpperInvariant();
                string media = (GetArgValue(args, "--media") ?? "GLOSSY").ToUpperInvariant();
                string quality = (GetArgValue(args, "--quality") ?? "HIGH").ToUpperInvariant();
                bool enableLut = !args.Contains("--no-lut");

                Log($"[CONFIG] Mode: {mode}, Media: {media}, Quality: {quality}, LUT: {enableLut}, Borderless: {addBleed}, Copies: {copies}");
                Log($"[CALIBRATION] S1: Shift=({s1ShiftX:F1}, {s1ShiftY:F1})mm, Scale={s1Scale:F1}% | S2: Shift=({s2ShiftX:F1}, {s2ShiftY:F1})mm, Scale={s2Scale:F1}%");
                Log($"[SLOTS] Slot1: '{slot1Path}', Slot2: '{slot2Path}', DirectImage: '{directImagePath}'");

                // Resolve final printable bitmap
                Bitmap bitmap;
                // && binds tighter than ||, so a feed source containing TRAY selects tray mode on
                // its own. Otherwise mode must contain DUAL, SLOT or TRAY and none of A4, SHEET,
                // DRAGON or 4R. The default DUAL therefore gives tray mode, while A4_SHEET does
                // not.
                bool isTrayMode = (source != null && source.Contains("TRAY")) || (mode.Contains("DUAL") || mode.Contains("SLOT") || mode.Contains("TRAY")) && !mode.Contains("A4") && !mode.Contains("SHEET") && !mode.Contains("DRAGON") && !mode.Contains("4R");

                // In tray mode, an existing --image file wins over the slot files. When no usable
                // file exists for the chosen mode, the throw below fires, and the outer catch
                // reports it as JSON with exit code 1.
                if (isTrayMode && (File.Exists(slot1Path) || File.Exists(slot2Path) || File.Exists(directImagePath)))
                {
                    if (!string.IsNullOrWhiteSpace(directImagePath) && File.Exists(directImagePath))
                    {
                        Log($"[LOAD] Using high-precision pre-rendered Master Tray Bitmap: {directImagePath}");
                        bitmap = new Bitmap(directImagePath);
                    }
                    else
                    {
                        Log($"[COMPOSE] Building Master Ultra-HD Tray Bitmap...");
                        bitmap = ComposeTrayImage(slot1Path, slot2Path, mode, addBleed, s1ShiftX, s1ShiftY, s1Scale, s2ShiftX, s2ShiftY, s2Scale);
                        Log($"[COMPOSE] Tray Bitmap created successfully: {bitmap.Width}x{bitmap.Height} @ {bitmap.HorizontalResolution} DPI");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(directImagePath) && File.Exists(directImagePath))
                {
                    Log($"[LOAD] Loading direct image: {directImagePath}");
                    bitmap = new Bitmap(directImagePath);
                }
                else
                {
                    throw new Exception("No valid slot images or direct image specified.");
                }

                // The using block disposes the bitmap on the preview, test-render and print paths
                // alike, including their early returns.
                using (bitmap)
                {
                    // Save preview if requested
                    if (!string.IsNullOrEmpty(outputPreviewPath))
                    {
                        // For a bare file name Path.GetDirectoryName gives an empty string. The
                        // preview is then saved into the working directory and no folder is
                        // created.
                        string dir = Path.GetDirectoryName(outputPreviewPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        bitmap.Save(outputPreviewPath, ImageFormat.Png);
                        Log($"[OUTPUT] Saved render preview to: {outputPreviewPath}");
                    }

                    if (testRender)
                    {
                        // The reported DPI is a fixed 720 in tray mode, even when a loaded --image
                        // carries another resolution. outputPreviewPath is null unless --output or
                        // --out was given, hence the "none" fallback.
                        OutputJson(new { Success = true, Message = "test-render", Width = bitmap.Width, Height = bitmap.Height, DPI = isTrayMode ? DPI : bitmap.HorizontalResolution, Path = outputPreviewPath ?? "none" });
                        return 0;
                    }

                    if (doPrint)
                    {
                        if (string.IsNullOrWhiteSpace(printerName))
                        {
                            // An empty default name from GetDefaultPrinterName leaves printerName
                            // blank, and the next check turns that into an exception.
                            printerName = GetDefaultPrinterName();
                        }

                        if (string.IsNullOrWhiteSpace(printerName))
                        {
                            throw new Exception("No printer specified and no default printer found on this system.");
                        }

                        Log($"[PRINT] Target Printer: '{printerName}'");

                        // Warn about redirected printers
                        if (!string.IsNullOrEmpty(printerName) && printerName.IndexOf("redirected", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Log($"[WARNING] Remote Desktop / Windows Sandbox redirected printer detected: {printerName}");
                            Log($"[WARNING] Note: Remote Desktop Easy Print often strips proprietary tray DevMode namespaces, which can trigger automatic tray ejection on the physical printer.");
                        }

                        // Both print methods return true once the document is written. success
                        // stays false only when one of them throws; err then holds that message,
                        // the JSON reports the failure and the exit code is 1.
                        bool success = false;
                        string err = "";
                        try
                        {
                            if (isTrayMode)
                            {
                                // The borderless flag handed to the printer is addBleed, the same
                                // flag ComposeTrayImage used to size the cards, so layout and
                                // media type agree. A pre-rendered --image is printed with
                                // whatever flag the arguments give.
                                success = PerformOfficialXpsTrayPrint(bitmap, printerName, copies, addBleed);
                            }
                            else
                            {
                                // Sheet size is 4x6 in when mode contains 4R or 4X6, otherwise A4.
                                bool is4R = mode.Contains("4R") || mode.Contains("4X6");
                                success = PerformOfficialXpsSheetPrint(bitmap, printerName, copies, media, quality, enableLut, is4R);
                            }
                        }
                        catch (Exception ex)
                        {
                            err = ex.Message;
                            Log($"[PRINT_ERROR] Exception during printing: {ex}");
                        }

                        Log($"[RESULT] Print Success: {success}, Error: '{err}'");
                        OutputJson(new
                        {
                            Success = success,
                            Message = "print",
                            Printer = printerName,
                            Mode = mode,
                            Format = isTrayMode ? (addBleed ? "PVC ID Card (Borderless)" : "PVC ID Card (Borders)") : "Glossy Photo Paper (Rear Feeder)",
                            Copies = copies,
                            Message_Detail = success ? $"Print job sent successfully to '{printerName}'." : $"Printing failed: {err}"
                        });

                        return success ? 0 : 1;
                    }
                }

                // This line is reached when neither --test-render nor --print is set, for example
                // a run that only saves an --output preview.
                OutputJson(new { Success = true, Message = "Operation completed successfully." });
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception not handled inside the branches above ends here: it is logged in
                // full and reported as JSON with its message and stack trace, with exit code 1.
                Log($"[FATAL_ERROR] {ex}");
                OutputJson(new { Success = false, Error = ex.Message, StackTrace = ex.StackTrace });
                return 1;
            }
            finally
            {
                FlushLog();
            }
        }

        /// <summary>
        /// Ultimate robust connector to Epson PicClr Driver Device.
        /// Tries auto-detect first, then driver-name match, then explicit profiles.
        /// </summary>
        private static int ConnectPicClrToPrinter(PicClr pic, string printerName, string driverName = "")
        {
            // 1. Try auto-connect by queue / printer name
            try
            {
                // A return value of 0 from PrinterSpecifies counts as connected. Any other code,
                // or an exception, which is swallowed at every stage, moves on to the next
                // candidate.
                if (pic.PrinterSpecifies(printerName) == 0)
                {
                    return 0;
                }
            }
            catch { }

            // 2. Try matching by Driver Name
            if (!string.IsNullOrWhiteSpace(driverName))
            {
                try
                {
                    if (pic.PrinterSpecifies(driverName) == 0)
                    {
                        Log($"[PICCLR] Connected via driver name '{driverName}' for queue '{printerName}'.");
                        return 0;
                    }
                }
                catch { }
            }

            // 3. Explicit Printer Profiles based on detected names
            string namesToCheck = (printerName + " " + driverName).ToLowerInvariant();
            // Profile names come from substring tests on the lower-cased queue and driver names
            // combined, and are tried in list order. For a name containing 18050, the text also
            // contains 8050, so the L8050 profile is added and tried before the L18050 one. The
            // 805 test skips any name containing 8050.
            List<string> profiles = new List<string>();
            if (namesToCheck.Contains("8050"))
            {
                profiles.Add("EPSON L8050 Series");
            }

            if (namesToCheck.Contains("18050"))
            {
                profiles.Add("EPSON L18050 Series");
            }

            if (namesToCheck.Contains("805") && !namesToCheck.Contains("8050"))
            {
                profiles.Add("EPSON L805 Series");
            }

            if (namesToCheck.Contains("850"))
            {
                profiles.Add("EPSON L850 Series");
            }

            if (namesToCheck.Contains("800"))
            {
                profiles.Add("EPSON L800 Series");
            }

            if (namesToCheck.Contains("t60"))
            {
                profiles.Add("EPSON Stylus Photo T60");
            }

            if (namesToCheck.Contains("r230"))
            {
                profiles.Add("EPSON Stylus Photo R230");
            }

            if (namesToCheck.Contains("8180"))
            {
                profiles.Add("EPSON L8180 Series");
            }

            if (namesToCheck.Contains("18100"))
            {
                profiles.Add("EPSON L18100 Series");
            }

            // Baseline fallbacks
            if (!profiles.Contains("EPSON L8050 Series"))
            {
                // The three baseline profiles are appended when missing, so the list always
                // includes the L8050, L18050 and L805 profiles. A name matching no model yields
                // just those three, in that order.
                profiles.Add("EPSON L8050 Series");
            }

            if (!profiles.Contains("EPSON L18050 Series"))
            {
                profiles.Add("EPSON L18050 Series");
            }

            if (!profiles.Contains("EPSON L805 Series"))
            {
                profiles.Add("EPSON L805 Series");
            }

            foreach (string p in profiles)
            {
                try
                {
                    if (pic.PrinterSpecifies(p) == 0)
                    {
                        Log($"[PICCLR] Connected to driver profile '{p}' for printer queue '{printerName}'.");
                        return 0;
                    }
                }
                catch { }
            }

            // -1 means every candidate failed; each caller treats any non-zero code as no
            // connection.
            return -1;
        }

        // ==========================================
        // PERFORM IN-MEMORY WPF XPS ENGINE TRAY PRINT
        // (NO TEMP FILE WRITING)
        // ==========================================
        private static bool PerformOfficialXpsTrayPrint(Bitmap bitmap, string printerName, int copies, bool borderless)
        {
            Log($"[XPS_PRINT] Initializing Official Epson PhotoPlus WPF/XPS Engine...");

            // Override Windows preferences to bypass Plain Paper/Empty Tray and force PVC ID Card
            Log($"[XPS_PRINT] Enforcing 100% Isolated Print Settings (Windows OS defaults completely bypassed)...");

            byte[] devModeBuf = null;
            // GetPrintQueueSafe either returns a queue or throws. Its FullName, which after
            // fallback matching can differ from the requested name, is what PicClr and the
            // PrintTicketConverter receive. A failing driver-name lookup leaves actualDriverModel
            // empty.
            System.Printing.PrintQueue winQueue = GetPrintQueueSafe(printerName);
            string queueName = winQueue.FullName;
            string actualDriverModel = "";
            try { actualDriverModel = winQueue.QueueDriver?.Name ?? ""; } catch { }
            Log($"[XPS_PRINT] Bound to target queue: '{queueName}' (Driver: '{actualDriverModel}')");

            // Attempt to get pure, high-precision native DevMode from official Epson PicClr SDK
            try
            {
                // Settings take effect only when SetToDriver commits them, so every Set call must
                // come before it, and GetDevmode is read after the commit. The PicClr object is
                // disposed once the buffer has been read.
                using (PicClr pic = new PicClr())
                {
                    Log($"[PICCLR] Connecting to driver '{queueName}' (Driver: '{actualDriverModel}')...");
                    int connectCode = ConnectPicClrToPrinter(pic, queueName, actualDriverModel);
                    Log($"[PICCLR] ConnectPicClrToPrinter result code: {connectCode}");

                    if (connectCode == 0)
                    {
                        Log($"[PICCLR] Setting Source = 4 (Disc/ID Card Tray)...");
                        pic.SetSourceId(SOURCE_DISC_TRAY);
                        Log($"[PICCLR] Setting PageID = 9 (ID Card Tray Carrier)...");
                        pic.SetPageId(PAGEID_A4_TRAY);
                        // The borderless flag selects the borderless ID-card media id, otherwise
                        // the bordered one. The same flag later picks the media name the
                        // PrintTicket check looks for.
                        int mType = borderless ? MEDIATYPE_PLASTIC_IDCARD_BORDERLESS : MEDIATYPE_PLASTIC_IDCARD_BORDER;
                        Log($"[PICCLR] Setting MediaID = {mType} ({(borderless ? "PVC ID Card Borderless Full Carrier" : "PVC ID Card with Borders")})...");
                        pic.SetMediaId(mType);
                        Log($"[PICCLR] Setting Margins = 0 (Zero-margin: Python canvas already handles safe inset)...");
                        pic.SetMargins(0);
                        pic.SetQualityId(2); // High Quality

                        // Enable color management / LUT matching
                        int[] cmIds = pic.GetEnableColorManagementIds();
                        // The first of ids 9, 6 and 4 found among the driver's enabled
                        // colour-management ids is chosen. If none is present, or the list is
                        // null, the driver's current setting is left as it is.
                        if (cmIds != null)
                        {
                            if (cmIds.Contains(9))
                            {
                                pic.SetColorManagementId(9); // EC_LUT
                                Log($"[PICCLR] ColorManagement: EC_LUT (Epson Color LUT)");
                            }
                            else if (cmIds.Contains(6))
                            {
                                pic.SetColorManagementId(6); // APF_LUT
                                Log($"[PICCLR] ColorManagement: APF_LUT (Auto Photo Fine LUT)");
                            }
                            else if (cmIds.Contains(4))
                            {
                                pic.SetColorManagementId(4); // DCM_APF
                                Log($"[PICCLR] ColorManagement: DCM_APF (Driver Color Matching)");
                            }
                        }

                        Log($"[PICCLR] Committing isolated settings to in-memory driver instance via SetToDriver()...");
                        pic.SetToDriver();
                        pic.GetPrintingInfo();
                        devModeBuf = pic.GetDevmode();
                        Log($"[PICCLR] DevMode buffer obtained from driver: {(devModeBuf != null ? devModeBuf.Length : 0)} bytes.");
                    }
                    else
                    {
                        Log($"[PICCLR_WARN] Direct driver profile connection returned code {connectCode}. Engaging calibrated DevMode buffer.");
                    }
                }
            }
            catch (Exception devEx)
            {
                Log($"[PICCLR_WARN] PicClr SDK error: {devEx.Message}");
            }

            // If we don't have a full native driver buffer, bootstrap with official structures
            if (devModeBuf == null || devModeBuf.Length < 8192)
            {
                // A buffer shorter than 8192 bytes is replaced by the one from
                // OfficialDevMode.GetL8050PvcDevMode. This includes the null left when PicClr
                // failed to connect or threw.
                Log($"[DEVMODE] Loading official calibrated Epson L8050 Dual PVC Card Tray DevMode...");
                devModeBuf = OfficialDevMode.GetL8050PvcDevMode(borderless, Log);
            }

            // Convert official DevMode to WPF PrintTicket
            Log($"[XPS_PRINT] Preparing isolated PrintTicket...");
            System.Printing.PrintTicket ticket = null;
            bool isVerifiedCalibrated = false;

            try
            {
                if (devModeBuf != null && devModeBuf.Length > 0)
                {
                    Log($"[XPS_PRINT] Converting official Epson DevMode ({devModeBuf.Length} bytes) to PrintTicket for '{queueName}'...");
                    using (var converter = new System.Printing.Interop.PrintTicketConverter(queueName, winQueue.ClientPrintSchemaVersion))
                    {
                        ticket = converter.ConvertDevModeToPrintTicket(devModeBuf);
                        if (ticket != null)
                        {
                            using (var xmlStream = ticket.GetXmlStream())
                            using (var reader = new StreamReader(xmlStream, Encoding.UTF8))
                            {
                                string xmlResult = reader.ReadToEnd();
                                string mediaOption = borderless ? "PVCIDCardBorderless" : "PVCIDCard";
                                // The converted ticket counts as verified only if its XML text
                                // contains the expected media name and the word Manual somewhere;
                                // this is a plain substring test, not an XML query. PVCIDCard is a
                                // prefix of PVCIDCardBorderless, so a borderless ticket also
                                // passes the bordered test.
                                if (xmlResult.Contains(mediaOption) && xmlResult.Contains("Manual"))
                                {
                                    isVerifiedCalibrated = true;
                                    Log($"[XPS_PRINT] Verified: Driver produced isolated {mediaOption} + Tray PrintTicket schema.");
                                }
                                else
                                {
                                    Log($"[XPS_PRINT] Converted ticket missing '{mediaOption}' or 'Manual' bin. Will use pre-calibrated isolated ticket.");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception convEx)
            {
                Log($"[XPS_PRINT_WARN] Local queue PrintTicket conversion notice: {convEx.Message}");
            }

            // A missing ticket, a failed conversion or a failed check leaves isVerifiedCalibrated
            // false. In every such case the ticket comes from
            // OfficialDevMode.GetL8050PvcPrintTicket instead.
            if (!isVerifiedCalibrated || ticket == null)
            {
                Log($"[XPS_PRINT] Activating 100% ISOLATED Calibrated Official Epson L8050 PVC ID Card PrintTicket XML stream injection...");
                ticket = OfficialDevMode.GetL8050PvcPrintTicket(copies, borderless, Log);
            }

            // Configure PrintTicket properties directly. The document below holds one page per
            // copy, so the job itself prints once.
            ticket.CopyCount = 1;
            // Portrait orientation, best photo intent and colour output are set on whichever
            // ticket was chosen, replacing what the DevMode or the fallback supplied.
            ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
            ticket.PhotoPrintingIntent = System.Printing.PhotoPrintingIntent.PhotoBest;
            ticket.OutputColor = System.Printing.OutputColor.Color;

            // Assign dynamic job settings
            try
            {
                // Both queue assignments are best effort and exceptions from them are ignored. The
                // ticket still reaches the job through doc.PrintTicket and writer.Write.
                winQueue.CurrentJobSettings.Description = "PVC ID Card Ultra-HD Print Job";
            }
            catch { }

            try
            {
                winQueue.UserPrintTicket = ticket;
            }
            catch { }

            Log($"[XPS_PRINT] Creating WPF FixedDocument from 720 DPI Tray image...");
            var bitmapSource = ConvertToBitmapSource(bitmap);

            // Outer design canvas: 5952 x 8418 px at 720 dpi (A4), synchronized to 360 dpi
            // Inner Tray Image Canvas: 4248 x 4248 px at 720 dpi
            double outerPxWidth = 5952.0;
            double outerPxHeight = 8418.0;

            // Synchronize the 720 DPI sizes with our 360 dpi footprint
            double synchronizationScale = 360.0 / DPI; // 0.5
            double outerWpfWidth = outerPxWidth * synchronizationScale; // 2976.0
            double outerWpfHeight = outerPxHeight * synchronizationScale; // 4209.0
            double trayCanvasWpf = TRAY_CANVAS_WIDTH * synchronizationScale; // 2124.0

            // The Viewbox below shrinks the 2976 x 4209 grid to the 793.6 x 1122.4 page, a factor
            // of 96/360. The 2124-unit tray image thus becomes 566.4 units, or 5.9 in, the same as
            // 4248 px at 720 dpi. Both boxes share the 5952:8418 ratio, so uniform scaling fills
            // the page with no gaps.
            Log($"[XPS_PRINT] EPPlus Pipeline: outerCanvas={outerWpfWidth}x{outerWpfHeight} (360dpi), trayCanvas={trayCanvasWpf}x{trayCanvasWpf} (360dpi)");

            // FixedPage size in WPF Units (96 DIU = 1 inch)
            double fixedPageW = outerPxWidth * (96.0 / DPI);  // 793.6
            double fixedPageH = outerPxHeight * (96.0 / DPI); // 1122.4
            Log($"[XPS_PRINT] Viewbox/FixedPage: {fixedPageW:F1} x {fixedPageH:F1} WPF units (A4)");

            System.Windows.Documents.FixedDocument doc = new System.Windows.Documents.FixedDocument();
            doc.PrintTicket = ticket;

            // Each copy gets its own page and control tree, because a WPF element can have only
            // one parent. The frozen bitmapSource is shared by every page.
            for (int i = 0; i < copies; i++)
            {
                // Inner Image: tray canvas placed at the top-left of the outer canvas
                System.Windows.Controls.Image imgControl = new System.Windows.Controls.Image
                {
                    Source = bitmapSource,
                    Width = trayCanvasWpf,
                    Height = trayCanvasWpf,
                    Stretch = System.Windows.Media.Stretch.Fill
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(imgControl, System.Windows.Media.BitmapScalingMode.HighQuality);
                System.Windows.Media.RenderOptions.SetEdgeMode(imgControl, System.Windows.Media.EdgeMode.Aliased);

                // Design-driven Canvas (outer canvas at 360 dpi)
                System.Windows.Controls.Canvas outerCanvas = new System.Windows.Controls.Canvas
                {
                    Width = outerWpfWidth,
                    Height = outerWpfHeight,
                    Background = System.Windows.Media.Brushes.White
                };
                // Pinning the image at 0,0 puts the tray canvas in the top-left 2124 x 2124 units
                // of the outer canvas. The rest of the page stays white.
                System.Windows.Controls.Canvas.SetLeft(imgControl, 0);
                System.Windows.Controls.Canvas.SetTop(imgControl, 0);
                outerCanvas.Children.Add(imgControl);

                var grid = new System.Windows.Controls.Grid
                {
                    Width = outerWpfWidth,
                    Height = outerWpfHeight,
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
                };
                grid.Children.Add(outerCanvas);

                System.Windows.Controls.Viewbox viewbox = new System.Windows.Controls.Viewbox
                {
                    Width = fixedPageW,
                    Height = fixedPageH,
                    Child = grid
                };
                // Measure, Arrange and UpdateLayout run first on the Viewbox and then on the
                // FixedPage. Pages built in code and never shown get their layout this way before
                // the writer serializes them.
                viewbox.Measure(new System.Windows.Size(fixedPageW, fixedPageH));
                viewbox.Arrange(new System.Windows.Rect(new System.Windows.Size(fixedPageW, fixedPageH)));
                viewbox.UpdateLayout();

                System.Windows.Documents.FixedPage fixedPage = new System.Windows.Documents.FixedPage
                {
                    Width = fixedPageW,
                    Height = fixedPageH
                };
                fixedPage.Children.Add(viewbox);
                fixedPage.Measure(new System.Windows.Size(fixedPageW, fixedPageH));
                fixedPage.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(fixedPageW, fixedPageH)));
                fixedPage.UpdateLayout();

                // PageContent receives its FixedPage through IAddChild, and the pages are appended
                // to the document in copy order.
                System.Windows.Documents.PageContent pageContent = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                doc.Pages.Add(pageContent);
            }

            Log($"[XPS_PRINT] Dispatching to XpsDocumentWriter for '{printerName}'...");
            // Write spools the whole document with the chosen ticket. Any exception it throws goes
            // to Main, which reports the print as failed.
            var writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(winQueue);
            writer.Write(doc, ticket);

            Log($"[XPS_PRINT] Document successfully spooled to Windows Print Engine.");
            return true;
        }

        // ==========================================
        // PERFORM IN-MEMORY WPF XPS ENGINE SHEET PRINT (A4 OR 4R)
        // (REAR PAPER FEEDER / MANUAL FEED)
        // ==========================================
        private static bool PerformOfficialXpsSheetPrint(Bitmap bitmap, string printerName, int copies, string media, string quality, bool enableLut, bool is4R)
        {
            Log($"[XPS_PRINT] Initializing Sheet Print via WPF/XPS Engine (Rear Feeder / {(is4R ? "4R 4x6" : "A4")})...");

            byte[] devModeBuf = null;
            try
            {
                using (PicClr pic = new PicClr())
                {
                    // No driver name is passed here, so only the queue-name attempt and the
                    // profile list are tried. PicClr uses the name as given, before the queue
                    // itself is resolved.
                    if (ConnectPicClrToPrinter(pic, printerName) == 0)
                    {
                        Log($"[PICCLR] Auto-Selecting Source = 261 (Rear Paper Feeder)...");
                        pic.SetSourceId(SOURCE_REAR_FEEDER);

                        int sheetPageId = is4R ? PAGEID_4X6 : PAGEID_A4;
                        Log($"[PICCLR] Auto-Selecting PageId = {sheetPageId} ({(is4R ? "4x6 in / 10x15 cm" : "A4 210 x 297 mm")})...");
                        pic.SetPageId(sheetPageId);

                        // "PREMIUM" is checked before "PLAIN", and any other value selects glossy
                        // photo. A media string containing both words gets premium glossy.
                        int mType = media.Contains("PREMIUM") ? MEDIA_PREMIUM_GLOSSY : (media.Contains("PLAIN") ? MEDIA_PLAIN_PAPER : MEDIA_GLOSSY_PHOTO);
                        Log($"[PICCLR] Auto-Selecting MediaId = {mType} ({pic.GetMediaName(mType)})...");
                        pic.SetMediaId(mType);

                        pic.SetMargins(0);
                        // ECONOMY anywhere in the quality string gives id 1; every other value,
                        // including the default HIGH, gives 2.
                        int qId = quality.Contains("ECONOMY") ? 1 : 2;
                        pic.SetQualityId(qId);

                        // With the LUT enabled, id 6 is chosen only when the driver lists it;
                        // otherwise the driver setting stays. --no-lut sets id 1 in every case.
                        if (enableLut)
                        {
                            int[] cmIds = pic.GetEnableColorManagementIds();
                            if (cmIds != null && cmIds.Contains(6))
                            {
                                pic.SetColorManagementId(6);
                                Log($"[PICCLR] ColorManagement: APF_LUT (Auto Photo Fine Active)");
                            }
                        }
                        else
                        {
                            pic.SetColorManagementId(1);
                        }

                        pic.SetToDriver();
                        devModeBuf = pic.GetDevmode();
                        Log($"[PICCLR] Rear Feed DevMode successfully locked ({(devModeBuf != null ? devModeBuf.Length : 0)} bytes).");
                    }
                }
            }
            catch (Exception picEx)
            {
                Log($"[PICCLR_WARN] PicClr Sheet config notice: {picEx.Message}");
            }

            Log($"[XPS_PRINT] Opening PrintQueue safely for sheet print...");
            var winQueue = GetPrintQueueSafe(printerName);

            System.Printing.PrintTicket ticket = null;
            // Here any non-empty buffer is converted. There is no length threshold and no check of
            // the resulting XML.
            if (devModeBuf != null && devModeBuf.Length > 0)
            {
                try
                {
                    Log($"[XPS_PRINT] Converting official Epson DevMode to PrintTicket...");
                    using (var converter = new System.Printing.Interop.PrintTicketConverter(winQueue.FullName, winQueue.ClientPrintSchemaVersion))
                    {
                        ticket = converter.ConvertDevModeToPrintTicket(devModeBuf);
                    }
                }
                catch (Exception convEx)
                {
                    Log($"[XPS_PRINT_WARN] Sheet PrintTicket conversion notice: {convEx.Message}");
                }
            }

            if (ticket == null)
            {
                Log($"[XPS_PRINT] Using default user print ticket...");
                // Without a converted ticket, the chain tries the queue's user ticket, then its
                // default ticket, then a new empty ticket.
                ticket = winQueue.UserPrintTicket ?? winQueue.DefaultPrintTicket ?? new System.Printing.PrintTicket();
            }

            // The document below holds one page per copy, so the job itself prints once.
            ticket.CopyCount = 1;
            ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
            ticket.PhotoPrintingIntent = System.Printing.PhotoPrintingIntent.PhotoBest;
            // This assignment has no try around it, so an exception here ends the method and
            // reaches the catch around the print call in Main.
            winQueue.CurrentJobSettings.Description = (is4R ? "4R (4x6) Sheet" : "A4 PVC Dragon Sheet") + " Print Job (Rear Feed)";

            try
            {
                winQueue.UserPrintTicket = ticket;
            }
            catch { }

            var bitmapSource = ConvertToBitmapSource(bitmap);
            System.Windows.Documents.FixedDocument doc = new System.Windows.Documents.FixedDocument();
            doc.PrintTicket = ticket;

            double fixedPageW = is4R ? 384.0 : 793.7007874015749; // 4 inches / 210 mm in WPF units
            double fixedPageH = is4R ? 576.0 : 1122.5196850393702; // 6 inches / 297 mm in WPF units
            double imgW = fixedPageW;
            // The image box spans the full page width, and its height follows the bitmap's aspect
            // ratio, capped at the page height. For example, a 1200 x 1800 bitmap on 4R gives 384
            // x 576. A 1000 x 2000 bitmap would need 768, is capped at 576, and uniform stretch
            // then draws it 288 units wide.
            double imgH = imgW * ((double)bitmap.Height / bitmap.Width);
            if (imgH > fixedPageH)
            {
                imgH = fixedPageH;
            }

            // Height in millimetres is units / 96 * 25.4, so a 576-unit image reports 152.4 mm.
            Log($"[XPS_PRINT] Active Sheet Content Height: {imgH:F1} WPF units ({imgH / 96.0 * 25.4:F1} mm) of {fixedPageH:F1} total height");

            for (int i = 0; i < copies; i++)
            {
                // No position is set on the image, so it sits at the page's top-left corner.
                System.Windows.Documents.FixedPage fixedPage = new System.Windows.Documents.FixedPage
                {
                    Width = fixedPageW,
                    Height = fixedPageH
                };

                System.Windows.Controls.Image imgControl = new System.Windows.Controls.Image
                {
                    Source = bitmapSource,
                    Width = imgW,
                    Height = imgH,
                    Stretch = System.Windows.Media.Stretch.Uniform
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(imgControl, System.Windows.Media.BitmapScalingMode.HighQuality);

                fixedPage.Children.Add(imgControl);
                fixedPage.Measure(new System.Windows.Size(fixedPageW, fixedPageH));
                fixedPage.Arrange(new System.Windows.Rect(new System.Windows.Point(0, 0), new System.Windows.Size(fixedPageW, fixedPageH)));
                fixedPage.UpdateLayout();

                System.Windows.Documents.PageContent pageContent = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                doc.Pages.Add(pageContent);
            }

            var writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(winQueue);
            writer.Write(doc, ticket);
            Log($"[XPS_PRINT] Sheet document successfully spooled to Rear Feeder!");
            return true;
        }

        /// <summary>
        /// The bitmap round-trips through PNG in memory. OnLoad caching decodes the image during
        /// EndInit, so the stream can be disposed when the using block ends. Freeze makes the
        /// result read-only, so one source can back the Image control on every page.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource ConvertToBitmapSource(Bitmap bitmap)
        {
            // Convert a System.Drawing.Bitmap to a frozen WPF BitmapImage via PNG
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                var bmpImg = new System.Windows.Media.Imaging.BitmapImage();
                bmpImg.BeginInit();
                bmpImg.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmpImg.StreamSource = ms;
                bmpImg.EndInit();
                bmpImg.Freeze();
                return bmpImg;
            }
        }

        // ==========================================
        // DRIVER CAPABILITIES DIAGNOSTIC ENGINE
        // ==========================================
        private static void CheckDriverCapabilities(string printerName)
        {
            // Every outcome is one JSON line: a connection failure, the capability report, or an
            // exception message. Main returns 0 after all three.
            try
            {
                using (PicClr pic = new PicClr())
                {
                    int connectCode = ConnectPicClrToPrinter(pic, printerName);
                    if (connectCode != 0)
                    {
                        OutputJson(new
                        {
                            Success = false,
                            Message = $"Could not connect to Epson driver profile for '{printerName}' (code {connectCode})."
                        });
                        return;
                    }

                    // The tray source, tray page, borderless card media and margin setting 1 are
                    // committed before the queries below. The reported sizes, resolutions and id
                    // lists are therefore read with that configuration in place.
                    pic.SetSourceId(SOURCE_DISC_TRAY);
                    pic.SetPageId(PAGEID_A4_TRAY);
                    pic.SetMediaId(MEDIATYPE_PLASTIC_IDCARD_BORDERLESS);
                    pic.SetMargins(1);
                    pic.SetToDriver();

                    PicClr.PrintingInfo pi = pic.GetPrintingInfo();
                    int[] sources = pic.GetSourceIds();
                    int[] pages = pic.GetEnablePageIds();
                    int[] medias = pic.GetEnableMediaIds();

                    // A null PrintingInfo yields "null" strings and orientation -1. A null id
                    // array makes Select throw, and the catch below reports that as a failure.
                    OutputJson(new
                    {
                        Success = true,
                        Printer = printerName,
                        PaperSize = pi != null ? $"{pi.xyPaperSize.Width}x{pi.xyPaperSize.Height}" : "null",
                        logicalDPI = pi != null ? $"{pi.xyResolution.Width}x{pi.xyResolution.Height}" : "null",
                        TrueDPI = pi != null ? $"{pi.xyRealResolution.Width}x{pi.xyRealResolution.Height}" : "null",
                        PrintableOrigin = pi != null ? $"X={pi.PhysicalOffsetX}, Y={pi.PhysicalOffsetY}" : "null",
                        Orientation = pi != null ? pi.lOrientation : -1,
                        AvailableSources = sources.Select(id => new { Id = id, Name = pic.GetSourceName(id) }),
                        AvailablePageSizes = pages.Select(id => new { Id = id, Name = pic.GetPageName(id) }),
                        AvailableMediaTypes = medias.Select(id => new { Id = id, Name = pic.GetMediaName(id) })
                    });
                }
            }
            catch (Exception ex)
            {
                OutputJson(new { Success = false, Error = ex.Message });
            }
        }

        // ==========================================
        // TRAY IMAGE COMPOSITION (720 DPI)
        // ==========================================
        private static Bitmap ComposeTrayImage(string slot1Path, string slot2Path, string mode, bool borderless, double s1ShiftX_mm, double s1ShiftY_mm, double s1Scale = 100.0, double s2ShiftX_mm = 0.0, double s2ShiftY_mm = 0.0, double s2Scale = 100.0)
        {
            // The caller owns the returned bitmap and must dispose it; Main does this through its
            // using block. The canvas is cleared to white, so an empty slot and the space around
            // the cards print white.
            Bitmap canvas = new Bitmap(TRAY_CANVAS_WIDTH, TRAY_CANVAS_HEIGHT, PixelFormat.Format32bppArgb);
            canvas.SetResolution((float)DPI, (float)DPI);

            using (Graphics g = Graphics.FromImage(canvas))
            {
                g.Clear(Color.White);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

                // Convert mm to 720 DPI pixels: 1mm = 28.34646px
                double dxPx1 = s1ShiftX_mm * 28.346456692913385;
                // For example, a 1.5 mm shift moves a card by 42.5 px. Positive X moves right and
                // positive Y moves down, as in GDI+ coordinates.
                double dyPx1 = s1ShiftY_mm * 28.346456692913385;
                double dxPx2 = s2ShiftX_mm * 28.346456692913385;
                double dyPx2 = s2ShiftY_mm * 28.346456692913385;

                bool hasSlot1 = !string.IsNullOrWhiteSpace(slot1Path) && File.Exists(slot1Path);
                bool hasSlot2 = !string.IsNullOrWhiteSpace(slot2Path) && File.Exists(slot2Path);

                // Draw Slot 1 if its path is valid, unless in SLOT2_ONLY mode
                if (mode != "SLOT2_ONLY" && hasSlot1)
                {
                    // mode is compared by exact value. Main upper-cases it, so a command-line
                    // slot2_only matches SLOT2_ONLY, while values such as DUAL draw every slot
                    // whose file exists.
                    double x1 = SLOT1_CENTER_X_PX + dxPx1;
                    double y1 = SLOT_CENTER_Y_PX + dyPx1;
                    Log($"[CANVAS] Drawing Slot 1 (Left Tray) -> '{slot1Path}' at Center=({x1:F1}, {y1:F1}), Scale={s1Scale:F1}%");
                    DrawCard(g, slot1Path, x1, y1, borderless, s1Scale);
                }

                // Draw Slot 2 if explicitly provided OR if we are in SLOT2_ONLY mode but pointing to a single card path
                if (mode != "SLOT1_ONLY")
                {
                    // With SLOT2_ONLY and only a slot 1 file, that file is drawn in the right
                    // slot. A slot 2 file that exists always takes precedence. SLOT1_ONLY skips
                    // this block entirely.
                    string effectiveSlot2Path = hasSlot2 ? slot2Path : (mode == "SLOT2_ONLY" && hasSlot1) ? slot1Path : null;
                    if (!string.IsNullOrWhiteSpace(effectiveSlot2Path) && File.Exists(effectiveSlot2Path))
                    {
                        double x2 = SLOT2_CENTER_X_PX + dxPx2;
                        double y2 = SLOT_CENTER_Y_PX + dyPx2;
                        Log($"[CANVAS] Drawing Slot 2 (Right Tray) -> '{effectiveSlot2Path}' at Center=({x2:F1}, {y2:F1}), Scale={s2Scale:F1}%");
                        DrawCard(g, effectiveSlot2Path, x2, y2, borderless, s2Scale);
                    }
                }
            }

            return canvas;
        }

        /// <summary>
        /// Loads the file, turns landscape images portrait, fits them inside the slot box with
        /// aspect ratio kept, applies the scale and draws them centred on the given point. Example:
        /// a 1000 x 1600 borderless image at 100 % gets ratio min(1570/1000, 2478/1600) = 1.54875,
        /// so it is drawn at 1548.75 x 2478 px. Centred on slot 1 (1068, 2318), its top-left corner
        /// lands at (293.6, 1079).
        /// </summary>
        private static void DrawCard(Graphics g, string imagePath, double centerX, double centerY, bool borderless, double scalePercent = 100.0)
        {
            using (Image img = Image.FromFile(imagePath))
            {
                Image rotated = img;
                bool rotatedClone = false;

                // Normalize orientation: if image is wider than tall, rotate 90 degrees so that print canvas is portrait
                if (img.Width > img.Height)
                {
                    // Clone rotates a copy and leaves the loaded image untouched. rotatedClone
                    // marks that the copy must be disposed in the finally block, while the using
                    // block disposes img. A square image is not rotated.
                    rotated = (Image)img.Clone();
                    rotated.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    rotatedClone = true;
                }

                try
                {
                    double maxW = borderless ? (SLOT_W_PX + (BLEED_PX * 2.0)) : SLOT_W_PX; // 1530 + 40 = 1570px for borderless
                    double maxH = borderless ? (SLOT_H_PX + (BLEED_PX * 2.0)) : SLOT_H_PX; // 2438 + 40 = 2478px for borderless

                    // Scale to fit perfectly while maintaining exact aspect ratio
                    double ratio = Math.Min(maxW / rotated.Width, maxH / rotated.Height);

                    // Apply user display scaling (scale slider)
                    double clampedScale = Math.Max(Math.Min(scalePercent / 100.0, 1.30), 0.70);
                    // Scale is clamped again to 0.70..1.30, so every caller gets the same limits.
                    // At 130 % the example card becomes about 2013 x 3221 px and spreads past the
                    // slot box on every side.
                    double destW = rotated.Width * ratio * clampedScale;
                    double destH = rotated.Height * ratio * clampedScale;

                    // Center the card on the slot center (shifts already applied in pixel space).
                    // The card is centred on the slot centre, so scaling above 100 % spreads
                    // equally in every direction.
                    double destX = centerX - (destW / 2.0);
                    double destY = centerY - (destH / 2.0);

                    RectangleF destRect = new RectangleF((float)destX, (float)destY, (float)destW, (float)destH);
                    g.DrawImage(rotated, destRect);
                }
                finally
                {
                    if (rotatedClone)
                    {
                        rotated.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Card-tray compatibility is only a name test: any installed name containing l805, which
        /// includes every l8050 name, is flagged. IsDefault compares exact strings with
        /// GetDefaultPrinterName, which returns an empty string on failure.
        /// </summary>
        private static void ListPrinters()
        {
            List<object> printers = new List<object>();
            string defaultName = GetDefaultPrinterName();

            foreach (string installedName in PrinterSettings.InstalledPrinters)
            {
                bool isDefault = installedName == defaultName;
                bool isEpson = installedName.IndexOf("epson", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isCardTrayCompatible = installedName.IndexOf("l8050", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            installedName.IndexOf("l805", StringComparison.OrdinalIgnoreCase) >= 0;

                printers.Add(new
                {
                    Name = installedName,
                    IsDefault = isDefault,
                    IsEpson = isEpson,
                    IsCardTrayCompatible = isCardTrayCompatible
                });
            }

            OutputJson(new { Success = true, DefaultPrinter = defaultName, Printers = printers });
        }

        /// <summary>
        /// A new PrinterSettings refers to the system default printer, so its PrinterName is the
        /// default name. Any exception yields an empty string, which callers treat as no printer.
        /// </summary>
        private static string GetDefaultPrinterName()
        {
            try
            {
                PrinterSettings oPS = new PrinterSettings();
                return oPS.PrinterName;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Accepts both "--flag value" and "--flag=value", matches the flag case-insensitively and
        /// returns the first occurrence. The spaced form takes the next argument as is, even if it
        /// is another flag, while the = form trims surrounding quotes, so --copies="3" yields 3. A
        /// flag that ends the list with no value gives null.
        /// </summary>
        private static string GetArgValue(string[] args, string flag)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    return args[i + 1];
                }
                if (args[i].StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase))
                {
                    return args[i].Substring(flag.Length + 1).Trim('"');
                }
            }
            return null;
        }

        /// <summary>
        /// Example: Clamp(150, 70, 130) returns 130, and Clamp(50, 70, 130) returns 70.
        /// </summary>
        private static double Clamp(double val, double min, double max)
        {
            return Math.Max(min, Math.Min(val, max));
        }

        /// <summary>
        /// Each call writes one JSON line to standard output, with property names taken from the
        /// anonymous object's members. Logs go to standard error, so apart from help text a caller
        /// reading stdout sees only JSON.
        /// </summary>
        private static void OutputJson(object data)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Console.WriteLine(serializer.Serialize(data));
        }

        /// <summary>
        /// Each entry is timestamped, echoed to standard error at once and kept in the buffer until
        /// FlushLog appends it to the file.
        /// </summary>
        private static void Log(string msg)
        {
            string entry = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}";
            LogBuffer.AppendLine(entry);
            Console.Error.WriteLine(entry);
        }

        /// <summary>
        /// Appending keeps entries from earlier runs in the same file. If the write fails, the
        /// exception is swallowed and the buffer is not cleared.
        /// </summary>
        private static void FlushLog()
        {
            try
            {
                if (!string.IsNullOrEmpty(LogFilePath))
                {
                    File.AppendAllText(LogFilePath, LogBuffer.ToString());
                    LogBuffer.Clear();
                }
            }
            catch { }
        }

        // Resolves the Windows print queue with several fallbacks, for redirected queues
        // or non-English printer names (e.g. "印表機").
        private static System.Printing.PrintQueue GetPrintQueueSafe(string printerName)
        {
            // A blank name goes straight to the local default queue without any matching.
            if (string.IsNullOrWhiteSpace(printerName))
            {
                System.Printing.LocalPrintServer defLocal = new System.Printing.LocalPrintServer();
                return defLocal.DefaultPrintQueue;
            }

            // 1. If UNC network queue path \\HOST\Queue
            if (printerName.StartsWith("\\\\"))
            {
                // A name starting with two backslashes is opened directly as a queue. If that
                // fails, the search continues with the local lookups below.
                try
                {
                    System.Printing.PrintServer specServer = new System.Printing.PrintServer();
                    return new System.Printing.PrintQueue(specServer, printerName);
                }
                catch (Exception ex)
                {
                    Log($"[XPS_PRINT_WARN] Direct network PrintQueue('{printerName}') failed: {ex.Message}");
                }
            }

            // 2. Direct lookup by name
            try
            {
                // The exact name is tried on the local print server first. A throw is logged, and
                // the code then enumerates the queues.
                System.Printing.LocalPrintServer localSvr = new System.Printing.LocalPrintServer();
                System.Printing.PrintQueue directQueue = localSvr.GetPrintQueue(printerName);
                if (directQueue != null)
                {
                    return directQueue;
                }
            }
            catch (Exception ex)
            {
                Log($"[XPS_PRINT_WARN] Direct GetPrintQueue('{printerName}') failed: {ex.Message}. Searching print queues...");
            }

            // 3. Robust enumeration search
            try
            {
                System.Printing.LocalPrintServer localSvr = new System.Printing.LocalPrintServer();
                System.Printing.PrintQueueCollection queues = null;
                try
                {
                    // GetPrintQueues without arguments is tried first. Only if it throws is the
                    // explicit list of queue types tried; if that throws too, queues stays null,
                    // every name match is skipped and the default-queue step follows.
                    queues = localSvr.GetPrintQueues();
                }
                catch
                {
                    try
                    {
                        queues = localSvr.GetPrintQueues(new System.Printing.EnumeratedPrintQueueTypes[] {
                            System.Printing.EnumeratedPrintQueueTypes.Local,
                            System.Printing.EnumeratedPrintQueueTypes.Connections,
                            System.Printing.EnumeratedPrintQueueTypes.TerminalServer,
                            System.Printing.EnumeratedPrintQueueTypes.Shared
                        });
                    }
                    catch { }
                }

                if (queues != null)
                {
                    // Exact full name match
                    foreach (System.Printing.PrintQueue q in queues)
                    {
                        // The first queue whose full name or short name equals the requested name,
                        // ignoring case, is returned.
                        if (string.Equals(q.FullName, printerName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(q.Name, printerName, StringComparison.OrdinalIgnoreCase))
                        {
                            Log($"[XPS_PRINT] Matched queue by exact name: '{q.FullName}'");
                            return q;
                        }
                    }

                    // Non-ASCII matching (e.g. printerName is "印表機 (L8050 Series)")
                    string parenStripped = System.Text.RegularExpressions.Regex.Replace(printerName, @"\s*\([^\)]*\)", "").Trim();
                    // The regex removes each parenthesised group along with the whitespace before
                    // it, so "Office Printer (redirected 2)" becomes "Office Printer". A queue
                    // matches when the stripped names are equal, when its full name contains the
                    // stripped request, or when the request contains its stripped name.
                    foreach (System.Printing.PrintQueue q in queues)
                    {
                        string qStripped = System.Text.RegularExpressions.Regex.Replace(q.FullName, @"\s*\([^\)]*\)", "").Trim();
                        if (string.Equals(qStripped, parenStripped, StringComparison.OrdinalIgnoreCase) ||
                            q.FullName.IndexOf(parenStripped, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            printerName.IndexOf(qStripped, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Log($"[XPS_PRINT] Matched queue by partial/redirected name: '{q.FullName}' (target: '{printerName}')");
                            return q;
                        }
                    }

                    // Keyword match in printer name (8050, 805, T60, R230...)
                    string[] models = { "8050", "18050", "805", "850", "800", "t60", "t50", "r230", "r260", "r280", "r290", "r300", "r390", "8180", "18100" };
                    // Queues form the outer loop, so the first queue containing any listed model
                    // wins, whatever the keyword order. Short keys such as 800 or 805 also match
                    // longer model numbers that contain them.
                    foreach (System.Printing.PrintQueue q in queues)
                    {
                        foreach (string m in models)
                        {
                            if (q.FullName.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                q.Name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                Log($"[XPS_PRINT] Matched queue by keyword '{m}': '{q.FullName}'");
                                return q;
                            }
                        }
                    }

                    // Driver name match (8050, 805, T60, R230...)
                    foreach (System.Printing.PrintQueue q in queues)
                    {
                        // The same model list is checked against each queue's driver name. A queue
                        // whose driver cannot be read is skipped.
                        try
                        {
                            string drvName = q.QueueDriver?.Name ?? "";
                            if (!string.IsNullOrEmpty(drvName))
                            {
                                foreach (string m in models)
                                {
                                    if (drvName.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        Log($"[XPS_PRINT] Matched queue by DRIVER '{drvName}' with keyword '{m}': '{q.FullName}'");
                                        return q;
                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    // Any Epson printer
                    foreach (System.Printing.PrintQueue q in queues)
                    {
                        // This is the last name-based step: the first queue whose name or driver
                        // name contains the brand keyword tested below is returned.
                        try
                        {
                            string drvName = q.QueueDriver?.Name ?? "";
                            if (q.FullName.IndexOf("epson", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                drvName.IndexOf("epson", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                Log($"[XPS_PRINT] Matched available Epson queue: '{q.FullName}' (Driver: '{drvName}')");
                                return q;
                            }
                        }
                        catch { }
                    }
                }

                // Default printer
                if (localSvr.DefaultPrintQueue != null)
                {
                    // This fallback is reached when no match was found or enumeration gave
                    // nothing. If there is no default queue, control falls through to the last
                    // resort below.
                    Log($"[XPS_PRINT_WARN] No Epson match found. Falling back to default queue: '{localSvr.DefaultPrintQueue.FullName}'");
                    return localSvr.DefaultPrintQueue;
                }
            }
            catch (Exception enumEx)
            {
                Log($"[XPS_PRINT_WARN] Queue enumeration failed: {enumEx.Message}");
            }

            // 4. Ultimate local fallback
            try
            {
                // As a last resort, a queue is constructed by name on the local server, then on a
                // PrintServer. If both fail, the default queue is used; with no default, the
                // exception from the second attempt is rethrown to the caller.
                return new System.Printing.PrintQueue(new System.Printing.LocalPrintServer(), printerName);
            }
            catch
            {
                try
                {
                    return new System.Printing.PrintQueue(new System.Printing.PrintServer(), printerName);
                }
                catch
                {
                    System.Printing.LocalPrintServer defSvr = new System.Printing.LocalPrintServer();
                    if (defSvr.DefaultPrintQueue != null)
                    {
                        Log($"[XPS_PRINT] Using default print queue as fallback: {defSvr.DefaultPrintQueue.FullName}");
                        return defSvr.DefaultPrintQueue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Usage text goes to standard output as plain text, not JSON.
        /// </summary>
        private static void PrintHelp()
        {
            Console.WriteLine("=================================================");
            Console.WriteLine(" EpsonPvcPrinter - Native Official XPS Tray Engine");
            Console.WriteLine(" Official Epson Dual Card Calibration & Driver Bridge");
            Console.WriteLine("=================================================");
            Console.WriteLine("Usage:");
            Console.WriteLine("  EpsonPvcPrinter.exe --list-printers");
            Console.WriteLine("  EpsonPvcPrinter.exe --check-driver --printer \"EPSON L8050 Series\"");
            Console.WriteLine("  EpsonPvcPrinter.exe --test-render --slot1 <front.png> --slot2 <back.png> --output <tray.png>");
            Console.WriteLine("  EpsonPvcPrinter.exe --print --printer \"EPSON L8050 Series\" --slot1 <front.png> --slot2 <back.png>");
            Console.WriteLine("  EpsonPvcPrinter.exe --print --printer \"EPSON L8050 Series\" --image <sheet.png> --mode A4_SHEET");
        }
    }
}
