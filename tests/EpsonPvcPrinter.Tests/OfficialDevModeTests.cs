using System;
using System.Text;
using Xunit;

namespace EpsonPvcPrinter.Tests
{
    // The tray print (--print with slot images) falls back to this DevMode when the driver gives
    // no full one; the WPF part of that job does not run under Mono.
    public class OfficialDevModeTests
    {
        [Theory]
        [InlineData(true, 452)]
        [InlineData(false, 451)]
        public void DevModeSelectsTrayCarrierAndPvcMedia(bool borderless, int mediaType)
        {
            string logged = null;
            byte[] dm = OfficialDevMode.GetL8050PvcDevMode(borderless, msg => logged = msg);

            Assert.Equal(220, dm.Length);
            Assert.Equal("EPSON L8050 Series", Encoding.Unicode.GetString(dm, 0, 64).TrimEnd('\0'));
            Assert.Equal(220, BitConverter.ToUInt16(dm, 68));                            // dmSize
            Assert.Equal(0, BitConverter.ToUInt16(dm, 70));                              // dmDriverExtra
            Assert.Equal(0x02000F03, BitConverter.ToInt32(dm, 72));                       // dmFields
            Assert.Equal(1, BitConverter.ToInt16(dm, 76));                                // portrait
            Assert.Equal(9, BitConverter.ToInt16(dm, 78));                                // A4 carrier
            Assert.Equal(1, BitConverter.ToInt16(dm, 86));                                // one copy
            Assert.Equal(4, BitConverter.ToInt16(dm, 88));                                // tray
            Assert.Equal(-4, BitConverter.ToInt16(dm, 90));                               // high quality
            Assert.Equal(2, BitConverter.ToInt16(dm, 92));                                // colour
            Assert.Equal(mediaType, BitConverter.ToInt32(dm, 196));
            Assert.Contains(mediaType.ToString(), logged);
        }
    }
}
