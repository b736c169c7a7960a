/*
 * Turns the parsed devices, the check findings and the unread-file warnings into either a
 * plain-text report or a CSV export. Build writes a summary header, a device table and any
 * warnings. It then writes findings grouped from High down to Info, followed by a fixed closing
 * section; Heading, Count and Wrap are its helpers. BuildCsv flattens each finding into one row
 * per evidence line, with Csv quoting every field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElneRen.ConfigAudit
{
    internal static class Report
    {
        public static string Build(List<Device> devices, List<Finding> findings, List<string> warnings)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ConfigAudit report");
            sb.AppendLine("==================");
            sb.AppendLine();
            sb.AppendLine("Configurations read : " + devices.Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Findings            : " + findings.Count.ToString(CultureInfo.InvariantCulture)
                + "   (" + Count(findings, Severity.High) + " high, " + Count(findings, Severity.Medium)
                + " medium, " + Count(findings, Severity.Low) + " low, " + Count(findings, Severity.Info) + " informational)");
            sb.AppendLine();

            sb.AppendLine("DEVICES");
            sb.AppendLine("-------");
            foreach (Device d in devices)
            {
                int addressed = 0;
                // Any interface with a parsed network counts here, including shut-down and
                // loopback ones, so this figure can exceed the count SinglePath uses.
                foreach (Iface i in d.Interfaces) if (i.Net != null) addressed++;
                // The alignment widths pad but never truncate. A short name longer than 22
                // characters pushes the rest of its row to the right.
                sb.AppendLine(String.Format(CultureInfo.InvariantCulture, "  {0,-22} {1,-10} {2,2} interfaces, {3,2} addressed   {4}",
                    d.ShortName, d.Vendor, d.Interfaces.Count, addressed, Path.GetFileName(d.File)));
            }
            if (warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("FILES NOT READ");
                sb.AppendLine("--------------");
                foreach (string w in warnings) sb.AppendLine("  " + w);
            }
            sb.AppendLine();

            // With no findings the report returns here, so the closing section is not printed.
            if (findings.Count == 0)
            {
                sb.AppendLine("Nothing found. That is worth a second look rather than a celebration:");
                sb.AppendLine("check the device list above is the set you meant to audit.");
                return sb.ToString();
            }

            // Levels are walked in a fixed order, and findings within a level keep the order
            // RunAll produced them in. A level with no findings prints no heading.
            foreach (Severity level in new Severity[] { Severity.High, Severity.Medium, Severity.Low, Severity.Info })
            {
                bool any = false;
                foreach (Finding f in findings) if (f.Level == level) { any = true; break; }
                if (!any) continue;

                sb.AppendLine(Heading(level));
                // The underline is exactly as long as the heading text above it.
                sb.AppendLine(new string('-', Heading(level).Length));
                foreach (Finding f in findings)
                {
                    if (f.Level != level) continue;
                    sb.AppendLine();
                    sb.AppendLine("  " + f.Title);
                    sb.AppendLine("  [" + f.Category + "]");
                    foreach (string line in Wrap(f.Detail, 72)) sb.AppendLine("  " + line);
                    if (f.Evidence.Count > 0)
                    {
                        sb.AppendLine();
                        foreach (string e in f.Evidence) sb.AppendLine("      " + e);
                    }
                }
                sb.AppendLine();
            }

            sb.AppendLine("WHAT THIS DOES NOT TELL YOU");
            sb.AppendLine("---------------------------");
            sb.AppendLine("This reads configuration files, not a running network. It cannot see what is");
            sb.AppendLine("actually plugged in, which links are up, what the routing table holds right");
            sb.AppendLine("now, or what the device at the other end of a fixed-duplex link is set to.");
            sb.AppendLine("A clean report means the files agree with each other, not that the network");
            sb.AppendLine("works. Findings are prompts for an engineer's judgement, not instructions:");
            sb.AppendLine("a single path may be exactly right for a small site, and a fixed duplex may");
            sb.AppendLine("be deliberate. The point is that somebody decided, rather than nobody noticed.");
            return sb.ToString();
        }

        private static string Heading(Severity s)
        {
            switch (s)
            {
                case Severity.High:   return "HIGH - look at these first";
                case Severity.Medium: return "MEDIUM - worth fixing";
                case Severity.Low:    return "LOW - tidy up when convenient";
                // Info and any value not listed above both get the informational heading.
                default:              return "INFORMATIONAL - worth knowing";
            }
        }

        private static int Count(List<Finding> findings, Severity level)
        {
            int n = 0;
            foreach (Finding f in findings) if (f.Level == level) n++;
            return n;
        }

        /// <summary>
        /// Greedy word wrap on single spaces. A word goes on the current line if the line plus one
        /// space plus the word fits in width; otherwise the line is closed first. A word longer
        /// than width is never split and sits on its own line, and null or empty text yields no
        /// lines. Example with width 10: "alpha beta gamma" gives "alpha beta" (exactly 10
        /// characters) and then "gamma".
        /// </summary>
        public static List<string> Wrap(string text, int width)
        {
            List<string> lines = new List<string>();
            if (String.IsNullOrEmpty(text)) return lines;
            // Consecutive spaces produce empty words, which come out as extra spaces rather than
            // being dropped.
            string[] words = text.Split(' ');
            StringBuilder cur = new StringBuilder();
            foreach (string w in words)
            {
                if (cur.Length > 0 && cur.Length + 1 + w.Length > width)
                {
                    lines.Add(cur.ToString());
                    cur.Length = 0;
                }
                if (cur.Length > 0) cur.Append(' ');
                cur.Append(w);
            }
            if (cur.Length > 0) lines.Add(cur.ToString());
            return lines;
        }

        /// <summary>
        /// Writes a header, then one row per evidence line, each repeating severity, category and
        /// title. A finding with no evidence still gets one row with an empty last field. The
        /// detail text is not exported.
        /// </summary>
        public static string BuildCsv(List<Finding> findings)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("severity,category,finding,evidence");
            foreach (Finding f in findings)
            {
                if (f.Evidence.Count == 0)
                {
                    sb.AppendLine(Csv(f.Level.ToString()) + "," + Csv(f.Category) + "," + Csv(f.Title) + ",");
                    continue;
                }
                foreach (string e in f.Evidence)
                    sb.AppendLine(Csv(f.Level.ToString()) + "," + Csv(f.Category) + "," + Csv(f.Title) + "," + Csv(e));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Always quotes the field and doubles any embedded quotes, so commas and line breaks stay
        /// inside it: say "hi" becomes "say ""hi""". Null becomes an empty quoted field.
        /// </summary>
        private static string Csv(string s)
        {
            if (s == null) return "\"\"";
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
