/*
 * Builds a USB snapshot by walking the Windows device tree. Scan gathers every hub interface path
 * and starts ReadHub at each root hub, meaning a hub whose parent is not itself a hub. ReadHub
 * queries the hub driver port by port and descends into hubs behind ports, filling one shared Ctx.
 * Pair then joins the ports that make up one physical socket on different speed tiers, using
 * union-find over Ctx.Ports. BuildConnectors turns each joined group into a connector with a
 * classified, named device, and Scan attaches these to controllers, orders them and adds Type-C,
 * Thunderbolt and USB4 names. Pair must run after every hub is read, and BuildConnectors depends
 * on the Group values that Pair writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using LanmeLio.Kit;

namespace LanmeLio.UsbAnalyzer
{
    // Builds the USB inventory: every host controller, its root hubs and the
    // hubs behind them, read port by port through the hub driver.
    internal static class Scanner
    {
        /// <summary>
        /// Per-scan state shared by ReadHub, FallbackPorts, Pair and BuildConnectors; Scan creates
        /// a fresh one on each call.
        /// </summary>
        sealed class Ctx
        {
            public Dictionary<uint, string> HubPaths { get; private set; }   // devinst -> symlink
            /// <summary>
            /// Device instances already read; ReadHub consults it so a hub reached twice is neither
            /// read twice nor walked in a loop.
            /// </summary>
            public HashSet<uint> Visited { get; private set; }
            public List<RawHub> Hubs { get; private set; }                   // every hub read, in visiting order
            public List<RawPort> Ports { get; private set; }                 // every port, flat for pairing
            /// <summary>
            /// Filled by Pair. Entry i belongs to Ports[i] and holds a parent index inside the same
            /// array; it is null until Pair runs.
            /// </summary>
            public int[] Parent;                                             // union-find parent array, aligned with Ports
            /// <summary>
            /// Number of hubs whose handle could not be opened and whose ports came from
            /// FallbackPorts instead; copied into the snapshot.
            /// </summary>
            public int NotOpened;
            /// <summary>
            /// Set after the first port-read exception is logged, so only one exception is logged
            /// per scan.
            /// </summary>
            public bool Logged;
            public Ctx()
            {
                HubPaths = new Dictionary<uint, string>(); Visited = new HashSet<uint>();
                Hubs = new List<RawHub>(); Ports = new List<RawPort>();
            }
        }

        // a device node or one of its children: class, name, service, problem
        sealed class Node { public string Class, Name, Service; public int Problem, Depth; }

        /// <summary>
        /// Hub list from the most recent Scan, replaced on every call.
        /// </summary>
        public static List<RawHub> LastHubs { get; private set; }

        public static UsbSnapshot Scan()
        {
            var ctx = new Ctx();

            // every hub via its device interface
            foreach (var kv in UsbNative.InterfacePaths(UsbNative.HubInterface))
                if (!ctx.HubPaths.ContainsKey(kv.Key)) ctx.HubPaths[kv.Key] = kv.Value;

            // Each root hub paired with its parent's device instance (0 when it has none), matched
            // against controller instances further down.
            var byParent = new List<KeyValuePair<uint, RawHub>>();
            var controllerInsts = new List<uint>();
            // Controllers exposing the host-controller interface, deduplicated while keeping
            // first-seen order.
            foreach (var kv in UsbNative.InterfacePaths(UsbNative.HostControllerInterface))
                if (!controllerInsts.Contains(kv.Key)) controllerInsts.Add(kv.Key);

            // a hub whose parent is not itself a hub is a root hub; the walk
            // from each root reaches the hubs behind it
            foreach (var kv in ctx.HubPaths.ToList())
            {
                uint parent = UsbNative.Parent(kv.Key);
                // Hubs under another hub are skipped here because the walk from their root reaches
                // them through a port.
                if (parent != 0 && ctx.HubPaths.ContainsKey(parent)) continue;
                // Depth 0 and no upstream port; the depth passed down the walk caps how far nested
                // hubs are followed.
                var rh = ReadHub(ctx, kv.Key, kv.Value, null, 0);
                rh.IsRoot = true;
                byParent.Add(new KeyValuePair<uint, RawHub>(parent, rh));
                // A root hub's parent that did not show up as a host controller is still listed as
                // one, so those ports are reported.
                if (parent != 0 && !controllerInsts.Contains(parent)) controllerInsts.Add(parent);
            }

            // Runs only after every root walk has finished, because pairing needs the complete
            // flat port list and every ChildHub link.
            Pair(ctx);
            LastHubs = ctx.Hubs;
            var snap = new UsbSnapshot();
            snap.HubsNotOpened = ctx.NotOpened;

            foreach (uint inst in controllerInsts)
            {
                var ctrl = ReadController(inst);
                var rootHubs = byParent.Where(r => r.Key == inst).Select(r => r.Value).ToList();
                // A controller with no matching root hub keeps RootHubFound false and gets no
                // connectors; its OnGraphicsCard stays as ReadController set it.
                if (rootHubs.Count > 0)
                {
                    ctrl.RootHubFound = true;
                    // Counts raw ports, so a socket with separate USB 2 and USB 3 ports adds 2
                    // here: a root hub with 4 + 4 such ports gives 8, yet 4 connectors.
                    ctrl.LogicalPorts = rootHubs.Sum(h => h.Ports.Count);
                    foreach (var rh in rootHubs)
                        ctrl.Connectors.AddRange(BuildConnectors(ctx, new List<RawHub> { rh }, null, ctrl, 0));
                    // an xHCI on a graphics card drives USB-C sockets; applied only
                    // when every connector still reads as a visible Type-A
                    if (ctrl.OnGraphicsCard && ctrl.Connectors.All(k => k.UserVisible && !k.TypeC))
                    { foreach (var k in ctrl.Connectors) k.TypeC = true; }
                    else ctrl.OnGraphicsCard = false;
                }
                // The else branch clears OnGraphicsCard, so the flag stays true only when the
                // Type-C conversion was applied.
                snap.Controllers.Add(ctrl);
            }
            snap.LogicalPorts = snap.Controllers.Sum(c => c.LogicalPorts);

            // real controllers ahead of platform nodes and empty sockets
            var cs = snap.Controllers
                .Select((c, i) => new { c, i })
                .OrderBy(x => x.c.Connectors.Any(k => k.UserVisible || k.Device != null) ? 0 : 1)
                .ThenBy(x => x.i).Select(x => x.c).ToList();
            // The sort key is 0 for controllers with a visible or occupied connector and 1
            // otherwise; the original index breaks ties, so discovery order survives within each
            // class.
            snap.Controllers.Clear();
            snap.Controllers.AddRange(cs);

            // Runs on the finished snapshot and only fills name fields, so it does not affect the
            // controller ordering.
            DetectExtras(snap);
            return snap;
        }

        /// <summary>
        /// Reads one hub and everything behind it. Child nodes are indexed, ports are queried
        /// through the open handle, and child hubs are read only after the handle is disposed.
        /// </summary>
        static RawHub ReadHub(Ctx ctx, uint devInst, string path, RawPort upstream, int depth)
        {
            var hub = new RawHub();
            hub.DevInst = devInst;
            hub.Link = UsbNative.NormalizeLink(path);
            hub.Upstream = upstream;
            // On a repeat visit the new hub object is returned without ports and is not added to
            // ctx.Hubs.
            if (!ctx.Visited.Add(devInst)) return hub;
            ctx.Hubs.Add(hub);

            // Child hubs are collected here and read after the using block, so the parent's handle
            // is closed before any child hub is opened.
            var pending = new List<KeyValuePair<RawPort, string>>();
            var children = UsbNative.Children(devInst);
            var childDriver = new Dictionary<uint, string>();
            var childAddress = new Dictionary<uint, uint?>();
            // Each child's driver key and address are read once, so matching ports to children
            // does not query the device tree per port.
            foreach (uint c in children)
            {
                childDriver[c] = UsbNative.Str(c, 10);
                childAddress[c] = UsbNative.Dword(c, 29);
            }

            using (SafeFileHandle h = UsbNative.OpenHub(path))
            {
                // An unopenable hub is still listed. Its ports are inferred from child nodes, and
                // Opened stays false.
                if (h == null)
                {
                    ctx.NotOpened++;
                    FallbackPorts(ctx, hub, children, childAddress, depth);
                    return hub;
                }
                hub.Opened = true;
                int portCount, hubType, hubPorts; bool busPowered, compound;
                if (UsbNative.NodeInformation(h, out portCount, out busPowered, out compound))
                { hub.PortCount = portCount; hub.BusPowered = busPowered; }
                if (UsbNative.HubInformationEx(h, out hubType, out hubPorts))
                {
                    hub.HubType = hubType;
                    // The extended count only raises the port count and never above 255.
                    if (hubPorts > hub.PortCount && hubPorts <= 255) hub.PortCount = hubPorts;
                }

                // Hub ports are numbered from 1; the 255 cap bounds the loop even if a query
                // reports a larger count.
                for (int i = 1; i <= hub.PortCount && i <= 255; i++)
                {
                    var p = new RawPort();
                    p.Hub = hub; p.Number = i;
                    try
                    {
                        // InfoKnown records whether the basic connection query succeeded; the V2
                        // and connector-property calls fill whatever fields they can regardless.
                        p.InfoKnown = UsbNative.ConnectionInfoEx(h, i, p);
                        UsbNative.ConnectionInfoExV2(h, i, p);
                        UsbNative.ConnectorProperties(h, i, p);
                        if (p.InfoKnown && p.HasDevice)
                        {
                            if (p.Status == 1) UsbNative.ConfigDescriptor(h, i, p);
                            // the child node: by driver key first, by address second
                            string driver = UsbNative.DriverKeyName(h, i);
                            // 0 means no child node was matched; the pending loop below then tries
                            // to recover the instance from the hub's link.
                            uint inst = 0;
                            if (driver != null)
                                inst = children.FirstOrDefault(c => string.Equals(childDriver[c], driver, StringComparison.OrdinalIgnoreCase));
                            if (inst == 0)
                                inst = children.FirstOrDefault(c => childAddress[c].HasValue && childAddress[c].Value == i);
                            p.DevInst = inst;
                            // Hubs deeper than 7 are still listed as ports, but their own ports
                            // are not read.
                            if (p.IsHub && depth < 7)
                            {
                                string link;
                                // The link is taken from the interface map when the instance is
                                // known; otherwise it is built from the connection name the hub
                                // driver reports.
                                if (inst == 0 || !ctx.HubPaths.TryGetValue(inst, out link))
                                {
                                    string name = UsbNative.ConnectionName(h, i);
                                    link = name == null ? null : @"\\?\" + name;
                                }
                                if (link != null) pending.Add(new KeyValuePair<RawPort, string>(p, link));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!ctx.Logged) { KitProgram.LogError(ex); ctx.Logged = true; }
                    }
                    hub.Ports.Add(p);
                    // The port's index in ctx.Ports becomes its union-find identity in Pair.
                    ctx.Ports.Add(p);
                }
            }

            foreach (var kv in pending)
            {
                uint inst = kv.Key.DevInst;
                // Without a device instance, the child hub is found by comparing normalized links
                // against every known hub path; if nothing matches, the hub is not read.
                if (inst == 0)
                {
                    string link = UsbNative.NormalizeLink(kv.Value);
                    inst = ctx.HubPaths.Where(x => UsbNative.NormalizeLink(x.Value) == link).Select(x => x.Key).FirstOrDefault();
                }
                if (inst != 0) kv.Key.ChildHub = ReadHub(ctx, inst, kv.Value, kv.Key, depth + 1);
            }
            return hub;
        }

        // a hub that cannot be opened: one port per child node, numbered by address
        static void FallbackPorts(Ctx ctx, RawHub hub, List<uint> children, Dictionary<uint, uint?> address, int depth)
        {
            // n is the child's 1-based position, used as the port number when no usable address
            // exists.
            int n = 0;
            foreach (uint c in children)
            {
                n++;
                var p = new RawPort();
                p.Hub = hub;
                uint? a = address[c];
                // Addresses 1 to 255 are used as-is; otherwise the position is used. For children
                // with addresses 3 and none, this gives ports 3 and 2.
                p.Number = a.HasValue && a.Value > 0 && a.Value < 256 ? (int)a.Value : n;
                p.Status = 1;
                p.DevInst = c;
                string link;
                // Only children listed in the hub-interface map count as hubs; their path is the
                // link used to read them.
                p.IsHub = ctx.HubPaths.TryGetValue(c, out link);
                hub.Ports.Add(p);
                ctx.Ports.Add(p);
                if (p.IsHub && depth < 7) p.ChildHub = ReadHub(ctx, c, link, p, depth + 1);
            }
            // The port count becomes the number of children, since the hub itself could not be
            // queried.
            hub.PortCount = hub.Ports.Count;
        }

        /// <summary>
        /// Returns the set representative and halves the path on the way, pointing each visited
        /// entry at its grandparent.
        /// </summary>
        static int Find(Ctx ctx, int i)
        {
            while (ctx.Parent[i] != i)
            {
                ctx.Parent[i] = ctx.Parent[ctx.Parent[i]];
                i = ctx.Parent[i];
            }
            return i;
        }

        static void Union(Ctx ctx, int a, int b)
        {
            int ra = Find(ctx, a), rb = Find(ctx, b);
            // The lower index always becomes the root: Union(5, 2) sets Parent[5] = 2. A group's
            // id is therefore its earliest-read port.
            if (ra != rb) ctx.Parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
        }

        // display names that say nothing about the device
        static readonly string[] Generic = {
            "usb composite device", "usb input device", "usb mass storage device", "mass storage device",
            "generic usb hub", "generic superspeed usb hub", "usb root hub", "usb root hub (usb 3.0)",
            "usb attached scsi (uas) mass storage device", "usb device", "unknown usb device",
            "usb video device", "usb audio device", "usb audio 2.0", "winusb device", "usb printing support",
            "usb serial device", "usb2.0 hub", "usb 2.0 hub", "usb3.0 hub", "usb 3.0 hub", "usb3.1 hub",
            "usb 3.1 hub", "usb3.2 hub", "usb hub", "hub", "4-port hub", "hid-compliant device",
            "hid keyboard device", "hid-compliant mouse", "hid-compliant consumer control device",
            "hid-compliant vendor-defined device", "hid-compliant system controller", "hid-compliant game controller",
            "usb hid", "usb2.0 device", "composite device", "usb billboard device", "billboard device",
            "usb disk", "disk", "mass storage", "usb storage", "camera", "webcam", "usb camera", "audio", "usb audio",
        };

        /// <summary>
        /// Joins ports that form one physical socket. It first follows companion links reported by
        /// hubs, then pairs ports of hubs that sit behind already-joined ports. Finally it writes
        /// each port's group id.
        /// </summary>
        static void Pair(Ctx ctx)
        {
            int n = ctx.Ports.Count;
            ctx.Parent = new int[n];
            var byKey = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
            {
                ctx.Parent[i] = i;
                ctx.Ports[i].Group = i;
                var p = ctx.Ports[i];
                // Key is hub link, or "?" plus the instance when there is no link, then "#" and
                // the port number. A duplicate key keeps the last index.
                byKey[(p.Hub.Link ?? "?" + p.Hub.DevInst) + "#" + p.Number] = i;
            }
            // (a) the hub names each port's companion on the other speed tier
            for (int i = 0; i < n; i++)
            {
                var p = ctx.Ports[i];
                if (p.CompanionPort <= 0) continue;
                // A companion without a hub link is taken to be on the same hub as the port.
                string link = p.CompanionHubLink ?? p.Hub.Link;
                int j;
                // Companion numbers that match no known port, or that point back at the port
                // itself, are ignored.
                if (link != null && byKey.TryGetValue(link + "#" + p.CompanionPort, out j) && j != i) Union(ctx, i, j);
            }
            // (b) hubs behind two paired ports are the halves of one hub:
            // pair their ports by number
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    var x = ctx.Ports[i]; var y = ctx.Ports[j];
                    if (x.ChildHub == null || y.ChildHub == null) continue;
                    if (Find(ctx, i) != Find(ctx, j)) continue;
                    PairHalves(ctx, x.ChildHub, y.ChildHub);
                }
            // Group ends up as the set root, which is the lowest port index in the set.
            for (int i = 0; i < n; i++) ctx.Ports[i].Group = Find(ctx, i);
        }

        /// <summary>
        /// Joins the ports of two hub halves by equal port number. For halves with ports 1 to 4
        /// each, this makes four unions 1–1, 2–2, 3–3 and 4–4.
        /// </summary>
        static void PairHalves(Ctx ctx, RawHub x, RawHub y)
        {
            foreach (var a in x.Ports)
            {
                // IndexOf compares by reference and scans the whole list, so this step is linear
                // in the total number of ports.
                int ia = ctx.Ports.IndexOf(a);
                if (ia < 0) continue;
                // a port already joined to the other half is not joined again
                if (y.Ports.Any(q => Find(ctx, ctx.Ports.IndexOf(q)) == Find(ctx, ia))) continue;
                var b = y.Ports.FirstOrDefault(pp => pp.Number == a.Number);
                if (b == null) continue;
                int ib = ctx.Ports.IndexOf(b);
                // Skips b when it is already joined to a different port of x, which keeps each
                // group to at most one port per half.
                if (x.Ports.Any(o => !ReferenceEquals(o, a) && Find(ctx, ctx.Ports.IndexOf(o)) == Find(ctx, ib))) continue;
                Union(ctx, ia, ib);
            }
        }

        /// <summary>
        /// Builds one connector per port group among the given hubs, in first-seen group order, and
        /// sorts the result by number. It recurses into hubs behind a device with depth + 1.
        /// </summary>
        static List<UsbConnector> BuildConnectors(Ctx ctx, List<RawHub> hubs, UsbDev parentDev, UsbController ctrl, int depth)
        {
            var result = new List<UsbConnector>();
            var allPorts = hubs.SelectMany(h => h.Ports).ToList();
            var groupOrder = new List<int>();
            var groups = new Dictionary<int, List<RawPort>>();
            foreach (var p in allPorts)
            {
                List<RawPort> g;
                if (!groups.TryGetValue(p.Group, out g)) { g = new List<RawPort>(); groups[p.Group] = g; groupOrder.Add(p.Group); }
                g.Add(p);
            }
            // Root-level keys start from the hub link, or "root" plus the instance. Deeper keys
            // start from the parent device's key, so keys stay unique along the path.
            string keyPrefix = parentDev == null ? (hubs[0].Link ?? "root" + hubs[0].DevInst) : parentDev.Key;
            foreach (int gid in groupOrder)
            {
                var gp = groups[gid];
                var k = new UsbConnector();
                k.Controller = ctrl; k.ParentHub = parentDev; k.Depth = depth;
                bool any = gp.Any(p => p.ProtocolsKnown);
                // without the port's own protocol reading, the hub type stands in
                k.CapabilityKnown = any || gp.Any(p => p.Hub.HubType == 2 || p.Hub.HubType == 3);
                // A hub type of 3 stands in for USB 3 and 2 for USB 2 only when no port in the
                // group read its protocols.
                k.Usb3 = gp.Any(p => p.Usb300) || (!any && gp.Any(p => p.Hub.HubType == 3));
                k.Usb2 = gp.Any(p => p.Usb200 || p.Usb110) || (!any && gp.Any(p => p.Hub.HubType == 2));
                k.TypeC = gp.Any(p => p.TypeC);
                // A group is visible if any port says user-connectable, or if no port read
                // connector properties at all.
                k.UserVisible = gp.Any(p => p.UserConnectable) || !gp.Any(p => p.PropsKnown);
                var usb2Half = gp.FirstOrDefault(p => p.Usb200 || p.Usb110);
                // The USB 2 port's number names the socket; without one, the lowest number does. A
                // group of ports 5 (USB 2) and 1 (USB 3) becomes connector 5.
                k.Number = usb2Half != null ? usb2Half.Number : gp.Min(p => p.Number);
                k.Key = keyPrefix + "#" + k.Number.ToString(CultureInfo.InvariantCulture);

                var withDev = gp.Where(p => p.HasDevice).ToList();
                // Empty sockets are still returned, with no device and no status.
                if (withDev.Count == 0) { result.Add(k); continue; }

                var err = withDev.FirstOrDefault(p => UsbText.IsFailureStatus(p.Status));
                // The device is taken from the fastest occupied port; on equal speed, a port with
                // a known device node wins.
                var fast = withDev.OrderByDescending(p => p.Speed)
                                  .ThenByDescending(p => p.DevInst != 0 ? 1 : 0).First();
                // A failure status is reported only when the chosen port has no device node;
                // otherwise the chosen port's status is used.
                k.Status = err != null && fast.DevInst == 0 ? err.Status : fast.Status;
                k.Device = BuildDevice(fast, k);
                // a device running SuperSpeedPlus proves the socket
                if (k.Device.Speed == UsbSpeed.SuperPlus) k.PlusCapable = true;

                var subHubs = withDev.Where(p => p.ChildHub != null).Select(p => p.ChildHub).ToList();
                if (k.Device.IsHub)
                {
                    // bus-powered only when every hub behind the socket is
                    k.Device.HubUsb3 = subHubs.Any(hh => hh.HubType == 3) || withDev.Any(p => p.IsHub && (p.OperatingSuperSpeed || p.Speed == UsbSpeed.Super));
                    // With no hub read behind the socket, HubBusPowered is false.
                    k.Device.HubBusPowered = subHubs.Count > 0 && subHubs.All(hh => hh.BusPowered);
                    if (subHubs.Count > 0)
                        k.Device.Children.AddRange(BuildConnectors(ctx, subHubs, k.Device, ctrl, depth + 1));
                    // HubPorts counts connectors after pairing, not raw hub ports.
                    k.Device.HubPorts = k.Device.Children.Count;
                    // Renamed because HubUsb3 was set only after BuildDevice had already named the
                    // hub.
                    k.Device.Name = HubName(k.Device);
                }
                result.Add(k);
            }
            return result.OrderBy(k => k.Number).ToList();
        }

        /// <summary>
        /// Builds the device record for one port from the hub's connection data and from its device
        /// node and descendants, then sets kind, vendor, name, key and problem.
        /// </summary>
        static UsbDev BuildDevice(RawPort p, UsbConnector k)
        {
            var d = new UsbDev();
            d.Port = k;
            d.Vid = p.Vid; d.Pid = p.Pid; d.BcdUsb = p.BcdUsb;
            d.Speed = p.InfoKnown ? p.Speed : UsbSpeed.Unknown;
            d.FlagsKnown = p.V2Known;
            d.CapSuperPlus = p.SuperSpeedPlusCapable || p.OperatingSuperSpeedPlus;
            d.CapSuper = p.SuperSpeedCapable || p.OperatingSuperSpeed || d.CapSuperPlus || (p.InfoKnown && p.SpeedRaw == 3);
            d.IsHub = p.IsHub || p.ChildHub != null || p.DeviceClass == 0x09;
            if (p.ConfigKnown && p.MaxPowerUnits >= 0)
            { d.MaxPowerMa = p.MaxPowerUnits * (d.IsSuperSpeed ? 8 : 2); d.SelfPowered = p.SelfPowered; }

            var nodes = new List<Node>();
            string friendly = null, desc = null, bus = null;
            if (p.DevInst != 0)
            {
                friendly = UsbNative.Str(p.DevInst, 13);
                desc = UsbNative.Str(p.DevInst, 1);
                bus = UsbNative.BusReportedDescription(p.DevInst);
                // The root node's name prefers the friendly name over the description.
                bool has; var root = new Node { Class = UsbNative.Str(p.DevInst, 8), Service = UsbNative.Str(p.DevInst, 5), Problem = UsbNative.Problem(p.DevInst, out has), Name = friendly ?? desc };
                nodes.Add(root);
                // Hubs skip the descendant walk, since hubs behind them are handled through
                // ChildHub.
                if (!p.IsHub) CollectChildren(p.DevInst, 1, nodes);
                // Hardware IDs are parsed only when the hub gave no connection info and a vendor
                // or product ID is still zero.
                if ((d.Vid == 0 || d.Pid == 0) && !p.InfoKnown)
                    ParseIds(UsbNative.Strings(p.DevInst, 2), d);
            }
            // Key is the connector key plus "hub" or VID:PID in hex, so a different device in the
            // same socket gets a different key.
            d.Key = k.Key + "|" + (d.IsHub ? "hub" : UsbText.Hex4(d.Vid) + ":" + UsbText.Hex4(d.Pid));
            var rn = nodes.Count > 0 ? nodes[0] : null;
            if (rn != null && rn.Problem > 0) d.Problem = rn.Problem;
            else { var ch = nodes.Skip(1).FirstOrDefault(nd => nd.Problem > 0); if (ch != null) { d.Problem = ch.Problem; d.ProblemPart = CleanName(ch.Name) ?? ch.Class; } }

            d.Kind = Classify(p, d, nodes);
            d.Vendor = UsbText.Vendor(d.Vid);
            d.Name = d.IsHub ? HubName(d) : DeviceName(d, nodes, friendly, desc, bus);
            // A camera with an audio-class node beneath it also reports a microphone function.
            if (d.Kind == DevKind.Camera && nodes.Any(nd => Is(nd.Class, "MEDIA") || Is(nd.Class, "AudioEndpoint")))
                d.Functions.Add("microphone");
            return d;
        }

        static void CollectChildren(uint devInst, int depth, List<Node> nodes)
        {
            // Stops below depth 3 or past 40 nodes. The count is checked only on entry, so one
            // level of siblings can push the list past 40.
            if (depth > 3 || nodes.Count > 40) return;
            foreach (uint c in UsbNative.Children(devInst))
            {
                bool has;
                var nd = new Node { Depth = depth, Class = UsbNative.Str(c, 8), Service = UsbNative.Str(c, 5), Name = UsbNative.Str(c, 13) ?? UsbNative.Str(c, 1), Problem = UsbNative.Problem(c, out has) };
                nodes.Add(nd);
                // Depth-first pre-order: each child appears before its own descendants, which
                // DeviceName and BuildDevice rely on when taking the first match.
                CollectChildren(c, depth + 1, nodes);
            }
        }

        static void ParseIds(string[] ids, UsbDev d)
        {
            foreach (string s in ids)
            {
                // Uses the first ID containing VID_xxxx&PID_xxxx. For example, VID_1234&PID_ABCD
                // gives Vid 0x1234 and Pid 0xABCD, and later IDs are ignored.
                var m = Regex.Match(s, @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                d.Vid = ushort.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                d.Pid = ushort.Parse(m.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                break;
            }
        }

        static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// The first matching rule wins, so a device with both mass-storage and HID interfaces is
        /// Storage. Interface entries are compared as class, subclass and protocol, against
        /// standard USB class codes and Windows setup classes.
        /// </summary>
        static DevKind Classify(RawPort p, UsbDev d, List<Node> nodes)
        {
            if (d.IsHub) return DevKind.Hub;
            Func<int, bool> hasClass = c => p.DeviceClass == c || p.Interfaces.Any(i => i[0] == c);
            Func<string, bool> hasCls = c => nodes.Any(n => Is(n.Class, c));
            Func<string, bool> hasSvc = s => nodes.Any(n => Is(n.Service, s));

            if (hasClass(0x08) || hasCls("DiskDrive") || hasSvc("USBSTOR") || hasSvc("UASPStor")) return DevKind.Storage;
            if (hasClass(0x0E) || hasCls("Camera")) return DevKind.Camera;
            if (p.Interfaces.Any(i => i[0] == 0xE0 && i[1] == 0x01 && i[2] == 0x01) || p.DeviceClass == 0xE0 && p.DeviceSubClass == 0x01 && p.DeviceProtocol == 0x01 || hasCls("Bluetooth")) return DevKind.Bluetooth;
            if (hasCls("Net") || p.Interfaces.Any(i => i[0] == 0x02 && (i[1] == 0x06 || i[1] == 0x0D)) || p.Interfaces.Any(i => i[0] == 0xE0 && i[1] == 0x01 && i[2] == 0x03)) return DevKind.Network;
            // still image / portable device: phones and cameras
            if (hasClass(0x06) || hasCls("WPD") || hasCls("Image")) return DevKind.Phone;
            if (hasClass(0x07) || hasCls("Printer")) return DevKind.Printer;
            if (hasClass(0x0B) || hasCls("SmartCardReader")) return DevKind.SmartCard;
            if (hasClass(0x01) || hasCls("MEDIA") || hasCls("AudioEndpoint")) return DevKind.Audio;

            // HID boot interfaces use protocol 1 for keyboards and 2 for mice; a device with both
            // becomes KeyboardMouse.
            bool kb = p.Interfaces.Any(i => i[0] == 0x03 && i[1] == 0x01 && i[2] == 0x01) || hasCls("Keyboard");
            bool ms = p.Interfaces.Any(i => i[0] == 0x03 && i[1] == 0x01 && i[2] == 0x02) || hasCls("Mouse");
            if (kb && ms) return DevKind.KeyboardMouse; if (kb) return DevKind.Keyboard; if (ms) return DevKind.Mouse;
            if (hasClass(0x03) || hasCls("HIDClass")) return DevKind.Hid;
            if (hasClass(0x02) || hasClass(0x0A) || hasCls("Ports") || hasCls("Modem")) return DevKind.Serial;
            if (hasClass(0x11)) return DevKind.Accessory;
            return DevKind.Other;
        }

        /// <summary>
        /// Returns the cleaned name, or null when it is generic or an error text, or consists only
        /// of hex digits and separators. A name like "0A5C-21E8" is dropped.
        /// </summary>
        static string Useful(string s)
        {
            s = CleanName(s);
            if (s == null) return null;
            string l = s.ToLowerInvariant();
            if (Generic.Contains(l)) return null;
            if (l.StartsWith("unknown usb device") || l.Contains("descriptor request failed") || l.StartsWith(@"usb\")) return null;
            if (Regex.IsMatch(s, @"^[0-9A-Fa-f\s\-_.:]*$")) return null;
            return s;
        }

        public static string CleanName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Replace("(R)", "").Replace("(r)", "").Replace("(TM)", "").Replace("(tm)", "").Replace("®", "").Replace("™", "");
            // Removes a trailing port tag: "Serial(TM) Adapter (COM5)" becomes "Serial Adapter".
            s = Regex.Replace(s, @"\s*\(COM\d+\)\s*$", "");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // Names shorter than two characters after cleanup count as missing.
            if (s.Length < 2) return null;
            return Fmt.Short(s, 64);
        }

        static string CleanDisk(string s)
        {
            s = CleanName(s);
            if (s == null) return null;
            // Drops driver suffixes before the generic-name check: "Portable Disk USB Device"
            // becomes "Portable Disk".
            s = Regex.Replace(s, @"\s+(USB Device|SCSI Disk Device|USB SCSI Disk Device|Disk Device)$", "", RegexOptions.IgnoreCase).Trim();
            return Useful(s);
        }

        static string DeviceName(UsbDev d, List<Node> nodes, string friendly, string desc, string bus)
        {
            // disk model (WD Elements) beats a generic enclosure name
            string disk = nodes.Where(n => Is(n.Class, "DiskDrive")).Select(n => CleanDisk(n.Name)).FirstOrDefault(s => s != null);
            // first functional node beneath the root that has a name of its own
            string child = nodes.Skip(1).Where(n => new[] { "Camera", "Image", "MEDIA", "Bluetooth", "Net", "Ports", "Printer", "SmartCardReader", "Keyboard", "Mouse" }.Any(c => Is(n.Class, c)))
                                .Select(n => Useful(n.Name)).FirstOrDefault(s => s != null);
            // Precedence runs disk model, bus-reported description, friendly name, device
            // description, then a named functional child node.
            string name = disk ?? Useful(bus) ?? Useful(friendly) ?? Useful(desc) ?? child;
            // With no usable name, an Other device that has a problem code is called unrecognized;
            // other kinds get the generic name for their kind.
            if (name == null && d.Problem > 0 && d.Kind == DevKind.Other) return "Unrecognized USB device";
            if (name == null) return UsbText.GenericName(d.Kind);
            return WithVendor(d, name);
        }

        static string WithVendor(UsbDev d, string name)
        {
            string v = d.Vendor;
            // No vendor prefix for chip vendors or unknown vendors, nor when the name already
            // contains the vendor.
            if (v == null || UsbText.IsChipVendor(d.Vid)) return name;
            if (name.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) return name;
            if (v == "Western Digital" && name.StartsWith("WD", StringComparison.OrdinalIgnoreCase)) return name;
            if (v == "Hewlett-Packard" || (v == "HP" && name.StartsWith("HP", StringComparison.OrdinalIgnoreCase))) return name;
            return v + " " + name;
        }

        static string HubName(UsbDev d)
        {
            // The name depends on HubUsb3, so callers must set that flag before calling.
            string kind = d.HubUsb3 ? "USB 3 hub" : "USB 2.0 hub";
            if (d.Vendor != null && !UsbText.IsChipVendor(d.Vid)) kind = d.Vendor + " " + kind;
            return kind;
        }

        static UsbController ReadController(uint devInst)
        {
            var c = new UsbController();
            // Friendly name, then description, then a fixed fallback.
            string friendly = UsbNative.Str(devInst, 13) ?? UsbNative.Str(devInst, 1) ?? "USB controller";
            string svc = UsbNative.Str(devInst, 5) ?? "";

            string all = (friendly + " " + svc).ToLowerInvariant();
            // Checks run xHCI first, so a name mentioning both USB 3 and "enhanced" is classified
            // as xHCI; with no match, Kind is null.
            string kind = all.Contains("xhci") || all.Contains("extensible") || all.Contains("usb3") || all.Contains("usb 3") ? "xHCI"
                : all.Contains("ehci") || all.Contains("enhanced") ? "EHCI"
                : all.Contains("uhci") || all.Contains("universal host") ? "UHCI"
                : all.Contains("ohci") || all.Contains("open host") ? "OHCI" : null;
            c.Kind = kind;
            bool has;
            // A negative problem value is clamped to 0.
            c.Problem = Math.Max(0, UsbNative.Problem(devInst, out has));

            // Example: "USB 3.10 eXtensible Host Controller - 1.10 (Microsoft)" loses its version
            // suffix. The controller words become "controller", and 3.10 becomes 3.1, giving "USB
            // 3.1 controller".
            string name = friendly.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
            name = Regex.Replace(name, @"\s*-\s*[0-9.]+\s*\(Microsoft\)\s*$", "", RegexOptions.IgnoreCase);
            name = Regex.Replace(name, @"\s*\(Microsoft\)\s*$", "", RegexOptions.IgnoreCase);
            // Removes a trailing " - " plus four hex digits.
            name = Regex.Replace(name, @"\s*-\s*[0-9A-F]{4}\s*$", "", RegexOptions.IgnoreCase);
            name = Regex.Replace(name, @"eXtensible Host Controller|Enhanced Host Controller|Universal Host Controller|Open Host Controller|Host Controller", "controller", RegexOptions.IgnoreCase);
            name = Regex.Replace(name, @"USB xHCI Compliant controller", "USB 3 controller", RegexOptions.IgnoreCase);
            name = Regex.Replace(name, @"USB 3\.(\d)0\b", "USB 3.$1");
            name = Regex.Replace(name, @"\s+", " ").Trim();

            string ven = null;
            // Only the first hardware ID containing VEN_ sets the vendor and the graphics-card
            // flag.
            foreach (string id in UsbNative.Strings(devInst, 2))
            {
                var m = Regex.Match(id, @"VEN_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                PciVendors.TryGetValue(m.Groups[1].Value, out ven);
                // The flag is set only for xHCI controllers whose vendor ID is one of the two
                // values checked here.
                c.OnGraphicsCard = kind == "xHCI" && (m.Groups[1].Value == "10DE" || m.Groups[1].Value == "1002");
                break;
            }
            // The vendor prefix is skipped when the name already contains it.
            if (ven != null && name.IndexOf(ven, StringComparison.OrdinalIgnoreCase) < 0) name = ven + " " + name;
            c.Name = Fmt.Short(name, 60);
            return c;
        }

        /// <summary>
        /// Keys compare case-insensitively, so lowercase vendor IDs still match.
        /// </summary>
        static readonly Dictionary<string, string> PciVendors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"8086","Intel"},{"1022","AMD"},{"1002","AMD"},{"1B21","ASMedia"},{"1912","Renesas"},{"10DE","NVIDIA"},{"1106","VIA"},{"1B73","Fresco Logic"},{"104C","Texas Instruments"},{"1033","NEC"},{"1D94","Hygon"},{"1B6F","Etron"},{"15AD","VMware"},{"80EE","VirtualBox"},{"1414","Microsoft"},{"1AF4","Red Hat"},{"1B36","Red Hat"} };

        /// <summary>
        /// Scans every present device and keeps only the first match for each name, so later
        /// matches never overwrite.
        /// </summary>
        static void DetectExtras(UsbSnapshot snap)
        {
            foreach (uint inst in UsbNative.AllPresentDevices())
            {
                string friendly = UsbNative.Str(inst, 13) ?? UsbNative.Str(inst, 1) ?? "";
                string svc = UsbNative.Str(inst, 5) ?? "";
                string l = friendly.ToLowerInvariant(), ls = svc.ToLowerInvariant();
                if (snap.UcsiName == null && (ls.StartsWith("ucmucsi") || ls.Contains("ucsi") || l.Contains("ucsi") || l.Contains("usb connector manager") || l.Contains("type-c port policy") || l.Contains("type-c port controller")))
                    snap.UcsiName = CleanName(friendly) ?? "USB-C connector manager";
                // Names containing "software" are excluded, and a trailing four-hex-digit suffix
                // is stripped.
                if (snap.ThunderboltName == null && l.Contains("thunderbolt") && !l.Contains("software"))
                    snap.ThunderboltName = CleanName(Regex.Replace(friendly, @"\s*-\s*[0-9A-F]{4}\s*$", ""));
                if (snap.Usb4Name == null && (l.Contains("usb4") || ls.StartsWith("usb4")))
                    snap.Usb4Name = CleanName(Regex.Replace(friendly, @"\s*\(Microsoft\)\s*$", ""));
            }
        }
    }
}
