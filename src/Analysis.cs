/*
 * Turns a scanned USB tree into counts, problem lists and plain-language explanations; it also
 * builds a made-up machine for demo mode and writes a text dump of a real scan. Summarize counts
 * ports through PcPorts and devices through AllConnectors, using PowerIssue for its power list,
 * while SlowReason, Plural and Ranges turn results into text. Demo builds its tree through Port
 * and Dev, which link connector and device both ways and chain their keys, so a hub's ports must
 * be created after the hub's device. Diagnostics.Dump reads Scanner.LastHubs only after calling
 * Scanner.Scan, and that order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLio.UsbAnalyzer {

    /// <summary>The tests, run over a snapshot.</summary>
    static class Analysis {
        /// <summary>
        /// Numbers in text and keys are formatted with the invariant culture, so they never pick up
        /// local digit grouping.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>Labels each controller's visible ports 1..N; ports on a graphics card all get 1.</summary>
        public static void Number(UsbSnapshot s) {
            foreach (var c in s.Controllers) {
                int n = 0;
                // ToList fixes the order before the loop reassigns Number, the sort key. Hidden
                // ports keep their old number and don't advance the counter: visible 2, 5, 9 with
                // hidden 3 become 1, 2, 3, and the hidden port stays 3.
                foreach (var k in c.Connectors.OrderBy(x => x.Number).ToList())
                    if (k.UserVisible) k.Number = c.OnGraphicsCard ? 1 : ++n;
            }
        }

        /// <summary>
        /// Port counts come from PcPorts and device counts from every connector in the tree, so a
        /// hub's ports add devices but no ports.
        /// </summary>
        public static UsbSummary Summarize(UsbSnapshot s) {
            var r = new UsbSummary();
            var pcPorts = s.PcPorts();
            r.Ports = pcPorts.Count;
            r.Usb3Ports = pcPorts.Count(k => k.Usb3);
            r.TypeCPorts = pcPorts.Count(k => k.TypeC);
            // Only ports whose capability is known count as USB 2-only, so a port with unknown
            // capability lands in neither this count nor the USB 3 count.
            r.Usb2OnlyPorts = pcPorts.Count(k => k.CapabilityKnown && !k.Usb3);
            r.FreePorts = pcPorts.Count(k => k.IsEmpty);
            r.FreeUsb3.AddRange(pcPorts.Where(k => k.IsEmpty && k.Usb3));

            foreach (var k in s.AllConnectors()) {
                // A failure status counts as Failed only when no device reports a problem code; a
                // device with a code goes to DriverProblems instead of both lists.
                if (UsbText.IsFailureStatus(k.Status) && (k.Device == null || k.Device.Problem == 0)) r.Failed.Add(k);
                var d = k.Device;
                if (d == null) continue;
                if (d.IsHub) r.Hubs++; else r.Devices++;
                if (d.BuiltIn && !d.IsHub) r.BuiltIn++;
                // Slow and PlusOnSuper exclude each other, and a slow link takes precedence.
                if (d.SlowLink) r.Slow.Add(d);
                else if (d.PlusOnSuper) r.PlusOnSuper.Add(d);
                if (d.Problem > 0) r.DriverProblems.Add(d);
                // Connectors already in Failed are skipped, so a power status isn't reported
                // twice.
                if (PowerIssue(d) != null && !r.Failed.Contains(k)) r.PowerIssues.Add(d);
            }
            return r;
        }

        /// <summary>Why a device can't get its power, or null.</summary>
        public static string PowerIssue(UsbDev d) {
            var k = d.Port;
            if (k == null) return null;
            // A power status reported on the port wins over the budget check below.
            if (k.Status == UsbStatusKind.NotEnoughPower || k.Status == UsbStatusKind.Overcurrent)
                return UsbText.StatusText(k.Status);
            // The budget check applies only to devices that aren't self-powered on a bus-powered
            // hub. A device asking for 896 mA is flagged whenever BudgetMa for its speed is lower,
            // and the message quotes both numbers.
            if (k.ParentHub != null && k.ParentHub.HubBusPowered && !d.SelfPowered && d.MaxPowerMa > k.BudgetMa(d.Speed))
                return "It asks for " + UsbText.Ma(d.MaxPowerMa) + ", but it sits on a bus-powered hub, which shares one PC port's power with every device on it (the USB spec allows " + UsbText.Ma(k.BudgetMa(d.Speed)) + " per hub port). It may disconnect or fail to start.";
            return null;
        }

        /// <summary>Why a fast device is stuck at USB 2 speed.</summary>
        public static string SlowReason(UsbDev d) {
            var k = d.Port;
            // When SpeedValue gives null, the text falls back to "USB 2 speed".
            string spd = UsbText.SpeedValue(d.Speed) ?? "USB 2 speed";
            // The target speed comes from the device's capability, not the port's: CapSuperPlus
            // gives 10 Gbps, otherwise 5 Gbps.
            string fit = d.CapSuperPlus ? "10 Gbps" : "5 Gbps";
            string head = "Runs at " + spd + " instead of " + fit + " — ";
            if (k == null) return head + "check the port and cable.";
            // A slow hub is blamed before the port is checked, so a device behind a USB 2 hub on a
            // USB 2-only port is told about the hub.
            if (k.ParentHub != null && !k.ParentHub.IsSuperSpeed)
                return head + "the hub in front of it runs at USB 2 speed. Plug it straight into a USB 3 port or use a USB 3 hub.";
            if (k.CapabilityKnown && !k.Usb3)
                return head + "this port is USB 2.0 only. Move it to a USB 3 port (often blue or marked SS).";
            // Reached when the port is USB 3 or its capability is unknown, so the cable or plug is
            // named.
            return head + "the port supports USB 3, so a USB 2 cable or extension, or a plug that isn't fully in, is the usual cause.";
        }

        /// <summary>
        /// Only exactly 1 takes the singular: Plural(0, "hub", "hubs") gives "0 hubs" and Plural(1,
        /// ...) gives "1 hub".
        /// </summary>
        public static string Plural(int n, string one, string many) { return n.ToString(C) + " " + (n == 1 ? one : many); }

        /// <summary>Numbers as a list: 1, 2, 3, 7 -> "1–3, 7".</summary>
        public static string Ranges(IEnumerable<int> numbers) {
            // Duplicates and input order don't matter, and empty input gives an empty string.
            var sorted = numbers.Distinct().OrderBy(n => n).ToList();
            var parts = new List<string>();
            // i moves to j + 1 inside the body. For 1, 2, 3, 7: i=0 runs j to 2 for "1–3", then
            // i=3 gives "7". A pair such as 4, 5 becomes "4–5".
            for (int i = 0; i < sorted.Count;) {
                int j = i;
                while (j + 1 < sorted.Count && sorted[j + 1] == sorted[j] + 1) j++;
                parts.Add(j > i ? sorted[i].ToString(C) + "–" + sorted[j].ToString(C) : sorted[i].ToString(C));
                i = j + 1;
            }
            return string.Join(", ", parts);
        }

        /// <summary>
        /// A null connector falls into the "a-to-c" case.
        /// </summary>
        public static string CableType(UsbConnector k) { return k != null && k.TypeC ? "c-to-c" : "a-to-c"; }
    }

    /// <summary>A change in the tree while watching, for the log.</summary>
    sealed class UsbEvent {
        public string Time { get; set; }
        public bool Connected { get; set; }
        public bool Note { get; set; }           // a header line, not a device
        public string Title { get; set; }
        public string Detail { get; set; }
        public Kit.Tone Tone { get; set; }
    }

    /// <summary>One reading taken by the port test.</summary>
    sealed class PortTestResult {
        public int Seq { get; set; }
        public string Key { get; set; }
        public string Port { get; set; }
        public string Device { get; set; }
        public UsbSpeed Speed { get; set; }
        public bool DeviceUsb3 { get; set; }
        public bool PortUsb3 { get; set; }
        public bool PortKnown { get; set; }
    }

    /// <summary>A made-up machine and connection log for the demo.</summary>
    static class Demo {
        /// <summary>
        /// One controller with four visible PC ports, a four-port hub on PC port 3, and two
        /// internal ports numbered 9 and 10.
        /// </summary>
        public static UsbSnapshot Snapshot() {
            var s = new UsbSnapshot();
            s.Demo = true;
            s.UcsiName = "UCM-UCSI ACPI Device";
            s.LogicalPorts = 18;

            var ctrl = new UsbController();
            ctrl.Name = "Intel USB 3.2 controller";
            ctrl.Kind = "xHCI";
            ctrl.RootHubFound = true;
            ctrl.LogicalPorts = 18;
            s.Controllers.Add(ctrl);

            // PC port 1: a USB 3 portable SSD, running slow
            var k1 = Port(ctrl, null, 1, false, false, true);
            // Port 1 is built without USB 3 while the device is USB 3 capable at High speed, so
            // SlowReason takes its USB 2.0-only branch.
            Dev(k1, "SanDisk Extreme Portable SSD", DevKind.Storage, 0x0781, 0x55AE, 0x210, UsbSpeed.High, true, true, 500, false);

            // PC port 2: a mouse
            var k2 = Port(ctrl, null, 2, true, false, true);
            Dev(k2, "Logitech USB Receiver", DevKind.Mouse, 0x046D, 0xC534, 0x200, UsbSpeed.Full, false, false, 98, false);

            // PC port 3: a USB 3 hub, with a keyboard, a portable drive, and a serial adapter with no driver
            var k3 = Port(ctrl, null, 3, true, false, true);
            var hub = Dev(k3, "USB 3 hub", DevKind.Hub, 0x2109, 0x0817, 0x320, UsbSpeed.Super, true, false, 96, false);
            // Dev sets no hub fields, so they are set here; HubBusPowered puts the hub's children
            // under PowerIssue's budget check.
            hub.IsHub = true; hub.HubUsb3 = true; hub.HubBusPowered = true;

            var h1 = Port(ctrl, hub, 1, true, false, true);
            Dev(h1, "Logitech USB Keyboard", DevKind.Keyboard, 0x046D, 0xC31C, 0x110, UsbSpeed.Low, false, false, 90, false);

            var h2 = Port(ctrl, hub, 2, true, false, true);
            // A 896 mA, not self-powered device on that bus-powered hub, giving PowerIssue a
            // budget case.
            Dev(h2, "WD My Passport", DevKind.Storage, 0x1058, 0x25E2, 0x310, UsbSpeed.Super, true, false, 896, false);

            var h3 = Port(ctrl, hub, 3, true, false, true);
            var dev3 = Dev(h3, "USB2.0-Serial", DevKind.Serial, 0x1A86, 0x7523, 0x110, UsbSpeed.Full, false, false, 98, false);
            // A nonzero Problem puts this device in Summarize's DriverProblems.
            dev3.Problem = 28;

            Port(ctrl, hub, 4, true, false, true); // empty
            // Counted after all four hub ports exist, so this line must stay after the last Port
            // call for the hub.
            hub.HubPorts = hub.Children.Count;

            // PC port 4: USB-C, empty
            Port(ctrl, null, 4, true, true, true);

            // two internal ports with built-in devices
            var k9 = Port(ctrl, null, 9, false, false, false);
            var cam = Dev(k9, "HD Webcam", DevKind.Camera, 0x0BDA, 0x58C2, 0x201, UsbSpeed.High, false, false, 500, false);
            cam.Functions.Add("microphone");
            var k10 = Port(ctrl, null, 10, false, false, false);
            Dev(k10, "Intel Wireless Bluetooth", DevKind.Bluetooth, 0x8087, 0x0026, 0x200, UsbSpeed.Full, false, false, 100, false);

            return s;
        }

        /// <summary>
        /// Depth is only 0 or 1 because the demo has one hub level. A hub port's Key is the hub
        /// device's Key followed by "#1" etc., so the hub's Dev call must come first.
        /// </summary>
        static UsbConnector Port(UsbController c, UsbDev hub, int number, bool usb3, bool typeC, bool visible) {
            var k = new UsbConnector();
            k.Controller = c; k.ParentHub = hub; k.Number = number;
            k.Usb3 = usb3; k.Usb2 = true; k.TypeC = typeC; k.UserVisible = visible; k.CapabilityKnown = true;
            k.Depth = hub == null ? 0 : 1;
            k.Key = (hub == null ? "demo" : hub.Key) + "#" + number;
            if (hub == null) c.Connectors.Add(k); else hub.Children.Add(k);
            return k;
        }

        /// <summary>
        /// Links the device to its connector both ways and keys it as the connector key, "|", then
        /// vid:pid in hex.
        /// </summary>
        static UsbDev Dev(UsbConnector k, string name, DevKind kind, ushort vid, ushort pid, ushort bcd, UsbSpeed speed,
            bool cap3, bool cap3plus, int ma, bool self) {
            var d = new UsbDev();
            d.Name = name; d.Kind = kind;
            d.Vid = vid; d.Pid = pid; d.BcdUsb = bcd; d.Speed = speed; d.FlagsKnown = true;
            d.CapSuper = cap3; d.CapSuperPlus = cap3plus; d.MaxPowerMa = ma; d.SelfPowered = self;
            d.Vendor = UsbText.Vendor(vid);
            d.Port = k;
            d.Key = k.Key + "|" + UsbText.Hex4(vid) + ":" + UsbText.Hex4(pid);
            k.Device = d;
            k.Status = 1; // device connected
            return d;
        }

        /// <summary>Made-up connection changes, so the demo log opens on something.</summary>
        public static List<UsbEvent> Events() {
            // Newest first by time; the last entry is a header line, built directly because Ev
            // always adds a Connected/Disconnected prefix.
            return new List<UsbEvent> {
                Ev("10:42", true, "SanDisk Extreme Portable SSD", "Port 1 · 480 Mbps · USB 3 device on a USB 2 link", Kit.Tone.Warn),
                Ev("10:41", false, "SanDisk Extreme Portable SSD", "Was on Port 4 (USB-C)", Kit.Tone.Neutral),
                Ev("10:39", true, "USB2.0-Serial", "Hub port 3 · 12 Mbps · no driver installed (code 28)", Kit.Tone.Bad),
                Ev("10:38", true, "WD My Passport", "Hub port 2 · 5 Gbps · asks for more power than the hub port provides", Kit.Tone.Warn),
                new UsbEvent { Time = "10:35", Note = true, Title = "Watching for changes", Detail = "7 devices and 1 hub found when the app started.", Tone = Kit.Tone.Info },
            };
        }

        static UsbEvent Ev(string time, bool connected, string name, string detail, Kit.Tone tone) {
            return new UsbEvent { Time = time, Connected = connected, Title = (connected ? "Connected: " : "Disconnected: ") + name, Detail = detail, Tone = tone };
        }

        /// <summary>What the demo port test reports: a stick walked across three USB-A ports (the first USB 2 only) and the USB-C port.</summary>
        public static List<PortTestResult> PortTest() {
            // Only the first reading is at High speed on a port marked not USB 3; the others are
            // at Super speed on USB 3 ports.
            return new List<PortTestResult> {
                Result(1, "Port 1 (USB-A)", UsbSpeed.High, false),
                Result(2, "Port 2 (USB-A)", UsbSpeed.Super, true),
                Result(3, "Port 3 (USB-A)", UsbSpeed.Super, true),
                Result(4, "Port 4 (USB-C)", UsbSpeed.Super, true),
            };
        }

        /// <summary>
        /// Keys take the form "demo#" plus seq, the same form Port gives demo PC ports, so seq 2
        /// gives "demo#2".
        /// </summary>
        static PortTestResult Result(int seq, string port, UsbSpeed speed, bool portUsb3) {
            return new PortTestResult { Seq = seq, Key = "demo#" + seq, Port = port, Device = "Kingston DataTraveler (USB 3 stick)", Speed = speed, DeviceUsb3 = true, PortUsb3 = portUsb3, PortKnown = true };
        }
    }

    /// <summary>Dumps what the machine reports, raw and as modelled, to a file.</summary>
    static class Diagnostics {
        /// <summary>
        /// Any exception during the scan or the dump is appended as an ERROR line, and whatever was
        /// written so far still goes to the file. The write sits outside the try, so a failed write
        /// escapes, and the method returns 0 either way.
        /// </summary>
        public static int Dump(string file) {
            var sb = new System.Text.StringBuilder();
            try {
                var t0 = DateTime.Now;
                var s = Scanner.Scan();
                // The scan time is the wall-clock difference around Scanner.Scan, rounded to whole
                // milliseconds.
                sb.AppendLine("scan ms: " + (DateTime.Now - t0).TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture));
                sb.AppendLine("hubs not opened: " + s.HubsNotOpened + ", logical ports: " + s.LogicalPorts);
                sb.AppendLine("ucsi: " + s.UcsiName + " | thunderbolt: " + s.ThunderboltName + " | usb4: " + s.Usb4Name);
                sb.AppendLine();
                sb.AppendLine("== raw hubs");
                int i = 0;
                // i is each hub's position in LastHubs, and FindIndex below searches the same
                // list, so "@hubN" points at the line "hub #N". It gives -1 when a port has no
                // companion link or no hub matches it.
                foreach (var h in Scanner.LastHubs) {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "hub #{0} root={1} opened={2} type={3} ports={4} busPowered={5} upstream={6}",
                        i++, h.IsRoot, h.Opened, h.HubType, h.PortCount, h.BusPowered,
                        h.Upstream == null ? "-" : "port " + h.Upstream.Number));
                    foreach (var p in h.Ports) {
                        int comp = p.CompanionHubLink == null ? -1 : Scanner.LastHubs.FindIndex(x => x.Link == p.CompanionHubLink);
                        sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                            "  port {0,2} grp={1,3} proto={2}{3}{4} user={5} typeC={6} comp={7}@hub{8} status={9} speed={10} v2(op ss={11} ss+={12} cap ss={13} ss+={14}) hub={15} {16:X4}:{17:X4} bcd={18:X4} cls={19:X2} pwr={20} self={21} ifc=[{22}] dev={23}",
                            p.Number, p.Group, p.Usb110 ? "1" : "-", p.Usb200 ? "2" : "-", p.Usb300 ? "3" : "-",
                            p.UserConnectable, p.TypeC, p.CompanionPort, comp, p.Status, p.SpeedRaw,
                            B(p.OperatingSuperSpeed), B(p.OperatingSuperSpeedPlus), B(p.SuperSpeedCapable), B(p.SuperSpeedPlusCapable),
                            B(p.IsHub), p.Vid, p.Pid, p.BcdUsb, p.DeviceClass, p.MaxPowerUnits, B(p.SelfPowered),
                            string.Join(" ", p.Interfaces.Select(f => f[0].ToString("X2") + "/" + f[1].ToString("X2") + "/" + f[2].ToString("X2"))),
                            p.DevInst == 0 ? "no" : "yes"));
                    }
                }
                sb.AppendLine();
                sb.AppendLine("== model");
                foreach (var ctrl in s.Controllers) {
                    sb.AppendLine(ctrl.Name + " [" + ctrl.Kind + "] problem=" + ctrl.Problem + " logical=" + ctrl.LogicalPorts + " root=" + ctrl.RootHubFound);
                    // The modelled tree follows the raw one, walking each controller's connectors
                    // recursively through Write.
                    foreach (var k in ctrl.Connectors) Write(sb, k, "  ");
                }
            } catch (Exception e) { sb.AppendLine("ERROR " + e); }
            System.IO.File.WriteAllText(file, sb.ToString(), System.Text.Encoding.UTF8);
            return 0;
        }

        /// <summary>
        /// Prints flags as 1 or 0 to keep the raw lines short.
        /// </summary>
        static string B(bool b) { return b ? "1" : "0"; }

        /// <summary>
        /// Recurses through each device's child connectors, indenting four more spaces per level.
        /// An empty connector ends its line with "empty", and power is shown as requested/budget in
        /// mA.
        /// </summary>
        static void Write(System.Text.StringBuilder sb, UsbConnector k, string indent) {
            string head = indent + k.Label + " " + UsbText.PortCapability(k) + (k.TypeC ? " C" : "") + (k.UserVisible ? "" : " (internal)")
                + " status=" + k.Status;
            if (k.Device == null) { sb.AppendLine(head + " empty"); return; }
            var d = k.Device;
            sb.AppendLine(head + " -> " + d.Name + " [" + UsbText.KindText(d.Kind) + "] " + UsbText.SpeedValue(d.Speed)
                + " cap3=" + d.CapSuper + " cap3+=" + d.CapSuperPlus + " slow=" + d.SlowLink + " power=" + d.MaxPowerMa + "/" + k.BudgetMa(d.Speed)
                + " self=" + d.SelfPowered + " problem=" + d.Problem + (d.ProblemPart != null ? " (" + d.ProblemPart + ")" : "")
                + (d.IsHub ? " hub usb3=" + d.HubUsb3 + " bus=" + d.HubBusPowered : ""));
            foreach (var c in d.Children) Write(sb, c, indent + "    ");
        }
    }
}
