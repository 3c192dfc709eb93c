using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    /// <summary>«Clean up»: safe-to-delete locations found at their fixed, well-known Windows paths
    /// (see <see cref="KnownPlaces"/>), one row per known location. Picking a row opens the
    /// selected item's own folder tree on the right; Clean moves those to the Recycle Bin.</summary>
    internal sealed class CleanupPanel : Panel
    {
        static int D(int px) { return Theme.D(px); }

        public event Action<List<CleanGroup>> CleanRequested;
        public CleanGroup Selected { get; private set; }
        public event Action<KnownTool> ToolRequested;
        public event Action<List<OldBinAccount>> OldBinsRemoveRequested;
        public event Action AdminRequested;

        const string PickHint = "Click a row to see what gets deleted.";
        const string DeletedTitle = "What gets deleted";
        const string HowTitle = "How to free this space";

        /// <summary>True while running as an administrator.</summary>
        public bool Admin;

        GlowButton oldBinsBtn;
        CheckBox oldBinsTickAll;
        readonly List<CheckBox> oldBinsBoxes = new List<CheckBox>();
        Label oldBinsProgress;
        bool oldBinsRemoving;
        bool oldBinsSyncing;
        long oldBinsRemoveTotal;

        /// <summary>True while a look is running.</summary>
        public bool Looking { get { return busyBar.Running; } }

        readonly Label title, state, hint, total;
        // The list's rows share these, so a rebuilt list makes no new fonts.
        readonly Font rowFont = new Font("Segoe UI Semibold", D(12), GraphicsUnit.Pixel);
        readonly Font sectionFont = new Font("Segoe UI Semibold", D(13), GraphicsUnit.Pixel);
        readonly FlowLayoutPanel rows;
        readonly GlowButton cleanBtn;
        List<CleanGroup> groups = new List<CleanGroup>();
        bool busy;
        readonly BusyBar busyBar;
        readonly Stopwatch lookingFor = new Stopwatch();
        string stage;
        /// <summary>The whole-drive tree, once loaded, so folders the scan didn't walk can be measured from it.</summary>
        public Node Root;

        readonly Panel side;
        readonly Label sideTitle;
        readonly Label sideNote;
        readonly Panel noteBox;
        readonly TreeView tree;
        Control selectedRow;

        public CleanupPanel()
        {
            BackColor = Theme.Panel;
            Padding = new Padding(D(16), D(12), D(16), D(12));

            title = new Label
            {
                Dock = DockStyle.Top,
                Height = D(30),
                ForeColor = Theme.Text,
                Text = "Clean up",
                Font = new Font("Segoe UI Semibold", D(16), GraphicsUnit.Pixel),
            };
            state = new Label { Dock = DockStyle.Top, Height = D(40), ForeColor = Theme.Dim, Text = "" };

            rows = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Theme.Panel,
            };
            // Fit every row to the width the list now has.
            rows.Resize += delegate
            {
                // Section labels are resized along with rows, since all of them are the list's
                // controls.
                foreach (Control c in rows.Controls) c.Width = RowWidth;
            };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = D(78), BackColor = Theme.Panel };
            hint = new Label { Dock = DockStyle.Top, Height = D(24), ForeColor = Theme.Dim, Text = "" };
            total = new Label
            {
                AutoSize = true,
                ForeColor = Theme.Text,
                Location = new Point(0, D(36)),
                Font = new Font("Segoe UI Semibold", D(13), GraphicsUnit.Pixel),
            };
            cleanBtn = new GlowButton("Move to Recycle Bin", Color.FromArgb(0, 200, 140), Color.FromArgb(0, 150, 255))
            {
                Enabled = false,
            };
            cleanBtn.Click += delegate
            {
                // Rows with no listed children are left out, so Clean is never asked to move an
                // empty set.
                var toClean = groups.Where(g => !g.IsTool && g.Ticked && g.Children.Count > 0).ToList();
                if (toClean.Count > 0 && CleanRequested != null) CleanRequested(toClean);
            };
            bottom.Controls.Add(cleanBtn);
            bottom.Controls.Add(total);
            bottom.Controls.Add(hint);
            bottom.Resize += delegate
            {
                // The button is kept at the right edge of the bottom strip.
                cleanBtn.Location = new Point(bottom.Width - cleanBtn.Width, D(30));
            };

            // The side pane: what the selected row deletes, or how to free its space.
            side = new Panel { Dock = DockStyle.Right, BackColor = Theme.Panel, Padding = new Padding(D(14), 0, 0, 0) };
            sideTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = D(26),
                ForeColor = Theme.Text,
                Text = DeletedTitle,
                Font = new Font("Segoe UI Semibold", D(13), GraphicsUnit.Pixel),
            };
            sideNote = new Label
            {
                Dock = DockStyle.Top,
                ForeColor = Theme.Dim,
                Text = PickHint,
            };
            // The note sits in its own box, so it can scroll when it fills the pane.
            noteBox = new Panel { Dock = DockStyle.Top, BackColor = Theme.Panel };
            // Dark scrollbars, as the tree below has: the controls have no theme features, and a white
            // window scrollbar sits on these dark panels with no business there.
            noteBox.HandleCreated += delegate { Theme.SetWindowTheme(noteBox.Handle, "DarkMode_Explorer", null); };
            noteBox.Controls.Add(sideNote);

            // The selected row's folders, loaded a level at a time as they are opened.
            tree = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Panel2,
                ForeColor = Theme.Text,
                ShowLines = false,
                ItemHeight = D(24),
                Indent = D(18),
                HideSelection = true,
            };
            // Dark scrollbars, as the main tree has: the control has no .NET theme features.
            tree.HandleCreated += delegate { Theme.SetWindowTheme(tree.Handle, "DarkMode_Explorer", null); };
            tree.BeforeExpand += (s, e) => Fill(e.Node);
            // The same order in the pane puts the title on top, the note under it, and lets the
            // tree fill the rest.
            side.Controls.Add(tree);
            side.Controls.Add(noteBox);
            side.Controls.Add(sideTitle);
            // The note's height depends on the width the pane is given.
            side.Resize += delegate { FitNote(); };
            // The side pane takes two fifths of the width, at least 260 scaled pixels. For
            // example, a 1000-pixel panel gives 400, and a 500-pixel one gives 260.
            this.Resize += delegate { side.Width = Math.Max(D(260), this.ClientSize.Width * 2 / 5); };

            // Later-added docked controls take the outer edge. Title, state and bar, added last,
            // stack at the top above the list, which is added first so it fills what is left.
            this.Controls.Add(rows);
            this.Controls.Add(side);
            this.Controls.Add(bottom);

            busyBar = new BusyBar { Dock = DockStyle.Top, Height = D(4) };
            busyBar.Ticked += delegate { ShowStage(); };
            this.Controls.Add(busyBar);
            this.Controls.Add(state);
            this.Controls.Add(title);
        }

        // The width one row gets: the list's client width less a margin.
        int RowWidth { get { return Math.Max(D(300), rows.ClientSize.Width - D(24)); } }

        /// <summary>Clears the list and shows that a look is running.</summary>
        public void ShowLooking()
        {
            groups = new List<CleanGroup>();
            // Clear only takes the rows out, so they are disposed to free their windows.
            foreach (var c in rows.Controls.Cast<Control>().ToList()) c.Dispose();
            rows.Controls.Clear();
            ClearTree();
            hint.Text = "";
            lookingFor.Restart();
            busyBar.Run(true);
            SetStage("Looking for temporary files and caches…");
            UpdateTotal();
        }

        /// <summary>What the looking is about at the moment, and how long it has taken: a refresh can be
        /// half a minute of scans, and a line that holds still over all of it reads as a stall.</summary>
        public void SetStage(string text) { stage = text; ShowStage(); }

        private void ShowStage()
        {
            // Once the bar stops, ticks no longer rewrite the line. This keeps SetProgress and
            // SetGroups text from being overwritten.
            if (!busyBar.Running) return;
            int s = (int)lookingFor.Elapsed.TotalSeconds;
            // Under one second only the stage shows; after 12 seconds it reads "stage  (12 s)".
            string text = s < 1 ? stage : stage + "  (" + s + " s)";
            // The text is set only when it changes, so a tick that changes nothing doesn't
            // repaint.
            if (state.Text != text) state.Text = text;
        }

        public string StateText { get { return state.Text; } }

        /// <summary>True while an action runs, so the buttons stay locked.</summary>
        public bool Busy { get { return busy; } }

        public void SetBusy(bool on)
        {
            busy = on;
            UpdateTotal();
        }

        /// <summary>Progress while it stays put: the bar stops now and the text says what is happening.</summary>
        public void SetProgress(string text)
        {
            // Stopping the bar also stops ShowStage, which would otherwise replace this text on
            // the next tick.
            busyBar.Run(false);
            state.Text = text;
        }

        public void SetGroups(List<CleanGroup> found, ICollection<string> runningBrowsers)
        {
            groups = found;
            busyBar.Run(false);
            // Safe rows first, largest first, then Windows' own tools.
            rows.SuspendLayout();
            foreach (var c in rows.Controls.Cast<Control>().ToList()) c.Dispose();
            rows.Controls.Clear();
            ClearTree();
            // The old-bins group is neither a safe row nor a tool row. Only the first one found is
            // shown.
            var safe = groups.Where(g => !g.IsTool && g.OldBins == null).OrderByDescending(g => g.Size).ToList();
            var tools = groups.Where(g => g.IsTool).OrderByDescending(g => g.Size).ToList();
            // Other accounts' leftovers are one row.
            var oldBins = groups.FirstOrDefault(g => g.OldBins != null);
            // Rebuilt by OldBinsRow for this set.
            oldBinsBtn = null;
            oldBinsTickAll = null;
            oldBinsProgress = null;
            oldBinsBoxes.Clear();

            // A browser that is open keeps writing its cache, so its rows start unticked.
            var openBrowsers = new List<string>();
            foreach (var g in safe)
            {
                var b = BrowserOf(g.Item);
                // The row is unticked only when the browser is known to be open. A null running
                // list leaves every tick as Find set it.
                if (b != null && runningBrowsers != null && runningBrowsers.Contains(b))
                {
                    // This overrides the tick Find gave a Safe item.
                    g.Ticked = false;
                    if (!openBrowsers.Contains(b)) openBrowsers.Add(b);
                }
                rows.Controls.Add(SafeRow(g));
            }

            if (tools.Count > 0)
            {
                rows.Controls.Add(new Label
                {
                    Width = RowWidth,
                    Height = D(34),
                    ForeColor = Theme.Text,
                    TextAlign = ContentAlignment.BottomLeft,
                    Font = sectionFont,
                    Text = "Freed by Windows' own tools",
                });
                foreach (var g in tools) rows.Controls.Add(ToolRow(g));
            }

            if (oldBins != null)
            {
                rows.Controls.Add(new Label
                {
                    Width = RowWidth,
                    Height = D(34),
                    ForeColor = Theme.Text,
                    TextAlign = ContentAlignment.BottomLeft,
                    Font = sectionFont,
                    Text = "Left in Recycle Bins by other accounts",
                });
                rows.Controls.Add(OldBinsRow(oldBins));
            }

            rows.ResumeLayout();

            if (safe.Count == 0 && tools.Count == 0)
                state.Text = "Nothing to clean here." + (oldBins != null
                    ? " (Deleted files left by other accounts are listed below.)"
                    : "") + "\nScan your whole C: drive to find temporary files and browser caches.";
            else if (safe.Count == 0)
                state.Text = "No temporary files or caches found in your profile."
                    + " Windows can free the space below with its own tools.";
            else
                state.Text = "Safe to remove: these rebuild themselves or are no longer needed."
                    + " Everything goes to the Recycle Bin.";

            hint.Text = openBrowsers.Count == 0 ? "" :
                string.Join(" and ", openBrowsers.ToArray()) + (openBrowsers.Count == 1 ? " is" : " are")
                + " open, so " + (openBrowsers.Count == 1 ? "its" : "their") + " cache starts unticked."
                + " Tick it to clean anyway; files in use are skipped.";

            UpdateTotal();
        }

        Control SafeRow(CleanGroup g)
        {
            var row = new Panel { Width = RowWidth, Height = D(52), BackColor = Theme.Panel2, Margin = new Padding(0, 0, 0, D(6)) };
            // Shows "  (3 folders)" when one item matched several folders.
            string folderNote = g.Folders.Count > 1 ? "  (" + g.Folders.Count + " folders)" : "";

            var cb = new CheckBox
            {
                Checked = g.Ticked,
                AutoSize = false,
                Location = new Point(D(10), D(4)),
                Size = new Size(row.Width - D(130), D(24)),
                Text = g.Item.Name + folderNote,
                ForeColor = Theme.Text,
                FlatStyle = FlatStyle.Flat,
                Font = rowFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            cb.CheckedChanged += delegate { g.Ticked = cb.Checked; UpdateTotal(); };

            var size = new Label
            {
                Text = Theme.Fmt(g.Size),
                ForeColor = Theme.Accent2,
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point(row.Width - D(120), D(4)),
                Size = new Size(D(110), D(24)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Font = rowFont,
            };

            var what = new Label
            {
                Text = g.Item.What + (g.Item.MinAgeDays > 0 ? " " + g.Item.HowToFree : ""),
                ForeColor = Theme.Dim,
                AutoEllipsis = true,
                Location = new Point(D(30), D(28)),
                Size = new Size(row.Width - D(40), D(20)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };

            row.Controls.Add(cb);
            row.Controls.Add(size);
            row.Controls.Add(what);
            Selectable(row, g);
            return row;
        }

        Control ToolRow(CleanGroup g)
        {
            var row = new Panel { Width = RowWidth, Height = D(52), BackColor = Theme.Panel2, Margin = new Padding(0, 0, 0, D(6)) };

            var title = new Label
            {
                Text = g.Item.Name + "   " + Theme.Fmt(g.Size),
                ForeColor = Theme.Text,
                Location = new Point(D(10), D(6)),
                Size = new Size(row.Width - D(220), D(20)),
                Font = rowFont,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            var what = new Label
            {
                Text = "Click to see how to free this space.",
                ForeColor = Theme.Dim,
                AutoEllipsis = true,
                Location = new Point(D(10), D(28)),
                Size = new Size(row.Width - D(220), D(20)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };

            row.Controls.Add(title);
            row.Controls.Add(what);

            if (g.Item.Tool != KnownTool.None)
            {
                var btn = new GlowButton(ToolLabel(g.Item.Tool), Color.FromArgb(255, 140, 60), Color.FromArgb(255, 80, 120));
                // The button is centred vertically in the row.
                btn.Location = new Point(row.Width - btn.Width - D(10), (row.Height - btn.Height) / 2);
                btn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                var tool = g.Item.Tool;
                btn.Click += delegate
                {
                    ShowRow(row, g);
                    if (ToolRequested != null) ToolRequested(tool);
                };
                row.Controls.Add(btn);
            }

            Selectable(row, g);
            return row;
        }

        Control OldBinsRow(CleanGroup g)
        {
            var f = g.OldBins;
            var row = new FlowLayoutPanel
            {
                Width = RowWidth,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Theme.Panel2,
                Padding = new Padding(D(10), D(6), D(10), D(8)),
                Margin = new Padding(0, 0, 0, D(6)),
            };
            int w = RowWidth - D(24);
            // Each label is as tall as its text measured at width w, so long lines wrap rather
            // than overlap.
            Func<string, Color, Label> label = (text, color) => new Label
            {
                Text = text,
                ForeColor = color,
                AutoSize = false,
                Width = w,
                // Whole lines, so no account's line is cut off by the next one's
                Height = TextRenderer.MeasureText(text, Font, new Size(w, int.MaxValue),
                    TextFormatFlags.WordBreak).Height + D(4),
            };
            var oldBinsTitle = label(g.Item.Name + "   " + Theme.Fmt(f.Total), Theme.Text);
            oldBinsTitle.Font = rowFont;
            row.Controls.Add(oldBinsTitle);
            row.Controls.Add(label(g.Item.What, Theme.Dim));

            // Each doubt says why nothing here can be removed.
            foreach (var d in f.Doubts)
                row.Controls.Add(label(d + " To be safe, nothing here can be removed.", Theme.CarefulColor));

            // A drive Windows wouldn't open or count is not an empty one.
            if (!f.CanList)
                row.Controls.Add(label("Some folders can't be opened without admin rights. Run as Admin to see them all.", Theme.CarefulColor));

            // Only an administrator can remove them.
            if (Admin)
            {
                oldBinsBtn = new GlowButton("Remove…", Color.FromArgb(255, 110, 80), Color.FromArgb(230, 60, 90));
                oldBinsBtn.Click += delegate
                {
                    ShowRow(row, g);
                    var chosen = f.Accounts.Where(a => a.Ticked).ToList();
                    if (chosen.Count > 0 && OldBinsRemoveRequested != null)
                        OldBinsRemoveRequested(chosen);
                };
                row.Controls.Add(oldBinsBtn);

                // Tick all, where there are accounts and no doubts: ticking it ticks (or unticks) every
                // account below.
                if (f.Accounts.Count > 0 && f.Doubts.Count == 0)
                {
                    oldBinsTickAll = new CheckBox
                    {
                        Name = "tickAll",
                        Text = "Tick all",
                        AutoSize = false,
                        Width = w,
                        Height = D(24),
                        ForeColor = Theme.Text,
                        FlatStyle = FlatStyle.Flat,
                        Checked = f.Accounts.All(a => a.Ticked),
                    };
                    oldBinsTickAll.CheckedChanged += delegate
                    {
                        // Setting each box fires that box's own handler. The flag stops those
                        // handlers from writing back into Tick all while it drives them.
                        if (oldBinsSyncing) return;
                        oldBinsSyncing = true;
                        foreach (var cb in oldBinsBoxes) cb.Checked = oldBinsTickAll.Checked;
                        oldBinsSyncing = false;
                        // This runs once more after the loop, since the boxes' handlers ran while
                        // the flag was set.
                        UpdateOldBinsButton(f);
                    };
                    row.Controls.Add(oldBinsTickAll);
                }

                // Shows what has been freed while a removal runs.
                oldBinsProgress = label("", Theme.Accent2);
                oldBinsProgress.Height = D(22);
                oldBinsProgress.Visible = false;
                row.Controls.Add(oldBinsProgress);
            }

            // One line per account, with its own tick box.
            foreach (var a in f.Accounts)
            {
                var line = new Panel { Width = w, Height = D(24), Margin = new Padding(0) };
                var cb = new CheckBox
                {
                    Checked = a.Ticked,
                    AutoSize = false,
                    Location = new Point(D(3), 0),
                    Size = new Size(D(20), D(24)),
                    ForeColor = Theme.Text,
                    FlatStyle = FlatStyle.Flat,
                    Text = "", // ticks only: the text is the label's, so clicking it can't say yes
                    AccessibleName = AccountLine(a),
                };
                var who = new Label
                {
                    Text = AccountLine(a),
                    ForeColor = Theme.Text,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    UseMnemonic = false, // a path may hold '&'
                    Location = new Point(D(24), 0),
                    Size = new Size(w - D(24), D(24)),
                    Tag = a,
                };
                cb.CheckedChanged += delegate
                {
                    a.Ticked = cb.Checked;
                    // Ticking one account re-checks whether all are ticked, so Tick all follows
                    // the boxes. The flag stops that change from pushing its state back down onto
                    // every box.
                    if (!oldBinsSyncing && oldBinsTickAll != null)
                    {
                        oldBinsSyncing = true;
                        oldBinsTickAll.Checked = f.Accounts.All(x => x.Ticked);
                        oldBinsSyncing = false;
                    }
                    UpdateOldBinsButton(f);
                };
                oldBinsBoxes.Add(cb);
                line.Controls.Add(cb);
                line.Controls.Add(who);
                row.Controls.Add(line);
            }

            // Without admin rights, the way to remove is offered only when there are accounts or
            // folders that couldn't be listed.
            if (!Admin && (f.Accounts.Count > 0 || !f.CanList))
            {
                row.Controls.Add(label("Run as Admin to remove these.", Theme.Dim));
                var admin = new GlowButton("Run as Admin", Color.FromArgb(230, 160, 30), Color.FromArgb(240, 100, 50));
                admin.Click += delegate
                {
                    ShowRow(row, g);
                    if (AdminRequested != null) AdminRequested();
                };
                row.Controls.Add(admin);
            }

            // A removal can outlive the list it started from, so a rebuilt row shows it too.
            ShowOldBinsRemoving();

            Selectable(row, g);
            return row;
        }

        /// <summary>Locks the account boxes while a removal runs and frees them when it ends.</summary>
        public void SetOldBinsRemoving(bool on, long total)
        {
            oldBinsRemoving = on;
            // The total is kept only while a removal runs.
            oldBinsRemoveTotal = on ? total : 0;
            ShowOldBinsRemoving();
            // Starts the line at "0 of" the total.
            if (on) SetOldBinsProgress(0);
        }

        /// <summary>What the removal has freed so far.</summary>
        public void SetOldBinsProgress(long freed)
        {
            // There is no line without an admin row, and none outside a removal.
            if (oldBinsProgress == null || !oldBinsRemoving) return;
            oldBinsProgress.Text = "Removing…  " + Theme.Fmt(freed) + " of " + Theme.Fmt(oldBinsRemoveTotal) + " freed";
        }

        void ShowOldBinsRemoving()
        {
            if (oldBinsBtn != null) oldBinsBtn.Text = oldBinsRemoving ? "Removing…" : "Remove…";
            if (oldBinsTickAll != null) oldBinsTickAll.Enabled = !oldBinsRemoving;
            foreach (var cb in oldBinsBoxes) cb.Enabled = !oldBinsRemoving;
            if (oldBinsProgress != null)
            {
                oldBinsProgress.Visible = oldBinsRemoving;
                if (!oldBinsRemoving) oldBinsProgress.Text = "";
            }
            // Locking or freeing the boxes changes whether Remove can be pressed.
            var first = groups.FirstOrDefault(x => x.OldBins != null);
            if (first != null) UpdateOldBinsButton(first.OldBins);
        }

        /// <summary>One account's line: its drive, its size and when its files were deleted.</summary>
        public static string AccountLine(OldBinAccount a)
        {
            // "D:\" becomes "D:" in the line.
            string s = a.Drive.TrimEnd('\\') + "   " + Theme.Fmt(a.Size);
            // Without a summary, the line holds only the drive and the size.
            if (a.Summary != null && a.Summary.Count > 0)
                s += "   deleted "
                    + OldBins.DescribeDates(a.Summary.First, a.Summary.Last)
                    + (a.Summary.MostlyFrom != null ? "   mostly " + a.Summary.MostlyFrom : "");
            return s;
        }

        void UpdateOldBinsButton(OldBinsFound f)
        {
            // Only for an admin, when nothing else runs, with no doubts and at least one account ticked.
            if (oldBinsBtn != null)
                oldBinsBtn.Enabled = Admin && !busy && !oldBinsRemoving && f.Doubts.Count == 0
                    && f.Accounts.Any(a => a.Ticked);
        }

        /// <summary>Whether the Remove button can be pressed.</summary>
        public bool OldBinsRemoveEnabled { get { return oldBinsBtn != null && oldBinsBtn.Enabled; } }

        void Selectable(Control row, CleanGroup g)
        {
            // A row is chosen by clicking anywhere on it; an account's line opens that account.
            EventHandler pick = delegate { SelectRow(row, g); };
            Action<Control> wire = null;
            wire = c =>
            {
                if (c is ButtonBase) return; // a button brings its own row up (ShowRow) and acts
                var acc = c.Tag as OldBinAccount;
                if (acc != null) c.Click += (s, e) => ShowAccount(row, g, acc);
                else c.Click += pick;
                c.Cursor = Cursors.Hand;
                // Nested controls are wired too, so account lines and their labels respond. Only
                // controls present now get wired.
                foreach (Control child in c.Controls) wire(child);
            };
            wire(row);
        }

        /// <summary>Highlights the row and shows its tree in the side pane.</summary>
        void SelectRow(Control row, CleanGroup g)
        {
            // The previous row may have gone with a rebuilt list.
            if (selectedRow != null && !selectedRow.IsDisposed) selectedRow.BackColor = Theme.Panel2;
            selectedRow = row;
            Selected = g;
            row.BackColor = Theme.Select;
            ShowTree(g);
        }

        /// <summary>A row's own button acts on what its row holds, so choosing the row comes with it.</summary>
        void ShowRow(Control row, CleanGroup g)
        {
            // The tree is rebuilt only on a change of row, so pressing a button again doesn't
            // collapse what is open. Refresh paints the pane before the handler runs.
            if (Selected != g) SelectRow(row, g);
            side.Refresh();
        }

        /// <summary>An account's line acts on that account's own tree, however the rows are ordered.</summary>
        void ShowAccount(Control row, CleanGroup g, OldBinAccount a)
        {
            if (Selected != g) SelectRow(row, g);
            int i = g.OldBins.Accounts.IndexOf(a);
            // Entries are built in Accounts order, so an account's index is its node's index. An
            // index past the node count means the account went into the "… and N more" line.
            if (i < 0 || i >= tree.Nodes.Count) return;
            if (!(tree.Nodes[i].Tag is TreeEntry)) return; // "… and N more" holds no account
            tree.Nodes[i].Expand();
            tree.Nodes[i].EnsureVisible();
        }

        void ClearTree()
        {
            selectedRow = null;
            Selected = null;
            tree.Nodes.Clear();
            PaneFor(false);
            SetNote(PickHint);
        }

        /// <summary>Switches the pane between what a row deletes and how to free a tool's space.</summary>
        void PaneFor(bool tool)
        {
            sideTitle.Text = tool ? HowTitle : DeletedTitle;
            tree.Visible = !tool;
            noteBox.Dock = tool ? DockStyle.Fill : DockStyle.Top;
            noteBox.AutoScroll = tool; // a filled box grows, so the window has to scroll it
        }

        void SetNote(string text)
        {
            sideNote.Text = text;
            // A new note starts from its top, not where the last one was scrolled to.
            noteBox.AutoScrollPosition = Point.Empty;
            FitNote();
        }

        /// <summary>The note is as high as the words it holds.</summary>
        void FitNote()
        {
            // The width the note wraps at is the pane less its padding, less a scrollbar when the
            // box scrolls, and never under 50 scaled pixels.
            int limit = Math.Max(D(50), side.ClientSize.Width - side.Padding.Horizontal
                - (noteBox.AutoScroll ? SystemInformation.VerticalScrollBarWidth : 0));
            sideNote.Height = TextRenderer.MeasureText(sideNote.Text, sideNote.Font, new Size(limit, int.MaxValue),
                TextFormatFlags.WordBreak).Height + D(8);
            // A top-docked box is sized to the note. A filled box keeps the pane's height and
            // scrolls instead.
            if (!noteBox.AutoScroll) noteBox.Height = sideNote.Height;
        }

        /// <summary>Fills the side pane for a row: one line per account, a tool's steps, or the folders
        /// Clean would move.</summary>
        void ShowTree(CleanGroup g)
        {
            tree.BeginUpdate();
            tree.Nodes.Clear();

            PaneFor(g.IsTool);

            List<TreeEntry> entries;
            if (g.OldBins != null)
            {
                SetNote("Remove deletes these permanently: they are already in a Recycle Bin."
                    + " Shown by where they were deleted from:");
                // Size -1 leaves the size out of an account's node text, since the line already
                // holds it.
                entries = g.OldBins.Accounts.Select(a => CleanupTree.ForAccount(AccountLine(a), a.Path, -1, a.Records)).ToList();
                if (entries.Count == 0) SetNote("No folders could be listed here.");
            }
            else if (g.IsTool)
            {
                SetNote(g.Item.What + "\n\n"
                    + (g.Item.Steps ?? g.Item.HowToFree)
                    + "\n\nDisk Space Viewer doesn't delete anything here.");
                entries = new List<TreeEntry>();
            }
            else
            {
                SetNote("When this row is ticked, Clean moves these to the Recycle Bin."
                    + " Open a folder to see inside it.");
                entries = CleanupTree.ForSafe(g.Folders, g.Children, g.ChildSizes);
            }

            AddNodes(tree.Nodes, entries);
            // A row's folders all open; accounts open only when there is just one.
            if (tree.Nodes.Count == 1 || g.OldBins == null)
                foreach (TreeNode n in tree.Nodes) n.Expand();
            tree.EndUpdate();
        }

        /// Shows at most 500 entries at one level, so a click can't freeze on a folder with a million
        /// files; the rest are summed up in one line.
        void AddNodes(TreeNodeCollection into, List<TreeEntry> entries)
        {
            int hidden;
            long hiddenBytes;
            // At most 500 entries are added per level; the rest come back as a count and a byte
            // total.
            foreach (var e in CleanupTree.Shown(entries, CleanupTree.MaxPerLevel, out hidden, out hiddenBytes))
            {
                if (e.FromDisk && e.Path != null && IsLink(e.Path)) CleanupTree.MarkLink(e);
                var n = new TreeNode(NodeText(e)) { Tag = e };
                // Only entries with kids or an existing folder on disk get a placeholder, so only
                // those show as openable.
                if (e.Kids.Count > 0 || (e.FromDisk && e.Path != null && Directory.Exists(e.Path)))
                    n.Nodes.Add(new TreeNode("…")); // loaded on open, from Kids, or from disk
                into.Add(n);
            }
            if (hidden > 0)
                into.Add(new TreeNode("… and " + hidden.ToString("N0") + " more"
                    + (hiddenBytes > 0 ? "   " + Theme.Fmt(hiddenBytes) : "")) { ForeColor = Theme.Dim });
        }

        /// The entry's size, when it has one, and its detail.
        static string NodeText(TreeEntry e)
        {
            // A negative size is left out of the node text.
            return e.Name + (e.Size >= 0 ? "   " + Theme.Fmt(e.Size) : "") + (e.Detail != null ? "   " + e.Detail : "");
        }

        static bool IsLink(string path)
        {
            // A path whose attributes can't be read counts as not a link.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        /// <summary>A folder's children are loaded when it is opened, and only its own level.
        /// A folder the scan walked has its listing already; only the rest are read.</summary>
        void Fill(TreeNode n)
        {
            var e = n.Tag as TreeEntry;
            // The single "…" placeholder has no Tag, while "Loading…" and "Can't open" lines carry
            // an empty-string Tag. So a folder that is already loaded, or still loading, is not
            // read again when it is reopened.
            if (e == null || n.Nodes.Count != 1 || n.Nodes[0].Tag != null) return;
            n.Nodes.Clear();
            if (e.Kids.Count > 0 || !e.FromDisk)
            {
                AddNodes(n.Nodes, e.Kids);
                return;
            }

            // Read from the disk on its own thread, so a large folder doesn't hold up the click; the
            // result is dropped if the tree or the selection changed meanwhile.
            n.Nodes.Add(new TreeNode("Loading…") { ForeColor = Theme.Dim, Tag = "" });
            // The selection at the start is kept, so the result can be checked against it later.
            var shown = Selected;
            new Thread(() =>
            {
                List<TreeEntry> kids = null;
                bool tooMany = false;
                try
                {
                    var items = new List<Tuple<string, string, bool, long, bool>>();
                    foreach (var c in new DirectoryInfo(e.Path).EnumerateFileSystemInfos())
                    {
                        // Listing stops at 20000 entries so a huge folder can't hold the thread
                        // and memory for long; a line says more exist.
                        if (items.Count >= CleanupTree.MaxListed) { tooMany = true; break; }
                        var f = c as FileInfo;
                        bool isLink = (c.Attributes & FileAttributes.ReparsePoint) != 0;
                        // A file gives its length and a link gives -1 without being followed. A
                        // folder takes its size from the loaded tree, or -1 when that isn't there.
                        items.Add(Tuple.Create(c.Name, c.FullName, f == null, f != null ? f.Length :
                            isLink ? -1L : FolderSize(c.FullName), isLink));
                    }
                    kids = CleanupTree.FromListing(items);
                }
                catch { }
                // Tree nodes may only be touched on the UI thread, so the result is handed back
                // there.
                MainForm.PostTo(this, () =>
                {
                    // The node was cleared away (its TreeView is then null), another row was
                    // picked, or the node now holds another entry. Any of these means the listing
                    // no longer belongs on screen, so it is dropped.
                    if (n.TreeView != tree || Selected != shown || n.Tag != e) return; // abandoned
                    tree.BeginUpdate();
                    n.Nodes.Clear();
                    if (kids == null) n.Nodes.Add(new TreeNode("Can't open this folder")
                    {
                        ForeColor = Theme.Dim, Tag = "",
                    });
                    else
                    {
                        AddNodes(n.Nodes, kids);
                        if (tooMany) n.Nodes.Add(new TreeNode("… " + CleanupTree.MaxListed.ToString("N0") + "+ items (too many to list)")
                        {
                            ForeColor = Theme.Dim, Tag = "",
                        });
                    }
                    tree.EndUpdate();
                });
            }) { IsBackground = true }.Start();
        }

        long FolderSize(string path)
        {
            // A tree that changes while it is read gives no size.
            try { var n = Root == null ? null : Locate(Root, path); return n == null ? -1 : n.Size; }
            catch (InvalidOperationException) { return -1; }
        }

        static string ToolLabel(KnownTool t)
        {
            switch (t)
            {
                case KnownTool.DiskCleanup: return "Open Disk Cleanup";
                case KnownTool.StorageSettings: return "Open Storage settings";
                case KnownTool.EmptyRecycleBin: return "Empty Recycle Bin";
                case KnownTool.SystemProtection: return "Open System Protection";
                case KnownTool.VirtualMemory: return "Open Performance options";
            }
            return "Open";
        }

        void UpdateTotal()
        {
            // Only ticked safe rows count; tools and the old-bins row free nothing through Clean.
            // The button needs a total above zero, so ticked rows of size 0 alone don't enable it.
            long t = groups.Where(g => !g.IsTool && g.OldBins == null && g.Ticked).Sum(g => g.Size);
            total.Text = t > 0 ? "Selected: " + Theme.Fmt(t) : "";
            cleanBtn.Enabled = !busy && t > 0;
            // The Remove button follows the busy state too.
            var first = groups.FirstOrDefault(x => x.OldBins != null);
            if (first != null) UpdateOldBinsButton(first.OldBins);
        }

        /// <summary>Browsers whose rows are named after them ("Chrome cache", "Edge updates").</summary>
        private static readonly string[] Browsers = { "Chrome", "Edge", "Brave", "Firefox" };

        /// Browser name to the process that means it's running.
        public static readonly Dictionary<string, string> BrowserProcess
            = new Dictionary<string, string>
        {
            { "Chrome", "chrome" },
            { "Edge", "msedge" },
            { "Brave", "brave" },
            { "Firefox", "firefox" },
        };

        /// <summary>Which browser a known location belongs to, from its name's prefix, or null.</summary>
        static string BrowserOf(KnownItem k)
        {
            // The trailing space ties a name to a whole word: "Chrome cache" belongs to Chrome.
            // The names here must match BrowserProcess's keys, because the running list is made of
            // those keys.
            return Browsers.FirstOrDefault(b => k.Name.StartsWith(b + " "));
        }

        /// <summary>Which of the browsers are running right now.</summary>
        public static List<string> RunningBrowsers()
        {
            var open = new List<string>();
            foreach (var b in BrowserProcess)
                try
                {
                    var ps = Process.GetProcessesByName(b.Value);
                    if (ps.Length > 0) open.Add(b.Key);
                    // Each Process holds a handle, so all of them are disposed, not just checked.
                    foreach (var p in ps) p.Dispose();
                }
                catch { }
            return open;
        }

        /// <summary>The node of the tree at a path, or null when the tree doesn't hold it.</summary>
        static Node Locate(Node root, string path)
        {
            // Trailing backslashes are trimmed from both sides, so a root of "C:\" and a path
            // "C:\Users\x" compare as "C:" and "C:\Users\x". The added "\" stops "C:\Win" from
            // matching under "C:\Windows". All comparisons ignore case.
            string top = root.FullPath.TrimEnd('\\');
            string want = path.TrimEnd('\\');
            if (string.Equals(top, want, StringComparison.OrdinalIgnoreCase)) return root;
            if (!want.StartsWith(top + "\\", StringComparison.OrdinalIgnoreCase)) return null;
            var n = root;
            // One child lookup per path segment: "C:\Users\x" walks Users, then x.
            foreach (var part in want.Substring(top.Length + 1).Split('\\'))
            {
                n = n.Children.FirstOrDefault(c => string.Equals(c.Name, part, StringComparison.OrdinalIgnoreCase));
                if (n == null) return null;
            }
            return n;
        }

        /// <summary>The newest write or creation time under a path, and its total size; links are not
        /// followed. A path that can't be read counts as changed just now.</summary>
        public static void Measure(string path, out DateTime newest, out long size)
        {
            // A path that exists neither as a file nor as a folder keeps MinValue and size 0.
            // OldEnough then treats it as old enough.
            newest = DateTime.MinValue;
            size = 0;
            try
            {
                var file = new FileInfo(path);
                if (file.Exists)
                {
                    newest = Later(file);
                    size = file.Length;
                    return;
                }
                var dir = new DirectoryInfo(path);
                if (!dir.Exists) return;
                newest = Later(dir);
                // A linked folder gives its own times but no size, and it is not walked. This
                // keeps a junction from counting another folder's files twice or looping.
                if (IsLink(dir)) return;
                var todo = new Stack<DirectoryInfo>();
                todo.Push(dir);
                while (todo.Count > 0)
                {
                    foreach (var entry in todo.Pop().EnumerateFileSystemInfos())
                    {
                        var when = Later(entry);
                        if (when > newest) newest = when;
                        var f = entry as FileInfo;
                        if (f != null) size += f.Length;
                        else if (!IsLink(entry)) todo.Push((DirectoryInfo)entry);
                    }
                }
            }
            catch
            {
                // A path that can't be read counts as changed just now. OldEnough then says no,
                // and Find skips the entry, so nothing unreadable is offered for cleaning.
                newest = DateTime.MaxValue;
            }
        }

        static bool IsLink(FileSystemInfo e)
        {
            return (e.Attributes & FileAttributes.ReparsePoint) != 0;
        }

        static DateTime Later(FileSystemInfo e)
        {
            // Creation time can be the later one: a copied file keeps its old write time but gets
            // a new creation time. Taking the later of the two keeps a fresh copy from looking
            // old.
            return e.LastWriteTime > e.CreationTime ? e.LastWriteTime : e.CreationTime;
        }

        /// <summary>True when nothing under the path changed in the last given number of days.</summary>
        public static bool OldEnough(string path, int days, DateTime now)
        {
            // Zero or negative days means no age rule, so the disk isn't read at all.
            if (days <= 0) return true;
            DateTime newest;
            long size;
            Measure(path, out newest, out size);
            // With days = 30, something last touched exactly 30 days before now counts as old
            // enough; 29 days ago doesn't.
            return newest <= now.AddDays(-days);
        }

        public static long SizeOnDisk(string path)
        {
            DateTime newest;
            long size;
            Measure(path, out newest, out size);
            return size;
        }

        /// <summary>Groups what the known places hold: safe caches under the profile's AppData\Local,
        /// Windows' own items in the Windows folder and at the drive's root, and big files a tool frees.</summary>
        public static List<CleanGroup> Find(Node root, IEnumerable<BigFile> files, KnownPlaces p, DateTime now)
        {
            var byName = new Dictionary<string, CleanGroup>();
            Func<KnownItem, CleanGroup> groupFor = k =>
            {
                CleanGroup found;
                if (!byName.TryGetValue(k.Name, out found))
                {
                    // Rows are keyed by the known item's name, so several folders matching one
                    // item share one row. Its first tick comes from the item's level.
                    found = new CleanGroup { Item = k, Ticked = k.Level == KnownLevel.Safe };
                    byName[k.Name] = found;
                }
                return found;
            };

            if (root != null)
            {
                var local = Locate(root, Path.Combine(p.CurrentProfile, "AppData\\Local"));
                if (local != null)
                {
                    // A matched safe folder is not walked further. A known place nested inside it
                    // therefore can't be counted a second time.
                    var todo = new Stack<Node>(local.Children);
                    while (todo.Count > 0)
                    {
                        var node = todo.Pop();
                        var item = KnownItems.Match(node.FullPath, p);
                        // A folder that matches nothing, or matches a place that isn't Safe, may
                        // still hold a safe place deeper down, so its children are searched.
                        if (item == null || item.Level != KnownLevel.Safe)
                        {
                            foreach (var child in node.Children) todo.Push(child);
                            continue;
                        }

                        var group = groupFor(item);
                        group.Folders.Add(node.FullPath);
                        List<FileSystemInfo> entries;
                        // A folder that can't be listed still joins the row's Folders, just with
                        // no children.
                        try { entries = QuietRecycle.TopLevelEntries(node.FullPath); }
                        catch { entries = new List<FileSystemInfo>(); }

                        // For an item with an age rule, each top-level entry is judged on its own.
                        // Only entries untouched for MinAgeDays are listed and counted; newer ones
                        // stay out of both.
                        if (item.MinAgeDays > 0)
                        {
                            // Only what has been left alone long enough.
                            foreach (var entry in entries)
                            {
                                DateTime newest;
                                long size;
                                Measure(entry.FullName, out newest, out size);
                                if (newest > now.AddDays(-item.MinAgeDays)) continue;
                                group.Children.Add(entry.FullName);
                                group.ChildSizes[entry.FullName] = size;
                                group.Size += size;
                            }
                        }
                        else
                        {
                            // Sizes of folders come from the scan; files are read directly.
                            var scanned = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                            foreach (var child in node.Children) scanned[child.Name] = child.Size;
                            foreach (var entry in entries)
                            {
                                var file = entry as FileInfo;
                                long size;
                                if (file != null) size = file.Length;
                                else if (!scanned.TryGetValue(entry.Name, out size)) size = 0;
                                group.Children.Add(entry.FullName);
                                group.ChildSizes[entry.FullName] = size;
                            }
                            // The row's size is the scan's total for the whole folder, not the sum
                            // of ChildSizes, so the two can differ.
                            group.Size += node.Size;
                        }
                    }
                }

                // Windows' own items: in the Windows folder, and at the root when the tree is a whole drive.
                var candidates = new List<Node>();
                var windows = Locate(root, p.WindowsDir);
                if (windows != null) candidates.AddRange(windows.Children);
                // The drive's root folders are looked at only when the tree is the whole drive.
                // For example, a root of "C:\" gives drive "C:\", so both trimmed forms are "C:"
                // and they match.
                string drive = Path.GetPathRoot(root.FullPath);
                if (!string.IsNullOrEmpty(drive)
                    && string.Equals(root.FullPath.TrimEnd('\\'), drive.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    candidates.AddRange(root.Children);

                foreach (var node in candidates)
                {
                    var item = KnownItems.Match(node.FullPath, p);
                    if (item == null || item.Level != KnownLevel.None || item.Tool == KnownTool.None) continue;
                    // Only a node whose own name is the pattern's last segment counts.
                    if (!string.Equals(item.Pattern.Split('\\').Last(), node.Name, StringComparison.OrdinalIgnoreCase)) continue;

                    long size = node.Size;
                    if (item.Tool == KnownTool.EmptyRecycleBin)
                    {
                        // Only the current account's own bin.
                        var mine = p.CurrentSid == null ? null
                            : node.Children.FirstOrDefault(c => string.Equals(c.Name, p.CurrentSid, StringComparison.OrdinalIgnoreCase));
                        size = mine == null ? 0 : mine.Size;
                        // An empty own bin gets no row.
                        if (size == 0) continue;
                    }
                    var group = groupFor(item);
                    group.Folders.Add(node.FullPath);
                    group.Size += size;
                }
            }

            // Big files are matched only against Windows' own tool items, by file name.
            if (files != null)
            {
                foreach (var file in files)
                {
                    var item = KnownItems.Match(file.Path, p);
                    if (item == null || item.Level != KnownLevel.None || item.Tool == KnownTool.None) continue;
                    if (!string.Equals(item.Pattern.Split('\\').Last(), Path.GetFileName(file.Path), StringComparison.OrdinalIgnoreCase)) continue;
                    var group = groupFor(item);
                    group.Folders.Add(file.Path);
                    group.Size += file.Size;
                }
            }

            // Groups with nothing to show are dropped. A group with children but size 0 stays, so
            // its listing can still be seen.
            return byName.Values.Where(x => x.Size > 0 || x.Children.Count > 0).ToList();
        }
    }
}
