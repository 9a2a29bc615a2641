/*
 * Runs the built EpsonPvcPrinter.exe as a separate process, through mono when the tests themselves
 * run under Mono, and checks its exit code, the JSON on standard output, its standard error and
 * the PNG files it saves. xUnit makes a new instance for each test, so every test gets its own
 * temporary folder with a red portrait card and a blue landscape card, created in the constructor
 * and deleted in Dispose. Render and AssertPixel check where cards land on the tray image by
 * testing single pixels against solid colours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace EpsonPvcPrinter.Tests
{
    // Each test starts the built EpsonPvcPrinter.exe as a user does and reads its JSON and PNG.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The executable must sit in the test assembly's own output folder.
        /// </summary>
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EpsonPvcPrinter.exe");
        private static readonly Color Red = Color.FromArgb(255, 0, 0);
        private static readonly Color Blue = Color.FromArgb(0, 0, 255);
        /// <summary>
        /// A GUID per instance keeps each test's files apart from those of other tests.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "pvc-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string front;   // portrait card, red
        private readonly string back;    // landscape card, blue

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            // Solid fills mean every pixel inside a card has exactly this ARGB value, so one pixel
            // proves whether a card covers that point.
            front = MakeImage("front.png", 60, 100, Red);
            back = MakeImage("back.png", 100, 60, Blue);
        }

        public void Dispose()
        {
            // Recursive, so it also removes subfolders the program creates, such as "new" in
            // OutputAloneSavesPreview.
            Directory.Delete(dir, true);
        }

        private string MakeImage(string name, int w, int h, Color color)
        {
            string path = Path.Combine(dir, name);
            using (Bitmap b = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(color);
                b.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private static (int Code, string Out, string Err) Run(params string[] args)
        {
            // Each argument is quoted so paths and printer names with spaces, such as "EPSON L8050
            // Series", stay one argument.
            string quoted = string.Join(" ", args.Select(a => "\"" + a + "\""));
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the executable path goes first among mono's arguments, followed by the
            // test's arguments.
            var psi = new ProcessStartInfo(mono ? "mono" : Exe, mono ? "\"" + Exe + "\" " + quoted : quoted)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi))
            {
                // Standard error is drained in the background while standard output is read, so a
                // child that fills one pipe cannot block waiting on the other.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output, err.Result);
            }
        }

        private static Dictionary<string, object> Json(string output)
        {
            // JavaScriptSerializer turns JSON arrays into ArrayList and whole numbers into int,
            // which is why tests cast to ArrayList and compare against boxed ints.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output.Trim());
        }

        // Renders the tray with the given arguments and returns the saved PNG.
        private Bitmap Render(params string[] args)
        {
            string output = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
            // The caller's flags follow --test-render and --output.
            var r = Run(new[] { "--test-render", "--output", output }.Concat(args).ToArray());
            // Checking the exit code first reports a failed run as such rather than as a missing
            // file.
            Assert.Equal(0, r.Code);
            return new Bitmap(output);
        }

        private static void AssertPixel(Bitmap b, int x, int y, Color expected)
        {
            // Compares ARGB values, because Color equality also compares names and the named
            // Color.White never equals a pixel read from a bitmap.
            Assert.Equal(expected.ToArgb(), b.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            var r = Run("--help");
            Assert.Equal(0, r.Code);
            Assert.Contains("--check-driver", r.Out);
            // A run with no arguments also prints usage.
            Assert.Contains("Usage:", Run().Out);
        }

        // .ci/run and the README add the CUPS queues EPSON_L8050_Series and Office_Laser (the default).
        [Fact]
        public void ListPrintersFlagsEachPrinter()
        {
            var r = Run("--list-printers");
            var json = Json(r.Out);
            Assert.Equal(true, json["Success"]);
            Assert.Equal("Office_Laser", json["DefaultPrinter"]);
            var printers = ((ArrayList)json["Printers"]).Cast<Dictionary<string, object>>().ToDictionary(p => (string)p["Name"]);
            // Each array holds IsDefault, IsEpson and IsCardTrayCompatible, in that order.
            Assert.Equal(new object[] { false, true, true }, new[] { printers["EPSON_L8050_Series"]["IsDefault"], printers["EPSON_L8050_Series"]["IsEpson"], printers["EPSON_L8050_Series"]["IsCardTrayCompatible"] });
            Assert.Equal(new object[] { true, false, false }, new[] { printers["Office_Laser"]["IsDefault"], printers["Office_Laser"]["IsEpson"], printers["Office_Laser"]["IsCardTrayCompatible"] });
        }

        [Fact]
        public void CheckDriverReportsTraySelection()
        {
            var r = Run("--check-driver", "--printer", "EPSON L8050 Series");
            var json = Json(r.Out);
            Assert.Equal(true, json["Success"]);
            Assert.Equal("EPSON L8050 Series", json["Printer"]);
            // Takes the Id of every entry in the named JSON array.
            object[] Ids(string key) => ((ArrayList)json[key]).Cast<Dictionary<string, object>>().Select(s => s["Id"]).ToArray();
            // The page and media lists are those the PicClr driver allows from source 4, so they
            // show that the tray was selected before they were read.
            Assert.Equal(new object[] { 4, 261 }, Ids("AvailableSources"));
            Assert.Equal(new object[] { 9 }, Ids("AvailablePageSizes"));
            Assert.Equal(new object[] { 451, 452 }, Ids("AvailableMediaTypes"));
        }

        [Fact]
        public void CheckDriverFallsThroughToDriverProfile()
        {
            // "Office Laser" does not begin with "EPSON", so PicClr rejects it; the run must still
            // succeed through the L8050 profile.
            var r = Run("--check-driver", "--printer", "Office Laser");
            Assert.Equal(true, Json(r.Out)["Success"]);
            Assert.Contains("Connected to driver profile 'EPSON L8050 Series' for printer queue 'Office Laser'", r.Err);
        }

        [Fact]
        public void TrayRenderPlacesBothCardsOnSlotCentres()
        {
            string output = Path.Combine(dir, "tray.png");
            var json = Json(Run("--test-render", "--slot1", front, "--slot2", back, "--output", output).Out);
            Assert.Equal(true, json["Success"]);
            // The tray image is 4248 px square at 720 DPI, 5.9 inches a side, and the JSON echoes
            // the output path.
            Assert.Equal(new object[] { 4248, 4248, 720, output }, new[] { json["Width"], json["Height"], json["DPI"], json["Path"] });
            using (Bitmap b = new Bitmap(output))
            {
                // A 60 x 100 card fills the slot height, 2438 px, centred on y 2318: 1099 to 3537.
                AssertPixel(b, 1068, 2318, Red);
                // The card's top edge is at 1099: 1102 is inside it and 1095 is above it.
                AssertPixel(b, 1068, 1102, Red);
                AssertPixel(b, 1068, 1095, Color.White);
                // x 2124 is the middle of the 4248 px tray, between the two slots.
                AssertPixel(b, 2124, 2318, Color.White);
                // The landscape back is turned upright, so it is as tall as the front.
                AssertPixel(b, 3180, 2318, Blue);
                // At x 3180, the right slot's centre, the upright back card has the same top edge
                // as the front.
                AssertPixel(b, 3180, 1102, Blue);
            }
        }

        [Fact]
        public void TrayRenderBleedFlags()
        {
            // Bleed adds 20 px a side: the card grows to 2478 px, from y 1079.
            using (Bitmap b = Render("--slot1", front, "--bleed"))
                AssertPixel(b, 1068, 1085, Red);
            // --fit-mode BORDERLESS bleeds the same as --bleed.
            using (Bitmap b = Render("--slot1", front, "--fit-mode", "BORDERLESS"))
                AssertPixel(b, 1068, 1085, Red);
            // --no-bleed overrides the bleed that --fit BLEED sets, so y 1085, above the unbled
            // edge at 1099, stays white.
            using (Bitmap b = Render("--slot1", front, "--fit", "BLEED", "--no-bleed"))
                AssertPixel(b, 1068, 1085, Color.White);
        }

        [Fact]
        public void TrayRenderShiftAndScale()
        {
            // 10 mm is 283.5 px at 720 DPI: the left edge moves from x 337 to 620. Slot 2 keeps
            // its own shift of 0.
            using (Bitmap b = Render("--slot1", front, "--slot2", front, "--shift-x", "10", "--slot2-shift-x", "0"))
            {
                // The card is 1463 px wide (2438 × 60 / 100), centred on x 1068, so it starts at
                // 337 without the shift and at 620 with it.
                AssertPixel(b, 500, 2318, Color.White);
                AssertPixel(b, 625, 2318, Red);
                // The right slot's card starts at 3180 - 731 = 2449; x 2460 is red only because
                // slot 2 is not shifted.
                AssertPixel(b, 2460, 2318, Red);
            }
            // 200 % is clamped to 130 %: 3169 px tall, from y 733.
            using (Bitmap b = Render("--slot1", front, "--scale", "200"))
            {
                // 2438 × 1.3 = 3169 px, centred on 2318, puts the top edge at 733.
                AssertPixel(b, 1068, 740, Red);
                AssertPixel(b, 1068, 725, Color.White);
            }
        }

        [Fact]
        public void TrayRenderSingleSlotModes()
        {
            using (Bitmap b = Render("--slot1", front, "--slot2", back, "--mode", "SLOT1_ONLY"))
            {
                AssertPixel(b, 1068, 2318, Red);
                // SLOT1_ONLY leaves the right slot empty even though a back image was given.
                AssertPixel(b, 3180, 2318, Color.White);
            }
            // A lone slot-1 image goes to the right slot.
            using (Bitmap b = Render("--slot1", front, "--mode", "SLOT2_ONLY"))
            {
                AssertPixel(b, 1068, 2318, Color.White);
                AssertPixel(b, 3180, 2318, Red);
            }
        }

        [Fact]
        public void DirectImageKeepsItsOwnSizeAndDpi()
        {
            // The resolution the PNG file carries, whatever Bitmap.Save wrote.
            float fileDpi;
            using (Bitmap b = new Bitmap(front))
                fileDpi = b.HorizontalResolution;
            var json = Json(Run("--test-render", "--image", front, "--mode", "A4_SHEET").Out);
            // A4_SHEET reports the image's own pixel size, not a tray size.
            Assert.Equal(new object[] { true, 60, 100 }, new[] { json["Success"], json["Width"], json["Height"] });
            Assert.Equal(fileDpi, Convert.ToSingle(json["DPI"]));
            // In a tray mode the image stands for a pre-rendered tray, reported at 720 DPI.
            json = Json(Run("--test-render", "--image", back).Out);
            // With no --mode the image is treated as a tray and is not resized or rotated.
            Assert.Equal(new object[] { 100, 60, 720 }, new[] { json["Width"], json["Height"], json["DPI"] });
            // A tray feed source wins over a sheet mode, in any letter case.
            json = Json(Run("--test-render", "--image", back, "--mode", "A4_SHEET", "--feed", "tray").Out);
            // "tray" in lower case still selects the tray feed.
            Assert.Equal(720, json["DPI"]);
        }

        [Fact]
        public void OutputAloneSavesPreview()
        {
            // The "new" subfolder does not exist yet, so the program must create it.
            string output = Path.Combine(dir, "new", "preview.png");
            // This run has no --test-render; with --output it saves the preview and reports
            // success.
            var r = Run("--image", front, "--mode", "4R", "--output", output);
            Assert.Equal(0, r.Code);
            Assert.Equal("Operation completed successfully.", Json(r.Out)["Message"]);
            using (Bitmap b = new Bitmap(output))
                Assert.Equal(new Size(60, 100), b.Size);
        }

        [Fact]
        public void NoImageFails()
        {
            // A missing file counts as no image, so the run fails with exit code 1.
            var r = Run("--test-render", "--slot1", Path.Combine(dir, "missing.png"));
            var json = Json(r.Out);
            Assert.Equal(1, r.Code);
            Assert.Equal(false, json["Success"]);
            Assert.Equal("No valid slot images or direct image specified.", json["Error"]);
            // Giving no image flag at all fails the same way.
            Assert.Equal(1, Run("--test-render", "--mode", "A4_SHEET").Code);
        }
    }
}
