/*
 * Exercises the USB analyzer's analysis and tree-model code against hand-built snapshots and the
 * demo machine. Two helpers wire connectors and devices to each other, so each test can build a
 * small topology without the hardware layer. The tests then check summaries and problem counting,
 * power budgets and slow-link reasons, port numbering and text formatting, the rows and guides of
 * the port tree, and the label and text helpers.
 */
using System.Linq;
using Xunit;

namespace LanmeLio.UsbAnalyzer.Tests {
    public class AnalysisTests {
        /// <summary>
        /// Builds a user-visible connector that can do USB 2, with its capability marked known and
        /// the given status. It is added to the hub's Children only when a hub is given, so passing
        /// null gives a top-level port with no parent hub.
        /// </summary>
        static UsbConnector Port(UsbDev hub, int status) {
            var k = new UsbConnector { ParentHub = hub, UserVisible = true, CapabilityKnown = true, Usb2 = true, Status = status };
            if (hub != null) hub.Children.Add(k);
            return k;
        }

        /// <summary>
        /// Links a new device and its connector both ways, because the analysis walks from ports to
        /// devices and back. The key comes from the connector's hash code, so it is tied to that
        /// connector.
        /// </summary>
        static UsbDev Dev(UsbConnector k, UsbSpeed speed) {
            var d = new UsbDev { Port = k, Speed = speed, Key = "k" + k.GetHashCode() };
            k.Device = d;
            return d;
        }

        [Fact]
        public void SummarizesTheDemoMachine() {
            // Every count below is tied to the demo data, so changing the demo means updating
            // these expected numbers.
            var s = Demo.Snapshot();
            var sum = Analysis.Summarize(s);
            Assert.Equal(4, sum.Ports);
            Assert.Equal(3, sum.Usb3Ports);
            Assert.Equal(1, sum.TypeCPorts);
            Assert.Equal(1, sum.Usb2OnlyPorts);
            Assert.Equal(1, sum.FreePorts);
            Assert.Equal(1, sum.Hubs);
            Assert.Equal(7, sum.Devices);
            Assert.Equal(2, sum.BuiltIn);
            Assert.Equal(new[] { "SanDisk Extreme Portable SSD" }, sum.Slow.Select(d => d.Name));
            Assert.Equal(new[] { "USB2.0-Serial" }, sum.DriverProblems.Select(d => d.Name));
            Assert.Equal(new[] { "WD My Passport" }, sum.PowerIssues.Select(d => d.Name));
            // Slow, DriverProblems and PowerIssues each hold one device, yet ProblemCount is 1, so
            // the count is not the sum of those lists.
            Assert.Equal(1, sum.ProblemCount);
            // the demo's opening event speaks of the same machine
            Assert.Contains("7 devices and 1 hub", Demo.Events().Last().Detail);
        }

        [Fact]
        public void AFailedPortIsCountedOnceAmongTheProblems() {
            var s = new UsbSnapshot();
            var c = new UsbController();
            s.Controllers.Add(c);
            // The device's 100 mA draw alone would be no issue, so any power issue here can only
            // come from the port status. The test expects that failed port to show in Failed and
            // not also in PowerIssues.
            var surge = Port(null, 4); Dev(surge, UsbSpeed.High).MaxPowerMa = 100;
            var broken = Port(null, 2); Dev(broken, UsbSpeed.Full).Problem = 43;
            c.Connectors.AddRange(new[] { surge, broken });
            var sum = Analysis.Summarize(s);
            // Only the status-4 port counts as failed; the status-2 port is reached through its
            // device's problem code instead.
            Assert.Equal(new[] { surge }, sum.Failed);
            Assert.Empty(sum.PowerIssues);
            Assert.Single(sum.DriverProblems);
            // Two problems: one failed port plus one driver problem, with no double count for the
            // failed port.
            Assert.Equal(2, sum.ProblemCount);
        }

