/*
 * Entry point: with --dump it runs a diagnostics dump and returns its exit code; otherwise it
 * opens the main window, in demo mode with --demo.
 */
using System;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.UsbAnalyzer
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio USB Analyzer", "usb", "1.0");
            string dump = KitProgram.Option(args, "--dump");
            if (dump != null) return Diagnostics.Dump(dump);
            return KitProgram.Run(args, a =>
                new MainWindow(KitProgram.HasFlag(a, "--demo")));
        }
    }
}
