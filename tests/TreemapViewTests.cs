/*
 * Drives a TreemapView without showing it: it calls the protected paint and click handlers through
 * reflection, reads the private list of placed tiles, and checks that clicking a folder's tile, or
 * the tile for that folder's loose files, raises FolderClicked with that folder.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class TreemapViewTests
    {
        /// <summary>
        /// Looks up the protected Control method by name and invokes it on the control, so the
        /// view's own overrides of the paint and click handlers run.
        /// </summary>
        static object Call(Control c, string method, object e)
        {
            return typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new[] { e });
        }

        [Fact]
        public void ClickingAFolderTileOrItsOtherFilesOpensThatFolder()
        {
            var root = new Node { Name = "root", FullPath = "/r", Size = 1000 };
            // a is 600 but its only child a1 is 200, which leaves 400 of a's own files to be drawn
            // as a loose tile.
            var a = new Node { Name = "a", FullPath = "/r/a", Size = 600, Parent = root };
            var a1 = new Node { Name = "a1", FullPath = "/r/a/a1", Size = 200, Parent = a };
            var b = new Node { Name = "b", FullPath = "/r/b", Size = 400, Parent = root };
            a.Children.Add(a1);
            root.Children.Add(a);
            root.Children.Add(b);

            using (var map = new TreemapView { Size = new Size(800, 600) })
            using (var bmp = new Bitmap(800, 600))
            using (var g = Graphics.FromImage(bmp))
            {
                var clicked = new List<Node>();
                map.FolderClicked += n => clicked.Add(n);
                map.SetFolder(root, new List<FileRow>());
                // Painting into an offscreen 800 by 600 bitmap comes before reading placed, so the
                // tiles have their rectangles.
                Call(map, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, 800, 600)));

                var placed = (List<MapItem>)typeof(TreemapView).GetField("placed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
                var bTile = placed.Single(t => t.Node == b && !t.IsLoose);
                var loose = placed.Single(t => t.IsLoose && t.Path == a.FullPath);
                foreach (var tile in new[] { bTile, loose })
                {
                    // Clicks the centre of each tile, truncated to whole pixels; b is clicked
                    // first, so the expected order is b, then a.
                    var at = new Point((int)(tile.Rect.X + tile.Rect.Width / 2), (int)(tile.Rect.Y + tile.Rect.Height / 2));
                    Call(map, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));
                }
                Assert.Equal(new[] { b, a }, clicked);
            }
        }
    }
}