        [Fact]
        public void PowerIssuesFollowTheHubBudget() {
            // A bus-powered hub limits each of its ports. A Super-speed drive asking for 200 mA is
            // over the 150 mA this hub port allows.
            var hub = new UsbDev { IsHub = true, HubBusPowered = true };
            var drive = Dev(Port(hub, 1), UsbSpeed.Super);
            drive.MaxPowerMa = 200;
            Assert.Contains("USB spec allows 150 mA", Analysis.PowerIssue(drive));
            // Drive and hub are each made self-powered in turn, and each case alone clears the
            // issue.
            drive.SelfPowered = true;
            Assert.Null(Analysis.PowerIssue(drive));
            hub.HubBusPowered = false;
            drive.SelfPowered = false;
            Assert.Null(Analysis.PowerIssue(drive));
            // A status-5 port is itself the power issue, and its status text is returned as the
            // message.
            Assert.Equal(UsbText.StatusText(5), Analysis.PowerIssue(Dev(Port(null, 5), UsbSpeed.High)));
        }

        [Fact]
        public void SlowReasonBlamesTheHubThenThePortThenTheCable() {
            // A High-speed hub in front of the device is blamed first, before the port or the
            // cable is considered.
            var hub = new UsbDev { IsHub = true, Speed = UsbSpeed.High };
            var behindHub = Dev(Port(hub, 1), UsbSpeed.High);
            Assert.Contains("the hub in front of it runs at USB 2 speed", Analysis.SlowReason(behindHub));
            var usb2Port = Dev(Port(null, 1), UsbSpeed.High);
            Assert.Contains("this port is USB 2.0 only", Analysis.SlowReason(usb2Port));
            // Once the port is USB 3 and the device can do 10 Gbps, neither hub nor port explains
            // the 480 Mbps link, so the cable gets the blame.
            usb2Port.Port.Usb3 = true;
            usb2Port.CapSuperPlus = true;
            Assert.StartsWith("Runs at 480 Mbps instead of 10 Gbps", Analysis.SlowReason(usb2Port));
            Assert.Contains("cable", Analysis.SlowReason(usb2Port));
        }

        [Fact]
        public void NumbersVisiblePortsInOrderAndGraphicsCardPortsAsOne() {
            var s = new UsbSnapshot();
            var c = new UsbController();
            s.Controllers.Add(c);
            // Visible ports 9, 1 and 3 plus a hidden port 2 that must keep its number.
            foreach (int n in new[] { 9, 1, 3 }) c.Connectors.Add(new UsbConnector { Number = n, UserVisible = true });
            c.Connectors.Add(new UsbConnector { Number = 2 });
            Analysis.Number(s);
            // Visible ports are renumbered by the order of their old numbers: 1→1, 3→2, 9→3. The
            // hidden port stays 2.
            Assert.Equal(new[] { 3, 1, 2, 2 }, c.Connectors.Select(k => k.Number));
            // On a graphics card every visible port becomes 1, as if they were one physical port.
            c.OnGraphicsCard = true;
            Analysis.Number(s);
            Assert.Equal(new[] { 1, 1, 1, 2 }, c.Connectors.Select(k => k.Number));
        }

        [Fact]
        public void WritesNumberRangesAndPlurals() {
            // The input is sorted and de-duplicated, giving 1, 2, 3, 7. The run 1–3 is joined with
            // an en dash and the lone 7 follows; an empty input gives "".
            Assert.Equal("1–3, 7", Analysis.Ranges(new[] { 7, 2, 1, 3, 2 }));
            Assert.Equal("", Analysis.Ranges(new int[0]));
            Assert.Equal("0 devices", Analysis.Plural(0, "device", "devices"));
            Assert.Equal("1 hub", Analysis.Plural(1, "hub", "hubs"));
        }
    }

