/*
 * Shows the USB controllers, ports and devices of this PC, or a built-in sample, as a page of
 * cards. Real reads run through RunAsync, and the result goes to OnRealSnapshot. That method turns
 * differences from the previous read into live events. It redraws only when a signature of the
 * visible fields changes, unless a redraw was forced. Windows device-change messages restart a 900
 * ms timer that starts a quiet rescan, and the scanning and rescanPending flags allow one scan at
 * a time plus one queued follow-up. Render fills every card from one snapshot and its summary,
 * Recommendations turns the summary's lists into suggestions with site links, and a port test
 * records the port and speed of each non-hub device that arrives while the test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.UsbAnalyzer {
  internal sealed class MainWindow : AppWindow {
    /// <summary>
    /// EventItems shows only this many of the newest entries, while the log itself keeps up to 50.
    /// </summary>
    private const int MaxEventsShown = 6;
    /// <summary>
    /// Site path handed to AddStandardButtons for the standard header buttons.
    /// </summary>
    private const string SitePage = "/apps/usb-analyzer";

    /// <summary>
    /// The cards are created once in the constructor and refilled on each Render rather than
    /// rebuilt.
    /// </summary>
    private readonly NoticeCard notice;
    private readonly StatCard portsStat;
    private readonly StatCard devicesStat;
    private readonly StatCard slowStat;
    private readonly StatCard problemsStat;
    private readonly PortTreeCard tree;
    private readonly ItemsCard recs;
    private readonly ItemsCard events;
    private readonly ItemsCard test;
    private readonly KeyValueCard hardware;
    private readonly ToolsCard tools;
    private readonly FlatButton demoButton;
    /// <summary>
    /// One-shot timer that collapses a burst of device-change messages into a single scan.
    /// </summary>
    private readonly Timer debounce;

    /// <summary>
    /// When true, the cards show Demo data; timer ticks do not scan, and OnRealSnapshot stores real
    /// results without drawing them.
    /// </summary>
    private bool demo;
    /// <summary>
    /// Event history, newest first, trimmed to 50 entries by AddEvent.
    /// </summary>
    private readonly List<UsbEvent> log = new List<UsbEvent>();
    /// <summary>
    /// Last successful real snapshot; null until the first scan completes, which several methods
    /// use as the "first read" test.
    /// </summary>
    private UsbSnapshot realSnap;
    /// <summary>
    /// Signature of realSnap, compared with the next scan to skip redraws when nothing visible
    /// changed.
    /// </summary>
    private string realSignature;
    /// <summary>
    /// Set by Reload so the next real snapshot is drawn even if its signature matches; cleared
    /// after every snapshot.
    /// </summary>
    private bool forceRender;
    /// <summary>
    /// Collected on the first scan only; later scans pass it back in so MachineInfo.Collect is not
    /// repeated.
    /// </summary>
    private MachineInfo machine;

    /// <summary>True while a background scan is running (avoid starting a second one).</summary>
    private bool scanning;
    /// <summary>A scan was asked for while another one was running; run it once that one is done.</summary>
    private bool rescanPending;
    /// <summary>
    /// False until the first Render, which therefore always scrolls to the top.
    /// </summary>
    private bool shownOnce;
    /// <summary>True while the port test is running.</summary>
    private bool testRunning;
    /// <summary>
    /// Running number for test results, reset by StartTest; a port tested again gets a higher
    /// number.
    /// </summary>
    private int testSeq;
    /// <summary>
    /// At most one result per port key, because RecordTest removes an older result for the same
    /// port.
    /// </summary>
    private readonly List<PortTestResult> testResults = new List<PortTestResult>();

    /// <summary>
    /// Notification handles from RegisterForInterface, tied to the window handle and released in
    /// OnHandleDestroyed.
    /// </summary>
    private IntPtr notifyDevice;
    private IntPtr notifyHub;

    /// <summary>
    /// No scan starts here; the first read waits for OnShown.
    /// </summary>
    public MainWindow(bool demo) : base(MarkStyle.Usb) {
      this.demo = demo;

      InitialSize = new Size(1200, 840);
      PrivacyText = "USB Analyzer reads the USB controllers, ports and devices of this PC from Windows. Device serial numbers are never read, shown, saved or sent. Nothing is uploaded — the only network use is opening lanmelio.com pages when you click a link.";

      // Reload is shared by this button, F5 and the "Try again" actions.
      AddHeaderButton("Refresh", "\uE72C", ButtonKind.Secondary, "Read the USB ports again (F5)", Reload);
      demoButton = AddHeaderButton(demo ? "Show my PC" : "Show demo", "\uE768", ButtonKind.Secondary, "Switch between sample data and this PC", ToggleDemo);
      AddStandardButtons(SitePage);

      // Build every card in the order it appears
      notice = new NoticeCard(T);
      portsStat = new StatCard(T, "USB ports");
      devicesStat = new StatCard(T, "Devices");
      slowStat = new StatCard(T, "Slower than possible");
      problemsStat = new StatCard(T, "Driver problems");
      tree = new PortTreeCard(T);
      recs = new ItemsCard(T, "What to do");
      events = new ItemsCard(T, "Live events") { Span = 6, TitleNote = "Plug and unplug devices", EmptyText = "Plug or unplug a USB device — it shows up here right away." };
      test = new ItemsCard(T, "Port test") { Span = 6, TitleNote = "Which port is fast?" };
      hardware = new KeyValueCard(T, "USB hardware");
      tools = new ToolsCard(T, this);

      // Each qualifying device-change message calls Stop then Start, so the tick fires 900 ms
      // after the last message of a burst.
      debounce = new Timer();
      debounce.Interval = 900;
      debounce.Tick += delegate {
        // Stopping on the first tick makes the timer fire once per burst instead of repeating
        // every 900 ms.
        debounce.Stop();
        if (!this.demo) Scan(false);
      };
    }

    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      // The first real scan shows the busy screen, because there is nothing to display yet.
      if (demo) RenderDemo();
      else Scan(true);
    }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      // Registering in OnHandleCreated means a recreated handle is registered again for both the
      // device and hub interfaces.
      notifyDevice = UsbNative.RegisterForInterface(Handle, UsbNative.DeviceInterface);
      notifyHub = UsbNative.RegisterForInterface(Handle, UsbNative.HubInterface);
    }

    protected override void OnHandleDestroyed(EventArgs e) {
      // Unregistering before base.OnHandleDestroyed releases the handles while the window handle
      // they were tied to still exists.
      UsbNative.Unregister(notifyDevice);
      UsbNative.Unregister(notifyHub);
      notifyDevice = IntPtr.Zero;
      notifyHub = IntPtr.Zero;
      base.OnHandleDestroyed(e);
    }

    /// <summary>Windows tells us when a device is plugged in or unplugged; rescan a little later to let it settle.</summary>
    protected override void WndProc(ref Message m) {
      if (m.Msg == UsbNative.WM_DEVICECHANGE) {
        // The device-change event type is in the low 16 bits of WParam.
        int ev = (int)(m.WParam.ToInt64() & 0xFFFF);
        // Only arrival, removal and device-tree-changed events restart the timer; every other type
        // is ignored.
        if (ev == UsbNative.DBT_DEVICEARRIVAL || ev == UsbNative.DBT_DEVICEREMOVECOMPLETE || ev == UsbNative.DBT_DEVNODES_CHANGED) {
          debounce.Stop();
          debounce.Start();
        }
      }
      // Every message, including device changes, still goes to the base handler.
      base.WndProc(ref m);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
      if (e.KeyCode == Keys.F5) { e.Handled = true; Reload(); return; }
      base.OnKeyDown(e);
    }

    protected override void Dispose(bool disposing) {
      // Only the timer is disposed here; the cards and notifications are handled by the base class
      // and OnHandleDestroyed.
      if (disposing) debounce.Dispose();
      base.Dispose(disposing);
    }

    // Actions -------------------------------------------------------------

    /// <summary>Read the ports again.</summary>
    private void Reload() {
      // Forcing the redraw makes Refresh visibly redraw even when the new scan matches the last
      // one; the busy screen appears only if no real snapshot exists yet.
      forceRender = true;
      if (demo) RenderDemo(); else Scan(realSnap == null);
    }

    /// <summary>Switch between the sample data and this PC.</summary>
    private void ToggleDemo() {
      // Going back to the real PC with a cached snapshot draws it at once, scrolled to the top,
      // then rescans quietly; without a cached snapshot it scans with the busy screen.
      demo = !demo;
      Header.Relabel(demoButton, demo ? "Show my PC" : "Show demo");
      if (demo) RenderDemo();
      else if (realSnap != null) { Render(realSnap, true); Scan(false); }
      else Scan(true);
    }

    // Reading the PC ------------------------------------------------------

    private void Scan(bool showBusy) {
      // Never run two scans at once; remember the request and scan again when the running one is done.
      if (scanning) { rescanPending = true; return; }
      // The flag is set before the busy screen and RunAsync, so a request arriving during the scan
      // is queued instead of started.
      scanning = true;
      if (showBusy) {
        SetSubtitle("Reading USB ports…");
        ShowBusy("Reading USB ports and devices", "This takes a moment.");
      }
      // Copied into a local so the work delegate reads a fixed value instead of the field.
      MachineInfo known = machine;
      // The first delegate builds a ScanResult, the second receives it on success, and the third
      // receives the exception on failure.
      RunAsync(delegate {
        MachineInfo m = known ?? MachineInfo.Collect();
        UsbSnapshot snap = Scanner.Scan();
        Analysis.Number(snap);
        return new ScanResult { Machine = m, Snapshot = snap };
      }, delegate(ScanResult r) {
        // Cleared before the pending rescan below, so that call runs instead of being queued
        // again.
        scanning = false;
        machine = r.Machine;
        OnRealSnapshot(r.Snapshot);
        // However many requests came in during the scan, exactly one follow-up scan runs.
        if (rescanPending) {
          rescanPending = false;
          Scan(false);
        }
      }, delegate(Exception ex) {
        // An error shows a message only when there is no real data yet and demo mode is off;
        // otherwise the current view stays and the error is only logged.
        scanning = false;
        KitProgram.LogError(ex);
        if (realSnap == null && !demo) {
          ShowMessage(Tone.Bad, "Could not read the USB ports", "Windows returned an error: " + ex.Message)
            .AddAction("Try again", ButtonKind.Primary, "\uE72C", Reload)
            .AddAction("Show demo", ButtonKind.Secondary, "\uE768", ToggleDemo);
          ContentReady();
        }
      });
    }

    /// <summary>
    /// The first real snapshot adds a "Watching for changes" note with the device and hub counts;
    /// later ones are compared with the previous snapshot.
    /// </summary>
    private void OnRealSnapshot(UsbSnapshot s) {
      if (realSnap != null) Diff(realSnap, s);
      else {
        UsbSummary sum = Analysis.Summarize(s);
        AddEvent(new UsbEvent { Time = Now(), Note = true, Title = "Watching for changes", Tone = Tone.Info,
          Detail = Analysis.Plural(sum.Devices, "device", "devices") + " and " + Analysis.Plural(sum.Hubs, "hub", "hubs") + " found when the app started." });
      }

      // Computed before realSnap is replaced, because afterwards it would always be false.
      bool first = realSnap == null;
      string sig = Signature(s);
      // The first snapshot never counts as unchanged, so it is always drawn unless demo mode is
      // on.
      bool unchanged = !first && sig == realSignature;
      realSnap = s;
      realSignature = sig;

      // Re-rendering resets the ports card's scroll position and hover state, which is annoying while
      // you're reading a device's details — only redraw when something actually changed.
      if (!demo && (!unchanged || forceRender)) Render(s, first);
      // Cleared even when nothing was drawn, so one Refresh forces at most one redraw.
      forceRender = false;
    }

    /// <summary>Tells whether anything visible changed (ignores byte counters and other churn).</summary>
    private static string Signature(UsbSnapshot s) {
      // Concatenates only what the cards display: controller name and problem, and for each
      // connector its key, status and device key, speed, problem, power and name, with ';' ending
      // each entry; for example a controller named "X" with problem 0 adds "X0;".
      StringBuilder sb = new StringBuilder();
      foreach (UsbController c in s.Controllers) sb.Append(c.Name).Append(c.Problem).Append(';');
      foreach (UsbConnector k in s.AllConnectors()) {
        sb.Append(k.Key).Append(k.Status);
        if (k.Device != null) sb.Append(k.Device.Key).Append((int)k.Device.Speed).Append(k.Device.Problem).Append(k.Device.MaxPowerMa).Append(k.Device.Name);
        sb.Append(';');
      }
      return sb.ToString();
    }

    /// <summary>
    /// 24-hour "HH:mm" with the invariant culture, so the timestamp does not change with regional
    /// settings.
    /// </summary>
    private static string Now() { return DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture); }

    private void AddEvent(UsbEvent e) {
      // Newest first; when a 51st entry arrives, the oldest (last) one is dropped.
      log.Insert(0, e);
      if (log.Count > 50) log.RemoveAt(log.Count - 1);
    }

    /// <summary>Compare two scans and turn the changes into events.</summary>
    private void Diff(UsbSnapshot before, UsbSnapshot after) {
      // Devices are matched across the two scans by Key only; renames or speed changes on the same
      // key produce no event.
      Dictionary<string, UsbDev> was = Index(before);
      Dictionary<string, UsbDev> now = Index(after);

      // Devices that vanished — ignore ones whose hub vanished too (that's one unplug, not many)
      List<UsbDev> gone = was.Values.Where(d => !now.ContainsKey(d.Key) && (d.Port.ParentHub == null || now.ContainsKey(d.Port.ParentHub.Key))).ToList();
      // Devices that appeared — same rule; hubs count as devices here
      List<UsbDev> arrived = now.Values.Where(d => !was.ContainsKey(d.Key) && (d.Port.ParentHub == null || was.ContainsKey(d.Port.ParentHub.Key))).ToList();

      // Disconnects are added before connects, and AddEvent inserts at the front, so arrivals from
      // the same scan appear above removals.
      foreach (UsbDev d in gone)
        AddEvent(new UsbEvent { Time = Now(), Connected = false, Title = "Disconnected: " + d.Name,
          Detail = "Was on " + Where(d.Port), Tone = Tone.Neutral });

      foreach (UsbDev d in arrived) {
        // Later checks override the tone: Good, then Warn for a slow link or power issue, then Bad
        // for a driver problem; for example a slow link plus code 28 gives Bad with both notes
        // joined by " · ".
        List<string> info = new List<string> { Where(d.Port) };
        if (UsbText.SpeedValue(d.Speed) != null) info.Add(UsbText.SpeedValue(d.Speed));
        Tone tone = Tone.Good;
        if (d.SlowLink) { info.Add("USB 3 device on a USB 2 link"); tone = Tone.Warn; }
        if (Analysis.PowerIssue(d) != null) { info.Add("may not get enough power"); tone = Tone.Warn; }
        if (d.Problem > 0) { info.Add("driver problem (code " + d.Problem + ")"); tone = Tone.Bad; }
        // For a hub, the detail counts its children that have a device.
        if (d.IsHub && d.Children.Any(c => c.Device != null)) info.Add("with " + Analysis.Plural(d.Children.Count(c => c.Device != null), "device", "devices"));
        AddEvent(new UsbEvent { Time = Now(), Connected = true, Title = "Connected: " + d.Name, Detail = string.Join(" · ", info), Tone = tone });

        // While a port test is running, record which port the device just connected to
        if (testRunning && !d.IsHub) RecordTest(d);
      }
    }

    /// <summary>
    /// Devices with a null Key are skipped, and for a duplicate key the first device found is kept.
    /// </summary>
    private static Dictionary<string, UsbDev> Index(UsbSnapshot s) {
      Dictionary<string, UsbDev> d = new Dictionary<string, UsbDev>();
      foreach (UsbDev x in s.AllDevices()) if (x.Key != null && !d.ContainsKey(x.Key)) d[x.Key] = x;
      return d;
    }

    /// <summary>
    /// Falls back to generic wording for a missing connector or a hidden port directly on a
    /// controller; otherwise it uses LongLabel, adding " (USB-C)" only when ConnectorType returns
    /// exactly "USB-C".
    /// </summary>
    private static string Where(UsbConnector k) {
      if (k == null) return "a USB port";
      if (k.ParentHub == null && !k.UserVisible) return "a built-in port";
      string type = UsbText.ConnectorType(k);
      return k.LongLabel + (type == "USB-C" ? " (USB-C)" : "");
    }

    // Port test -----------------------------------------------------------

    private void StartTest() {
      // The test runs on the real PC, so leave demo mode first
      if (demo) ToggleDemo();
      // Starting again discards earlier results and restarts numbering at 1.
      testRunning = true;
      testResults.Clear();
      testSeq = 0;
      RefreshTestCard();
    }

    /// <summary>
    /// Finishing keeps the results, so the card switches to the summary header.
    /// </summary>
    private void FinishTest() {
      testRunning = false;
      RefreshTestCard();
    }

    /// <summary>
    /// Called from Diff for each non-hub arrival while the test runs.
    /// </summary>
    private void RecordTest(UsbDev d) {
      UsbConnector k = d.Port;
      // Test the same port again? keep only the latest result for it
      testResults.RemoveAll(r => r.Key == k.Key);
      PortTestResult r = new PortTestResult();
      // Pre-increment makes the first result #1; a port tested again moves to the end of the Seq
      // order.
      r.Seq = ++testSeq;
      r.Key = k.Key;
      string type = UsbText.ConnectorType(k);
      // Adds the connector type in parentheses when known, and adds the controller name only for
      // ports directly on a controller when the snapshot has more than one controller; during
      // Diff, realSnap is still the previous scan.
      r.Port = k.LongLabel + (type != null ? " (" + type + ")" : "") + (k.ParentHub == null && k.Controller != null && realSnap != null && realSnap.Controllers.Count > 1 ? " · " + k.Controller.Name : "");
      r.Device = d.Name;
      r.Speed = d.Speed;
      r.DeviceUsb3 = d.CapSuper;
      r.PortUsb3 = k.Usb3;
      r.PortKnown = k.CapabilityKnown;
      testResults.Add(r);
    }

    /// <summary>
    /// In demo mode the card shows the sample results and never the running header.
    /// </summary>
    private void RefreshTestCard() {
      test.SetItems(TestItems(demo ? Demo.PortTest() : testResults, !demo && testRunning));
      Relayout();
    }

    /// <summary>
    /// Starts with one header item chosen by state (running, no results yet, or a summary), then
    /// lists one item per result in Seq order.
    /// </summary>
    private List<Item> TestItems(List<PortTestResult> results, bool running) {
      List<Item> items = new List<Item>();
      if (running) {
        Item i = new Item(Tone.Info, "Plug your USB 3 stick into a port", "Wait a second, unplug it and try the next port. Every port you try is listed below, fastest first.");
        i.Running = true;
        i.WithAction("Finish", "\uE73E", FinishTest);
        items.Add(i);
      } else if (results.Count == 0) {
        Item i = new Item(Tone.Info, "Map the speed of every port", "Plug the same USB 3 flash drive or SSD into each port, one at a time. The app notes how fast each port really connects, so you know which ones to use for drives.");
        i.Glyph = "\uE88E";
        i.WithAction("Start port test", "\uE768", StartTest);
        i.ActionKind = ButtonKind.Primary;
        items.Add(i);
      } else {
        // Only Super and SuperPlus count as fast; every other speed, including an unknown one,
        // counts as slow.
        int fast = results.Count(r => r.Speed == UsbSpeed.Super || r.Speed == UsbSpeed.SuperPlus);
        int slow = results.Count - fast;
        Item i = new Item(slow == 0 ? Tone.Good : Tone.Info,
          Analysis.Plural(results.Count, "port", "ports") + " tested",
          fast + " ran at USB 3 speed" + (slow > 0 ? ", " + slow + " at USB 2 speed or slower." : ".") +
          " Use the fast ones for drives and docks.");
        i.WithAction(demo ? "Try it on my PC" : "Test again", "\uE72C", StartTest);
        items.Add(i);
      }
      foreach (PortTestResult r in results.OrderBy(x => x.Seq)) {
        bool fast = r.Speed == UsbSpeed.Super || r.Speed == UsbSpeed.SuperPlus;
        // A slow result is Warn only when the device could do USB 3; a USB 2 device gives Neutral,
        // since it cannot show the port's speed.
        Tone tone = fast ? Tone.Good : (r.DeviceUsb3 ? Tone.Warn : Tone.Neutral);
        string note;
        // The order of checks matters: a USB 2 device is explained first, then a known USB 2 port;
        // an unknown port capability falls through to the cable or hub hint.
        if (fast) note = "Full USB 3 speed with " + r.Device + ".";
        else if (!r.DeviceUsb3) note = r.Device + " is a USB 2 device, so it can't show USB 3 speed. Use a USB 3 stick for this test.";
        else if (r.PortKnown && !r.PortUsb3) note = "This is a USB 2.0 port. Keep it for mice, keyboards and receivers.";
        else note = "USB 3 port, but the stick connected at USB 2 speed — check the plug, cable or any hub in between.";
        Item p = new Item(tone, "#" + r.Seq + " · " + r.Port, note);
        // "?" is shown when SpeedValue has no text for the speed.
        p.Value = UsbText.SpeedValue(r.Speed) ?? "?";
        items.Add(p);
      }
      return items;
    }

    // Screens -------------------------------------------------------------

    private void RenderDemo() {
      // The sample snapshot is numbered like a real one but never stored in realSnap, so it cannot
      // affect the event diff.
      UsbSnapshot s = Demo.Snapshot();
      Analysis.Number(s);
      Render(s, true);
    }

    /// <summary>Build the page from one snapshot.</summary>
    private void Render(UsbSnapshot s, bool scrollTop) {
      // The demo flag is read from the snapshot rather than from the window's demo field.
      UsbSummary sum = Analysis.Summarize(s);
      bool isDemo = s.Demo;
      int ctrlCount = s.Controllers.Count;

      if (isDemo) SetSubtitle("Demo laptop · sample data");
      else SetSubtitle((machine != null ? machine.DisplayName : "This PC") + " · " + Analysis.Plural(ctrlCount, "USB controller", "USB controllers"));

      // Nothing found at all — usually a virtual machine
      if (!isDemo && ctrlCount == 0) {
        // With no controllers, a message card replaces all other cards, but ContentReady is still
        // called.
        MessageCard none = ShowMessage(Tone.Info, "No USB controllers found",
          "Windows doesn't report any USB controller on this PC. That's normal in many virtual machines. You can still see how the app works with sample data.");
        none.AddAction("Show demo", ButtonKind.Primary, "\uE768", ToggleDemo);
        none.AddAction("Try again", ButtonKind.Secondary, "\uE72C", Reload);
        ContentReady();
        return;
      }

      // Only the first matching condition sets the notice (demo, then virtual machine, then no
      // devices, then unreadable hubs); if none match, the card is left out.
      bool haveNotice = true;
      if (isDemo)
        notice.Set(Tone.Info, "Demo data — a sample laptop with 3 USB-A ports, 1 USB-C port and a few typical problems. Nothing here comes from your PC.", "Show my PC", ToggleDemo);
      else if (machine != null && machine.IsVirtualMachine)
        notice.Set(Tone.Info, "This looks like a virtual machine, so you see the virtual USB ports it provides. Use the demo to see every feature.", "Show demo", ToggleDemo);
      else if (sum.Devices == 0)
        notice.Set(Tone.Info, "No USB devices are plugged in right now. Plug one in — it appears here within a second.", "Show demo", ToggleDemo);
      else if (s.HubsNotOpened > 0)
        notice.Set(Tone.Warn, "Windows didn't let the app read " + Analysis.Plural(s.HubsNotOpened, "hub", "hubs") + ", so speeds and power are missing for the devices on it.", null, null);
      else haveNotice = false;

      // Stats
      portsStat.Set(sum.Ports.ToString(CultureInfo.InvariantCulture), null, PortsCaption(sum), Tone.Neutral);
      // The counts are formatted with the invariant culture, like the other stat values.
      devicesStat.Set(sum.Devices.ToString(CultureInfo.InvariantCulture), null, DevicesCaption(sum), Tone.Neutral);
      // The caption names the device when exactly one is slowed; with more, it says "USB 3
      // devices".
      if (sum.Slow.Count > 0) {
        slowStat.Set(sum.Slow.Count.ToString(CultureInfo.InvariantCulture), null, (sum.Slow.Count == 1 ? sum.Slow[0].Name + " runs" : "USB 3 devices run") + " at USB 2 speed", Tone.Warn);
      } else {
        // With none slowed, the caption depends on whether any USB 3 capable device is present.
        slowStat.Set("0", null, s.AllDevices().Any(d => d.CapSuper) ? "Every USB 3 device runs at USB 3 speed" : "No USB 3 device is slowed down", Tone.Good);
      }
      if (sum.ProblemCount > 0) {
        // ProblemCount can be above zero with no driver problems listed; the caption then falls
        // back to a generic line.
        string what = sum.DriverProblems.Count > 0 ? sum.DriverProblems[0].Name + ": " + ShortProblem(sum.DriverProblems[0].Problem) : "A device isn't recognized";
        problemsStat.Set(sum.ProblemCount.ToString(CultureInfo.InvariantCulture), null, what, Tone.Bad);
      } else {
        problemsStat.Set("0", null, "Every device has a working driver", Tone.Good);
      }

      tree.SetRows(PortTreeCard.Build(s));
      tree.TitleNote = Analysis.Plural(sum.Ports, "port", "ports") + " · " + Analysis.Plural(sum.Devices, "device", "devices") + (sum.Hubs > 0 ? " · " + Analysis.Plural(sum.Hubs, "hub", "hubs") : "");
      tree.EmptyText = "Windows reports no USB ports on this PC.";

      recs.SetItems(Recommendations(s, sum));
      // Demo renders use sample events; real renders show the shared log, including events
      // gathered while demo was on.
      events.SetItems(EventItems(isDemo ? Demo.Events() : log));
      test.SetItems(TestItems(isDemo ? Demo.PortTest() : testResults, !isDemo && testRunning));

      FillHardware(s, sum);

      // The notice, when present, always comes first, followed by the fixed card order.
      List<CardBase> cards = new List<CardBase>();
      if (haveNotice) cards.Add(notice);
      cards.AddRange(new CardBase[] { portsStat, devicesStat, slowStat, problemsStat, tree, recs, events, test, hardware, tools });
      // Scrolls to the top when asked or on the first render; later quiet redraws pass false.
      ShowCards(scrollTop || !shownOnce, cards.ToArray());
      shownOnce = true;
      ContentReady();
    }

    private static string PortsCaption(UsbSummary s) {
      List<string> parts = new List<string>();
      // The USB-C count appears in brackets inside the USB 3 part when USB 3 ports exist,
      // otherwise on its own; for example 3 USB 3, 1 USB-C, 2 USB 2 only and 4 free give "3 USB 3
      // (1 USB-C) · 2 USB 2.0 only · 4 free".
      if (s.Usb3Ports > 0) parts.Add(s.Usb3Ports + " USB 3" + (s.TypeCPorts > 0 ? " (" + s.TypeCPorts + " USB-C)" : ""));
      else if (s.TypeCPorts > 0) parts.Add(s.TypeCPorts + " USB-C");
      if (s.Usb2OnlyPorts > 0) parts.Add(s.Usb2OnlyPorts + " USB 2.0 only");
      parts.Add(s.FreePorts + " free");
      return string.Join(" · ", parts);
    }

    private static string DevicesCaption(UsbSummary s) {
      List<string> parts = new List<string>();
      if (s.Hubs > 0) parts.Add("plus " + Analysis.Plural(s.Hubs, "hub", "hubs"));
      if (s.BuiltIn > 0) parts.Add(s.BuiltIn + " built in");
      // With no hubs and no built-in devices, the caption falls back to "connected now".
      return parts.Count > 0 ? string.Join(" · ", parts) : "connected now";
    }

    private static string ShortProblem(int code) {
      // Only four codes get short wording; any other code is shown as "code N".
      switch (code) {
        case 10: return "can't start";
        case 28: return "no driver";
        case 22: return "disabled";
        case 43: return "stopped by Windows";
        default: return "code " + code;
      }
    }

    private List<Item> EventItems(List<UsbEvent> list) {
      // Notes get their own glyph; other events get a connect or disconnect glyph.
      return list.Take(MaxEventsShown).Select(e => new Item(e.Tone, e.Title, e.Time + " · " + e.Detail) {
        Glyph = e.Note ? "\uE823" : (e.Connected ? "\uE88E" : "\uE711")
      }).ToList();
    }

    // Links ---------------------------------------------------------------

    private void Open(string kind, Dictionary<string, string> p) { Links.Open(this, SiteLinks.Go(kind, p)); }

    /// <summary>
    /// Used as the "gbps" link parameter: "10" when the device supports SuperSpeedPlus, otherwise
    /// "5".
    /// </summary>
    private static string Gbps(UsbDev d) { return d.CapSuperPlus ? "10" : "5"; }

    /// <summary>Suggestions for the devices that could run faster (and for other problems).</summary>
    private List<Item> Recommendations(UsbSnapshot s, UsbSummary sum) {
      // Sections follow a fixed order with caps: up to 3 slow devices, 3 driver problems, 2 failed
      // ports, 2 power issues, 2 possible 10 Gbps upgrades, then a hub tip; the all-good item
      // appears only if none apply, and the guide item is always last.
      List<Item> items = new List<Item>();
      // USB-C ports in the PC mean a USB-C cable and hub work too.
      bool typeC = sum.TypeCPorts > 0;
      // Passed to every hub link as "1" or "0", depending on whether the PC reports any USB-C
      // port.
      string usbc = typeC ? "1" : "0";

      foreach (UsbDev d in sum.Slow.Take(3)) {
        UsbConnector port = d.Port;
        string why = Analysis.SlowReason(d) + " USB 2 tops out around 40 MB/s; USB 3 is several times faster for drives.";
        Item it = new Item(Tone.Warn, "Speed up " + d.Name, why);

        // The parent-hub check comes first, so a device behind a slow hub gets the hub advice even
        // if its port's capability is known.
        bool behindUsb2 = port != null && port.ParentHub != null && !port.ParentHub.IsSuperSpeed;
        bool usb2Port = port != null && port.CapabilityKnown && !port.Usb3;
        if (behindUsb2) {
          // The port itself is USB 3, only its hub can't do it: a fast hub fixes it.
          it.WithAction("Find a USB 3 hub", "\uE7BF", delegate { Open("usb-hub", SiteLinks.P("ports", "4", "usbc", usbc)); });
        } else if (usb2Port) {
          // The drive sits on a USB 2 port: point to a free USB 3 port, or a device to swap places with.
          UsbConnector fast = sum.FreeUsb3.FirstOrDefault(c => c.TypeC);
          // "fast" is the first free USB-C port with USB 3 and "any" is the first free USB 3 port;
          // the USB-C cable sentence is added only when they are the same port.
          UsbConnector any = sum.FreeUsb3.FirstOrDefault();
          // A swap candidate is a USB 3 PC port holding a non-hub device that is not USB 3 capable
          // and runs at Low or Full speed.
          UsbDev swap = s.PcPorts().Where(x => x.Usb3 && x.Device != null && !x.Device.IsHub && !x.Device.CapSuper && (x.Device.Speed == UsbSpeed.Low || x.Device.Speed == UsbSpeed.Full)).Select(x => x.Device).FirstOrDefault();
          // The action is a USB-C cable when the free port is USB-C, a hub when there is no free
          // port or swap but the PC has USB 3 ports, and otherwise the speeds guide.
          if (any != null) {
            it.Detail += " " + any.Label + (any.TypeC ? " (USB-C)" : "") + " is free and supports USB 3.";
            if (fast != null && fast == any) it.Detail += " Use a USB-C cable to plug the drive in there.";
          }
          if (swap != null) it.Detail += " Or swap it with " + swap.Name + " on " + swap.Port.Label + " — that device only needs USB 2 speed.";

          if (any != null && any.TypeC)
            it.WithAction("Find a USB-C cable", "\uE7BF", delegate { Open("usb-cable", SiteLinks.P("type", "c-to-c", "gbps", Gbps(d))); });
          else if (any == null && swap == null && sum.Usb3Ports > 0)
            it.WithAction("Find a USB 3 hub", "\uE7BF", delegate { Open("usb-hub", SiteLinks.P("ports", "4", "usbc", usbc)); });
          else
            it.WithAction("USB speeds guide", "\uE946", delegate { Open("guide", SiteLinks.P("topic", "usb-speeds")); });
        } else {
          // Reached when the port is USB 3 or its capability is unknown and no slow hub is in
          // between, so a cable is suggested with the type from CableType.
          it.WithAction("Find a USB 3 cable", "\uE7BF", delegate { Open("usb-cable", SiteLinks.P("type", Analysis.CableType(d.Port), "gbps", Gbps(d))); });
        }
        items.Add(it);
      }

      foreach (UsbDev d in sum.DriverProblems.Take(3)) {
        // The detail joins the problem text, the part that failed when known, and the steps that
        // DriverSteps picks for the code.
        Item it = new Item(Tone.Bad, "Fix the driver for " + d.Name, UsbText.ProblemText(d.Problem) + (d.ProblemPart != null ? " (" + d.ProblemPart + ")" : "") + " " + DriverSteps(d.Problem));
        it.WithAction("Open Device Manager", "\uE713", OpenDeviceManager);
        items.Add(it);
      }

      foreach (UsbConnector k in sum.Failed.Take(2)) {
        Item it = new Item(Tone.Bad, "A device on " + Where(k) + " isn't working", UsbText.StatusText(k.Status) + " Unplug it, wait a few seconds and try another port or cable. If it fails everywhere, the device itself may be faulty.");
        // The hub action is offered only for overcurrent and not-enough-power statuses; other
        // failures get the text only.
        if (k.Status == UsbStatusKind.Overcurrent || k.Status == UsbStatusKind.NotEnoughPower)
          it.WithAction("Find a powered USB hub", "\uE7BF", delegate { Open("usb-hub", SiteLinks.P("ports", "4", "usbc", usbc)); });
        items.Add(it);
      }

      foreach (UsbDev d in sum.PowerIssues.Take(2)) {
        Item it = new Item(Tone.Warn, d.Name + " may not get enough power", Analysis.PowerIssue(d) + " Plug it straight into the PC, or use a powered hub (one with its own power adapter).");
        it.WithAction("Find a powered USB hub", "\uE7BF", delegate { Open("usb-hub", SiteLinks.P("ports", "4", "usbc", usbc)); });
        items.Add(it);
      }

      foreach (UsbDev d in sum.PlusOnSuper.Take(2)) {
        Item it = new Item(Tone.Info, d.Name + " could run at 10 Gbps", "It runs at 5 Gbps now. On a 10 Gbps port (USB 3.2 Gen 2, often marked SS10) with a 10 Gbps cable it can be up to twice as fast.");
        it.WithAction("Find a 10 Gbps cable", "\uE7BF", delegate { Open("usb-cable", SiteLinks.P("type", Analysis.CableType(d.Port), "gbps", "10")); });
        items.Add(it);
      }

      // Shown when one or no port is left free; more than 6 devices suggests a 7-port hub,
      // otherwise 4, for example 8 devices with 0 free gives "All ports are in use" and a 7-port
      // link.
      if (sum.Ports > 0 && sum.FreePorts <= 1) {
        int ports = sum.Devices > 6 ? 7 : 4;
        Item it = new Item(Tone.Info, sum.FreePorts == 0 ? "All ports are in use" : "Only 1 free port left",
          "A USB 3 hub adds " + ports + " ports. Pick a powered hub for drives and other power-hungry devices." + (typeC ? " Your PC has USB-C, so a USB-C hub works too." : ""));
        it.Glyph = "\uE88E";
        it.WithAction("Find a USB hub", "\uE7BF", delegate { Open("usb-hub", SiteLinks.P("ports", ports.ToString(CultureInfo.InvariantCulture), "usbc", usbc)); });
        items.Add(it);
      }

      if (items.Count == 0)
        items.Add(new Item(Tone.Good, "Everything looks right", "Every USB 3 device runs at USB 3 speed, every device has a working driver and no port is short on power."));

      Item guide = new Item(Tone.Info, "USB speeds explained", "USB 2.0 = 480 Mbps, USB 3.2 Gen 1 = 5 Gbps, Gen 2 = 10 Gbps, USB4 = 40 Gbps. See which port, cable and hub you need for fast drives.");
      guide.Glyph = "\uE946";
      guide.WithAction("Read the guide", "\uE774", delegate { Open("guide", SiteLinks.P("topic", "usb-speeds")); });
      items.Add(guide);
      return items;
    }

    /// <summary>How to fix a driver problem, by its error code.</summary>
    private static string DriverSteps(int code) {
      // Groups device error codes into five instructions; any unlisted code gets the
      // uninstall-and-replug advice.
      switch (code) {
        case 18: case 28: case 31: case 37: case 39: case 40: case 52: return "In Device Manager, right-click the device with the yellow mark → Update driver → Search automatically. If Windows finds nothing, install the driver from the maker's website.";
        case 10: case 43: case 54: return "Unplug it, wait 10 seconds and plug it into another port — straight into the PC, not a hub. If it keeps failing, try another cable.";
        case 22: return "In Device Manager, right-click it → Enable device.";
        case 14: case 21: case 38: case 47: return "Restart the PC, or unplug the device and plug it in again.";
        case 29: return "Turn it on again in the PC's BIOS/UEFI setup.";
        default: return "In Device Manager, right-click it → Uninstall device, then unplug it and plug it in again so Windows sets it up fresh.";
      }
    }

    private void OpenDeviceManager() {
      try {
        ProcessStartInfo psi = new ProcessStartInfo("devmgmt.msc");
        // Shell execution is needed to open an .msc file; without it, Process.Start would try to
        // run the file as a program.
        psi.UseShellExecute = true;
        // The returned Process object is disposed at once; Device Manager keeps running on its
        // own.
        using (Process.Start(psi)) { }
      } catch (System.ComponentModel.Win32Exception ex) {
        // Only Win32Exception is caught and shown; any other exception from Process.Start is not
        // handled here.
        MessageBox.Show(this, "Could not open Device Manager.\n\n" + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    /// <summary>The "USB hardware" table: how many controllers and ports, USB-C, Thunderbolt/USB4.</summary>
    private void FillHardware(UsbSnapshot s, UsbSummary sum) {
      // Cleared first, because every Render fills the table again.
      hardware.Clear();
      int i = 0;
      foreach (UsbController c in s.Controllers.Take(5)) {
        i++;
        // A single controller is labelled "USB controller"; otherwise the rows are numbered 1 to
        // 5, since only five controllers are listed.
        string label = s.Controllers.Count == 1 ? "USB controller" : "Controller " + i;
        string value = c.Name + (c.Kind != null ? " (" + c.Kind + ")" : "") + " · " + Analysis.Plural(c.PhysicalPorts().Count, "port", "ports") + (c.OnGraphicsCard ? " on the graphics card" : "");
        // A controller with a problem code gets the problem text appended and a Bad tone.
        if (c.Problem > 0) hardware.Add(label, value + " — " + UsbText.ProblemText(c.Problem), Tone.Bad);
        else hardware.Add(label, value);
      }
      // With no USB-C ports counted, the row still tells whether a USB-C manager was found.
      hardware.Add("USB-C ports", sum.TypeCPorts > 0 ? Analysis.Plural(sum.TypeCPorts, "port", "ports") : (s.UcsiName != null ? "USB-C hardware found, ports not reported" : "None reported"));
      hardware.Add("USB-C manager", s.UcsiName ?? "Not found");
      // A Thunderbolt name takes priority over a USB4 name; "Not found" appears only when neither
      // is present.
      hardware.Add("Thunderbolt / USB4", s.ThunderboltName ?? s.Usb4Name ?? "Not found");
      hardware.Add("Ports in Windows", s.LogicalPorts + " logical (a USB 3 socket has a USB 2 and a USB 3 lane)");
      // Counts built-in hubs separately from the summary's hub total, to show in brackets.
      int builtIn = s.AllDevices().Count(d => d.IsHub && d.BuiltIn);
      hardware.Add("Hubs", sum.Hubs == 0 ? "None" : Analysis.Plural(sum.Hubs, "hub", "hubs") + (builtIn > 0 ? " (" + builtIn + " built in)" : ""));
    }

    /// <summary>Result of a background scan: the hardware (if it was not collected yet) and the snapshot.</summary>
    private sealed class ScanResult {
      /// <summary>
      /// Either the MachineInfo passed in from the previous scan or one collected during this scan.
      /// </summary>
      public MachineInfo Machine;
      public UsbSnapshot Snapshot;
    }
  }
}
