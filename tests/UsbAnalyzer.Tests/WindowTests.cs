/*
 * Drives the program through its MainWindow and its entry point, against a private copy of the
 * shipped machine file named by USBSTUB_MACHINE. The tests reach private fields such as realSnap,
 * log, items and buttons through reflection. They pump the message loop with Until instead of
 * sleeping, so that timers, scans and clicks run on the test thread. Replug rewrites a port's
 * status line in the copy to stand for an unplug or a plug. MessageFrom catches and closes the
 * message boxes that actions raise and returns their text, so the link or error an action produces
 * can be checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.UsbAnalyzer.Tests {
    // The program's jobs, through its window as KitProgram.Run shows it, on the stand-in's machine.
    // These need a display (xvfb-run).
    public class WindowTests : IDisposable {
        /// <summary>
        /// Each test gets its own copy, so Replug and the no-USB test can rewrite it without
        /// touching the shipped file.
        /// </summary>
        readonly string machine = Path.Combine(Path.GetTempPath(), "usbwin-" + Guid.NewGuid().ToString("N") + ".ini");
        MainWindow window;

        /// <summary>
        /// xUnit builds a new instance for every test, so the copy and the environment variable are
        /// set afresh each time.
        /// </summary>
        public WindowTests() {
            AppInfo.Init("LanmeLio USB Analyzer", "usb", "1.0");
            File.Copy(ScannerTests.Shipped, machine);
            Environment.SetEnvironmentVariable("USBSTUB_MACHINE", machine);
        }

        /// <summary>
        /// The window is disposed before its machine file is deleted.
        /// </summary>
        public void Dispose() {
            if (window != null) window.Dispose();
            File.Delete(machine);
        }

        // A private member of the program's classes, looked up through the type's bases.
        static object Get(object o, string name) {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // GetField with NonPublic does not return private members declared on base classes, so
            // the loop asks each type in turn with DeclaredOnly. A field is tried before a
            // property of the same name.
            for (Type t = o.GetType(); t != null; t = t.BaseType) {
                FieldInfo f = t.GetField(name, all | BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(o);
                PropertyInfo p = t.GetProperty(name, all | BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(o, null);
            }
            // A renamed or missing member fails loudly here instead of returning null.
            throw new MissingMemberException(o.GetType().Name, name);
        }

        /// <summary>
        /// Polls every 20 ms and pumps messages in between, so timers and handlers on this thread
        /// can run. The final call to done() still counts a condition that became true at the
        /// deadline.
        /// </summary>
        static bool Until(Func<bool> done, int ms = 15000) {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return done();
        }

        MainWindow Open(bool demo) {
            window = new MainWindow(demo);
            window.Show();
            // The real scan's snapshot lands in realSnap some time after Show, so non-demo tests
            // wait for it. Demo mode does not wait.
            if (!demo) Assert.True(Until(() => Get(window, "realSnap") != null));
            return window;
        }

        List<Item> Items(string card) { return (List<Item>)Get(Get(window, card), "items"); }
        List<UsbEvent> Log() { return (List<UsbEvent>)Get(window, "log"); }
        string Subtitle() { return (string)Get(Get(window, "Header"), "Subtitle"); }

        // A click runs its action once the click is done: pump the messages a moment.
        static void Press(Button b) {
            b.PerformClick();
            // A condition that never holds turns Until into a 200 ms message pump.
            Until(() => false, 200);
        }

        // Clicks the button of the item whose title starts so.
        void Click(string card, string title) {
            object c = Get(window, card);
            // This relies on the card's buttons list running parallel to its items. FindIndex
            // gives -1 when no title matches, and the indexer then throws. An empty prefix matches
            // the first item.
            int i = Items(card).FindIndex(it => it.Title.StartsWith(title));
            Press((Button)((System.Collections.IList)Get(c, "buttons"))[i]);
        }

        FlatButton HeaderButton(string text) { return ((Control)Get(window, "Header")).Controls.OfType<FlatButton>().Single(b => b.Text == text); }

        // What the message box that the action shows says; the box is closed.
        static string MessageFrom(Action action) {
            string text = null;
            // The timer starts before the action because a message box runs its own modal loop,
            // and the action does not return until the box closes. Ticks inside that loop find the
            // box, read its private text and close it.
            var t = new Timer { Interval = 50 };
            t.Tick += delegate {
                // OpenForms is copied to a list first because closing a form changes the
                // collection.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name == "MessageBoxForm") {
                        text = (string)Get(f, "msgbox_text");
                        t.Stop();
                        f.Close();
                    }
            };
            t.Start();
            action();
            // The result stays null when no box appears within 5 s.
            Until(() => text != null, 5000);
            t.Dispose();
            return text;
        }

        void Replug(int port, int status) {
            string[] lines = File.ReadAllLines(machine);
            // The status line changed is the first "status = " line at or after the section
            // header. A missing header gives -1, which FindIndex rejects by throwing. In these
            // tests status 0 reads as unplugged and 1 as connected.
            int at = Array.IndexOf(lines, "[port root " + port + "]");
            int s = Array.FindIndex(lines, at, l => l.StartsWith("status = "));
            lines[s] = "status = " + status;
            File.WriteAllLines(machine, lines);
        }

        [Fact]
        public void StartsInDemoModeFromTheCommandLine() {
            string subtitle = null;
            var t = new Timer { Interval = 100 };
            t.Tick += delegate {
                var w = Application.OpenForms.OfType<MainWindow>().FirstOrDefault();
                if (w == null) return;
                subtitle = (string)Get(Get(w, "Header"), "Subtitle");
                if (subtitle == null) return;
                t.Stop();
                w.Close();
            };
            t.Start();
            // The entry point runs the program's message loop on this thread. The timer, armed
            // beforehand, waits until the window has a subtitle, records it and closes the window,
            // which lets the entry point return its exit code.
            int rc = (int)typeof(MainWindow).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--demo" } });
            t.Dispose();
            Assert.Equal(0, rc);
            Assert.Equal("Demo laptop · sample data", subtitle);
        }

        [Fact]
        public void DumpWritesRawHubsAndTheModel() {
            string file = machine + ".txt";
            // With --dump the program writes its report to the file and returns without showing a
            // window.
            int rc = (int)typeof(MainWindow).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--dump", file } });
            string text = File.ReadAllText(file);
            File.Delete(file);
            Assert.Equal(0, rc);
            Assert.Contains("hubs not opened: 1, logical ports: 14", text);
            Assert.Contains("hub #1 root=False opened=True type=2 ports=4 busPowered=True upstream=port 2", text);
            Assert.Contains("  port  1 grp=  0 proto=12- user=True typeC=False comp=5@hub0 status=1 speed=2", text);
            Assert.Contains("  Port 2 USB 3 status=1 -> USB 3 hub [Hub] 5 Gbps", text);
            // Indentation shows nesting: a hub's ports appear below the controller port that
            // carries the hub.
            Assert.Contains("      Hub port 3 USB 3 status=1 -> USB2.0-Serial [Serial / modem] 12 Mbps cap3=False cap3+=False slow=False power=98/100 self=False problem=28", text);
            Assert.DoesNotContain("ERROR", text);
        }

        [Fact]
        public void ShowsThisPcAndWhatToDo() {
            Open(false);
            // The shipped machine holds three controllers.
            Assert.Equal("This PC · 3 USB controllers", Subtitle());
            var rows = (List<TreeRow>)Get(Get(window, "tree"), "rows");
            Assert.Contains(rows, r => r.Title == "SanDisk Ultra");
            Assert.Contains(rows, r => r.Title == "Integrated Webcam");
            // The recommendations must come in exactly this order.
            Assert.Equal(new[] { "Speed up SanDisk Ultra", "Fix the driver for USB2.0-Serial", "A device on Port 3 isn't working",
                "Focusrite Scarlett Solo USB may not get enough power", "USB speeds explained" }, Items("recs").Select(i => i.Title));
            // Right after opening, the log holds only the watching entry.
            Assert.Equal("Watching for changes", Log().Single().Title);
            Assert.Contains("1 hub", Items("events")[0].Detail);
        }

        [Fact]
        public void WhatToDoOpensTheSiteAndDeviceManager() {
            Open(false);
            // Each action here ends in a message box that carries either the link or the error,
            // and MessageFrom returns that text.
            string link = MessageFrom(() => Click("recs", "Speed up"));
            Assert.Contains("https://lanmelio.com/go/usb-cable?type=a-to-c&gbps=5&app=usb", link);
            Assert.Contains("Could not open Device Manager", MessageFrom(() => Click("recs", "Fix the driver")));
            Assert.Contains("usb-hub?ports=4&usbc=1", MessageFrom(() => Click("recs", "Focusrite")));
        }

        [Fact]
        public void HeaderButtonsShowPrivacyAndOpenTheAppsPage() {
            Open(true);
            Assert.Contains("Device serial numbers are never read", MessageFrom(() => Press(HeaderButton("Privacy"))));
            Assert.Contains("https://lanmelio.com/apps/usb-analyzer", MessageFrom(() => Press(HeaderButton("Website"))));
        }

        [Fact]
        public void ToolsCardOpensTheMakersPages() {
            Open(true);
            Assert.Contains("https://lanmelio.com/", MessageFrom(() => Click("tools", "")));
        }

        [Fact]
        public void DemoToggleSwitchesToThisPcAndBack() {
            Open(true);
            Assert.Equal("Demo laptop · sample data", Subtitle());
            Press(HeaderButton("Show my PC"));
            Assert.True(Until(() => Subtitle() == "This PC · 3 USB controllers"));
            Press(HeaderButton("Show demo"));
            Assert.Equal("Demo laptop · sample data", Subtitle());
        }

        [Fact]
        public void PlugAndUnplugShowAsLiveEvents() {
            Open(false);
            // Setting the status to 0 and then back to 1 replays an unplug and a plug, and Until
            // waits for the window to log each one.
            Replug(1, 0);
            Assert.True(Until(() => Log()[0].Title == "Disconnected: SanDisk Ultra"));
            Assert.Equal("Was on Port 1", Log()[0].Detail);
            Replug(1, 1);
            Assert.True(Until(() => Log()[0].Title == "Connected: SanDisk Ultra"));
            Assert.Equal("Port 1 · 480 Mbps · USB 3 device on a USB 2 link", Log()[0].Detail);
            Assert.Equal("Connected: SanDisk Ultra", Items("events")[0].Title);
        }

        [Fact]
        public void F5ReadsThePortsAgain() {
            Open(false);
            // without Windows' notifications, only the refresh can see the change
            UsbNative.Unregister((IntPtr)Get(window, "notifyDevice"));
            UsbNative.Unregister((IntPtr)Get(window, "notifyHub"));
            // The change happens only after the notifications are gone, so only F5 can pick it up.
            Replug(1, 0);
            // F5 pressed on a card reaches the window through KeyPreview
            var card = (Control)Get(window, "tree");
            var key = Message.Create(card.Handle, 0x100, (IntPtr)Keys.F5, IntPtr.Zero);   // WM_KEYDOWN
            // Calling Control.WndProc through reflection hands the key-down straight to the card,
            // as though the key had been pressed on it.
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(card, new object[] { key });
            Assert.True(Until(() => Log()[0].Title == "Disconnected: SanDisk Ultra"));
        }

        [Fact]
        public void PortTestRecordsThePortTheStickWentInto() {
            Open(false);
            Click("test", "Map the speed");
            Replug(1, 0);
            Assert.True(Until(() => Log()[0].Title.StartsWith("Disconnected")));
            Replug(1, 1);
            // The result item follows the header item, hence a count of 2 once the stick has been
            // plugged back in.
            Assert.True(Until(() => Items("test").Count == 2));
            var result = Items("test")[1];
            Assert.Equal("#1 · Port 1 (USB-A) · Intel USB 3.2 controller", result.Title);
            Assert.Equal("480 Mbps", result.Value);
            Assert.StartsWith("USB 3 port, but the stick connected at USB 2 speed", result.Detail);
            Click("test", "Plug your USB 3 stick");
            // Afterwards the header item reports how many ports were tested.
            Assert.Equal("1 port tested", Items("test")[0].Title);
        }

        [Fact]
        public void NoControllersOffersTheDemo() {
            // A machine file holding only a comment line yields no controllers.
            File.WriteAllText(machine, "# no USB here\n");
            Open(false);
            // The first shown card is the empty-state card, which carries its own Show demo
            // button.
            var card = (Control)((System.Collections.IList)Get(window, "shown"))[0];
            Assert.Equal("No USB controllers found", Get(card, "heading"));
            Press(card.Controls.OfType<FlatButton>().Single(b => b.Text == "Show demo"));
            Assert.Equal("Demo laptop · sample data", Subtitle());
        }
    }
}
