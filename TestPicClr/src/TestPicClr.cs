/*
 * Applies a fixed set of numeric settings to a named printer through an epc.PicClr instance,
 * pushes them with SetToDriver and saves the returned DEVMODE bytes to a scratch file. It then
 * converts those bytes to a PrintTicket with System.Printing, saves the ticket XML next to them
 * and echoes the lines that mention chosen keywords.
 */
using System;
using System.IO;
using System.Text;

class TestPicClr {
    static void Main() {
        try {
            string printerName = "EPSON L8050 Series";
            using (epc.PicClr pc = new epc.PicClr()) {
                int result = pc.PrinterSpecifies(printerName);
                Console.WriteLine("PrinterSpecifies: " + result);
                // A nonzero result ends the run before any setter is called; the using block still
                // disposes pc on this return.
                if (result != 0) return;
                
                pc.SetSourceId(4);
                pc.SetPageId(9);
                pc.SetMediaId(451);
                pc.SetMargins(1);
                pc.SetQualityId(2);
                // Runs after every setter and before GetDevmode, so the bytes read next come after
                // the push.
                pc.SetToDriver();
                
                byte[] devmode = pc.GetDevmode();
                Console.WriteLine("DevMode bytes: " + devmode.Length);
                // The relative path resolves against the working directory, and a missing scratch
                // folder throws into the catch below.
                File.WriteAllBytes("../../scratch/picclr_451_devmode.dat", devmode);
                
                // Convert to PrintTicket and dump XML
                using (System.Printing.PrintServer ps = new System.Printing.PrintServer()) {
                    using (System.Printing.PrintQueue pq = ps.GetPrintQueue(printerName)) {
                        using (System.Printing.Interop.PrintTicketConverter converter = new System.Printing.Interop.PrintTicketConverter(pq.FullName, pq.ClientPrintSchemaVersion)) {
                            System.Printing.PrintTicket pt = converter.ConvertDevModeToPrintTicket(devmode);
                            using (StreamReader reader = new StreamReader(pt.GetXmlStream(), Encoding.UTF8)) {
                                string xml = reader.ReadToEnd();
                                File.WriteAllText("../../scratch/picclr_451_ticket.xml", xml);
                                Console.WriteLine("Ticket XML length: " + xml.Length);
                                // Print relevant segments
                                string[] lines = xml.Split('\n');
                                foreach (var line in lines) {
                                    if (line.Contains("MediaType") || line.Contains("PageBorderless") || line.Contains("PVC") || line.Contains("Scale")) {
                                        Console.WriteLine("  " + line.Trim());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        } catch (Exception ex) {
            // Catches failures from both PicClr and System.Printing and prints the full trace.
            Console.WriteLine("ERROR: " + ex.ToString());
        }
    }
}
