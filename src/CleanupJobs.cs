using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DiskSpaceViewer
{
    // The Clean up view's work: the look that fills it, and what its buttons ask for. Slow work
    // runs on its own thread and reaches the panel only through MainForm.PostTo.
    internal sealed class CleanupJobs
    {
        /// <summary>How long the account lookups together may take, in milliseconds.</summary>
        const int LookupBudgetMs = 4000;
        /// <summary>Windows' answer when the user says no to the elevation question.</summary>
        const int ErrorCancelled = 1223;

        readonly Form owner;
        readonly CleanupPanel panel;
        readonly Action rescan;
        /// <summary>The last scan's biggest files; the tree itself is the panel's Root.</summary>
        public List<BigFile> BigFiles = new List<BigFile>();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string rootPath, uint flags);

        public CleanupJobs(Form owner, CleanupPanel panel, Action rescan)
        {
            this.owner = owner;
            this.panel = panel;
            this.rescan = rescan;
            panel.Admin = OldBins.IsElevated();
            panel.CleanRequested += Clean;
            panel.ToolRequested += RunTool;
            panel.OldBinsRemoveRequested += RemoveOldBins;
            panel.AdminRequested += RunAsAdmin;
        }

        void Post(Action a) { MainForm.PostTo(panel, a); }

        void Stage(string text) { Post(() => panel.SetStage(text)); }

        /// <summary>
        /// Fills the panel from the last scan (null before any), the running browsers and the old
        /// accounts' bins. A stage that fails leaves its rows out and the look goes on.
        /// </summary>
        public void Look()
        {
            var root = panel.Root;
            var bigFiles = BigFiles;
            panel.ShowLooking();
            new Thread(() =>
            {
                var groups = new List<CleanGroup>();
                try { groups = CleanupPanel.Find(root, bigFiles, KnownPlaces.ForThisPC(), DateTime.Now); }
                catch (Exception) { }
                Stage("Checking which browsers are open…");
                var browsers = CleanupPanel.RunningBrowsers();
                Stage("Looking for Recycle Bins left by other accounts…");
                var found = FindOldBins();
                if (found.Accounts.Count > 0 || !found.CanList || found.Doubts.Count > 0)
                    groups.Add(new CleanGroup
                    {
                        Item = new KnownItem
                        {
                            Name = "Old accounts' Recycle Bins",
                            What = "Files that accounts no longer on this PC deleted. They stay in those accounts' Recycle Bins, where nobody can restore them.",
                        },
                        OldBins = found,
                        Size = found.Total,
                    });
                Post(() => panel.SetGroups(groups, browsers));
            }) { IsBackground = true }.Start();
        }

        /// <summary>Looks again while the view is open, unless a look or an action is running.</summary>
        public void LookIfOpen()
        {
            if (panel.Visible && !panel.Looking && !panel.Busy) Look();
        }

        static OldBinsFound FindOldBins()
        {
            try
            {
                var roots = OldBins.FixedRoots();
                var facts = OldBins.GatherFacts(roots);
                var sids = new List<string>();
                foreach (var root in roots)
                {
                    try { sids.AddRange(Directory.GetDirectories(Path.Combine(root, "$Recycle.Bin")).Select(Path.GetFileName).Where(OldBins.IsUserSidName)); }
                    catch (IOException) { }                  // no Recycle Bin on this drive
                    catch (UnauthorizedAccessException) { }
                }
                return OldBins.FindOldBins(roots, facts, OldBins.LookupAll(sids, LookupBudgetMs));
            }
            catch (Exception ex)
            {
                var failed = new OldBinsFound();
                failed.Doubts.Add("Couldn't look for them: " + ex.Message);
                return failed;
            }
        }

        /// <summary>
        /// Each listed item goes to the Recycle Bin on its own. An item under an age rule is
        /// checked again first, and one on a drive with no Recycle Bin is left alone rather than
        /// deleted for good.
        /// </summary>
        void Clean(List<CleanGroup> groups)
        {
            IntPtr handle = owner.Handle;
            panel.SetBusy(true);
            new Thread(() =>
            {
                var noBin = QuietRecycle.NoRecycleBinForMany();
                int all = groups.Sum(g => g.Children.Count), done = 0, moved = 0, inUse = 0, noBinLeft = 0;
                long freed = 0;
                foreach (var g in groups)
                    foreach (var path in g.Children)
                    {
                        done++;
                        Post(() => panel.SetProgress("Moving to the Recycle Bin…  " + done + " of " + all));
                        if (g.Item.MinAgeDays > 0 && !CleanupPanel.OldEnough(path, g.Item.MinAgeDays, DateTime.Now)) continue;
                        if (noBin(path)) { noBinLeft++; continue; }
                        if (!QuietRecycle.RecycleOne(handle, path)) { inUse++; continue; }
                        moved++;
                        long size;
                        if (g.ChildSizes.TryGetValue(path, out size) && size > 0) freed += size;
                    }
                string text = "Moved " + moved + (moved == 1 ? " item" : " items") + " (" + Theme.Fmt(freed) + ") to the Recycle Bin."
                    + (inUse > 0 ? " " + inUse + " in use, left in place." : "")
                    + (noBinLeft > 0 ? " " + noBinLeft + " left alone: their drive has no Recycle Bin." : "");
                Post(() =>
                {
                    panel.SetBusy(false);
                    panel.SetProgress(text);
                    rescan();
                });
            }) { IsBackground = true }.Start();
        }

        void RunTool(KnownTool tool)
        {
            try
            {
                switch (tool)
                {
                    case KnownTool.DiskCleanup:
                        // Elevated: the row's steps tell the user to say Yes to Windows' question.
                        Start(new ProcessStartInfo("cleanmgr.exe", "/d " + MainForm.SystemDrive().TrimEnd('\\')) { Verb = "runas" });
                        break;
                    case KnownTool.StorageSettings: Start(new ProcessStartInfo("ms-settings:storagesense")); break;
                    case KnownTool.EmptyRecycleBin: SHEmptyRecycleBin(owner.Handle, null, 0); break;   // Windows asks to confirm
                    case KnownTool.SystemProtection: Start(new ProcessStartInfo("SystemPropertiesProtection.exe")); break;
                    case KnownTool.VirtualMemory: Start(new ProcessStartInfo("SystemPropertiesPerformance.exe")); break;
                }
            }
            catch (Exception ex)
            {
                ThemedDialog.Info(owner, "Clean up", "Couldn't open Windows' tool", ex.Message, "warning");
            }
        }

        static void Start(ProcessStartInfo psi)
        {
            psi.UseShellExecute = true;
            using (Process.Start(psi)) { }
        }

        /// <summary>
        /// Asks first, since the files go for good; then removes each account's folder against
        /// fresh facts, and reports what came of it before looking again.
        /// </summary>
        void RemoveOldBins(List<OldBinAccount> accounts)
        {
            long total = accounts.Sum(a => a.Size);
            if (ThemedDialog.Ask(owner, "Remove", "Remove these deleted files for good?",
                    Theme.Fmt(total) + " from " + accounts.Count + (accounts.Count == 1 ? " account" : " accounts")
                    + " no longer on this PC. They are already in a Recycle Bin, so they can't be restored afterwards.",
                    null, "warning", new[] { "Cancel", "Remove for good" }, 0, 0) != 1)
                return;
            panel.SetOldBinsRemoving(true, total);
            new Thread(() =>
            {
                var sum = new RemoveReport();
                var messages = new List<string>();
                try
                {
                    var roots = OldBins.FixedRoots();
                    var facts = OldBins.GatherFacts(roots);
                    var lookup = OldBins.LookupAll(accounts.Select(a => a.Sid), LookupBudgetMs);
                    foreach (var a in accounts)
                    {
                        long before = sum.Freed;
                        try
                        {
                            var r = OldBins.RemoveAccountBin(a.Path, roots, facts, lookup,
                                freed => Post(() => panel.SetOldBinsProgress(before + freed)));
                            sum.Freed += r.Freed; sum.Removed += r.Removed; sum.Denied += r.Denied;
                            sum.DeniedBytes += r.DeniedBytes; sum.Other += r.Other; sum.FolderLeft |= r.FolderLeft;
                        }
                        catch (InvalidOperationException ex) { messages.Add(ex.Message); }
                    }
                }
                catch (Exception ex) { messages.Add("Couldn't check the accounts again: " + ex.Message); }
                string text = "Freed " + Theme.Fmt(sum.Freed) + ", " + sum.Removed + " removed."
                    + (sum.Denied > 0 ? "\n" + sum.Denied + " refused by Windows (" + Theme.Fmt(sum.DeniedBytes) + ")." : "")
                    + (sum.Other > 0 ? "\n" + sum.Other + " couldn't be removed for other reasons." : "")
                    + (sum.FolderLeft ? "\nAn account's folder itself was left in place." : "")
                    + (messages.Count > 0 ? "\n\n" + string.Join("\n", messages) : "");
                Post(() =>
                {
                    panel.SetOldBinsRemoving(false, 0);
                    ThemedDialog.Info(owner, "Remove", "Old accounts' Recycle Bins", text, messages.Count > 0 ? "warning" : "success");
                    Look();
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>Starts the program again as an administrator and closes this window; refused, this window stays.</summary>
        void RunAsAdmin()
        {
            try
            {
                Start(new ProcessStartInfo(Application.ExecutablePath) { Verb = "runas" });
                owner.Close();
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled) { }
            catch (Exception ex)
            {
                ThemedDialog.Info(owner, "Run as Admin", "Couldn't start as an administrator", ex.Message, "warning");
            }
        }
    }
}
