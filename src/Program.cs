/*
 * Starts the app: it sets DPI awareness, turns on visual styles and runs MainForm, in local-only
 * mode when "--test-local" is among the arguments. MainForm calls Trim once the server has
 * started.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PridaRen
{
    internal static class Program
    {
        /// <summary>画面の拡大率を切り替えたとき、画面がぼやけないようにします</summary>
        [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr v);

        [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

        /// <summary>手放したメモリを Windows に返します</summary>
        public static void Trim()
        {
            try
            {
                GC.Collect();
                // Passing -1 for both sizes asks Windows to take as many pages as it can out of
                // the working set. GC.Collect runs first so that freed managed memory can be
                // returned too.
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1));
            }
            catch { }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // Any failure is ignored and startup goes on with default DPI handling.
            try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // --test-local：このパソコンの中だけで動く
            Application.Run(new MainForm(args.Contains("--test-local")));
        }
    }
}
