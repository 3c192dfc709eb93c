/*
 * Checks the static rules behind the cleanup panel: grouping scanned folders into known-item rows,
 * judging whether a path has been left alone long enough, and building the trees shown under a row
 * from folder lists or bin records, cut off after a set number of entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class CleanupRulesTests
    {
        static Node Folder(Node parent, string name, long size)
        {
            // TrimEnd stops a root such as C:\ from doubling its backslash.
            var n = new Node { Name = name, FullPath = parent.FullPath.TrimEnd('\\') + "\\" + name, Parent = parent, Size = size };
            parent.Children.Add(n);
            return n;
        }

        [Fact]
        public void TheWindowsFoldersToolItemsGetOneRowPerKnownItem()
        {
            var root = new Node { Name = @"C:\", FullPath = @"C:\" };
            var windows = Folder(root, "Windows", 0);
            // Two folders differing only in case both land in the one temporary-files row, 100 +
            // 20 = 120.
            Folder(windows, "Temp", 100);
            Folder(windows, "TEMP", 20);
            Folder(windows, "WinSxS", 200);
            // This empty folder and the next one yield no row.
            Folder(windows, "SoftwareDistribution", 0);
            Folder(windows, "Fonts", 50);

            // Ordered by size so the 120 row comes before the 200 one.
            var rows = CleanupPanel.Find(root, null, KnownItemsTests.Places, DateTime.Now).OrderBy(g => g.Size).ToList();

            Assert.Equal(new[] { "Windows temporary files", "Windows component store" }, rows.Select(g => g.Item.Name));
            Assert.All(rows, g => Assert.True(g.IsTool));
            Assert.Equal(120, rows[0].Size);
            Assert.Equal(new[] { @"C:\Windows\Temp", @"C:\Windows\TEMP" }, rows[0].Folders);
            Assert.Equal(200, rows[1].Size);
        }

        [Fact]
        public void OnlyWhatWasLeftAloneLongEnoughIsOldEnough()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dsv-age-" + Guid.NewGuid().ToString("N"));
            var now = DateTime.Now;
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "sub"));
                var file = Path.Combine(dir, "sub", "old.tmp");
                File.WriteAllText(file, "x");
                // Write and creation times of the file and both folders are all set ten days back.
                foreach (var p in new[] { file, Path.Combine(dir, "sub"), dir })
                {
                    File.SetLastWriteTime(p, now.AddDays(-10));
                    File.SetCreationTime(p, now.AddDays(-10));
                }
                // Ten days old passes a limit of 7 and of exactly 10, and fails 11.
                Assert.True(CleanupPanel.OldEnough(dir, 7, now));
                Assert.True(CleanupPanel.OldEnough(file, 10, now));
                Assert.False(CleanupPanel.OldEnough(dir, 11, now));

                // Anything newer beneath it makes the whole folder new.
                File.WriteAllText(Path.Combine(dir, "sub", "new.tmp"), "y");
                File.SetLastWriteTime(Path.Combine(dir, "sub"), now.AddDays(-10));
                File.SetLastWriteTime(dir, now.AddDays(-10));
                Assert.False(CleanupPanel.OldEnough(dir, 7, now));
                // A limit of 0 days accepts anything, and a path that does not exist counts as old
                // enough.
                Assert.True(CleanupPanel.OldEnough(dir, 0, now));
                Assert.True(CleanupPanel.OldEnough(Path.Combine(dir, "gone"), 7, now));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ASafeRowsTreeFilesChildrenUnderTheirFolders()
        {
            // Children are listed out of order and come back sorted by name; the folder with no
            // children gives no root, the child without a known size shows -1, and the folder's
            // 100 counts only known sizes.
            var roots = CleanupTree.ForSafe(new[] { "/p/Cache", "/p/Empty" }, new[] { "/p/Cache/b", "/p/Cache/a" },
                new Dictionary<string, long> { { "/p/Cache/a", 100 } });
            var cache = Assert.Single(roots);
            Assert.Equal(100, cache.Size);
            Assert.Equal(new[] { "a", "b" }, cache.Kids.Select(k => k.Name));
            Assert.Equal(-1, cache.Kids[1].Size);
            Assert.True(cache.Kids[0].FromDisk);
        }

        [Fact]
        public void DeletedRecordsSumIntoTheirFoldersWithAShareAsOneRoot()
        {
            var when = new DateTime(2026, 3, 4);
            // Paths differing only in case merge under one drive root, a share becomes a single
            // root, the null record is skipped, and the -1 size adds nothing to its folder's 100.
            var roots = CleanupTree.FromRecords(new[]
            {
                new BinRecord { OriginalPath = @"C:\Users\x\a.txt", Size = 100, Deleted = when },
                new BinRecord { OriginalPath = @"c:\users\x\b.txt", Size = -1, Deleted = when },
                new BinRecord { OriginalPath = @"\\host\share\d\c.txt", Size = 300, Deleted = when },
                null,
            });
            Assert.Equal(new[] { @"\\host\share\", @"C:\" }, roots.Select(r => r.Name));
            Assert.Equal(300, roots[0].Size);
            var x = roots[1].Kids.Single().Kids.Single();
            Assert.Equal(100, x.Size);
            Assert.Equal(new[] { "a.txt", "b.txt" }, x.Kids.Select(k => k.Name));
            Assert.Equal("deleted 4 Mar 2026", x.Kids[0].Detail);
        }

        [Fact]
        public void OnlyTheFirstEntriesAreShownAndTheRestCounted()
        {
            // 25 entries, the last of unknown size: 20 are shown, and the 5 left over sum to 4 ×
            // 10 = 40 because -1 adds nothing.
            var entries = Enumerable.Range(0, 25).Select(i => new TreeEntry { Name = "e" + i, Size = i == 24 ? -1 : 10 }).ToList();
            int more;
            long moreSize;
            var shown = CleanupTree.Shown(entries, 20, out more, out moreSize);
            Assert.Equal(20, shown.Count);
            Assert.Equal(5, more);
            Assert.Equal(40, moreSize);
        }
    }
}