    public class ModelTests {
        [Fact]
        public void BuildsTheTreeRowsOfTheDemo() {
            // Ports are numbered before the tree is built, since the expected titles rely on the
            // numbered ports.
            var s = Demo.Snapshot();
            Analysis.Number(s);
            var rows = PortTreeCard.Build(s);
            Assert.Equal(RowKind.Section, rows[0].Kind);
            Assert.Equal("xHCI · 4 ports", rows[0].Note);
            // connected ports, then the free ones grouped, then the built-in devices
            Assert.Equal(new[] { "SanDisk Extreme Portable SSD", "Logitech USB Receiver", "USB 3 hub · 4 ports", "Logitech USB Keyboard",
                "WD My Passport", "USB2.0-Serial", "Free: hub port 4", "Free: port 4", "HD Webcam", "Intel Wireless Bluetooth" },
                rows.Skip(1).Select(r => r.Title));
            // Row 3 is the hub and rows 4–7 are its four ports at level 1. Only row 7 is last, and
            // row 4 draws no guide lines.
            var hub = rows[3];
            Assert.True(hub.HasChildren);
            Assert.Equal(new[] { 1, 1, 1, 1 }, rows.Skip(4).Take(4).Select(r => r.Level));
            Assert.True(rows[7].Last && !rows[6].Last);
            Assert.Empty(rows[4].Guides);
            Assert.Equal(Badge.UsbC3, rows[8].Badge);
            Assert.Equal(Badge.Internal, rows[9].Badge);
            Assert.Contains(rows[1].Chips, c => c.Key == "USB 3 device on a USB 2 link");
            Assert.Contains(rows[6].Chips, c => c.Key == "Driver problem · code 28");
            // The hub budget chip pairs the draw, 896 mA, with the 150 mA limit, and uses the
            // warning tone.
            Assert.Contains(rows[5].Chips, c => c.Key == "896 mA of 150 mA" && c.Value == Kit.Tone.Warn);
        }

        [Fact]
        public void AGuideRunsOnlyWhileTheAncestorInItsColumnHasALaterSibling() {
            // the controller's only port: a hub; on it a second hub, then a mouse; on the second hub a keyboard
            var s = new UsbSnapshot();
            // Expected levels are 0, 1, 2, 1 for the outer hub, inner hub, keyboard and mouse, in
            // depth-first order.
            var c = new UsbController { Name = "C" };
            var top = new UsbConnector { Number = 1, UserVisible = true, Controller = c };
            c.Connectors.Add(top);
            s.Controllers.Add(c);
            var outer = new UsbDev { IsHub = true, Port = top };
            top.Device = outer;
            var innerPort = new UsbConnector { Number = 1, UserVisible = true, ParentHub = outer };
            var inner = new UsbDev { IsHub = true, Port = innerPort };
            innerPort.Device = inner;
            var mousePort = new UsbConnector { Number = 2, UserVisible = true, ParentHub = outer };
            mousePort.Device = new UsbDev { Port = mousePort };
            outer.Children.AddRange(new[] { innerPort, mousePort });
            var kbdPort = new UsbConnector { Number = 1, UserVisible = true, ParentHub = inner };
            kbdPort.Device = new UsbDev { Port = kbdPort };
            inner.Children.Add(kbdPort);
            var rows = PortTreeCard.Build(s);
            Assert.Equal(new[] { 0, 1, 2, 1 }, rows.Skip(1).Select(r => r.Level));
            // The outer hub is the controller's only port, so it is last. The inner hub is
            // followed by the mouse, so it is not.
            Assert.True(rows[1].Last && !rows[2].Last && rows[4].Last);
            // the keyboard passes the outer hub's column, which goes on to the mouse
            Assert.Equal(new[] { true }, rows[3].Guides);
        }

        [Fact]
        public void AFailedPortWithoutADeviceShowsAsNotRecognized() {
            var s = new UsbSnapshot();
            var c = new UsbController { Name = "C" };
            // A failed port with no device still gets a row, titled from its status, with the
            // status text as its detail.
            c.Connectors.Add(new UsbConnector { Number = 1, UserVisible = true, Status = 2, Controller = c });
            s.Controllers.Add(c);
            var row = PortTreeCard.Build(s)[1];
            Assert.Equal("Device not recognized", row.Title);
            Assert.Equal(UsbText.StatusText(2), row.Detail);
        }

