/*
 * Finds and deletes Recycle Bin account folders on fixed drives whose owner accounts no longer
 * exist. GatherFacts collects the account IDs known to be here and any doubts into an
 * AccountFacts. LookupAll turns a batch of account name lookups into a yes/no function.
 * FindOldBins uses both, through NotOnThisPC, to choose folders and summarise their "$I" records.
 * RemoveAccountBin repeats that check with fresh facts, opens the folder one handle at a time from
 * the drive root, and hands the handle to Walk, which deletes everything beneath it. The only
 * shared mutable state is the static BeforeOpen hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DiskSpaceViewer {

    // The Recycle Bin folders of accounts that no longer exist on this PC: finding them,
    // summing up what is in them, and deleting one on request. An account only counts as
    // gone when nothing casts doubt on the account list (another Windows install, an older
    // Windows copy, an unreadable drive, an unreachable work network) and a name lookup
    // says it is unknown. Deleting never follows a reparse point: links are removed, not walked.
    internal static class OldBins {

        /// <summary>
        /// The one LookupAccountSid error that LookupMeansHere reads as "account gone"; every other
        /// result, including success, keeps the account.
        /// </summary>
        public const int ErrorNoneMapped = 1332;

        /// <summary>
        /// The path under the live machine hive; ProfileListInHive below is the same key inside a
        /// loaded SOFTWARE hive file, whose root already is that key, so it drops the leading
        /// "SOFTWARE\".
        /// </summary>
        private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const string ProfileListInHive = @"Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const int KEY_READ = 131097;
        private const int REG_PROCESS_APPKEY = 0x1;
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, TOKEN_QUERY = 8;
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegLoadAppKey(string file, out Microsoft.Win32.SafeHandles.SafeRegistryHandle key, int samDesired, int options, int reserved);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountSid(string system, byte[] sid,
            StringBuilder name, ref int cchName, StringBuilder domain, ref int cchDomain, out int use);
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);
        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buf);
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int DsGetDcName(string computer, string domain, IntPtr guid, string site, int flags, out IntPtr info);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileW(string path, out WIN32_FIND_DATA data);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFileW(IntPtr h, out WIN32_FIND_DATA data);
        [DllImport("kernel32.dll")]
        private static extern bool FindClose(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributesW(string path);
        [DllImport("ntdll.dll")]
        private static extern int NtOpenFile(out IntPtr handle, uint access, ref OBJECT_ATTRIBUTES oa,
            out IO_STATUS_BLOCK io, uint share, uint options);
        [DllImport("ntdll.dll")]
        private static extern int RtlNtStatusToDosError(int status);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string path, uint access, uint share, IntPtr sec,
            uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(IntPtr h, int cls, IntPtr buf, int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(IntPtr h, int cls, IntPtr buf, int size);
        /// <summary>
        /// Accepts only IDs starting "S-1-5-21-" or "S-1-12-1-" followed by numeric parts, so a
        /// name like "S-1-5-18" never matches. The \z anchor rejects a trailing newline that $
        /// would allow.
        /// </summary>
        private static readonly Regex UserSid = new Regex(@"^S-1-(5-21|12-1)(-[0-9]+)+\z", RegexOptions.CultureInvariant);
        private static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);
        /// <summary>
        /// When set, Walk calls this with the full path of each listed subfolder just before
        /// opening it; null means no call.
        /// </summary>
        internal static Action<string> BeforeOpen;
        private const uint ATTR_READONLY = 0x1, ATTR_HIDDEN = 0x2, ATTR_SYSTEM = 0x4, ATTR_DIRECTORY = 0x10,
            ATTR_REPARSE = 0x400, ATTR_NORMAL = 0x80, INVALID_ATTRS = 0xFFFFFFFF;
        private const int ERROR_ACCESS_DENIED = 5, ERROR_DIR_NOT_EMPTY = 145;
        private const uint DELETE = 0x00010000, SYNCHRONIZE = 0x00100000, FILE_LIST_DIRECTORY = 0x0001,
            FILE_READ_ATTRIBUTES = 0x0080, FILE_WRITE_ATTRIBUTES = 0x0100,
            DIR_ACCESS = FILE_LIST_DIRECTORY | FILE_READ_ATTRIBUTES | FILE_WRITE_ATTRIBUTES | DELETE | SYNCHRONIZE,
            FILE_ACCESS = FILE_READ_ATTRIBUTES | FILE_WRITE_ATTRIBUTES | DELETE | SYNCHRONIZE,
            SHARE_READ = 0x1, SHARE_WRITE = 0x2, SHARE_DELETE = 0x4,
            FILE_SYNCHRONOUS_IO_NONALERT = 0x20, FILE_OPEN_REPARSE_POINT = 0x00200000,
            OBJ_CASE_INSENSITIVE = 0x40, OPEN_EXISTING = 3, FLAG_BACKUP_SEMANTICS = 0x02000000,
            FLAG_OPEN_REPARSE_POINT = 0x00200000;
        private const int FileBasicInfo = 0, FileDispositionInfo = 4, FileAttributeTagInfo = 9,
            FileIdBothDirectoryInfo = 10, FileIdBothDirectoryRestartInfo = 11, ERROR_NO_MORE_FILES = 18;

        // A hive header is clean when it starts with "regf" and its two sequence numbers
        // are equal; a save that did not finish leaves them unequal.
        public static bool HiveIsClean(byte[] header) {
            if (header == null || header.Length < 12 || Encoding.ASCII.GetString(header, 0, 4) != "regf") return false;
            return BitConverter.ToInt32(header, 4) == BitConverter.ToInt32(header, 8);
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct IO_STATUS_BLOCK { public IntPtr Status, Information; }
        [StructLayout(LayoutKind.Sequential)]
        private struct UNICODE_STRING { public ushort Length, MaximumLength; public IntPtr Buffer; }
        [StructLayout(LayoutKind.Sequential)]
        private struct OBJECT_ATTRIBUTES {
            public int Length;
            public IntPtr RootDirectory, ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor, SecurityQualityOfService;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATA {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
            public uint nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
        }
        /// <summary>
        /// One item from a handle-based listing: Tag is the tag field of the listing record, and
        /// Size is the end-of-file size that Walk credits to Freed.
        /// </summary>
        private struct Entry { public string Name; public uint Attrs, Tag; public long Size; }
        /// <summary>
        /// One folder being deleted: H is its open handle, which the stack owns until the frame is
        /// popped and closed, and Next is the index of the next entry to process.
        /// </summary>
        private sealed class Frame { public IntPtr H; public string Path; public List<Entry> Entries; public int Next; }

        /// <summary>
        /// Each pair is a drive name and whether it is ready; only not-ready drives produce a
        /// message, so an all-ready list returns an empty list.
        /// </summary>
        public static List<string> DriveDoubts(IEnumerable<KeyValuePair<string, bool>> fixedDrives) {
            var found = new List<string>();
            foreach (var drive in fixedDrives)
                if (!drive.Value)
                    found.Add("Drive " + drive.Key.TrimEnd('\\')
                        + " can't be read right now (locked or not ready); it may hold another Windows install.");
            return found;
        }
        /// <summary>
        /// Returns one doubt per Windows loader entry that can't be matched to a checked drive.
        /// Null or empty output is itself one doubt, because an unread boot list can't rule
        /// anything out.
        /// </summary>
        public static List<string> BootDoubts(string bcdeditOutput, ICollection<string> checkedRoots) {
            var found = new List<string>();
            if (string.IsNullOrEmpty(bcdeditOutput)) { found.Add("Can't read this PC's boot list, so another Windows install can't be ruled out."); return found; }
            // Entries in the output are separated by blank lines, so line endings are normalised
            // first and the text is split on empty or whitespace-only lines.
            foreach (var entry in Regex.Split(bcdeditOutput.Replace("\r\n", "\n"), @"\n\s*\n")) {
                var lines = entry.Split('\n');
                if (!lines.Any(l => l.IndexOf("Windows Boot Loader", StringComparison.OrdinalIgnoreCase) >= 0
                                 || l.IndexOf("winload", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                var device = lines.FirstOrDefault(l => l.TrimStart().StartsWith("device ", StringComparison.OrdinalIgnoreCase));
                // After trimming, the line starts with "device", six characters long, so the rest
                // is the device argument; a missing device line leaves it empty and reported as
                // "unknown place".
                var arg = device == null ? "" : device.Trim().Substring(6).Trim();
                // A loader booting from a ramdisk is skipped and never becomes a doubt.
                if (arg.StartsWith("ramdisk=", StringComparison.OrdinalIgnoreCase)) continue;
                var m = Regex.Match(arg, @"^partition=([A-Za-z]):$");
                // Only "partition=X:" with X's root among the checked roots clears the entry. For
                // example, "partition=D:" is cleared when the roots contain "D:\", while any other
                // argument form always becomes a doubt.
                if (!m.Success || !checkedRoots.Any(r => string.Equals(r, m.Groups[1].Value + @":\", StringComparison.OrdinalIgnoreCase)))
                    found.Add("A Windows install in the boot list (" + (arg.Length > 0 ? arg : "unknown place") + ") couldn't be checked; can't tell its accounts apart.");
            }
            return found;
        }
        public static bool IsUserSidName(string name) { return name != null && UserSid.IsMatch(name); }
        /// <summary>
        /// Answers "gone" only when every guard passes: a user-style ID, facts present with no
        /// doubts at all, the ID not among the known accounts, and a lookup that says unknown. A
        /// throwing lookup counts as still here.
        /// </summary>
        public static bool NotOnThisPC(string sid, AccountFacts facts, Func<string, bool> stillHereByLookup) {
            if (!IsUserSidName(sid) || facts == null || facts.Doubts.Count > 0 || facts.Here.Contains(sid)) return false;
            try { return !stillHereByLookup(sid); } catch { return false; }
        }
        /// <summary>
        /// Both conditions must hold: the reparse attribute set and bit 0x20000000 set in the tag.
        /// </summary>
        public static bool IsLink(uint attributes, uint reparseTag) {
            return (attributes & ATTR_REPARSE) != 0 && (reparseTag & 0x20000000) != 0;
        }
        /// <summary>
        /// Accepts only a path exactly one level below "&lt;root&gt;$Recycle.Bin\" whose last part
        /// is a user-style ID. For example, "D:\$Recycle.Bin\S-1-5-21-1-2-3" with root "D:\" gives
        /// that ID, while a deeper path, a forward slash, "..", or a UNC path is refused. The first
        /// root whose bin prefix matches decides; roots without a trailing backslash are ignored.
        /// </summary>
        public static bool IsAccountBinPath(string path, ICollection<string> fixedRoots, out string sid) {
            sid = null;
            if (string.IsNullOrEmpty(path) || fixedRoots == null
                || path.IndexOf('/') >= 0 || path.Contains("..") || path.StartsWith(@"\\")) return false;
            foreach (var root in fixedRoots) {
                if (string.IsNullOrEmpty(root) || !root.EndsWith(@"\")) continue;
                var head = root + @"$Recycle.Bin\";
                if (!path.StartsWith(head, StringComparison.OrdinalIgnoreCase)) continue;
                var left = path.Substring(head.Length);
                if (left.IndexOf('\\') >= 0 || !IsUserSidName(left)) return false;
                sid = left;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only the "none mapped" error with no timeout means gone. A timeout, success (0), or any
        /// other error, including the -1 that LookupError uses for an unparsable ID, means here.
        /// </summary>
        public static bool LookupMeansHere(int win32Error, bool timedOut) {
            return timedOut || win32Error != ErrorNoneMapped;
        }
        /// <summary>
        /// Parses a Recycle Bin "$I" record: version, size, and deletion time in the first 24
        /// bytes, then the original path. Any malformed input returns null instead of throwing.
        /// </summary>
        public static BinRecord ParseI(byte[] data) {
            try {
                if (data == null || data.Length < 24) return null;
                long version = BitConverter.ToInt64(data, 0);
                long size = BitConverter.ToInt64(data, 8);
                long filetime = BitConverter.ToInt64(data, 16);
                // A negative size or a zero or negative time rejects the record before any date
                // conversion.
                if (size < 0 || filetime <= 0) return null;
                DateTime deleted = DateTime.FromFileTime(filetime);
                string original;
                if (version == 1) {
                    // Version 1 holds the path in a fixed 520-byte (260-character) field at offset
                    // 24, so the record needs 544 bytes and the path must end inside that field.
                    if (data.Length < 544) return null;
                    original = Encoding.Unicode.GetString(data, 24, 520);
                    int z = original.IndexOf('\0'); if (z < 0) return null;
                    original = original.Substring(0, z);
                } else if (version == 2) {
                    if (data.Length < 28) return null;
                    int chars = BitConverter.ToInt32(data, 24);
                    // Version 2 stores a character count at offset 24 and the path at 28. For
                    // example, a count of 10 needs 28 + 20 = 48 bytes. The long arithmetic keeps a
                    // huge count from overflowing past the length check.
                    if (chars < 1 || chars > 32767 || 28L + chars * 2L > data.Length) return null;
                    original = Encoding.Unicode.GetString(data, 28, chars * 2).TrimEnd('\0');
                } else return null;
                if (original.Length == 0) return null;
                return new BinRecord { Size = size, Deleted = deleted, OriginalPath = original };
            } catch (ArgumentException) { return null; }
        }
        /// <summary>
        /// Null records are skipped and add nothing to the count, size, or dates. For an empty
        /// input, Count and Size stay 0 and MostlyFrom stays unset.
        /// </summary>
        public static BinSummary Summarize(IEnumerable<BinRecord> records) {
            var summary = new BinSummary();
            var byTop = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records) {
                if (record == null) continue;
                // The first non-null record sets both First and Last, whatever their initial
                // values; after that they track the earliest and latest deletion times.
                if (summary.Count == 0 || record.Deleted < summary.First) summary.First = record.Deleted;
                if (summary.Count == 0 || record.Deleted > summary.Last) summary.Last = record.Deleted;
                summary.Count += 1;
                summary.Size += record.Size;
                var top = TopFolder(record.OriginalPath);
                long held; byTop.TryGetValue(top, out held); byTop[top] = held + record.Size;
            }
            // MostlyFrom is the top folder holding the most bytes, not the most records, compared
            // case-insensitively.
            if (byTop.Count > 0) summary.MostlyFrom = byTop.OrderByDescending(kv => kv.Value).First().Key;
            return summary;
        }
        /// <summary>
        /// Keeps the first two path parts. For example, "C:\Data\Photos\a.jpg" gives "C:\Data",
        /// while "C:\a.jpg" splits into two parts and gives "C:\".
        /// </summary>
        private static string TopFolder(string path) {
            var parts = path.Split('\\');
            return parts.Length <= 2 ? parts[0] + @"\" : parts[0] + @"\" + parts[1];
        }
        /// <summary>
        /// Gives the shortest label for a range. Different years give "year-year". The same month
        /// gives "d-d MMM yyyy", or a single date when the days match. January to December of one
        /// year gives the year alone. Anything else gives "MMM-MMM yyyy". The month checks run only
        /// after the years are known to be equal.
        /// </summary>
        public static string DescribeDates(DateTime first, DateTime last) {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (first.Year != last.Year) return first.Year + "-" + last.Year;
            if (first.Month == last.Month) return first.Day != last.Day ? first.Day + "-" + last.ToString("d MMM yyyy", inv) : first.ToString("d MMM yyyy", inv);
            if (first.Month == 1 && last.Month == 12) return first.Year.ToString(inv);
            return first.ToString("MMM", inv) + "-" + last.ToString("MMM yyyy", inv);
        }
        /// <summary>
        /// Known accounts come from the current user, owners of running explorer processes, this
        /// PC's profile list, and the profile lists of other readable Windows hives. Anything that
        /// could hide an account adds a doubt instead, and any doubt later blocks every "gone"
        /// verdict.
        /// </summary>
        public static AccountFacts GatherFacts(ICollection<string> fixedRoots) {
            var f = new AccountFacts();
            // The app's own account can never be judged gone; failing to read it is a doubt.
            try { f.Here.Add(WindowsIdentity.GetCurrent().User.Value); } catch { f.Doubts.Add("Can't tell which account this app runs as."); }
            int shells = 0;
            // Each explorer process is treated as a signed-in shell. Ones whose owner can't be
            // read are skipped, and a doubt is added only if none could be read.
            foreach (var p in Process.GetProcessesByName("explorer")) {
                var owner = ProcessOwner(p.Id);
                if (owner != null) { f.Here.Add(owner); shells++; }
                p.Dispose();
            }
            if (shells == 0) f.Doubts.Add("Can't tell who is signed in.");
            try {
                // Opens the 64-bit registry view on a 64-bit OS rather than the process's own
                // view.
                using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Default))
                using (var pl = hklm.OpenSubKey(ProfileListKey)) {
                    if (pl == null) { f.Doubts.Add("Can't read this PC's account list."); } else { AddProfileSids(pl, f.Here); }
                }
            } catch { f.Doubts.Add("Can't read this PC's account list."); }
            // Other installs are told apart from this one by comparing roots against the drive
            // that holds the system folder.
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
            var hives = new List<KeyValuePair<string, string>>();
            // Windows installs on the other fixed drives, and an older Windows copy on the system
            // drive, have accounts of their own; one that exists but can't be read is a doubt.
            foreach (var root in fixedRoots)
                if (!string.Equals(root, systemRoot, StringComparison.OrdinalIgnoreCase))
                    hives.Add(new KeyValuePair<string, string>(Path.Combine(root, @"Windows\System32\config\SOFTWARE"),
                        "Another Windows install was found on " + root.TrimEnd('\\') + "; can't tell its accounts apart."));
            hives.Add(new KeyValuePair<string, string>(Path.Combine(systemRoot, @"Windows.old\Windows\System32\config\SOFTWARE"),
                "An older Windows copy in " + Path.Combine(systemRoot, "Windows.old") + " could come back; can't tell its accounts apart."));
            foreach (var hive in hives) {
                bool exists;
                try { exists = File.Exists(hive.Key); } catch { exists = false; }
                // A hive file that doesn't exist adds nothing; only one that exists but can't be
                // read becomes a doubt.
                if (exists && !ReadOtherHive(hive.Key, f.Here)) f.Doubts.Add(hive.Value);
            }
            // A fixed drive that can't be read right now could hold another install.
            var drives = new List<KeyValuePair<string, bool>>();
            foreach (var d in DriveInfo.GetDrives()) {
                try { if (d.DriveType == DriveType.Fixed) drives.Add(new KeyValuePair<string, bool>(d.Name, d.IsReady)); } catch { }
            }
            f.Doubts.AddRange(DriveDoubts(drives));
            // The boot list is consulted only when elevated, so a run without elevation gets no
            // boot-list doubts.
            if (IsElevated()) f.Doubts.AddRange(BootDoubts(BootList(), fixedRoots));
            if (DomainUnreachable()) f.Doubts.Add("This PC belongs to a work network that can't be reached right now; can't tell its accounts apart.");
            return f;
        }
        internal static bool IsElevated() {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
        private static string BootList() {
            // A list that could not be read (timeout, failure, no such program) is null, not an
            // empty boot list, so the caller counts it as a doubt.
            try {
                var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), "/enum osloader") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) {
                    // Output is read asynchronously before waiting, so the process can't stall on
                    // a full output pipe while this waits for it to exit.
                    var output = p.StandardOutput.ReadToEndAsync();
                    // After 10 seconds the process is killed and the result is null, which
                    // BootDoubts turns into a doubt.
                    if (!p.WaitForExit(10000)) { try { p.Kill(); } catch { } return null; }
                    return p.ExitCode == 0 ? output.Result : null;
                }
            } catch { return null; }
        }
        // Whether this PC is joined to a domain the answer can no longer be read from. A
        // workgroup genuinely has nothing else on it; a domain machine whose server cannot
        // be reached right now (off the work network for the day) still has accounts that
        // used to sign in, so that fails toward leaving everything alone.
        private static bool DomainUnreachable() {
            try {
                IntPtr buf; int status;
                // If join status can't be read, the method reports unreachable, failing toward
                // leaving folders alone.
                if (NetGetJoinInformation(null, out buf, out status) != 0) return true;
                NetApiBufferFree(buf);
                // Any join status other than 3 returns false without contacting a server.
                if (status != 3) return false;
                IntPtr info;
                // Success finding a server means reachable; any error code means unreachable.
                int rc = DsGetDcName(null, null, IntPtr.Zero, null, 0, out info);
                if (rc == 0) { NetApiBufferFree(info); return false; }
                return true;
            } catch { return true; }
        }
        /// <summary>
        /// Profile keys ending in ".bak" are counted under their base ID, so a backup profile key
        /// still marks its account as here.
        /// </summary>
        private static void AddProfileSids(Microsoft.Win32.RegistryKey profileList, HashSet<string> into) {
            foreach (var sid in profileList.GetSubKeyNames())
                into.Add(sid.EndsWith(".bak", StringComparison.OrdinalIgnoreCase) ? sid.Substring(0, sid.Length - 4) : sid);
        }
        /// <summary>
        /// Works on a copy in a fresh temp folder with a unique name, so the hive on the other
        /// drive is only read. The copy is checked, loaded privately with RegLoadAppKey, and its
        /// profile list is read. Any failure returns false, and the temp folder is removed in every
        /// case.
        /// </summary>
        private static bool ReadOtherHive(string hiveFile, HashSet<string> into) {
            var workDir = Path.Combine(Path.GetTempPath(), "dsv-hive-" + Guid.NewGuid().ToString("N"));
            try {
                Directory.CreateDirectory(workDir);
                var scratch = Path.Combine(workDir, "SOFTWARE");
                File.Copy(hiveFile, scratch);
                var head = new byte[12];
                using (var r = File.OpenRead(scratch)) { if (r.Read(head, 0, 12) != 12) return false; }
                // A hive whose save didn't finish is refused before loading, so a half-written
                // file counts as unreadable.
                if (!HiveIsClean(head)) return false;
                Microsoft.Win32.SafeHandles.SafeRegistryHandle loaded;
                // The app-key flag loads the hive for this process only, not into the machine's
                // registry tree.
                if (RegLoadAppKey(scratch, out loaded, KEY_READ, REG_PROCESS_APPKEY, 0) != 0) return false;
                using (var hive = Microsoft.Win32.RegistryKey.FromHandle(loaded))
                using (var pl = hive.OpenSubKey(ProfileListInHive)) {
                    if (pl == null) return false;
                    AddProfileSids(pl, into);
                    return true;
                }
            } catch { return false; } finally { try { Directory.Delete(workDir, true); } catch { } }
        }
        // Who a running process runs as, or null if that can't be told.
        private static string ProcessOwner(int pid) {
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;   // gone, or not ours to look at
            try {
                IntPtr token;
                // Opening the token needs only query access; a failure returns null, so that
                // process is not counted as a signed-in shell.
                if (!OpenProcessToken(process, TOKEN_QUERY, out token)) return null;
                try { using (var who = new WindowsIdentity(token)) return who.User == null ? null : who.User.Value; }
                catch { return null; } finally { CloseHandle(token); }
            } finally { CloseHandle(process); }
        }
        /// <summary>
        /// Starts one background thread per distinct ID, waits for all of them against one shared
        /// deadline, and returns a lookup over the answers gathered by then. Background threads
        /// don't hold the process open if a lookup hangs past the deadline.
        /// </summary>
        public static Func<string, bool> LookupAll(IEnumerable<string> sids, int budgetMs) {
            var answers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var threads = new List<Thread>();
            foreach (var sid in sids.Distinct(StringComparer.OrdinalIgnoreCase)) {
                // Each thread stores whether its ID counts as here. The lock guards the shared
                // dictionary, because threads that outlive the deadline can still write to it.
                var t = new Thread(() => { var err = LookupError(sid); lock (answers) answers[sid] = LookupMeansHere(err, false); });
                t.IsBackground = true; t.Start(); threads.Add(t);
            }
            var deadline = DateTime.UtcNow.AddMilliseconds(budgetMs);
            // Each join waits only for the time left before the shared deadline, so the whole wait
            // is bounded by budgetMs no matter how many threads there are.
            foreach (var t in threads) t.Join((int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds));
            Dictionary<string, bool> snapshot;
            // Answers are frozen here, so a lookup that finishes later never changes what the
            // returned function says.
            lock (answers) snapshot = new Dictionary<string, bool>(answers, StringComparer.OrdinalIgnoreCase);
            // An ID with no answer by the deadline, or never asked about, counts as still here.
            return sid => { bool seen; return !snapshot.TryGetValue(sid, out seen) || seen; };
        }

        // --- Deleting works on handles: every folder is opened without following a reparse
        // point and listed from that same handle, a reparse point met on the way is removed
        // rather than walked, and children are opened relative to their parent's handle by
        // their plain name.
        private static List<Entry> Enumerate(IntPtr h, out int error) {
            // Returns every entry except "." and "..", or null with the error code if listing
            // fails partway; the handle must be an open folder handle.
            error = 0;
            var found = new List<Entry>();
            IntPtr buffer = Marshal.AllocHGlobal(65536);
            try {
                // The first call uses the restart class so the listing starts from the beginning
                // of the folder; later calls continue from where the last one stopped.
                int cls = FileIdBothDirectoryRestartInfo;
                while (true) {
                    if (!GetFileInformationByHandleEx(h, cls, buffer, 65536)) {
                        int e = Marshal.GetLastWin32Error();
                        // Running out of entries is the normal end of the loop, not a failure.
                        if (e == ERROR_NO_MORE_FILES) return found;
                        error = e; return null;
                    }
                    cls = FileIdBothDirectoryInfo;
                    int offset = 0;
                    while (true) {
                        IntPtr item = new IntPtr(buffer.ToInt64() + offset);
                        // Each record in the buffer is read at fixed byte offsets of that
                        // information class's layout: next-record offset, size, attributes, name
                        // length, the tag field, and the name at 104.
                        int next = Marshal.ReadInt32(item, 0);
                        long size = Marshal.ReadInt64(item, 40);
                        uint attrs = (uint)Marshal.ReadInt32(item, 56);
                        int nameBytes = Marshal.ReadInt32(item, 60);
                        uint tag = (uint)Marshal.ReadInt32(item, 64);
                        // The name length is in bytes and the name is not null-terminated, so the
                        // byte count is halved to get the character count.
                        string name = Marshal.PtrToStringUni(new IntPtr(item.ToInt64() + 104), nameBytes / 2);
                        if (name != "." && name != "..") found.Add(new Entry { Name = name, Attrs = attrs, Tag = tag, Size = size });
                        // A next-record offset of 0 marks the last record in this buffer; the
                        // outer loop then asks for more.
                        if (next == 0) break; offset += next;
                    }
                }
            } finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// Returns 0 on success or the Win32 error. The item is only marked here; it goes away when
        /// its last handle closes, which is why Walk closes each handle right after marking it.
        /// </summary>
        private static int MarkDelete(IntPtr h) {
            IntPtr buffer = Marshal.AllocHGlobal(4);
            try {
                // The disposition value is a single flag set to 1, meaning delete.
                Marshal.WriteInt32(buffer, 1);
                return SetFileInformationByHandle(h, FileDispositionInfo, buffer, 4) ? 0 : Marshal.GetLastWin32Error();
            } finally { Marshal.FreeHGlobal(buffer); }
        }
        /// <summary>
        /// A read-only file or folder refuses to be marked for deletion, so these bits are dropped first. The
        /// result is not checked because the delete that follows reports any failure.
        /// </summary>
        private static void ClearReadOnly(IntPtr h, uint attrs) {
            if ((attrs & (ATTR_READONLY | ATTR_HIDDEN | ATTR_SYSTEM)) == 0) return;
            IntPtr buffer = Marshal.AllocHGlobal(40);
            try {
                // The four timestamps are zeroed so the call leaves them unchanged and only the
                // attributes change.
                for (int i = 0; i < 32; i += 8) Marshal.WriteInt64(buffer, i, 0);
                uint keep = attrs & ~(ATTR_READONLY | ATTR_HIDDEN | ATTR_SYSTEM);
                // The read-only, hidden, and system bits are dropped. If no other bits remain, the
                // normal attribute is written, because an attribute value of 0 would leave the
                // bits as they were.
                Marshal.WriteInt32(buffer, 32, (int)(keep == 0 ? ATTR_NORMAL : keep));
                Marshal.WriteInt32(buffer, 36, 0);
                SetFileInformationByHandle(h, FileBasicInfo, buffer, 40);
            } finally { Marshal.FreeHGlobal(buffer); }
        }
        // Deletes a folder and everything in it; the folder itself must be a plain folder, not a link.
        public static RemoveReport DeleteTree(string folder, Action<long> progress = null) {
            IntPtr top;
            // A failed open throws with the Win32 code; nothing has been deleted at that point.
            int code = OpenPath(folder, DIR_ACCESS, SHARE_READ | SHARE_WRITE, out top);
            if (code != 0) throw new InvalidOperationException("Can't open " + folder + " (error " + code + ").");
            uint a, tag;
            // The opened object itself, not a name lookup, must be a folder without a reparse
            // point, or the handle is closed and the call throws.
            if (!AttrTag(top, out a, out tag) || (a & ATTR_DIRECTORY) == 0 || (a & ATTR_REPARSE) != 0) {
                CloseHandle(top); throw new InvalidOperationException("Not a plain folder (missing or a link): " + folder);
            }
            // Walk takes ownership of the top handle and closes it when the folder is marked.
            return Walk(top, folder, progress);
        }
        /// <summary>
        /// Deletes depth-first with an explicit stack, so deep trees can't overflow the call stack.
        /// A folder is marked for deletion only after all its children have been handled and their
        /// handles closed. Counts go into the report rather than stopping the walk.
        /// </summary>
        private static RemoveReport Walk(IntPtr top, string topPath, Action<long> progress) {
            var report = new RemoveReport();
            var stack = new Stack<Frame>();
            stack.Push(Listed(top, topPath, report));
            while (stack.Count > 0) {
                Frame f = stack.Peek();
                // All entries of this folder are done, so the folder is popped, its blocking
                // attributes are cleared, and it is marked and closed.
                if (f.Next >= f.Entries.Count) {
                    stack.Pop();
                    uint fa, ft;
                    if (AttrTag(f.H, out fa, out ft)) ClearReadOnly(f.H, fa);
                    int rc = MarkDelete(f.H);
                    CloseHandle(f.H);
                    if (rc != 0) {
                        // A failure on the top folder sets FolderLeft; a not-empty error adds no
                        // count because a failure inside the folder was already reported.
                        Fail(report, rc, 0);
                        if (stack.Count == 0) report.FolderLeft = true;
                    } else if (stack.Count > 0) report.Removed++;
                    continue;
                }
                Entry e = f.Entries[f.Next++];
                // The listing decides whether an entry is walked as a folder; a linked folder is
                // opened as a plain item and removed like a file.
                bool isDir = (e.Attrs & ATTR_DIRECTORY) != 0 && !IsLink(e.Attrs, e.Tag);
                if (isDir && BeforeOpen != null) BeforeOpen(f.Path + "\\" + e.Name);
                IntPtr child;
                // Folders are opened with listing and delete access; other items get attribute and
                // delete access and allow sharing for delete.
                int code = OpenIn(f.H, e.Name, isDir ? DIR_ACCESS : FILE_ACCESS, isDir ? SHARE_READ | SHARE_WRITE : SHARE_READ | SHARE_WRITE | SHARE_DELETE, out child);
                // An open failure is counted once; for files, the size is added to DeniedBytes
                // when access is denied.
                if (code != 0) { Fail(report, code, isDir ? 0 : e.Size); continue; }
                uint attrs, tag;
                // An item whose attributes can't be read on its own handle is left alone and
                // counted as Other.
                if (!AttrTag(child, out attrs, out tag)) { CloseHandle(child); report.Other++; continue; }
                // The handle refers to the link itself, so marking it removes only the link and
                // never touches what it points to.
                if (IsLink(attrs, tag)) {
                    int rc = MarkDelete(child); CloseHandle(child);
                    if (rc == 0) report.Removed++;
                    else Fail(report, rc, 0);
                    continue;
                }
                if ((attrs & ATTR_DIRECTORY) != 0) {
                    if (!isDir) { CloseHandle(child); report.Other++; continue; }   // folder changed between two reads
                    stack.Push(Listed(child, f.Path + "\\" + e.Name, report));
                    continue;
                }
                // A plain file: blocking attributes are cleared, it is marked and closed, and only
                // on success is its listed size added to Freed and reported through progress.
                ClearReadOnly(child, attrs);
                int dc = MarkDelete(child);
                CloseHandle(child);
                if (dc == 0) { report.Removed++; report.Freed += e.Size; if (progress != null) progress(report.Freed); }
                else Fail(report, dc, e.Size);
            }
            return report;
        }
        // A folder that can't be listed counts as a failure and is then handled as if empty.
        private static Frame Listed(IntPtr h, string path, RemoveReport r) {
            int lerr;
            var entries = Enumerate(h, out lerr);
            // An unlisted folder is still marked for deletion later; that attempt fails as
            // not-empty, which Fail ignores, so the listing error is the only count.
            if (entries == null) { Fail(r, lerr, 0); entries = new List<Entry>(); }
            return new Frame { H = h, Path = path, Entries = entries };
        }
        /// <summary>
        /// Access denied goes to Denied and DeniedBytes; any other error counts as Other.
        /// </summary>
        private static void Fail(RemoveReport r, int err, long size) {
            if (err == ERROR_DIR_NOT_EMPTY) return;   // a folder is only empty after the files go
            if (err == ERROR_ACCESS_DENIED) { r.Denied++; r.DeniedBytes += size; } else r.Other++;
        }
        /// <summary>
        /// Deletes one account's Recycle Bin folder after checking the path shape and rechecking
        /// that the account is gone with facts gathered by the caller for this call. Every refusal
        /// throws before anything is opened or deleted.
        /// </summary>
        public static RemoveReport RemoveAccountBin(string path, ICollection<string> fixedRoots, AccountFacts freshFacts, Func<string, bool> stillHereByLookup, Action<long> progress = null) {
            string sid;
            if (!IsAccountBinPath(path, fixedRoots, out sid))
                throw new InvalidOperationException("Not a Recycle Bin account folder: " + path);
            // A recheck that now says here, or that hits any doubt, stops the delete.
            if (!NotOnThisPC(sid, freshFacts, stillHereByLookup))
                throw new InvalidOperationException("This account now looks like one on this PC, so its folder was left alone.");
            // The drive root is what is left after removing "$Recycle.Bin\" plus the ID. For
            // example, "D:\$Recycle.Bin\S-1-5-21-1-2-3" gives "D:\".
            string drive = path.Substring(0, path.Length - (@"$Recycle.Bin\" + sid).Length);
            // Opened from the drive's own root down, each step relative to the handle before it,
            // and each step checked to be a plain folder rather than a link.
            IntPtr root = IntPtr.Zero, bin = IntPtr.Zero, acct = IntPtr.Zero;
            int code = OpenPath(drive, FILE_LIST_DIRECTORY | SYNCHRONIZE, SHARE_READ | SHARE_WRITE | SHARE_DELETE, out root);
            if (code != 0) throw new InvalidOperationException("The drive " + drive + " can't be opened now (unplugged?).");
            try {
                uint a, tag;
                // The bin folder is opened only to list and check it; it is not asked for delete
                // access.
                code = OpenIn(root, "$Recycle.Bin", FILE_LIST_DIRECTORY | FILE_READ_ATTRIBUTES | SYNCHRONIZE, SHARE_READ | SHARE_WRITE, out bin);
                if (code != 0 || !AttrTag(bin, out a, out tag) || (a & ATTR_DIRECTORY) == 0 || (a & ATTR_REPARSE) != 0)
                    throw new InvalidOperationException("Not a plain folder (missing or a link): " + drive + @"$Recycle.Bin");
                // The account folder is opened with full folder access but no delete sharing, so a
                // failure here can mean another process has it open.
                code = OpenIn(bin, sid, DIR_ACCESS, SHARE_READ | SHARE_WRITE, out acct);
                if (code != 0 || !AttrTag(acct, out a, out tag) || (a & ATTR_DIRECTORY) == 0 || (a & ATTR_REPARSE) != 0)
                    throw new InvalidOperationException("Not a plain folder (missing, in use or a link): " + path);
                var report = Walk(acct, path, progress);
                // Walk now owns and closes the account handle, so it is cleared here to keep the
                // finally block from closing it a second time.
                acct = IntPtr.Zero;
                return report;
            } finally {
                if (acct != IntPtr.Zero) CloseHandle(acct);
                if (bin != IntPtr.Zero) CloseHandle(bin);
                CloseHandle(root);
            }
        }
        /// <summary>
        /// Lists only fixed drives that are ready right now. Drives that aren't ready are left out
        /// here; DriveDoubts reports them instead.
        /// </summary>
        public static List<string> FixedRoots() {
            var roots = new List<string>();
            foreach (var d in DriveInfo.GetDrives())
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) roots.Add(d.RootDirectory.FullName); } catch { }
            return roots;
        }
        /// <summary>
        /// Any doubt in facts makes NotOnThisPC false for every folder, so in that case Accounts
        /// ends up empty while Doubts carries the reasons. Results are sorted largest first.
        /// </summary>
        public static OldBinsFound FindOldBins(ICollection<string> fixedRoots, AccountFacts facts, Func<string, bool> stillHereByLookup) {
            var found = new OldBinsFound();
            found.Doubts.AddRange(facts.Doubts);
            foreach (var root in fixedRoots) {
                var bin = Path.Combine(root, "$Recycle.Bin");
                // The bin itself must be a plain folder; a missing bin or a linked one skips the
                // whole drive.
                var attrs = GetFileAttributesW(Long(bin));
                if (attrs == INVALID_ATTRS || (attrs & ATTR_DIRECTORY) == 0 || (attrs & ATTR_REPARSE) != 0) continue;
                foreach (var folder in List(Long(bin))) {
                    if ((folder.dwFileAttributes & ATTR_DIRECTORY) == 0 || (folder.dwFileAttributes & ATTR_REPARSE) != 0
                        || !NotOnThisPC(folder.cFileName, facts, stillHereByLookup)) continue;
                    var dir = Path.Combine(bin, folder.cFileName);
                    // A folder that can't be opened sets CanList false and is left out of
                    // Accounts.
                    if (!CanOpen(Long(dir))) { found.CanList = false; continue; }
                    var records = new List<BinRecord>();
                    foreach (var item in List(Long(dir))) {
                        // Only plain "$I" files up to 64 KiB are read as records; folders, reparse
                        // points, and larger files are skipped.
                        if ((item.dwFileAttributes & (ATTR_DIRECTORY | ATTR_REPARSE)) != 0 || !item.cFileName.StartsWith("$I", StringComparison.OrdinalIgnoreCase) || SizeOf(item) > 65536) continue;
                        // Null results from ParseI are kept for Summarize, which skips them, and
                        // are filtered out of Records just below.
                        try { records.Add(ParseI(File.ReadAllBytes(Path.Combine(dir, item.cFileName)))); } catch { }
                    }
                    // Size is measured over the whole folder tree, so it can differ from the sum
                    // of record sizes.
                    found.Accounts.Add(new OldBinAccount { Drive = root, Sid = folder.cFileName, Path = dir, Size = MeasureTree(dir), Summary = Summarize(records), Records = records.Where(r => r != null).ToList() });
                }
            }
            found.Accounts.Sort((x, y) => y.Size.CompareTo(x.Size));
            return found;
        }
        /// <summary>
        /// Only access denied means the folder can't be opened; any other failure still returns
        /// true.
        /// </summary>
        private static bool CanOpen(string longDir) {
            WIN32_FIND_DATA unused;
            IntPtr h = FindFirstFileW(longDir + @"\*", out unused);
            if (h == INVALID_HANDLE) return Marshal.GetLastWin32Error() != ERROR_ACCESS_DENIED;
            FindClose(h); return true;
        }
        /// <summary>
        /// Returns 0 when the ID resolves to an account, the Win32 error when it doesn't, or -1
        /// when the text is not a valid ID.
        /// </summary>
        private static int LookupError(string sid) {
            byte[] bytes;
            SecurityIdentifier ident;
            try {
                ident = new SecurityIdentifier(sid);
                bytes = new byte[ident.BinaryLength];
                ident.GetBinaryForm(bytes, 0);
            } catch { return -1; }   // "can't be named" is not the same as "no such account here"
            int cchName = 256, cchDomain = 256; int use;
            var name = new StringBuilder(cchName); var domain = new StringBuilder(cchDomain);
            if (!LookupAccountSid(null, bytes, name, ref cchName, domain, ref cchDomain, out use)) return Marshal.GetLastWin32Error();
            return 0;
        }

        /// <summary>
        /// The long-path prefix lifts the usual path length limit; an already prefixed path is
        /// returned unchanged.
        /// </summary>
        private static string Long(string path) { return path.StartsWith(@"\\?\") ? path : @"\\?\" + path; }
        /// <summary>
        /// Returns every entry except "." and "..". A folder that can't be listed gives an empty
        /// list, the same as an empty folder.
        /// </summary>
        private static List<WIN32_FIND_DATA> List(string longDir) {
            var found = new List<WIN32_FIND_DATA>();
            WIN32_FIND_DATA data; IntPtr h = FindFirstFileW(longDir + @"\*", out data);
            if (h == INVALID_HANDLE) return found;
            try { do { if (data.cFileName != "." && data.cFileName != "..") found.Add(data); } while (FindNextFileW(h, out data)); } finally { FindClose(h); }
            return found;
        }
        /// <summary>
        /// Combines the two 32-bit halves into the 64-bit file size.
        /// </summary>
        private static long SizeOf(WIN32_FIND_DATA d) { return ((long)d.nFileSizeHigh << 32) | d.nFileSizeLow; }
        /// <summary>
        /// Adds up file sizes across the tree using a stack rather than recursion. Folder entries
        /// add nothing themselves, and links, folder links included, are neither counted nor
        /// entered.
        /// </summary>
        public static long MeasureTree(string folder) {
            long total = 0;
            var pending = new Stack<string>();
            pending.Push(Long(folder));
            while (pending.Count > 0) {
                var dir = pending.Pop();
                foreach (var item in List(dir)) {
                    // For a reparse point, the listing's first reserved field holds the reparse
                    // tag, which is what IsLink tests here.
                    if (IsLink(item.dwFileAttributes, item.dwReserved0)) continue;
                    if ((item.dwFileAttributes & ATTR_DIRECTORY) != 0) pending.Push(dir + @"\" + item.cFileName);
                    else total += SizeOf(item);
                }
            }
            return total;
        }

        // --- unmanaged file handles
        private static int OpenIn(IntPtr parent, string name, uint access, uint share, out IntPtr h) {
            h = IntPtr.Zero;
            var nameBuffer = Marshal.StringToHGlobalUni(name);
            var objectName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UNICODE_STRING)));
            try {
                // Lengths are in bytes and exclude a terminator, so a name of n characters gives
                // 2n for both fields.
                var us = new UNICODE_STRING { Length = (ushort)(name.Length * 2), MaximumLength = (ushort)(name.Length * 2), Buffer = nameBuffer };
                Marshal.StructureToPtr(us, objectName, false);
                // The name is resolved relative to the parent handle, case-insensitively, so no
                // full path is ever rebuilt and looked up again.
                var oa = new OBJECT_ATTRIBUTES { Length = Marshal.SizeOf(typeof(OBJECT_ATTRIBUTES)), RootDirectory = parent, ObjectName = objectName, Attributes = OBJ_CASE_INSENSITIVE };
                IO_STATUS_BLOCK io;
                // Synchronous I/O matches the blocking calls made on the handle afterwards; the
                // reparse flag opens a link itself rather than its target.
                int status = NtOpenFile(out h, access, ref oa, out io, share, FILE_SYNCHRONOUS_IO_NONALERT | FILE_OPEN_REPARSE_POINT);
                // A negative status is a failure; it is converted to the Win32 code that Fail and
                // the callers compare against.
                if (status < 0) { h = IntPtr.Zero; return RtlNtStatusToDosError(status); }
                return 0;
            } finally { Marshal.FreeHGlobal(objectName); Marshal.FreeHGlobal(nameBuffer); }
        }
        /// <summary>
        /// Backup semantics are needed to get a handle to a folder, and the reparse flag opens a
        /// link itself. Returns 0, or the Win32 error with the handle set to zero.
        /// </summary>
        private static int OpenPath(string path, uint access, uint share, out IntPtr h) {
            h = CreateFileW(Long(path), access, share, IntPtr.Zero, OPEN_EXISTING, FLAG_BACKUP_SEMANTICS | FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
            if (h == INVALID_HANDLE) { h = IntPtr.Zero; return Marshal.GetLastWin32Error(); }
            return 0;
        }
        /// <summary>
        /// Reads attributes and reparse tag from an open handle, so the checks apply to the object
        /// actually opened; false means neither value can be relied on.
        /// </summary>
        private static bool AttrTag(IntPtr h, out uint attrs, out uint tag) {
            attrs = tag = 0;
            var buffer = Marshal.AllocHGlobal(8);
            try {
                if (!GetFileInformationByHandleEx(h, FileAttributeTagInfo, buffer, 8)) return false;
                attrs = (uint)Marshal.ReadInt32(buffer, 0);
                tag = (uint)Marshal.ReadInt32(buffer, 4);
                return true;
            } finally { Marshal.FreeHGlobal(buffer); }
        }
    }
}
