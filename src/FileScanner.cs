using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DiskSpaceViewer
{
    /// <summary>
    /// The file-by-file scan, used where MftScanner's fast route can't be: walks the folders
    /// through the file system and fills the same tree and Result. Links (reparse points) are
    /// left out, and online-only files count in CloudBytes rather than in the sizes.
    /// </summary>
    internal static class FileScanner
    {
        // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS, which FileAttributes has no name for.
        const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
        const int ProgressEveryMs = 200;

        // Returns null with 'why' when the root can't be read or the scan was cancelled.
        public static MftScanner.Result Scan(Node root, int maxTop, Func<bool> cancelled, MftScanner.Progress progress, out string why)
        {
            why = null;
            if (!Directory.Exists(root.FullPath)) { why = "the folder doesn't exist or can't be read"; return null; }
            var res = new MftScanner.Result();
            var top = new List<BigFile>();
            long floor = 0, bytes = 0;
            var watch = Stopwatch.StartNew();
            long nextReport = 0;
            // Each folder is added after its parent, so walking this list backwards adds every
            // folder into its parent after its own children were added into it.
            var folders = new List<Node> { root };
            for (int i = 0; i < folders.Count; i++)
            {
                if (cancelled()) { why = "cancelled"; return null; }
                var folder = folders[i];
                FileSystemInfo[] entries;
                try { entries = new DirectoryInfo(folder.FullPath).GetFileSystemInfos(); }
                catch (Exception)
                {
                    // The root itself must be readable; a folder below it that isn't is skipped.
                    if (folder == root) { why = "the folder can't be read"; return null; }
                    continue;
                }
                foreach (var entry in entries)
                {
                    if (IsLink(entry)) continue;
                    var file = entry as FileInfo;
                    if (file == null)
                    {
                        var child = new Node { Name = entry.Name, FullPath = entry.FullName, Parent = folder };
                        folder.Children.Add(child);
                        folders.Add(child);
                        continue;
                    }
                    long size;
                    try { size = file.Length; } catch (IOException) { continue; }   // gone since the listing
                    if (IsOnlineOnly(file)) { res.CloudBytes += size; continue; }
                    folder.Size += size; folder.FileCount++; res.Files++; bytes += size;
                    if (size > floor)
                    {
                        top.Add(new BigFile { Path = file.FullName, Size = size, Modified = file.LastWriteTime });
                        if (top.Count >= 2 * maxTop) floor = KeepBiggest(top, maxTop);
                    }
                }
                if (watch.ElapsedMilliseconds >= nextReport)
                {
                    progress(res.Files, bytes, "Scanning " + folder.FullPath);
                    nextReport = watch.ElapsedMilliseconds + ProgressEveryMs;
                }
            }
            for (int i = folders.Count - 1; i > 0; i--)
            {
                folders[i].Parent.Size += folders[i].Size;
                folders[i].Parent.FileCount += folders[i].FileCount;
            }
            KeepBiggest(top, maxTop);
            res.Top = top;
            progress(res.Files, bytes, "Done");
            return res;
        }

        // Sorts biggest first and keeps max of them; returns the smallest size still kept once
        // the list is full, which a newcomer must beat.
        static long KeepBiggest(List<BigFile> top, int max)
        {
            top.Sort((a, b) => b.Size.CompareTo(a.Size));
            if (top.Count > max) top.RemoveRange(max, top.Count - max);
            return top.Count < max || max == 0 ? 0 : top[max - 1].Size;
        }

        static bool IsLink(FileSystemInfo e) { return (e.Attributes & FileAttributes.ReparsePoint) != 0; }

        // Offline or recalled on access: kept in the cloud, taking no local space.
        static bool IsOnlineOnly(FileSystemInfo e) { return (e.Attributes & (FileAttributes.Offline | RecallOnDataAccess)) != 0; }

        /// <summary>The files lying directly in a folder, links and online-only files left out, as the scan counts them.</summary>
        public static List<FileRow> FilesIn(Node folder)
        {
            var rows = new List<FileRow>();
            try
            {
                foreach (var f in new DirectoryInfo(folder.FullPath).GetFiles())
                    if (!IsLink(f) && !IsOnlineOnly(f)) rows.Add(new FileRow { Name = f.Name, FullPath = f.FullName, Len = f.Length });
            }
            catch (Exception) { rows.Clear(); }   // a folder that can't be read has none
            return rows;
        }
    }
}
