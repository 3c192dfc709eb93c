/*
 * Hosts a CleanupPanel in a shown form and finds its inner controls by walking the whole control
 * tree, then checks the selected total, which rows get ticked, and what the clean and remove
 * events carry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class CleanupPanelTests
    {
        /// <summary>
        /// Depth-first: each child is yielded before its own descendants, so Single finds a control
        /// however deeply the panel nests it.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var below in All(child)) yield return below;
            }
        }

        /// <summary>
        /// A row at the Safe level with one child path under a user's local app data folder.
        /// </summary>
        static CleanGroup Safe(string name, long size, bool ticked)
        {
            var g = new CleanGroup { Item = new KnownItem { Name = name, Level = KnownLevel.Safe, What = "" }, Size = size, Ticked = ticked };
            g.Children.Add(@"C:\Users\ann\AppData\Local\" + name + @"\x");
            return g;
        }

        static OldBinAccount Account(string sid)
        {
            return new OldBinAccount { Drive = @"D:\", Sid = sid, Path = @"D:\$Recycle.Bin\" + sid, Size = 100 };
        }

        [Fact]
        public void TickingChangesTheTotalAndCleanTakesTheTickedRowsOnly()
        {
            using (var form = new Form { Width = 900, Height = 700 })
            {
                var panel = new CleanupPanel { Dock = DockStyle.Fill };
                form.Controls.Add(panel);
                form.Show();
                var temp = Safe("Temporary files", 1000, true);
                var dumps = Safe("Crash dumps", 500, false);
                var chrome = Safe("Chrome web cache", 300, true);
                var tool = new CleanGroup { Item = new KnownItem { Name = "Windows component store", What = "", Tool = KnownTool.DiskCleanup }, Size = 700 };
                // The second argument names what is open; the third row belongs to it, so
                // SetGroups clears its tick although it was built ticked.
                panel.SetGroups(new List<CleanGroup> { temp, dumps, chrome, tool }, new[] { "Chrome" });

                Assert.False(chrome.Ticked);   // its browser is open
                var total = All(panel).OfType<Label>().Single(l => l.Text.StartsWith("Selected:"));
                // Only the first row counts: the second was built unticked, the third was just
                // cleared, and the tool row's 700 is not included.
                Assert.Equal("Selected: 1000 B", total.Text);
                All(panel).OfType<CheckBox>().Single(c => c.Text == "Crash dumps").Checked = true;
                All(panel).OfType<CheckBox>().Single(c => c.Text == "Temporary files").Checked = false;
                // After the two ticks flip, only the 500 of the crash-dump row is selected.
                Assert.Equal("Selected: 500 B", total.Text);

                List<CleanGroup> asked = null;
                panel.CleanRequested += g => asked = g;
                All(panel).OfType<GlowButton>().Single(b => b.Text == "Move to Recycle Bin").PerformClick();
                // Only the ticked row goes out in the event.
                Assert.Equal(new[] { dumps }, asked);
            }
        }

        [Fact]
        public void RemoveIsOnOnlyForAnAdministratorWithATickedAccountAndNoDoubts()
        {
            using (var form = new Form { Width = 900, Height = 700 })
            {
                var panel = new CleanupPanel { Dock = DockStyle.Fill, Admin = true };
                form.Controls.Add(panel);
                form.Show();
                var found = new OldBinsFound();
                found.Accounts.Add(Account("S-1-5-21-1-2-3-1001"));
                found.Accounts.Add(Account("S-1-5-21-1-2-3-1002"));
                var row = new CleanGroup { Item = new KnownItem { Name = "Old bins", What = "" }, OldBins = found, Size = found.Total };
                panel.SetGroups(new List<CleanGroup> { row }, null);

                // Both accounts start unticked, so Remove is off even for an administrator.
                Assert.False(panel.OldBinsRemoveEnabled);
                ((CheckBox)All(panel).Single(c => c.Name == "tickAll")).Checked = true;
                Assert.All(found.Accounts, a => Assert.True(a.Ticked));
                Assert.True(panel.OldBinsRemoveEnabled);
                List<OldBinAccount> asked = null;
                panel.OldBinsRemoveRequested += a => asked = a;
                All(panel).OfType<GlowButton>().Single(b => b.Text == "Remove…").PerformClick();
                // Every ticked account goes out, in the order found.
                Assert.Equal(found.Accounts, asked);

                // A doubt turns Remove off and takes the tick-all box away, though the accounts
                // are still ticked.
                found.Doubts.Add("Another Windows install was found.");
                panel.SetGroups(new List<CleanGroup> { row }, null);
                Assert.False(panel.OldBinsRemoveEnabled);
                Assert.DoesNotContain(All(panel), c => c.Name == "tickAll");

                found.Doubts.Clear();
                // With no doubts but no administrator, Remove stays off and a Run as Admin button
                // is shown instead.
                panel.Admin = false;
                panel.SetGroups(new List<CleanGroup> { row }, null);
                Assert.False(panel.OldBinsRemoveEnabled);
                Assert.Contains(All(panel).OfType<GlowButton>(), b => b.Text == "Run as Admin");
            }
        }
    }
}
