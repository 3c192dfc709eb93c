/*
 * Builds display trees of cleanup candidates without a scan, from one of three sources: known
 * folders with their children and looked-up sizes, records of deleted paths, or a flat listing.
 * Child sizes are added into their parents, and negative sizes are left out of those sums. Each
 * built level is sorted largest first, with ties broken by name ignoring case. Shown then cuts a
 * sorted level to a limit and counts what is left over. The classes after CleanupTree only hold
 * data about records, accounts and removal results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace DiskSpaceViewer {
internal sealed class TreeEntry {
    public string Name;
    public string Detail;
    public string Path;
    public bool FromDisk;
    /// <summary>
    /// A size of -1 means unknown; Sort puts it after every known size, and Shown counts it as
    /// zero.
    /// </summary>
    public long Size = -1;
    public List<TreeEntry> Kids = new List<TreeEntry>();
}

// The cleanup tree without a scan: folders with the children already known
// for them, or an account's deleted paths.
internal static class CleanupTree {
    public const int MaxPerLevel = 500;
    public const int MaxListed = 20000;
    public const string LinkNote = "link: only the link is removed";

    public static List<TreeEntry> ForSafe(IList<string> folders,
                                          IList<string> children,
                                          IDictionary<string, long> sizes) {
        var byFolder = new Dictionary<string, TreeEntry>(StringComparer.OrdinalIgnoreCase);
        var roots = new List<TreeEntry>();
        // Trailing backslashes are trimmed and case is ignored, so "C:\A\" and "c:\a" share one
        // entry; every new entry, even a parent made only for a child, becomes a root, so this
        // tree is never deeper than two levels.
        Func<string, TreeEntry> node = f => {
            string p = f.TrimEnd('\\');
            TreeEntry e;
            if (!byFolder.TryGetValue(p, out e)) {
                byFolder[p] = e = new TreeEntry { Name = p, Path = p, Size = 0 };
                roots.Add(e);
            }
            return e;
        };

        foreach (string f in folders) node(f);   // folders first: they are the root names

        foreach (string c in children) {
            // When GetDirectoryName returns null, the child path itself becomes the parent key.
            var parent = node(Path.GetDirectoryName(c.TrimEnd('\\')) ?? c);
            long size;
            // A child with no entry in sizes gets -1, which the check below keeps out of the
            // parent's total.
            if (!sizes.TryGetValue(c, out size)) size = -1;
            parent.Kids.Add(new TreeEntry {
                Name = Path.GetFileName(c.TrimEnd('\\')),
                Path = c,
                Size = size,
                FromDisk = true
            });
            if (size > 0) parent.Size += size;
        }

        foreach (var e in roots) Sort(e.Kids);
        // This also drops folders passed in that no child fell under.
        roots.RemoveAll(e => e.Kids.Count == 0);
        Sort(roots);
        return roots;
    }

    // An old account: the folder is known, its contents are the records.
    // With no records it still opens - one node that lists its files.
    public static TreeEntry ForAccount(string title, string binFolder, long size,
                                       IEnumerable<BinRecord> records) {
        var root = new TreeEntry { Name = title, Size = size, Path = binFolder };
        root.Kids = FromRecords(records ?? new BinRecord[0]);
        if (root.Kids.Count == 0) root.FromDisk = true;
        return root;
    }

    // Records as a tree of the paths that were deleted.
    public static List<TreeEntry> FromRecords(IEnumerable<BinRecord> records) {
        var roots = new List<TreeEntry>();
        var byFolder = new Dictionary<string, TreeEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var rec in records) {
            if (rec == null || string.IsNullOrEmpty(rec.OriginalPath)) continue;
            var parts = Split(rec.OriginalPath);
            if (parts.Length == 0) continue;

            var siblings = roots;
            string path = "";
            // Example: "C:\a\b.txt" of size 10 splits into "C:", "a", "b.txt"; the keys "C:\" and
            // "C:\a\" each get 10 added, and "b.txt" becomes a leaf of size 10.
            for (int i = 0; i < parts.Length - 1; i++) {       // the parents, made as needed
                path += parts[i] + "\\";
                TreeEntry folder;
                if (!byFolder.TryGetValue(path, out folder)) {
                    // Only the first part gets a trailing backslash, so a drive shows as "C:\" and
                    // a share as "\\host\share\".
                    byFolder[path] = folder = new TreeEntry { Name = parts[i] + (i == 0 ? "\\" : ""), Size = 0 };
                    siblings.Add(folder);
                }
                // A negative record size adds nothing to the folders but stays on the leaf itself.
                folder.Size += Math.Max(0, rec.Size);
                siblings = folder.Kids;
            }
            // Leaves are not merged, so two records with the same path give two entries.
            siblings.Add(new TreeEntry {
                Name = parts[parts.Length - 1],
                Size = rec.Size,
                Detail = "deleted " + rec.Deleted.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            });
        }
        SortAll(roots);
        return roots;
    }

    // Local "X:\a" and UNC "\\host\share\a" both, with the share as one part.
    private static string[] Split(string path) {
        var parts = path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Example: "\\host\share\a" splits into "host", "share", "a" and becomes "\\host\share",
        // "a"; a path with only one part after the leading slashes keeps it as is.
        if (path.StartsWith("\\\\") && parts.Count >= 2) {
            parts[0] = "\\\\" + parts[0] + "\\" + parts[1];
            parts.RemoveAt(1);
        }
        return parts.ToArray();
    }

    private static void Sort(List<TreeEntry> list) {
        list.Sort((a, b) => {
            int c = b.Size.CompareTo(a.Size);          // largest shown first
            return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
    }

    private static void SortAll(List<TreeEntry> list) {
        Sort(list);
        foreach (var e in list) SortAll(e.Kids);
    }

    // The first max entries shown; the rest counted, with their size.
    public static List<TreeEntry> Shown(List<TreeEntry> sorted, int max, out int more, out long moreSize) {
        // Example: 25 entries with max 20 gives more = 5, and moreSize sums those five with
        // unknown sizes as 0; fewer entries than max gives 0 and 0.
        more = Math.Max(0, sorted.Count - max);
        moreSize = sorted.Skip(max).Sum(e => Math.Max(0L, e.Size));
        return sorted.Take(max).ToList();
    }

    /// <summary>
    /// The tuple holds name, path, the FromDisk flag, size, and whether the row is a link.
    /// </summary>
    public static List<TreeEntry> FromListing(IEnumerable<Tuple<string, string, bool, long, bool>> items) {
        var list = items.Select(t => {
                            var e = new TreeEntry { Name = t.Item1, Path = t.Item2, FromDisk = t.Item3, Size = t.Item4 };
                            if (t.Item5) MarkLink(e);
                            return e;
                        })
                        .ToList();
        Sort(list);
        return list;
    }

    // A row that is a link: its contents are not listed.
    public static void MarkLink(TreeEntry e) {
        // Clearing FromDisk and Kids keeps the link from being expanded, so only the link itself
        // is shown.
        e.FromDisk = false;
        e.Kids.Clear();
        e.Detail = LinkNote;
    }
}

internal sealed class BinRecord {
    public long Size;
    public DateTime Deleted;
    public string OriginalPath;
}

internal sealed class BinSummary {
    public long Size;
    public int Count;
    public DateTime First, Last;
    public string MostlyFrom;          // the folder holding most of it
}

internal sealed class OldBinAccount {
    public string Drive, Sid, Path;
    public long Size;
    public BinSummary Summary;
    public bool Ticked;
    public List<BinRecord> Records = new List<BinRecord>();
}

internal sealed class OldBinsFound {
    /// <summary>
    /// Total is summed again from the accounts on every read.
    /// </summary>
    public long Total { get { return Accounts.Sum(a => a.Size); } }
    public List<OldBinAccount> Accounts = new List<OldBinAccount>();
    public List<string> Doubts = new List<string>();
    public bool CanList = true;
}

internal sealed class RemoveReport {
    public long Freed;
    public int Removed, Denied;
    public long DeniedBytes;
    public int Other;
    public bool FolderLeft;
}

internal sealed class AccountFacts {
    public HashSet<string> Here = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public List<string> Doubts = new List<string>();
}
}