        [Fact]
        public void GraphicsCardPortsCountOnlyTheOccupiedOne() {
            // PhysicalPorts keeps one port on a graphics card: the first when none is occupied,
            // otherwise the occupied one.
            var c = new UsbController { OnGraphicsCard = true };
            for (int n = 1; n <= 3; n++) c.Connectors.Add(new UsbConnector { Number = n, UserVisible = true });
            Assert.Equal(new[] { 1 }, c.PhysicalPorts().Select(k => k.Number));
            c.Connectors[1].Device = new UsbDev();
            Assert.Equal(new[] { 2 }, c.PhysicalPorts().Select(k => k.Number));
        }

        [Fact]
        public void LabelsAndLinkRulesOfPortsAndDevices() {
            // Hub port 3 sits on a bus-powered hub on Port 1, so its label names that parent. It
            // allows 100 mA at High speed, while the root port allows 900 mA at SuperPlus.
            var root = new UsbConnector { Number = 1, UserVisible = true };
            var hub = new UsbDev { IsHub = true, Port = root, HubBusPowered = true };
            var k = new UsbConnector { Number = 3, ParentHub = hub };
            Assert.Equal("Hub port 3 (hub on Port 1)", k.LongLabel);
            Assert.Equal(100, k.BudgetMa(UsbSpeed.High));
            Assert.Equal(900, root.BudgetMa(UsbSpeed.SuperPlus));
            // A 10 Gbps-capable device running at Super counts as PlusOnSuper but not as a slow
            // link. Unknown speed never counts as slow.
            var d = new UsbDev { CapSuper = true, CapSuperPlus = true, Speed = UsbSpeed.Super };
            Assert.True(d.PlusOnSuper && !d.SlowLink);
            d.Speed = UsbSpeed.Unknown;
            Assert.False(d.SlowLink);
            Assert.Equal("USB-A", UsbText.ConnectorType(root));
            // The hub port is neither user-visible nor known in capability, so it gets no
            // connector type.
            Assert.Null(UsbText.ConnectorType(k));
        }

        [Fact]
        public void TextsForSpeedsProblemsStatusesAndVendors() {
            Assert.Equal("10 Gbps+", UsbText.SpeedValue(UsbSpeed.SuperPlus));
            Assert.Null(UsbText.SpeedValue(UsbSpeed.Unknown));
            // The capability flags decide over a BcdUsb of 0x200, and BcdUsb 0x210 alone gives USB
            // 2.0.
            Assert.Equal("USB 3 (10 Gbps) device", UsbText.DeviceGeneration(new UsbDev { CapSuperPlus = true, BcdUsb = 0x200 }));
            Assert.Equal("USB 2.0 device", UsbText.DeviceGeneration(new UsbDev { BcdUsb = 0x210 }));
            Assert.Null(UsbText.DeviceGeneration(new UsbDev()));
            // Unknown problem codes fall back to a generic message that still shows the code.
            Assert.Equal("Windows reports a problem with this device (code 99).", UsbText.ProblemText(99));
            Assert.Null(UsbText.StatusText(1));
            Assert.True(UsbText.IsFailureStatus(8) && !UsbText.IsFailureStatus(9) && !UsbText.IsFailureStatus(1));
            Assert.Equal("Logitech", UsbText.Vendor(0x046D));
            Assert.Null(UsbText.Vendor(0x1234));
            Assert.Equal("USB 3 · 10 Gbps", UsbText.PortCapability(new UsbConnector { CapabilityKnown = true, Usb2 = true, Usb3 = true, PlusCapable = true }));
            // Without CapabilityKnown, the Usb3 flag is ignored and the generic "USB port" text is
            // used.
            Assert.Equal("USB port", UsbText.PortCapability(new UsbConnector { Usb3 = true }));
        }
    }
}
