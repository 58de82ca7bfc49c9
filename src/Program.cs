using System;
using System.Windows.Forms;

namespace LanmeLio.UsbAnalyzer
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            LanmeLio.Kit.AppInfo.Init("LanmeLio USB Analyzer", "usb", "1.0");
            string dump = LanmeLio.Kit.KitProgram.Option(args, "--dump");
            // With --dump, the program writes diagnostics and exits with Dump's result, and no
            // window opens.
            if (dump != null) return Diagnostics.Dump(dump);
            return LanmeLio.Kit.KitProgram.Run(args, a =>
                new MainWindow(LanmeLio.Kit.KitProgram.HasFlag(a, "--demo")));
        }
    }
}
