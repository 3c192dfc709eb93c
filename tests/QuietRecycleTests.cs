/*
 * Checks QuietRecycle's pure decisions: which looked-up values turn the bin off, which paths have
 * no bin, how drive questions are cached, and the string handed to the shell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class QuietRecycleTests
    {
        [Fact]
        public void TheBinIsOffByItsOwnSwitchAZeroSizeOrEitherPolicy()
        {
            // Any one of the four, holding an int in its off state, turns the bin off; only ints
            // count, so strings and a long never do.
            Assert.True(QuietRecycle.SaysOff(1, null, null, null));
            Assert.True(QuietRecycle.SaysOff(null, 0, null, null));
            Assert.True(QuietRecycle.SaysOff(null, null, 2, null));
            Assert.True(QuietRecycle.SaysOff(null, null, null, 1));
            Assert.False(QuietRecycle.SaysOff(0, 10, 0, 0));
            Assert.False(QuietRecycle.SaysOff(null, null, null, null));
            Assert.False(QuietRecycle.SaysOff("1", "0", "1", 1L));   // other types never turn it off
        }

        [Fact]
        public void OnlyAFixedDriveWithItsBinOnHasOne()
        {
            Func<string, DriveType> fixedDrive = r => DriveType.Fixed;
            // A path on a fixed drive with its bin on has one; an off bin, a removable drive, a
            // failing type question or a share path has none, while relative and empty paths are
            // not judged as lacking one.
            Assert.False(QuietRecycle.NoRecycleBin(@"C:\x", fixedDrive, r => false));
            Assert.True(QuietRecycle.NoRecycleBin(@"C:\x", fixedDrive, r => r == @"C:\"));
            Assert.True(QuietRecycle.NoRecycleBin(@"E:\x", r => DriveType.Removable, r => false));
            Assert.True(QuietRecycle.NoRecycleBin(@"C:\x", r => { throw new IOException(); }, r => false));
            Assert.True(QuietRecycle.NoRecycleBin(@"\\host\share\x", fixedDrive, r => false));
            Assert.False(QuietRecycle.NoRecycleBin("relative", fixedDrive, r => true));
            Assert.False(QuietRecycle.NoRecycleBin("", fixedDrive, r => true));
        }

        [Fact]
        public void EachDriveIsAskedOnceAndAFailedQuestionAgain()
        {
            var typeAsked = new List<string>();
            var offAsked = new List<string>();
            bool fail = true;
            // Answers are cached per drive root without case; a type question that throws means no
            // bin for that path and is not cached, so D: is asked again.
            var noBin = QuietRecycle.NoRecycleBinForMany(
                r => { typeAsked.Add(r); if (r == @"D:\" && fail) { fail = false; throw new IOException(); } return DriveType.Fixed; },
                r => { offAsked.Add(r); return false; });
            Assert.False(noBin(@"C:\a"));
            Assert.False(noBin(@"c:\b"));
            Assert.True(noBin(@"D:\c"));
            Assert.False(noBin(@"D:\d"));
            Assert.Equal(new[] { @"C:\", @"D:\", @"D:\" }, typeAsked);
            // The off question is asked only after the type question succeeds.
            Assert.Equal(new[] { @"C:\", @"D:\" }, offAsked);
        }

        [Fact]
        public void OnlyAFullPathIsHandedToTheShell()
        {
            // A full drive or share path comes back with a single \0 appended.
            Assert.Equal("C:\\x\0", QuietRecycle.BuildFrom(@"C:\x"));
            Assert.Equal("\\\\host\\s\\x\0", QuietRecycle.BuildFrom(@"\\host\s\x"));
            // Relative, bad-letter, drive-relative and null paths throw rather than reach the
            // shell.
            Assert.Throws<ArgumentException>(() => QuietRecycle.BuildFrom(@"x\y"));
            Assert.Throws<ArgumentException>(() => QuietRecycle.BuildFrom(@"1:\x"));
            Assert.Throws<ArgumentException>(() => QuietRecycle.BuildFrom(@"C:x"));
            Assert.Throws<ArgumentException>(() => QuietRecycle.BuildFrom(null));
        }
    }
}
