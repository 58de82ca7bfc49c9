using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.UsbAnalyzer {
    // The assembled picture, and the single place every display function is
    // allowed to read from. One list of units means the counter, the badges,
    // the look and the speaking of those units cannot drift.
    internal sealed class UsbSnapshot {
        public UsbSnapshot() { Controllers = new List<UsbController>(); }
        public List<UsbController> Controllers { get; private set; }
        public bool   Demo { get; set; }
        public string UcsiName { get; set; }
        public string ThunderboltName { get; set; }
        public string Usb4Name { get; set; }   // the routers behind any TB3/USB4 port — its bandwidth is theirs
        public int    HubsNotOpened { get; set; }
        public int    LogicalPorts { get; set; }   // the full count, computed for everyone

        // Every device on the bus, hub children included.
        public IEnumerable<UsbDev> AllDevices() {
            // A hub appears here as well as everything behind it, because Walk yields the hub's
            // own connector before it descends into the hub.
            return AllConnectors().Where(k => k.Device != null).Select(k => k.Device);
        }
        /// <summary>
        /// The list is copied, so callers can hold it while Controllers changes. What it holds
        /// follows PhysicalPorts, not every connector.
        /// </summary>
        public List<UsbConnector> PcPorts() { return Controllers.SelectMany(c => c.PhysicalPorts()).ToList(); }
        /// <summary>
        /// This is lazy and depth-first: a hub's connector always comes before its children.
        /// Changing Controllers or any Children list during enumeration makes the enumerator throw.
        /// </summary>
        public IEnumerable<UsbConnector> AllConnectors() {
            foreach (UsbController c in Controllers)
                foreach (UsbConnector k in Walk(c.Connectors))
                    yield return k;
        }
        /// <summary>
        /// Descent follows only devices flagged IsHub. Children under a device without the flag are
        /// never visited, and recursion depth equals the length of the hub chain.
        /// </summary>
        private static IEnumerable<UsbConnector> Walk(IEnumerable<UsbConnector> list) {
            foreach (UsbConnector k in list) {
                yield return k;
                if (k.Device != null && k.Device.IsHub)
                    foreach (UsbConnector c in Walk(k.Device.Children)) yield return c;
            }
        }
    }

    // One USB controller as Windows sees it.
    internal sealed class UsbController {
        public UsbController() { Connectors = new List<UsbConnector>(); }
        public string Name { get; set; }
        public string Kind { get; set; }             // "xHCI", "EHCI", "UHCI", "OHCI", or null when the name doesn't say
        public int    Problem { get; set; }          // 0 when the controller itself is healthy
        public bool   RootHubFound { get; set; }
        public int    LogicalPorts { get; set; }     // the count the hub reports, kept separate from what we could enumerate
        public bool   OnGraphicsCard { get; set; }   // reported by Windows as an external GPU or display function
        public List<UsbConnector> Connectors { get; private set; }

        // What this controller actually owns. A graphics card frequently reports
        // several connectors and routes only one of them, so there only the
        // occupied ports count — or the first one when none is occupied.
        public List<UsbConnector> PhysicalPorts() {
            // Hidden (built-in) connectors never count as physical ports. Sorting by Number keeps
            // the order stable across rescans.
            List<UsbConnector> real = Connectors.Where(k => k.UserVisible).OrderBy(k => k.Number).ToList();
            // An ordinary controller, or a graphics card with at most one visible port, returns
            // every visible port unchanged.
            if (!OnGraphicsCard || real.Count <= 1) return real;
            List<UsbConnector> occupied = real.Where(k => !k.IsEmpty).ToList();
            // For example, a graphics card showing ports 1, 2 and 3 with a device only on 2 yields
            // just port 2. With all three empty it yields just port 1.
            return occupied.Count > 0 ? occupied : real.Take(1).ToList();
        }
    }

    // One root-hub port. Keyed by location so a rescan can refresh a port in place.
    internal sealed class UsbConnector {
        public string Key { get; set; }             // the hub's link or device key, then "#" and the number
        public int    Number { get; set; }          // the physical number on the silicon
        public bool   Usb3 { get; set; }
        public bool   Usb2 { get; set; }
        public bool   TypeC { get; set; }
        public bool   UserVisible { get; set; }
        public bool   CapabilityKnown { get; set; }
        public int    Status { get; set; }          // connection status; 1 or below with no device is an empty port
        public UsbDev Device { get; set; }
        // Null for a port on the controller itself. Kept as the owning hub rather
        // than as a depth, because a port's power budget comes from the hub.
        public UsbDev ParentHub { get; set; }
        public UsbController Controller { get; set; }
        public int    Depth { get; set; }           // 0 = on the controller
        public bool   PlusCapable { get; set; }     // Type-C retimer reports USB 3.2 Gen 2

        /// <summary>
        /// A port with no device but a status above 1, such as a failed enumeration, is not empty,
        /// so the failure stays visible. Status 0 or 1 with no device counts as empty.
        /// </summary>
        public bool IsEmpty { get { return Device == null && Status <= 1; } }
        /// <summary>
        /// The invariant culture keeps the number in plain ASCII digits whatever the user's locale.
        /// </summary>
        public string Label { get { return (ParentHub == null ? "Port " : "Hub port ") + Number.ToString(CultureInfo.InvariantCulture); } }
        // The breadcrumb for a child port: "Hub port 3 (hub on Hub port 1)".
        public string LongLabel {
            get {
                // This recurses up through each hub's own port. A hub with no Port ends the chain
                // at the plain label. Example: "Hub port 2 (hub on Hub port 3 (hub on Port 1))"
                // for two chained hubs on port 1.
                if (ParentHub == null || ParentHub.Port == null) return Label;
                return Label + " (hub on " + ParentHub.Port.LongLabel + ")";
            }
        }

        // What this port can give its device, straight from the specification. A
        // port behind a BUS-POWERED hub is capped by the hub's own upstream
        // connector — 100 mA at USB 2.0, 150 mA at USB 3.0.
        public int BudgetMa(UsbSpeed speed) {
            // Unknown, Low, Full and High all fall to the USB 2 figures.
            bool super = speed == UsbSpeed.Super || speed == UsbSpeed.SuperPlus;
            // Only the direct parent hub is checked. Example: a SuperSpeed device on a bus-powered
            // hub gets 150 mA, and a High-speed device on a self-powered hub or on the controller
            // gets 500 mA.
            if (ParentHub != null && ParentHub.HubBusPowered)
                return super ? 150 : 100;
            return super ? 900 : 500;
        }
    }

    // A device on one of our ports.
    internal sealed class UsbDev {
        /// <summary>
        /// MaxPowerMa starts at -1 so an unread configuration is never confused with a device
        /// declaring 0 mA.
        /// </summary>
        public UsbDev() { Children = new List<UsbConnector>(); Functions = new List<string>(); MaxPowerMa = -1; Speed = UsbSpeed.Unknown; }
        public string Key { get; set; }             // stable enough — see Scanner.BuildDevice
        public string Name { get; set; }            // BusReportedDeviceDesc, as the device says of itself
        public string Vendor { get; set; }          // from the VID
        public DevKind Kind { get; set; }
        public ushort Vid { get; set; }
        public ushort Pid { get; set; }
        public ushort BcdUsb { get; set; }

        public UsbSpeed Speed { get; set; }
        public bool     FlagsKnown { get; set; }          // the descriptor's own words were available
        public bool     CapSuper { get; set; }            // 5 Gbps-capable
        public bool     CapSuperPlus { get; set; }        // 10 Gbps-capable
        public int      MaxPowerMa { get; set; }     // configuration MaxPower × 2, straight from the device
        public bool     SelfPowered { get; set; }
        public int      Problem { get; set; }
        public string   ProblemPart { get; set; }    // who the problem is blamed on
        public bool     IsHub { get; set; }
        public bool     HubBusPowered { get; set; }  // the hub draws its power from its upstream port
        public bool     HubUsb3 { get; set; }        // speaks the USB 3 hub form
        public int      HubPorts { get; set; }
        public List<UsbConnector> Children { get; private set; }
        public List<string> Functions { get; private set; }   // the logical drives on a mass-storage unit's physical disk
        public UsbConnector Port { get; set; }

        // Fast by measurement, slow by cable. Only where Windows has been told
        // what the device can do — a device that has simply not announced is never
        // called slow, because nothing was measured.
        public bool IsSuperSpeed { get { return Speed == UsbSpeed.Super || Speed == UsbSpeed.SuperPlus; } }
        /// <summary>
        /// Example: CapSuper set and Speed High gives true. The same device with Speed Unknown
        /// gives false, and a device without CapSuper is never slow.
        /// </summary>
        public bool SlowLink   { get { return CapSuper && Speed != UsbSpeed.Unknown && !IsSuperSpeed; } }   // measured below a known 5 Gbps ceiling
        /// <summary>
        /// This is true only at exactly Super. A 10 Gbps-capable device measured at High is caught
        /// by SlowLink, and only if CapSuper is also set.
        /// </summary>
        public bool PlusOnSuper { get { return CapSuperPlus && Speed == UsbSpeed.Super; } }                  // 10 Gbps-capable, measured at 5
        /// <summary>
        /// Only a hidden port directly on the controller counts as built-in. A hidden port behind a
        /// hub does not.
        /// </summary>
        public bool BuiltIn    { get { return Port != null && !Port.UserVisible && Port.ParentHub == null; } }
    }

    // --- Text ----------------------------------------------------------------
    // The one place any of these words is spoken. Everything that sets a status
    // line, a tooltip, a badge tip or a detail box asks here for its words.
    internal static class UsbText {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Unknown returns null so a caller can leave the value out. SpeedName always returns text.
        /// </summary>
        public static string SpeedValue(UsbSpeed s) {
            switch (s) {
                case UsbSpeed.Low:       return "1.5 Mbps";
                case UsbSpeed.Full:      return "12 Mbps";
                case UsbSpeed.High:      return "480 Mbps";
                case UsbSpeed.Super:     return "5 Gbps";
                case UsbSpeed.SuperPlus: return "10 Gbps+";
                default:                 return null;
            }
        }
        public static string SpeedName(UsbSpeed s) {
            switch (s) {
                case UsbSpeed.Low:       return "USB 1.1 Low-Speed";
                case UsbSpeed.Full:      return "USB 1.1 Full-Speed";
                case UsbSpeed.High:      return "USB 2.0 High-Speed";
                case UsbSpeed.Super:     return "USB 3 SuperSpeed";
                case UsbSpeed.SuperPlus: return "USB 3 SuperSpeed+";
                default:                 return "Speed unknown";
            }
        }

        // What the device itself claims — distinct from the speed it actually negotiated.
        public static string DeviceGeneration(UsbDev d) {
            // The capability flags come first because BcdUsb cannot tell 5 Gbps from 10 Gbps.
            // BcdUsb is binary-coded decimal, so 0x0210 reads as USB 2.0 and 0x0320 as USB 3.
            if (d.CapSuperPlus) return "USB 3 (10 Gbps) device";
            if (d.CapSuper)     return "USB 3 device";
            if (d.BcdUsb >= 0x300) return "USB 3 device";
            if (d.BcdUsb >= 0x200) return "USB 2.0 device";
            // A BcdUsb of 0 means the descriptor was not read, so it falls through to null instead
            // of USB 1.1.
            if (d.BcdUsb > 0)      return "USB 1.1 device";
            return null;   // descriptor not read — never guessed
        }

        public static string PortCapability(UsbConnector k) {
            // When CapabilityKnown is false the port flags are not trusted and a generic name is
            // used. Usb3 is tested before Usb2 so that a port with both flags shows as USB 3.
            if (!k.CapabilityKnown) return "USB port";
            if (k.Usb3) return k.PlusCapable ? "USB 3 · 10 Gbps" : "USB 3";
            if (k.Usb2) return "USB 2.0";
            return "USB port";
        }
        // The connector hardware itself. Null for a port behind a hub or one the
        // user can't reach, where the receptacle is not known.
        public static string ConnectorType(UsbConnector k) {
            if (k.TypeC) return "USB-C";
            // A visible root port that is not Type-C is taken to be USB-A. A hidden Type-C port
            // still returns "USB-C".
            return k.ParentHub == null && k.UserVisible ? "USB-A" : null;
        }

        public static string KindText(DevKind k) {
            switch (k) {
                case DevKind.Hub:          return "Hub";
                case DevKind.Storage:      return "Storage";
                case DevKind.Keyboard:     return "Keyboard";
                case DevKind.Mouse:        return "Mouse";
                case DevKind.KeyboardMouse:return "Keyboard & mouse";
                case DevKind.Hid:          return "Input / control";
                case DevKind.Audio:        return "Audio";
                case DevKind.Camera:       return "Camera";
                case DevKind.Bluetooth:    return "Bluetooth";
                case DevKind.Network:      return "Network";
                case DevKind.Phone:        return "Phone / media";
                case DevKind.Printer:      return "Printer";
                case DevKind.Serial:       return "Serial / modem";
                case DevKind.SmartCard:    return "Smart card";
                case DevKind.Accessory:    return "USB-C accessory";
                default:                   return "Device";
            }
        }

        // Name fallback when the device reports no product string.
        public static string GenericName(DevKind k) {
            switch (k) {
                case DevKind.Hub:          return "USB hub";
                case DevKind.Storage:      return "USB storage device";
                case DevKind.Keyboard:     return "USB keyboard";
                case DevKind.Mouse:        return "USB mouse";
                case DevKind.KeyboardMouse:return "Keyboard / mouse receiver";
                case DevKind.Hid:          return "USB input device";
                case DevKind.Audio:        return "USB audio device";
                case DevKind.Camera:       return "USB camera";
                case DevKind.Bluetooth:    return "Bluetooth adapter";
                case DevKind.Network:      return "USB network adapter";
                case DevKind.Phone:        return "Phone or media device";
                case DevKind.Printer:      return "USB printer";
                case DevKind.Serial:       return "USB serial adapter";
                case DevKind.SmartCard:    return "Smart card reader";
                case DevKind.Accessory:    return "USB-C accessory";
                default:                   return "USB device";
            }
        }

        // Every code Windows documents, named. Held here and nowhere else.
        public static string ProblemText(int code) {
            // Code 0 has no case and would get the generic sentence, so callers test for a nonzero
            // Problem first. Any unlisted code is shown with its number in invariant digits.
            switch (code) {
                case 1:  return "The device isn't configured correctly.";
                case 3:  return "The driver may be damaged, or Windows is low on memory.";
                case 10: return "The device can't start.";
                case 12: return "There aren't enough free resources for this device.";
                case 14: return "Restart the PC to finish setting up this device.";
                case 18: return "The drivers for this device need to be reinstalled.";
                case 19: return "Its settings in the registry are damaged.";
                case 21: return "Windows is removing this device.";
                case 22: return "The device is disabled in Device Manager.";
                case 24: return "The device isn't working or its drivers aren't all installed.";
                case 28: return "No driver is installed for this device.";
                case 29: return "The device is turned off in the PC's firmware (BIOS/UEFI).";
                case 31: return "Windows couldn't load the driver for this device.";
                case 32: return "The driver for this device is disabled.";
                // These four codes all read the same to the user.
                case 33: case 34: case 35: case 36: return "Windows can't set up resources for this device.";
                case 37: return "The driver couldn't start.";
                case 38: return "An older copy of the driver is still loaded — restart the PC.";
                case 39: return "The driver is damaged or missing.";
                case 40: return "The driver's service entry is missing.";
                case 41: return "Windows loaded the driver but can't find the device.";
                case 42: return "Windows found a duplicate device.";
                case 43: return "Windows stopped this device because it reported problems.";
                case 44: return "An app or service shut this device down.";
                case 47: return "It was prepared for safe removal — unplug it and plug it in again.";
                case 48: return "The driver was blocked because it's known to cause problems.";
                case 50: return "Windows can't apply all of the device's settings.";
                case 51: return "The device is waiting for another device to start.";
                case 52: return "Windows can't verify the driver's digital signature.";
                case 54: return "The device failed and is being reset.";
                default: return "Windows reports a problem with this device (code " + code.ToString(C) + ").";
            }
        }

        // The per-port connection status, in words.
        public static string StatusText(int status) {
            // Statuses 0 and 1, and anything outside 2 to 10, return null, meaning there is
            // nothing to say.
            switch (status) {
                case 2:  return "Windows couldn't read this device (\"USB device not recognized\").";
                case 3:  return "The device failed with a general error.";
                case 4:  return "The device drew too much current, so Windows switched the port off (power surge).";
                case 5:  return "The port can't give this device enough power.";
                case 6:  return "There isn't enough USB bandwidth left for this device.";
                case 7:  return "Too many hubs are chained together.";
                case 8:  return "The device is behind an old USB 1.1 hub.";
                case 9:  return "The device is still starting.";
                case 10: return "The device is being reset.";
                default: return null;
            }
        }

        // 9 and 10 are transient (still starting, being reset), not failures.
        public static bool IsFailureStatus(int status) { return status >= 2 && status <= 8; }

        // ---- Vendors ----
        // Only IDs issued to one maker. A VID names the silicon or the reference
        // design's maker, not always the product's.
        private static readonly Dictionary<int, string> vendors = new Dictionary<int, string>() {
            { 0x03F0, "HP" }, { 0x0403, "FTDI" }, { 0x0409, "NEC" }, { 0x041E, "Creative" },
            { 0x0424, "Microchip" }, { 0x0451, "Texas Instruments" }, { 0x045E, "Microsoft" }, { 0x046A, "Cherry" },
            { 0x046D, "Logitech" }, { 0x047F, "Plantronics" }, { 0x0480, "Toshiba" }, { 0x04A9, "Canon" },
            { 0x04B8, "Epson" }, { 0x04CA, "Lite-On" }, { 0x04E8, "Samsung" }, { 0x04F2, "Chicony" },
            { 0x04F9, "Brother" }, { 0x0502, "Acer" }, { 0x050D, "Belkin" }, { 0x054C, "Sony" },
            { 0x056A, "Wacom" }, { 0x057E, "Nintendo" }, { 0x058F, "Alcor Micro" }, { 0x05AC, "Apple" },
            { 0x05DC, "Lexar" }, { 0x0781, "SanDisk" }, { 0x07AB, "Freecom" }, { 0x0930, "Toshiba" },
            { 0x0951, "Kingston" }, { 0x0A12, "CSR" }, { 0x0B05, "ASUS" }, { 0x0B95, "ASIX" },
            { 0x0BC2, "Seagate" }, { 0x0BDA, "Realtek" }, { 0x0C45, "Microdia" }, { 0x0CF3, "Qualcomm Atheros" },
            { 0x0D8C, "C-Media" }, { 0x0E8D, "MediaTek" }, { 0x0FCE, "Sony Ericsson" }, { 0x1004, "LG" },
            { 0x1038, "SteelSeries" }, { 0x1058, "Western Digital" }, { 0x10C4, "Silicon Labs" }, { 0x1199, "Sierra Wireless" },
            { 0x12D1, "Huawei" }, { 0x13D3, "AzureWave" }, { 0x13FE, "Kingston" }, { 0x1430, "RedOctane" },
            { 0x1532, "Razer" }, { 0x154B, "PNY" }, { 0x1630, "2Wire" }, { 0x174C, "ASMedia" },
            { 0x17EF, "Lenovo" }, { 0x18D1, "Google" }, { 0x1908, "GEMBIRD" }, { 0x1A86, "QinHeng" },
            { 0x1B1C, "Corsair" }, { 0x1BCF, "Sunplus" }, { 0x1E7D, "ROCCAT" }, { 0x1F75, "Innostor" },
            { 0x2109, "VIA Labs" }, { 0x2357, "TP-Link" }, { 0x22B8, "Motorola" }, { 0x2717, "Xiaomi" },
            { 0x2833, "Oculus" }, { 0x28DE, "Valve" }, { 0x2C7C, "Quectel" }, { 0x3297, "ZSA" },
            { 0x413C, "Dell" }, { 0x0BB4, "HTC" }, { 0x152D, "JMicron" }, { 0x0E0F, "VMware" },
            { 0x80EE, "VirtualBox" }, { 0x8087, "Intel" }, { 0x8086, "Intel" }, { 0x1395, "EPOS" },
            { 0x0B0E, "Jabra" }, { 0x1A40, "Terminus" }, { 0x05E3, "Genesys Logic" }, { 0x045B, "Renesas" },
            { 0x2537, "Norelsys" }, { 0x090C, "Silicon Motion" }, { 0x0BB8, "Hama" }, { 0x0ECB, "JBL" },
            { 0x0FD9, "Elgato" }, { 0x1235, "Focusrite" }, { 0x194F, "PreSonus" }, { 0x31B2, "KTMicro" },
            { 0x0C76, "JMTek" }, { 0x0E6F, "PDP" }, { 0x0F0D, "HORI" }, { 0x2DC8, "8BitDo" },
            { 0x044F, "Thrustmaster" }, { 0x06A3, "Saitek" }, { 0x0738, "Mad Catz" }, { 0x24AE, "Rapoo" },
            { 0x1D57, "Xenta" }, { 0x062A, "MosArt" }, { 0x093A, "Pixart" }, { 0x248A, "Maxxter" },
            { 0x25A7, "Areson" }, { 0x3434, "Keychron" }, { 0x320F, "Evision" }, { 0x0E8F, "GreenAsia" },
            { 0x3151, "YICHIP" },
        };
        /// <summary>
        /// An unknown VID returns null rather than a hex fallback. The ushort widens to the int
        /// key, so every VID can be looked up.
        /// </summary>
        public static string Vendor(ushort vid) { string s; return vendors.TryGetValue(vid, out s) ? s : null; }

        // Makers of chips that sit inside other brands' products: their VID names
        // the silicon, not the product.
        public static bool IsChipVendor(ushort vid) {
            // This list is kept apart from the name table: adding a vendor name does not make that
            // vendor a chip maker. The array is rebuilt on every call and searched linearly.
            int[] chips = { 0x05E3, 0x045B, 0x2109, 0x174C, 0x152D, 0x0BDA, 0x1A40, 0x0424, 0x0451, 0x058F, 0x1A86, 0x10C4, 0x0403, 0x090C, 0x2537, 0x1F75, 0x0C45, 0x1BCF, 0x062A, 0x093A, 0x31B2, 0x0C76, 0x0D8C, 0x1D57, 0x248A, 0x25A7, 0x0E8F, 0x3151, 0x04F2, 0x13D3, 0x04CA, 0x0CF3, 0x0E8D, 0x8087, 0x0A12, 0x1908 };
            return chips.Contains(vid);
        }

        // ---- Plain number formatting ----
        public static string Hex4(ushort v) { return v.ToString("X4", C); }
        /// <summary>
        /// The invariant culture and the default format give no digit grouping, so 1500 becomes
        /// "1500 mA".
        /// </summary>
        public static string Ma(int ma)     { return ma.ToString(C) + " mA"; }
    }

    // --- The tree, as data -------------------------------------------------------
    // One walk (PortTreeCard.Build) builds these; the card measures and paints
    // the rows from the list instead of recursing on its own. A chip carries its
    // own Tone because a chip IS a statement.
    internal sealed class TreeRow {
        /// <summary>
        /// Guides starts as an empty array, not null, so a top-level row has no guide lines to
        /// draw.
        /// </summary>
        public TreeRow() { Chips = new List<KeyValuePair<string, Tone>>(); Guides = new bool[0]; }
        public RowKind Kind { get; set; }
        public int     Level { get; set; }
        public bool    Last { get; set; }          // its connector is-last — elbow versus tee
        public bool    HasChildren { get; set; }
        public bool[]  Guides { get; set; }        // one entry per level left to pass
        public Badge   Badge { get; set; }
        public bool    Hollow { get; set; }
        public string  Title { get; set; }
        public string  Sub { get; set; }
        public string  Value { get; set; }
        public Tone    ValueTone { get; set; }
        public string  Detail { get; set; }
        public Tone    DetailTone { get; set; }
        public List<KeyValuePair<string, Tone>> Chips { get; private set; }
        /// <summary>
        /// Chip returns the row so calls can be chained, and chips keep the order in which they
        /// were added.
        /// </summary>
        public TreeRow Chip(string text, Tone tone) { Chips.Add(new KeyValuePair<string, Tone>(text, tone)); return this; }
        public string  Note { get; set; }          // footer or second line — never stated in two places
    }
}
