using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanmeLio.UsbAnalyzer.Tests {
    public class ScannerTests {
        [Fact]
        public void ScansTheStandInMachine() {
            Environment.SetEnvironmentVariable("USBSTUB_MACHINE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.ini"));
            var s = Scanner.Scan();
            Assert.Equal(3, s.Controllers.Count);
        }
    }
}
