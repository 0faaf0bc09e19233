using System;
using System.Windows.Forms;

namespace FileUnlock
{
    internal static class Program
    {
        /// <summary>
        /// The first argument, when there is one, only fills the path box; no scan starts.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new FormMain(args.Length > 0 ? args[0] : null));
        }
    }
}
