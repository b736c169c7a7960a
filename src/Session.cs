/*
 * Holds the state of one audit run: input files, parsed devices, findings, warnings, and the error
 * text used when a run cannot produce a report. Run must be called before Text, Csv and ExitCode
 * mean anything. It collects files, reads and parses each one, then runs the checks, and returns
 * false with Error set if it stops early. Text and Csv rebuild their output on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElneRen.ConfigAudit
{
    internal sealed class Session
    {
        public List<Device> Devices = new List<Device>();
        public List<Finding> Findings = new List<Finding>();
        public List<string> Warnings = new List<string>();
        public List<string> Files = new List<string>();
        public string Error = "";

        /// <summary>
        /// Matched against the lowercased extension of files found inside a directory, and the
        /// empty entry admits files with no extension. Files named directly are taken whatever
        /// their extension.
        /// </summary>
        public static readonly string[] Extensions = { ".txt", ".cfg", ".conf", ".rsc", ".set", ".config", "" };

        public static List<string> Collect(IEnumerable<string> inputs, out string error)
        {
            error = "";
            List<string> matched = new List<string>();

            foreach (string input in inputs)
            {
                if (Directory.Exists(input))
                {
                    // Only the directory's top level is listed; subdirectories are not searched.
                    foreach (string path in Directory.GetFiles(input))
                    {
                        string ext = Path.GetExtension(path).ToLowerInvariant();
                        foreach (string wanted in Extensions)
                            if (ext == wanted) { matched.Add(path); break; }
                    }
                    continue;
                }

                if (File.Exists(input)) { matched.Add(input); continue; }

                // The first input that is neither a directory nor a file stops collection. The
                // partly filled, unsorted list is returned with error set, and Run then fails
                // without reading any file.
                error = "Not found: " + input;
                return matched;
            }
            // Sorting by full path, case-insensitively, fixes the order devices are parsed in and
            // therefore the order of the device table.
            matched.Sort(StringComparer.OrdinalIgnoreCase);
            return matched;
        }

        public bool Run(IEnumerable<string> inputs)
        {
            string error;
            Files = Collect(inputs, out error);
            if (!String.IsNullOrEmpty(error)) { Error = error; return false; }

            if (Files.Count == 0)
            {
                Error = "No configuration file found. Looked for .txt .cfg .conf .rsc .set .config and files with no extension.";
                return false;
            }

            foreach (string path in Files)
            {
                string text;
                // A file that cannot be read becomes a warning and is skipped, so one bad file
                // does not end the run. Only these two exception types are caught.
                try { text = File.ReadAllText(path); }
                catch (IOException e) { Warnings.Add(Path.GetFileName(path) + ": " + e.Message); continue; }
                catch (UnauthorizedAccessException e) { Warnings.Add(Path.GetFileName(path) + ": " + e.Message); continue; }

                Device d = Parser.Parse(path, text, Warnings);
                // A null result from the parser is skipped. The shared Warnings list is passed to
                // the parser as well.
                if (d != null) Devices.Add(d);
            }

            // Run fails here only when no file produced a device. If only some files do, the
            // checks still run on those devices.
            if (Devices.Count == 0)
            {
                Error = "No configuration file could be read.";
                return false;
            }

            Findings = Checks.RunAll(Devices);
            return true;
        }

        public int Count(Severity level)
        {
            int n = 0;
            foreach (Finding f in Findings) if (f.Level == level) n++;
            return n;
        }

        /// 0 when nothing serious was found, 1 when a High finding exists, so
        /// the tool can be used as a pre-change gate in a script.
        public int ExitCode { get { return Count(Severity.High) > 0 ? 1 : 0; } }

        public string Text { get { return Report.Build(Devices, Findings, Warnings); } }
        public string Csv { get { return Report.BuildCsv(Findings); } }
    }
}
