using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FileUnlock
{
    internal static class Program
    {
        /// <summary>
        /// "--json path" scans without a window and writes the JSON report to standard output. Any
        /// other first argument only fills the path box; no scan starts.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--json")
            {
                ScanResult result;
                try { result = Scanner.Scan(args[1], true, CancellationToken.None, null); }
                catch (Exception ex)
                {
                    result = new ScanResult { Target = args[1], Error = true, ErrorText = ex.Message, StackTrace = ex.StackTrace };
                }
                using (var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
                    output.WriteLine(Report.ToJson(result));
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(new FormMain(args.Length > 0 ? args[0] : null));
        }
    }
}
