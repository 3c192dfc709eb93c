namespace DiskSpaceViewer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32;

    // Puts a folder's contents in the Recycle Bin one at a time, so that a file we
    // can't take stops nothing else.
    internal static class QuietRecycle
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperationW(ref Op64 op);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperationW(ref Op32 op);

        const uint FO_DELETE = 3;
        const ushort FOF_SILENT = 0x0004;
        const ushort FOF_NOCONFIRMATION = 0x0010;
        const ushort FOF_ALLOWUNDO = 0x0040;
        const ushort FOF_NOERRORUI = 0x0400;
        const ushort FOF_WANTNUKEWARNING = 0x4000;
        // Silent, undoable, no prompts or error dialogs, and a warning before anything would be deleted for good.
        const ushort Flags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING;

        /// <summary>
        /// Size of the layout RecycleOne uses in this process: Op64 in a 64-bit process, Op32
        /// otherwise.
        /// </summary>
        internal static int StructSize()
            => IntPtr.Size == 8 ? Marshal.SizeOf(typeof(Op64)) : Marshal.SizeOf(typeof(Op32));

        /// <summary>
        /// True means the item would be deleted outright instead of going to the bin. Only a fixed
        /// drive with its bin on counts as having one. A path that is neither a drive path nor a
        /// share gives false. If either question throws, the answer is true.
        /// </summary>
        public static bool NoRecycleBin(string fullPath, Func<string, DriveType> typeOfRoot, Func<string, bool> turnedOff)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            if (fullPath.StartsWith(@"\\")) return true;                  // network share
            if (fullPath.Length < 2 || fullPath[1] != ':') return false;  // somewhere we can't tell
            try
            {
                var root = fullPath.Substring(0, 2) + @"\";
                return typeOfRoot(root) != DriveType.Fixed || turnedOff(root);
            }
            catch (Exception)
            {
                // A drive we can't ask about is treated as having no bin.
                return true;
            }
        }

        public static bool NoRecycleBin(string fullPath)
            => NoRecycleBin(fullPath,
                root => new DriveInfo(root).DriveType,
                root => BinTurnedOff(root));

        // The same question for many paths, asking about each drive only once. The
        // answers live only as long as the returned function, so a changed setting
        // is seen the next time one is made.
        public static Func<string, bool> NoRecycleBinForMany()
            => NoRecycleBinForMany(
                root => new DriveInfo(root).DriveType,
                root => BinTurnedOff(root));

        /// <summary>
        /// Each question is cached separately for each drive root.
        /// </summary>
        internal static Func<string, bool> NoRecycleBinForMany(Func<string, DriveType> typeOfRoot, Func<string, bool> turnedOff)
        {
            var type = Once(typeOfRoot);
            var off = Once(turnedOff);
            return p => NoRecycleBin(p, type, off);
        }

        static Func<string, T> Once<T>(Func<string, T> ask)
        {
            // Keys ignore case, so c:\ and C:\ share one answer. A call that throws stores
            // nothing, so that drive is asked again next time.
            var seen = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            return key =>
            {
                T value;
                if (!seen.TryGetValue(key, out value)) seen[key] = value = ask(key);
                return value;
            };
        }

        // The bin's setting for a drive lives under the drive's volume id, read
        // from its mount point. The policies that turn recycling off are read from
        // both the user's and the machine's hive.
        const string ExplorerKey = @"Software\Microsoft\Windows\CurrentVersion\";
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);

        internal static bool BinTurnedOff(string root)
        {
            // A volume GUID path, \\?\Volume{...}\, is 49 characters plus a NUL, which fits in 60.
            var name = new StringBuilder(60);
            if (!GetVolumeNameForVolumeMountPoint(root, name, name.Capacity)) return true;
            var volume = name.ToString();
            // Keeps the GUID's braces, because they form the key name under BitBucket\Volume.
            var guid = volume.Substring(volume.IndexOf('{'), volume.IndexOf('}') - volume.IndexOf('{') + 1);
            var bin = ExplorerKey + @"Explorer\BitBucket\Volume\" + guid;
            var policy = ExplorerKey + @"Policies\Explorer";
            return SaysOff(
                Setting(Registry.CurrentUser, bin, "NukeOnDelete"),
                Setting(Registry.CurrentUser, bin, "MaxCapacity"),
                Setting(Registry.CurrentUser, policy, "NoRecycleFiles"),
                Setting(Registry.LocalMachine, policy, "NoRecycleFiles"));
        }

        // The rule, with nothing read from the machine: the drive's own switch
        // (NukeOnDelete), a bin size of zero, or either policy turns the bin off.
        internal static bool SaysOff(object nukeOnDelete, object maxCapacity, object userPolicy, object machinePolicy)
            => Equals(nukeOnDelete, 1) || Equals(maxCapacity, 0) || NonZero(userPolicy) || NonZero(machinePolicy);

        /// <summary>
        /// Any nonzero DWORD turns a policy on. NukeOnDelete counts only when exactly 1, and
        /// MaxCapacity only when exactly 0. A missing value, or one stored as another type, never
        /// turns the bin off.
        /// </summary>
        static bool NonZero(object value) => value is int && (int)value != 0;

        // One registry value, or null when the key is missing.
        static object Setting(RegistryKey hive, string path, string value)
        {
            // Null for a missing key and for a missing value alike.
            using (var key = hive.OpenSubKey(path))
                return key == null ? null : key.GetValue(value);
        }

        // What SHFileOperationW needs as pFrom: the path, then an extra NUL on the
        // end.
        public static string BuildFrom(string fullPath)
        {
            // A relative path would be resolved against the process's current directory, so only
            // C:\... and \\server\... forms are accepted.
            if (string.IsNullOrEmpty(fullPath)) throw new ArgumentException("No path given.");
            bool drive = fullPath.Length >= 3 && fullPath[1] == ':' && fullPath[2] == '\\' && char.IsLetter(fullPath[0]);
            bool unc = fullPath.StartsWith(@"\\");
            if (!drive && !unc) throw new ArgumentException("Not a full path: " + fullPath);
            // pFrom is a list that ends with two NULs. The marshaller adds one after the string,
            // and this is the other. Example: C:\x is sent as C:\x, NUL, NUL.
            return fullPath + '\0';
        }

        // What's inside a folder, without following links out of it.
        public static List<string> TopLevelChildren(string folder)
        {
            var list = new List<string>();
            foreach (var entry in TopLevelEntries(folder))
                list.Add(entry.FullName);
            return list;
        }

        // The same, as entries, so a caller can tell a folder from a file without
        // asking the disk twice.
        public static List<FileSystemInfo> TopLevelEntries(string folder)
        {
            var list = new List<FileSystemInfo>();
            // Junctions and symbolic links are left out entirely, so neither they nor what they
            // point to is listed. A missing or unreadable folder throws to the caller.
            foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                if ((entry.Attributes & FileAttributes.ReparsePoint) == 0)
                    list.Add(entry);
            return list;
        }

        // One item, on its own. True only if the Recycle Bin took it.
        public static bool RecycleOne(IntPtr owner, string fullPath)
        {
            var from = BuildFrom(fullPath);
            // The struct layout must match the process's bitness.
            if (IntPtr.Size == 8)
            {
                var op = new Op64 { hwnd = owner, wFunc = FO_DELETE, pFrom = from, fFlags = Flags };
                int result = SHFileOperationW(ref op);
                // A zero result alone isn't taken as success. If the operation was cancelled
                // partway, fAnyOperationsAborted is set.
                return result == 0 && !op.fAnyOperationsAborted;
            }
            else
            {
                var op = new Op32 { hwnd = owner, wFunc = FO_DELETE, pFrom = from, fFlags = Flags };
                int result = SHFileOperationW(ref op);
                return result == 0 && !op.fAnyOperationsAborted;
            }
        }

        // SHFILEOPSTRUCTW is packed in 32-bit processes and naturally aligned in 64-bit ones.
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        struct Op32
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Op64
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }
    }
}
