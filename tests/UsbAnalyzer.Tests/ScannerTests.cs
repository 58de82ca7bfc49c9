/*
 * Checks that Scanner.Scan turns machine description files into a UsbSnapshot with the right
 * controllers, sockets, hubs, device names, kinds, speeds and power. The helpers point
 * USBSTUB_MACHINE at a file and then call Scan, so which machine is read depends only on the last
 * value set. Most facts read the full shipped machine. The theory and the naming facts build a
 * one-device machine in a temp file through ScanOne: a controller, a root hub with one port, and a
 * device whose lines each test supplies. The last fact checks RawPort.Speed on its own, with no
 * scan.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanmeLio.UsbAnalyzer.Tests {
    // Scanner, read through UsbNative from the stand-in's machine files.
    public class ScannerTests {
        /// <summary>
        /// The shipped machine.ini sits beside the test assembly, and WindowTests copies it too.
        /// </summary>
        internal static string Shipped { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.ini"); } }

        /// <summary>
        /// Environment variables are process-wide, so Scan reads whichever file was named most
        /// recently, whichever test set it.
        /// </summary>
        internal static UsbSnapshot ScanFile(string file) {
            Environment.SetEnvironmentVariable("USBSTUB_MACHINE", file);
            return Scanner.Scan();
        }

        // One controller and root hub with a device on port 1; the given port lines come first, so they win.
        internal static UsbSnapshot ScanOne(string port, string nodes) {
            // A GUID in each temp file name keeps repeated or concurrent calls from reading one
            // another's machine.
            string file = Path.Combine(Path.GetTempPath(), "usbtest-" + Guid.NewGuid().ToString("N") + ".ini");
            // The port's driverkey and device d's driver both carry K1, which lines the device
            // node up with port 1. The nodes text is appended after d's own lines, so a section
            // header in it, such as [device n] with parent = d, adds a child node of d.
            File.WriteAllText(file, "[device c]\ndescription = Test eXtensible Host Controller\ninterface = hostcontroller \\\\?\\PCI#C\n"
                + "[device r]\nparent = c\ninterface = hub \\\\?\\USB#ROOT\nports = 1\nhubtype = 1\n"
                + "[port r 1]\n" + port + "\nstatus = 1\nprotocols = usb200\nconnector = user-connectable\nconfig = 1\nmaxpower = 50\ndriverkey = K1"
                + "\n[device d]\nparent = r\ndriver = K1\n" + nodes + "\n");
            // The finally deletes the temp file even when the scan throws.
            try { return ScanFile(file); } finally { File.Delete(file); }
        }

        /// <summary>
        /// Single throws unless the snapshot holds exactly one device, so a ScanOne machine that
        /// yields none or an extra one fails here.
        /// </summary>
        static UsbDev OnlyDevice(UsbSnapshot s) { return s.AllDevices().Single(); }

        [Fact]
        public void PairsCompanionPortsAndHubHalvesIntoSockets() {
            var s = ScanFile(Shipped);
            var intel = s.Controllers[0];
            Assert.Equal("Intel USB 3.2 controller", intel.Name);
            Assert.Equal(new[] { 1, 2, 3, 4, 9 }, intel.Connectors.Select(k => k.Number));
            Assert.True(intel.Connectors.Take(4).All(k => k.Usb2 && k.Usb3));
            Assert.True(intel.Connectors[3].TypeC);
            // the hub's USB 3 half carries it; its two halves make four sockets
            var hub = intel.Connectors[1].Device;
            Assert.True(hub.IsHub && hub.HubUsb3 && hub.HubBusPowered);
            Assert.Equal(UsbSpeed.Super, hub.Speed);
            Assert.Equal(4, hub.HubPorts);
            Assert.True(hub.Children.All(k => k.Usb2 && k.Usb3 && k.ParentHub == hub));
            Assert.Equal(2, intel.Connectors[2].Status);
            Assert.Equal(14, s.LogicalPorts);
        }

        [Fact]
        public void NamesAndClassifiesTheDevicesOfTheMachine() {
            var s = ScanFile(Shipped);
            // Each key is the text after the last '#' of the port key, plus "h" for ports behind a
            // hub. A root port key ending "#1" gives "1", and port 1 of the hub gives "1h".
            // ToDictionary throws if two of the controller's ports give the same key.
            var devs = s.AllDevices().Where(d => d.Port.Controller == s.Controllers[0]).ToDictionary(d => d.Port.Key.Substring(d.Port.Key.LastIndexOf('#') + 1) + (d.Port.ParentHub == null ? "" : "h"));
            Assert.Equal("SanDisk Ultra", devs["1"].Name);
            Assert.Equal(DevKind.Storage, devs["1"].Kind);
            Assert.True(devs["1"].SlowLink);
            Assert.Equal(DevKind.Camera, devs["9"].Kind);
            Assert.Equal(new[] { "microphone" }, devs["9"].Functions);
            Assert.True(devs["9"].BuiltIn);
            Assert.Equal("Focusrite Scarlett Solo USB", devs["1h"].Name);
            Assert.Equal(500, devs["1h"].MaxPowerMa);
            Assert.Equal(28, devs["3h"].Problem);
            Assert.Equal(DevKind.Serial, devs["3h"].Kind);
            Assert.Equal("UCM-UCSI ACPI Device", s.UcsiName);
        }

        [Fact]
        public void AHubThatCannotBeOpenedFallsBackToItsChildNodes() {
            var s = ScanFile(Shipped);
            Assert.Equal(1, s.HubsNotOpened);
            var k = s.Controllers.Single(c => c.Name.StartsWith("ASMedia")).Connectors.Single();
            // numbered by the child's address, identified by its hardware IDs
            Assert.Equal(2, k.Number);
            Assert.Equal(0x046D, k.Device.Vid);
            Assert.Equal(DevKind.Keyboard, k.Device.Kind);
            Assert.Equal(UsbSpeed.Unknown, k.Device.Speed);
        }

        [Fact]
        public void AGraphicsCardControllerOwnsOneUsbCPort() {
            var c = ScanFile(Shipped).Controllers.Single(x => x.Name.StartsWith("NVIDIA"));
            Assert.True(c.OnGraphicsCard);
            Assert.True(c.Connectors.All(k => k.TypeC));
            Assert.Single(c.PhysicalPorts());
        }

        /// <summary>
        /// Each row gives port lines, extra child nodes and the expected kind, and an interface
        /// line reads as class, subclass and protocol bytes. A storage interface wins even when it
        /// is listed after another one. HID protocols 01 and 02 together give KeyboardMouse. A
        /// vendor-specific FF interface becomes Network only through a child node of class Net, and
        /// otherwise stays Other.
        /// </summary>
        [Theory]
        [InlineData("interface = 08 06 50", "", "Storage")]
        [InlineData("interface = 0E 01 00\ninterface = 08 06 50", "", "Storage")]
        [InlineData("interface = 03 01 01\ninterface = 03 01 02", "", "KeyboardMouse")]
        [InlineData("interface = 03 01 02", "", "Mouse")]
        [InlineData("interface = E0 01 01", "", "Bluetooth")]
        [InlineData("interface = FF 00 00", "[device n]\nparent = d\nclass = Net", "Network")]
        [InlineData("interface = 03 00 00", "", "Hid")]
        [InlineData("interface = FF 00 00", "", "Other")]
        public void ClassifiesByInterfacesAndNodeClasses(string port, string child, string kind) {
            Assert.Equal(kind, OnlyDevice(ScanOne(port, child)).Kind.ToString());
        }

        [Fact]
        public void NamesFromTheBusBeforeGenericNamesAndAddsTheVendor() {
            // The bus description replaces the generic friendly name, and the vendor ID puts the
            // maker in front of it.
            Assert.Equal("Logitech G502", OnlyDevice(ScanOne("vid = 0x046D", "friendlyname = USB Input Device\nbusdescription = G502")).Name);
            // chip makers' IDs name no product
            Assert.Equal("Card Reader", OnlyDevice(ScanOne("vid = 0x0BDA", "busdescription = Card Reader")).Name);
            // With only a generic HID description, the name comes from the mouse interface
            // instead.
            Assert.Equal("USB mouse", OnlyDevice(ScanOne("interface = 03 01 02", "description = HID-compliant mouse")).Name);
            Assert.Equal("Unrecognized USB device", OnlyDevice(ScanOne("", "description = Unknown USB Device (Device Descriptor Request Failed)\nproblem = 43")).Name);
        }

        [Fact]
        public void PowerAndSpeedComeFromTheDescriptorsAndV2Flags() {
            // 112 descriptor units at this speed give 896 mA, eight per unit, as SuperSpeed
            // descriptors count power. Bit 6 of 0xC0 marks the device self-powered.
            var d = OnlyDevice(ScanOne("speed = 3\nflags = operating-superspeed operating-superspeedplus\nmaxpower = 112\nattributes = 0xC0", ""));
            Assert.Equal(UsbSpeed.SuperPlus, d.Speed);
            Assert.True(d.CapSuper && d.CapSuperPlus);
            Assert.Equal(896, d.MaxPowerMa);
            Assert.True(d.SelfPowered);
            Assert.True(d.Port.PlusCapable);
        }

        [Fact]
        public void RawPortSpeedPrefersTheOperatingBits() {
            // SpeedRaw alone decides the speed when no operating bit is set, and the operating
            // bits override it. A default port and an out-of-range raw value of 7 both give
            // Unknown.
            Assert.Equal(UsbSpeed.High, new RawPort { SpeedRaw = 2 }.Speed);
            Assert.Equal(UsbSpeed.Super, new RawPort { SpeedRaw = 2, OperatingSuperSpeed = true }.Speed);
            Assert.Equal(UsbSpeed.SuperPlus, new RawPort { SpeedRaw = 3, OperatingSuperSpeed = true, OperatingSuperSpeedPlus = true }.Speed);
            Assert.Equal(UsbSpeed.Unknown, new RawPort().Speed);
            Assert.Equal(UsbSpeed.Unknown, new RawPort { SpeedRaw = 7 }.Speed);
        }
    }
}
