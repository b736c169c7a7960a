/*
 * Drives the tool end to end. The command-line runs go through Program.Main with console output
 * captured. The window test builds a MainForm, waits for its start-path audit and then feeds it
 * drops. The tests pin three exit codes: 0 for help, 1 for the scripted run over the data folder
 * and 2 when nothing could be read. Output goes only into fresh temporary folders, and the sample
 * configurations sit in a data folder beside the test assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneRen.ConfigAudit.Tests
{
    // One test a job, each through Program or MainForm as a user reaches them.
    public class JobTests
    {
        private static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        /// <summary>
        /// Console.SetOut swaps a process-wide writer, which is why test parallelization is turned
        /// off for the assembly. The old writer is restored and the output taken in finally, so a
        /// Main that throws still leaves the console as it was.
        /// </summary>
        private static int Run(out string output, params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try { return Program.Main(args); }
            finally { Console.SetOut(old); output = sw.ToString(); }
        }

        private static string TempDir()
        {
            // A GUID in "N" form gives each call its own directory, so tests never see each
            // other's files.
            string dir = Path.Combine(Path.GetTempPath(), "configaudit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Raises the form's own DragDrop, as a drop from the desktop does.
        private static void Drop(Form form, string path)
        {
            DataObject data = new DataObject(DataFormats.FileDrop, new string[] { path });
            // Key state and coordinates are zero, and both the allowed and the current effect are
            // Copy, as DragEnter would have set them.
            DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            // OnDragDrop is protected on Control, so reflection is used to reach it. It raises the
            // DragDrop event the form subscribed to.
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { e });
        }

        [Fact]
        public void HelpPrintsUsageAndReturnsZero()
        {
            string output;
            Assert.Equal(0, Run(out output, "--help"));
            Assert.Contains("Run it with no arguments and it opens a window.", output);
            Assert.Contains("--csv FILE", output);
        }

        [Fact]
        public void ScriptedRunPrintsReportWritesFilesAndReturnsOne()
        {
            string dir = TempDir();
            string txt = Path.Combine(dir, "audit.txt");
            string csv = Path.Combine(dir, "findings.csv");
            string output;
            Assert.Equal(1, Run(out output, DataDir, "--out", txt, "--csv", csv));
            Assert.Contains("Configurations read : 3", output);
            foreach (string name in new string[] { "core1", "edge1", "branch1" }) Assert.Contains(name, output);
            Assert.Contains("Report written to " + txt, output);
            // Everything printed before the "Report written" line must equal the saved report,
            // once both are trimmed of surrounding whitespace.
            Assert.Equal(File.ReadAllText(txt).Trim(), output.Substring(0, output.IndexOf("Report written")).Trim());
            string[] rows = File.ReadAllLines(csv);
            Assert.Equal("severity,category,finding,evidence", rows[0]);
            // Every field is quoted and inner quotes are doubled, so the evidence core1  community
            // "public" appears exactly as written here.
            Assert.Contains("\"High\",\"Credentials\",\"SNMP community left at a default value\",\"core1  community \"\"public\"\"\"", rows);
        }

        [Fact]
        public void NothingReadReturnsTwoWithTheReasons()
        {
            string output;
            string missing = Path.Combine(DataDir, "missing");
            Assert.Equal(2, Run(out output, missing, "--quiet"));
            Assert.Contains("Not found: " + missing, output);

            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "shopping list\n");
            // Neither file can be read: one has no recognised vendor and the other is Junos in
            // curly-brace form. Each is expected as its own indented warning.
            File.WriteAllText(Path.Combine(dir, "branch2.conf"), "system {\n    host-name branch2;\n}\n");
            string txt = Path.Combine(dir, "audit.txt");
            Assert.Equal(2, Run(out output, dir, "--out", txt));
            Assert.Contains("No configuration file could be read.", output);
            Assert.Contains("  notes.txt: vendor not recognised, skipped", output);
            Assert.Contains("  branch2.conf: Junos in curly-brace format.", output);
            // A run that reads nothing must not create the requested report file.
            Assert.False(File.Exists(txt));
        }

        [Fact]
        public void WindowAuditsItsPathAndADroppedFolder()
        {
            Session expected = new Session();
            // The expected report comes from a separate Session over the same folder, so the
            // window is compared with what the engine itself produces.
            Assert.True(expected.Run(new List<string> { DataDir }));

            using (MainForm form = new MainForm(DataDir))
            {
                form.Show();
                TextBox report = (TextBox)form.Controls.Find("Report", true)[0];
                Label high = (Label)form.Controls.Find("High", true)[0];
                // Shown comes through the message queue; give it a few turns.
                for (int i = 0; i < 100 && report.Text.Length == 0; i++)
                {
                    // Waits at most 100 turns of 20 milliseconds, about two seconds, before the
                    // assertions run anyway.
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                // Line endings are normalised on both sides, so a difference in how the text box
                // and the report end lines does not fail the test.
                Assert.Equal(expected.Text.Replace("\r\n", "\n"), report.Text.Replace("\r\n", "\n"));
                Assert.Equal(expected.Count(Severity.High).ToString(), high.Text);
                // Audit's Select(0, 0) must leave nothing highlighted.
                Assert.Equal(0, report.SelectionLength);

                string dir = TempDir();
                File.Copy(Path.Combine(DataDir, "edge1.rsc"), Path.Combine(dir, "edge1.rsc"));
                Drop(form, dir);
                // The drop is handled synchronously, so the report has already been replaced here,
                // and only edge1 was in that folder.
                Assert.Contains("Configurations read : 1", report.Text);
                Assert.Contains("edge1", report.Text);
                Assert.DoesNotContain("core1", report.Text);
                // The High card drops back to 0, which shows the counts follow the latest audit
                // rather than adding up.
                Assert.Equal("0", high.Text);

                // A drop that reads nothing shows why, and the window stays open.
                Drop(form, Path.Combine(dir, "missing"));
                Assert.StartsWith("Not found: ", report.Text);
                Assert.True(form.Visible);
            }
        }
    }
}
