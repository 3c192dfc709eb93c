/*
 * Feeds OldBins hand-built records, paths, boot listings and file headers to check its parsing and
 * how cautious it is. Each record is a 24-byte header of version, size and file time followed by a
 * UTF-16 path: version 1 gives the path a fixed area, version 2 puts a character count in front of
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace DiskSpaceViewer.Tests
{
    public class OldBinsTests
    {
        const string Sid = "S-1-5-21-11-22-33-1001";
        static readonly DateTime When = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local);

        /// <summary>
        /// Three 8-byte values at offsets 0, 8 and 16, then extra zero bytes for the path.
        /// </summary>
        static byte[] Header(long version, long size, long filetime, int extra)
        {
            var b = new byte[24 + extra];
            BitConverter.GetBytes(version).CopyTo(b, 0);
            BitConverter.GetBytes(size).CopyTo(b, 8);
            BitConverter.GetBytes(filetime).CopyTo(b, 16);
            return b;
        }

        static byte[] Version1(string path)
        {
            // 520 spare bytes hold 260 UTF-16 characters; a shorter path is followed by zeros, the
            // first of which ends it.
            var b = Header(1, 1234, When.ToFileTime(), 520);
            Encoding.Unicode.GetBytes(path).CopyTo(b, 24);
            return b;
        }

        static byte[] Version2(string path, int chars)
        {
            // The count goes at 24 and the characters at 28, with room for exactly the given path
            // and nothing after it.
            var b = Header(2, 99, When.ToFileTime(), 4 + path.Length * 2);
            BitConverter.GetBytes(chars).CopyTo(b, 24);
            Encoding.Unicode.GetBytes(path).CopyTo(b, 28);
            return b;
        }

        [Fact]
        public void RecycleBinRecordsOfBothVersionsAreReadAndBrokenOnesRefused()
        {
            var one = OldBins.ParseI(Version1(@"C:\Users\x\a.txt"));
            Assert.Equal(@"C:\Users\x\a.txt", one.OriginalPath);
            Assert.Equal(1234, one.Size);
            Assert.Equal(When, one.Deleted);
            // The 9 characters include the terminator, which the parsed path drops.
            var two = OldBins.ParseI(Version2("D:\\b.bin\0", 9));
            Assert.Equal(@"D:\b.bin", two.OriginalPath);
            Assert.Equal(99, two.Size);

            Assert.Null(OldBins.ParseI(null));
            Assert.Null(OldBins.ParseI(new byte[23]));
            // 260 characters fill the area with no zero left to end them.
            Assert.Null(OldBins.ParseI(Version1(new string('a', 260))));          // no terminator
            // Only 8 characters are written but 9 are claimed.
            Assert.Null(OldBins.ParseI(Version2(@"D:\b.bin", 9)));                // count past the end
            Assert.Null(OldBins.ParseI(Version2(@"D:\b.bin", 0)));
            // An unknown version, a negative size and a zero file time are each refused.
            Assert.Null(OldBins.ParseI(Header(3, 1, When.ToFileTime(), 600)));
            Assert.Null(OldBins.ParseI(Header(1, -1, When.ToFileTime(), 520)));
            Assert.Null(OldBins.ParseI(Header(1, 1, 0, 520)));
        }

        [Fact]
        public void ASummarySaysWhenAndMostlyFromWhere()
        {
            // The null record is skipped: 3 records, 10 + 15 + 20 = 45 bytes.
            var s = OldBins.Summarize(new[]
            {
                new BinRecord { OriginalPath = @"C:\Users\x\a", Size = 10, Deleted = new DateTime(2026, 3, 9) },
                new BinRecord { OriginalPath = @"c:\users\y\b", Size = 15, Deleted = new DateTime(2026, 3, 3) },
                new BinRecord { OriginalPath = @"C:\big.iso", Size = 20, Deleted = new DateTime(2026, 3, 5) },
                null,
            });
            Assert.Equal(3, s.Count);
            Assert.Equal(45, s.Size);
            // The two records under Users, whatever their case, outweigh the one at the drive
            // root.
            Assert.Equal(@"C:\Users", s.MostlyFrom);
            Assert.Equal("3-9 Mar 2026", OldBins.DescribeDates(s.First, s.Last));

            // The wording widens with the span: one day, days in one month, months in one year, a
            // span from January to December as just the year, then a range of years.
            Assert.Equal("9 Mar 2026", OldBins.DescribeDates(new DateTime(2026, 3, 9), new DateTime(2026, 3, 9)));
            Assert.Equal("Mar-Jun 2026", OldBins.DescribeDates(new DateTime(2026, 3, 9), new DateTime(2026, 6, 1)));
            Assert.Equal("2026", OldBins.DescribeDates(new DateTime(2026, 1, 9), new DateTime(2026, 12, 1)));
            Assert.Equal("2024-2026", OldBins.DescribeDates(new DateTime(2024, 3, 9), new DateTime(2026, 3, 9)));
        }

        [Fact]
        public void OnlyAnAccountsOwnFolderDirectlyInAFixedDrivesBinCounts()
        {
            var roots = new[] { @"C:\", @"D:\", "E:" };
            string sid;
            // Drive and folder names match without case, and the SID is handed back; E: never
            // matches as it lacks a trailing backslash.
            Assert.True(OldBins.IsAccountBinPath(@"d:\$recycle.bin\" + Sid, roots, out sid));
            Assert.Equal(Sid, sid);
            // A path below the account folder, the shorter SID, a drive not in the list, a ..
            // segment, a share path and a trailing newline are all refused.
            Assert.False(OldBins.IsAccountBinPath(@"D:\$Recycle.Bin\" + Sid + @"\x", roots, out sid));
            Assert.False(OldBins.IsAccountBinPath(@"D:\$Recycle.Bin\S-1-5-18", roots, out sid));
            Assert.False(OldBins.IsAccountBinPath(@"E:\$Recycle.Bin\" + Sid, roots, out sid));   // a root must end in \
            Assert.False(OldBins.IsAccountBinPath(@"F:\$Recycle.Bin\" + Sid, roots, out sid));
            Assert.False(OldBins.IsAccountBinPath(@"D:\$Recycle.Bin\..\$Recycle.Bin\" + Sid, roots, out sid));
            Assert.False(OldBins.IsAccountBinPath(@"\\host\D$\$Recycle.Bin\" + Sid, roots, out sid));
            Assert.False(OldBins.IsAccountBinPath(Sid + "\n", roots, out sid));
        }

        [Fact]
        public void AnAccountIsGoneOnlyWhenNothingDoubtsItAndTheLookupSaysSo()
        {
            // Gone needs facts present, no matching SID in Here (compared without case), no
            // doubts, and a lookup that returns false without throwing; the shorter SID never
            // counts as gone.
            var facts = new AccountFacts();
            Assert.True(OldBins.NotOnThisPC(Sid, facts, s => false));
            Assert.False(OldBins.NotOnThisPC(Sid, facts, s => true));
            Assert.False(OldBins.NotOnThisPC(Sid, facts, s => { throw new InvalidOperationException(); }));
            Assert.False(OldBins.NotOnThisPC("S-1-5-18", facts, s => false));
            Assert.False(OldBins.NotOnThisPC(Sid, null, s => false));
            facts.Here.Add(Sid.ToLowerInvariant());
            Assert.False(OldBins.NotOnThisPC(Sid, facts, s => false));
            facts.Here.Clear();
            facts.Doubts.Add("doubt");
            Assert.False(OldBins.NotOnThisPC(Sid, facts, s => false));

            // Only ErrorNoneMapped with false means not here; any other error code counts as here.
            Assert.False(OldBins.LookupMeansHere(OldBins.ErrorNoneMapped, false));
            Assert.True(OldBins.LookupMeansHere(OldBins.ErrorNoneMapped, true));
            Assert.True(OldBins.LookupMeansHere(5, false));
        }

        [Fact]
        public void EveryWindowsInstallNotCheckedIsADoubt()
        {
            Assert.Single(OldBins.BootDoubts(null, new[] { @"C:\" }));
            // Of five entries, the one on C: matches a root despite case, the ramdisk loader and
            // the firmware entry are not doubts, and the loaders on E: and on a volume with no
            // letter are.
            string list = "Windows Boot Loader\r\n-------------------\r\nidentifier {current}\r\ndevice                  partition=C:\r\n\r\n"
                        + "Windows Boot Loader\r\ndevice ramdisk=[boot]\\x.wim\r\n\r\n"
                        + "Firmware Application\r\ndevice partition=Z:\r\n\r\n"
                        + "Windows Boot Loader\r\npath \\windows\\system32\\winload.efi\r\ndevice partition=E:\r\n\r\n"
                        + "Windows Boot Loader\r\ndevice partition=\\Device\\HarddiskVolume4";
            var doubts = OldBins.BootDoubts(list, new[] { @"c:\", @"D:\" });
            Assert.Equal(2, doubts.Count);
            Assert.Contains("partition=E:", doubts[0]);
            Assert.Contains("HarddiskVolume4", doubts[1]);

            var drives = OldBins.DriveDoubts(new[] { new KeyValuePair<string, bool>(@"C:\", true), new KeyValuePair<string, bool>(@"F:\", false) });
            Assert.StartsWith("Drive F: can't be read", Assert.Single(drives));
        }

        [Fact]
        public void OnlyAFullySavedHiveIsRead()
        {
            // Four ASCII bytes then two 32-bit values that must match: 12 bytes in all, so 11 is
            // too short.
            Func<string, int, int, byte[]> head = (magic, a, b) =>
                Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(a)).Concat(BitConverter.GetBytes(b)).ToArray();
            Assert.True(OldBins.HiveIsClean(head("regf", 7, 7)));
            Assert.False(OldBins.HiveIsClean(head("regf", 7, 8)));
            Assert.False(OldBins.HiveIsClean(head("regx", 7, 7)));
            Assert.False(OldBins.HiveIsClean(new byte[11]));
        }
    }
}
