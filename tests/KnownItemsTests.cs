/*
 * Checks KnownItems matching against one fixed set of places: each item's sample path matches that
 * item alone, narrower patterns beat broader ones, a file pattern must fill its whole path
 * segment, and one folder maps to a different item off the system drive.
 */
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class KnownItemsTests
    {
        /// <summary>
        /// Shared with CleanupRulesTests, which passes it to CleanupPanel.Find.
        /// </summary>
        internal static readonly KnownPlaces Places = new KnownPlaces
        {
            SystemDrive = @"C:\", WindowsDir = @"C:\Windows", UsersDir = @"C:\Users", ProgramData = @"C:\ProgramData",
            CurrentProfile = @"C:\Users\ann", CurrentSid = "S-1-5-21-1-2-3-1001",
        };

        const string Local = @"C:\Users\ann\AppData\Local\";

        [Fact]
        public void EachItemsSampleMatchesThatItemWithoutATie()
        {
            foreach (var item in KnownItems.All)
            {
                var path = KnownItems.SamplePath(item, Places, "ann");
                Assert.Same(item, KnownItems.Match(path, Places));
                Assert.Null(KnownItems.FindTie(path, Places));
            }
        }

        [Fact]
        public void InsideAProfileTheNarrowerPatternWins()
        {
            // The lower-case path still matches, so matching ignores case.
            Assert.Equal("Chrome web cache", KnownItems.Match(Local + @"google\chrome\User Data\Default\Cache\f_01", Places).Name);
            Assert.Equal("Chrome profile", KnownItems.Match(Local + @"Google\Chrome\User Data\Default\Preferences", Places).Name);
            Assert.Equal("Windows error reports", KnownItems.Match(Local + @"Microsoft\Windows\WER", Places).Name);
            Assert.Equal("App data", KnownItems.Match(Local + "SomeApp", Places).Name);
            // The profile's local folder itself, with nothing below it, matches no item.
            Assert.Null(KnownItems.Match(@"C:\Users\ann\AppData\Local", Places));
        }

        [Fact]
        public void AnOstPatternMatchesWithinItsOwnSegment()
        {
            Assert.Equal("Outlook offline mail", KnownItems.Match(Local + @"Microsoft\Outlook\mail.ost", Places).Name);
            // A suffix after the extension breaks the segment match, so the broader item is
            // chosen.
            Assert.Equal("Windows and Office data", KnownItems.Match(Local + @"Microsoft\Outlook\mail.ost.bak", Places).Name);
        }

        [Fact]
        public void WindowsOldIsDiskCleanupsOnlyOnTheSystemDrive()
        {
            // On the system drive the item points to a tool and has no level.
            var system = KnownItems.Match(@"C:\Windows.old", Places);
            Assert.Equal(KnownTool.DiskCleanup, system.Tool);
            Assert.Equal(KnownLevel.None, system.Level);
            var other = KnownItems.Match(@"D:\Windows.old\Users", Places);
            Assert.Equal("Old Windows copy", other.Name);
            Assert.Equal(KnownTool.None, other.Tool);
        }
    }
}
