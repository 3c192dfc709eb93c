using System.Linq;
using System.Windows.Forms;
using Xunit;

// Controls are made on one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskSpaceViewer.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheWindowHoldsTheMapWithItsMessageAndTheCleanUpPanel()
        {
            using (var form = new MainForm())
            {
                var map = form.Controls.OfType<TreemapView>().Single();
                Assert.Null(map.Folder);   // no folder: the map shows its message
                Assert.Single(form.Controls.OfType<CleanupPanel>());
            }
        }
    }
}
