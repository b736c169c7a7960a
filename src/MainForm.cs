/*
 * Builds the tool's single window, with a header holding the open and save buttons, four count
 * cards and a read-only report box. It sends every way of choosing input (the folder dialog, a
 * file drop and a start path) into Audit. Audit runs a fresh Session and keeps it only when
 * something was read. The save button, the count labels and the report text all follow from that
 * one result. The save handler relies on session being set whenever the button is enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ElneRen.ConfigAudit
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Fixes the order of the cards: counts[i] always shows Levels[i], so this array and every
        /// loop over it must stay in step.
        /// </summary>
        private static readonly Severity[] Levels = { Severity.High, Severity.Medium, Severity.Low, Severity.Info };

        private readonly string startPath;
        private readonly Label[] counts = new Label[4];
        private readonly TextBox report;
        private readonly Button save;
        /// <summary>
        /// Holds the last audit that read at least one configuration, or null. The save handler
        /// reads it, which is why save is disabled whenever this is null.
        /// </summary>
        private Session session;

        public MainForm(string path)
        {
            startPath = path;
            Icon = Icons.Load();
            Text = "ConfigAudit";
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;
            ClientSize = new Size(980, 700);
            MinimumSize = new Size(720, 480);
            StartPosition = FormStartPosition.CenterScreen;
            AllowDrop = true;

            // The report fills what the header and the cards leave.
            Panel body = new Panel();
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(20, 0, 20, 20);
            report = new TextBox();
            report.Name = "Report";
            report.Multiline = true;
            report.ReadOnly = true;
            report.WordWrap = false;
            report.ScrollBars = ScrollBars.Both;
            report.Font = Theme.Mono(9.5f);
            report.BackColor = Theme.Panel;
            report.ForeColor = Theme.Fg;
            report.BorderStyle = BorderStyle.FixedSingle;
            report.Dock = DockStyle.Fill;
            body.Controls.Add(report);
            // Controls added later dock first. So the header, added last, takes the top edge, the
            // cards sit under it, and this Fill panel gets the rest. Reordering these Add calls
            // moves the regions.
            Controls.Add(body);

            // One card per level, each a count in the level's colour over its name.
            TableLayoutPanel cards = new TableLayoutPanel();
            cards.Dock = DockStyle.Top;
            cards.Height = 104;
            cards.Padding = new Padding(16, 0, 16, 12);
            cards.ColumnCount = Levels.Length;
            for (int i = 0; i < Levels.Length; i++)
            {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / Levels.Length));
                Card card = new Card();
                card.Dock = DockStyle.Fill;
                card.Margin = new Padding(4);
                counts[i] = Theme.Text("0", 22f, FontStyle.Bold, Theme.Of(Levels[i]));
                // The label takes the level's name, such as High, so Controls.Find can look it up
                // by that name.
                counts[i].Name = Levels[i].ToString();
                counts[i].Location = new Point(12, 8);
                Label name = Theme.Text(Levels[i].ToString(), 9.5f, FontStyle.Regular, Theme.Fg3);
                name.Location = new Point(16, 56);
                card.Controls.Add(counts[i]);
                card.Controls.Add(name);
                cards.Controls.Add(card, i, 0);
            }
            Controls.Add(cards);

            // The header: the name, what to do, and the two buttons at the right.
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 92;
            Label title = Theme.Text("ConfigAudit", 18f, FontStyle.Bold, Theme.Fg);
            title.Location = new Point(18, 14);
            header.Controls.Add(title);
            Label hint = Theme.Text("Drop a folder of configurations onto this window, or open one.", 10f, FontStyle.Regular, Theme.Fg2);
            hint.Location = new Point(21, 56);
            header.Controls.Add(hint);
            Controls.Add(header);

            Button open = Theme.Btn("Open folder…", true);
            save = Theme.Btn("Save report…", false);
            open.Width = 140;
            save.Width = 140;
            // The buttons are placed from the right edge inward: open ends 20 pixels from the
            // right, and save sits 10 pixels to its left. The right anchor keeps both there when
            // the window is resized.
            open.Location = new Point(header.ClientSize.Width - 20 - open.Width, 26);
            save.Location = new Point(open.Left - 10 - save.Width, 26);
            open.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Stays off until an audit reads something, because there is no session to save before
            // that.
            save.Enabled = false;
            header.Controls.Add(open);
            header.Controls.Add(save);

            open.Click += delegate(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Choose the folder of configurations to audit";
                    if (dlg.ShowDialog(this) == DialogResult.OK) Audit(new List<string> { dlg.SelectedPath });
                }
            };

            // A name ending .csv gets the findings, any other the report.
            save.Click += delegate(object sender, EventArgs e)
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = "Report (*.txt)|*.txt|Findings (*.csv)|*.csv";
                    dlg.FileName = "audit.txt";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // The format is chosen from the ending of the final file name, compared
                    // without regard to case.
                    bool csv = dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
                    File.WriteAllText(dlg.FileName, csv ? session.Csv : session.Text);
                }
            };

            DragEnter += delegate(object sender, DragEventArgs e)
            {
                // Only file drops get the copy effect. Any other data leaves the effect at None,
                // so the drop is refused.
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            // Everything dropped at once is audited together.
            DragDrop += delegate(object sender, DragEventArgs e)
            {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null) Audit(new List<string>(paths));
            };

            // A path from the command line is audited once the window is up.
            Shown += delegate(object sender, EventArgs e)
            {
                // Shown is raised once the window has first appeared. An empty or null start path
                // leaves the window idle until the user opens or drops something.
                if (!String.IsNullOrEmpty(startPath)) Audit(new List<string> { startPath });
            };
        }

        /// <summary>
        /// Each audit is a new session. One that reads nothing shows its error and warnings, puts
        /// the counts back to zero and leaves nothing to save.
        /// </summary>
        private void Audit(List<string> inputs)
        {
            // A new Session every time means nothing from an earlier audit carries into this one.
            Session s = new Session();
            bool ok = s.Run(inputs);
            // On failure the previous session is dropped as well, so saving can never write an
            // older audit's results beside the new error.
            session = ok ? s : null;
            save.Enabled = ok;
            for (int i = 0; i < Levels.Length; i++)
                counts[i].Text = (ok ? s.Count(Levels[i]) : 0).ToString(CultureInfo.InvariantCulture);

            if (ok)
            {
                report.Text = s.Text;
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                // The error line comes first, then each warning on its own line, indented two
                // spaces.
                sb.AppendLine(s.Error);
                foreach (string w in s.Warnings) sb.AppendLine("  " + w);
                report.Text = sb.ToString();
            }
            // Puts the caret at the start with nothing selected, so the report opens at its top
            // with no text highlighted.
            report.Select(0, 0);
        }
    }
}
