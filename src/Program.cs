/*
 * Entry point that picks between the window and a console run based on the arguments. Main sorts
 * the arguments into input paths and option values and opens MainForm when the run is not
 * scripted. Otherwise it attaches to the parent console and hands off to RunCommandLine, which
 * drives a Session and writes its report and CSV. Exit codes come from Session.ExitCode, with 2
 * when the session cannot run and 3 when an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElneRen.ConfigAudit {
    public static class Program {
        const int AttachParentProcess = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(int processId);

        [STAThread]
        public static int Main(string[] args) {
            List<string> inputs = new List<string>();
            string outFile = "";
            string csvFile = "";
            bool help = false;
            bool quiet = false;

            // Three ways to use this: no arguments at all opens the window,
            // a path alone opens the window with an audit already running,
            // and --out/--csv switch to a scripted run that prints and exits.
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                string low = a.ToLowerInvariant();
                string next = (i + 1 < args.Length) ? args[i + 1] : null;
                // Options are matched case-insensitively, but values and paths keep their original
                // case. A trailing --out or --csv with nothing after it is not consumed and ends
                // up in inputs as a path.
                if ((low == "--out" || low == "-o") && next != null) { outFile = next; i++; }
                else if (low == "--csv" && next != null) { csvFile = next; i++; }
                else if (low == "--quiet" || low == "-q") quiet = true;
                else if (low == "-h" || low == "--help" || low == "/?") help = true;
                else inputs.Add(a);
            }

            // A run is scripted either when a help flag is given, or when there is at least one
            // input plus an output option or --quiet. For example, --out a.txt with no path still
            // opens the window, and the option is ignored.
            bool scripted = help || (inputs.Count > 0 && (outFile.Length > 0 || csvFile.Length > 0 || quiet));
            if (!scripted) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Only the first input reaches the window; any further paths are dropped here.
                Application.Run(new MainForm(inputs.Count > 0 ? inputs[0] : ""));
                return 0;
            }

            // Scripted runs write their text to the console they were started from.
            try { AttachConsole(AttachParentProcess); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }

            if (help) { Usage(); return 0; }
            try { return RunCommandLine(inputs, outFile, csvFile, quiet); }
            catch (Exception ex) { Console.WriteLine(); Console.WriteLine("ConfigAudit stopped: " + ex.Message); return 3; }
        }

        static int RunCommandLine(List<string> inputs, string outFile, string csvFile, bool quiet) {
            Session s = new Session();
            // On failure, the session's error is printed, followed by its warnings indented by two
            // spaces.
            if (!s.Run(inputs)) {
                Console.WriteLine(s.Error);
                foreach (string w in s.Warnings) Console.WriteLine("  " + w);
                return 2;
            }
            string text = s.Text;
            // --quiet hides only the report itself, and the confirmation lines below are still
            // printed. A failing file write propagates to Main, which returns 3.
            if (!quiet) Console.WriteLine(text);
            if (!String.IsNullOrEmpty(outFile)) {
                File.WriteAllText(outFile, text);
                Console.WriteLine("Report written to " + outFile);
            }
            if (!String.IsNullOrEmpty(csvFile)) {
                File.WriteAllText(csvFile, s.Csv);
                Console.WriteLine("Findings written to " + csvFile);
            }
            return s.ExitCode;
        }

        static void Usage() {
            Console.WriteLine("ConfigAudit 1.1 - what disagrees across a set of network configurations");
            Console.WriteLine("Author: Sam Rivera");
            Console.WriteLine();
            Console.WriteLine("Run it with no arguments and it opens a window. Drag a folder onto that");
            Console.WriteLine("window, or give one on the command line, and it audits it.");
            Console.WriteLine();
            Console.WriteLine("  ConfigAudit                          open the window");
            Console.WriteLine("  ConfigAudit C:\\work\\configs          open the window and audit that folder");
            Console.WriteLine("  ConfigAudit C:\\work\\configs --out audit.txt --csv findings.csv");
            Console.WriteLine();
            Console.WriteLine("Options");
            Console.WriteLine("  --out FILE     write the report to a file  (implies a scripted run)");
            Console.WriteLine("  --csv FILE     write the findings as comma-separated values");
            Console.WriteLine("  --quiet        do not print the report, only write the files");
            Console.WriteLine();
            Console.WriteLine("Reads Cisco IOS / IOS-XE, MikroTik RouterOS and Junos configurations.");
            Console.WriteLine("Export Junos with:  show configuration | display set");
            Console.WriteLine();
            Console.WriteLine("Exit code is 1 if anything high-severity was found, 0 otherwise, 2 if");
            Console.WriteLine("nothing could be read. It opens no network connection: the files are read");
            Console.WriteLine("from disk, the report is written to disk, and nothing leaves this machine.");
        }
    }
}
