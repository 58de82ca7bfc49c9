using System.Collections.Generic;

namespace LanmeLio.UsbAnalyzer {
    // Low to Super keep the values 0 to 3: RawPort.Speed casts the hub driver's
    // speed straight onto them. Unknown sorts below every reading.
    internal enum UsbSpeed { Unknown = -1, Low = 0, Full = 1, High = 2, Super = 3, SuperPlus = 4 }

    internal enum DevKind {
        Other, Hub, Storage, Keyboard, Mouse, KeyboardMouse, Hid, Audio, Camera,
        Bluetooth, Network, Phone, Printer, Serial, SmartCard, Accessory
    }

    internal enum RowKind { Section, Device, Free }

    internal enum Badge { Internal, UsbA2, UsbA3, UsbC2, UsbC3 }

    // The connection statuses that a powered hub can cure, as UsbText.StatusText words them.
    internal static class UsbStatusKind {
        public const int Overcurrent = 4;       // DeviceCausedOvercurrent
        public const int NotEnoughPower = 5;    // DeviceNotEnoughPower
    }

    // What Analysis.Summarize finds in one snapshot.
    internal sealed class UsbSummary {
        public UsbSummary() {
            FreeUsb3 = new List<UsbConnector>(); Failed = new List<UsbConnector>();
            Slow = new List<UsbDev>(); PlusOnSuper = new List<UsbDev>();
            DriverProblems = new List<UsbDev>(); PowerIssues = new List<UsbDev>();
        }
        public int Ports { get; set; }
        public int Usb3Ports { get; set; }
        public int TypeCPorts { get; set; }
        public int Usb2OnlyPorts { get; set; }
        public int FreePorts { get; set; }
        public int Hubs { get; set; }
        public int Devices { get; set; }
        public int BuiltIn { get; set; }
        public List<UsbConnector> FreeUsb3 { get; private set; }
        public List<UsbConnector> Failed { get; private set; }
        public List<UsbDev> Slow { get; private set; }
        public List<UsbDev> PlusOnSuper { get; private set; }
        public List<UsbDev> DriverProblems { get; private set; }
        public List<UsbDev> PowerIssues { get; private set; }
        // The "Driver problems" stat: devices with a driver problem plus the failed ports.
        public int ProblemCount { get { return DriverProblems.Count + Failed.Count; } }
    }
}
