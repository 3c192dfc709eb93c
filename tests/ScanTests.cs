/*
 * Builds a small real folder tree in a fresh temp directory, then checks MainForm.Scan against it:
 * sizes and file counts are rolled up into parent nodes, the largest files are listed, a symbolic
 * link is skipped, and a cancelled scan or a missing root gives a null result with a reason.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class ScanTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own uniquely named
        /// tree, and Dispose removes it afterwards.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dsv-scan-" + Guid.NewGuid().ToString("N"));

        public ScanTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "a", "a1"));
            Directory.CreateDirectory(Path.Combine(dir, "b"));
            // The sizes make every total distinct: a holds 3000 + 1000 = 4000, and the root holds
            // 4000 + 2000 + 700 = 6700.
            File.WriteAllBytes(Path.Combine(dir, "a", "big.bin"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(dir, "a", "a1", "x.dat"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(dir, "b", "y.txt"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(dir, "loose.log"), new byte[700]);
            // A linked folder: its target must not be counted twice.
            using (var ln = Process.Start("ln", "-s \"" + Path.Combine(dir, "a") + "\" \"" + Path.Combine(dir, "link") + "\""))
                ln.WaitForExit();
        }

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void TheFileByFileScanAddsFoldersIntoTheirParentsAndLeavesLinksOut()
        {
            var root = new Node { Name = dir, FullPath = dir };
            string why;
            // The cancel check always answers false and the progress callback does nothing, so the
            // scan runs to the end.
            var result = MainForm.Scan(root, () => false, delegate { }, out why);

            Assert.NotNull(why);   // the fast route gave way
            // Only a and b appear: the link never becomes a child, and loose.log counts toward the
            // root without becoming a node of its own.
            Assert.Equal(new[] { "a", "b" }, root.Children.Select(c => c.Name).OrderBy(n => n));
            var a = root.Children.Single(c => c.Name == "a");
            Assert.Equal(4000, a.Size);
            Assert.Equal(2, a.FileCount);
            Assert.Same(root, a.Parent);
            Assert.Equal(1000, a.Children.Single().Size);
            Assert.Equal(6700, root.Size);
            Assert.Equal(4, root.FileCount);
            Assert.Equal(4, result.Files);
            // Top lists all four files, largest first.
            Assert.Equal(new long[] { 3000, 2000, 1000, 700 }, result.Top.Select(f => f.Size));
            Assert.Equal(Path.Combine(dir, "a", "big.bin"), result.Top[0].Path);
        }

        [Fact]
        public void AStoppedScanEndsWithoutAResult()
        {
            string why;
            Assert.Null(MainForm.Scan(new Node { Name = dir, FullPath = dir }, () => true, delegate { }, out why));
            Assert.Equal("cancelled", why);
        }

        [Fact]
        public void AMissingFolderSaysWhy()
        {
            string why;
            var missing = Path.Combine(dir, "nope");
            Assert.Null(MainForm.Scan(new Node { Name = missing, FullPath = missing }, () => false, delegate { }, out why));
            Assert.Contains("doesn't exist", why);
        }
    }
}
