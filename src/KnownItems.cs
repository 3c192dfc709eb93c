/*
 * Holds a fixed catalogue of recognisable places on a Windows drive and finds which entry
 * describes a given full path. Build assembles every entry once, splitting each pattern into
 * segments and counting its literal ones. Match and FindTie split the path and keep every entry
 * whose base folder plus pattern segments fit the path's leading segments. They then order those
 * entries by literal count, then by base rank. The base folders come from the KnownPlaces passed
 * in, so one catalogue serves any machine layout. SamplePath and InProfile use the same segment
 * splitting.
 */
namespace DiskSpaceViewer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // What a known folder is for: one catalogued, recognisable item.
    internal static class KnownItems
    {
        const string CacheWhat = "Copies of web pages and pictures, kept so sites load faster. The browser rebuilds it as you browse.";
        const string AppDataWhat = "Apps keep their settings and data here. Deleting this can reset or break the app it belongs to.";

        /// <summary>
        /// Builds one entry. Segs and Literals stay unset here and are filled for every entry at
        /// the end of Build, so an entry can only be matched after that loop.
        /// </summary>
        static KnownItem E(KnownBase b, string pattern, KnownLevel level, string name, string what, string how)
            => new KnownItem { Base = b, Pattern = pattern, Level = level, Name = name, What = what, HowToFree = how };

        /// <summary>
        /// Yields five entries under LocalAppData for a browser: the whole profile, its
        /// service-worker data and three cache folders. The * segment stands for any one profile
        /// folder name, so Default and Profile 2 both match.
        /// </summary>
        static IEnumerable<KnownItem> Browser(string folder, string name)
        {
            yield return E(KnownBase.LocalAppData, folder + @"\User Data", KnownLevel.Careful,
                name + " profile", "Your bookmarks, history, saved passwords and settings for " + name + ".",
                "To free space, clear the cache in " + name + ": Settings > Privacy > Clear browsing data > Cached images and files.");
            yield return E(KnownBase.LocalAppData, folder + @"\User Data\*\Service Worker", KnownLevel.Careful,
                name + " offline site data",
                "Data that websites and web apps keep for offline use, like offline mail, documents or downloaded media.",
                "Clear it in " + name + " under Clear browsing data > Cookies and site data.");
            // Each cache entry has one more literal segment than the profile entry, so a path
            // inside a cache folder picks the Safe cache entry over the Careful profile.
            foreach (var cache in new[] { "Cache", "Code Cache", "GPUCache" })
                yield return E(KnownBase.LocalAppData, folder + @"\User Data\*\" + cache, KnownLevel.Safe,
                    name + " web cache", CacheWhat, "Safe to clean.");
        }

        /// <summary>
        /// Built once when the class is first used. Candidates scans the whole array on each
        /// lookup, and because its sort is stable, entries that tie keep the order they are added
        /// in here.
        /// </summary>
        public static readonly KnownItem[] All = Build();

        static KnownItem[] Build()
        {
            var list = new List<KnownItem>();

            // Somewhere an app might keep its data. Looked up when nothing more
            // specific claims the folder.
            // The ** pattern needs at least one folder below the base, so AppData\Local itself
            // never matches but anything under it does. These items have no literal segments, so
            // they sort below every other item.
            foreach (var b in new[] { KnownBase.LocalAppData, KnownBase.RoamingAppData, KnownBase.LocalLowAppData, KnownBase.ProgramData })
            {
                // With no literal segment this loses to any more specific entry. For example,
                // LocalAppData plus Microsoft, with one literal, beats it.
                var generic = E(b, "**", KnownLevel.Careful, "App data", AppDataWhat,
                    "If you uninstalled the app it belongs to, it's usually fine to delete.");
                generic.Generic = true;
                list.Add(generic);
            }

            var tmp = E(KnownBase.LocalAppData, "Temp", KnownLevel.Safe, "Temporary files",
                "Programs leave temporary files here while they work. Old ones are no longer needed.",
                "Clean up takes only files untouched for 7 days or more, because installers waiting for a restart keep files here.");
            tmp.MinAgeDays = 7;
            list.Add(tmp);

            list.AddRange(Browser(@"Google\Chrome", "Chrome"));
            list.AddRange(Browser(@"Microsoft\Edge", "Edge"));
            list.AddRange(Browser(@"BraveSoftware\Brave-Browser", "Brave"));
            list.Add(E(KnownBase.LocalAppData, @"Mozilla\Firefox\Profiles\*\cache2", KnownLevel.Safe,
                "Firefox web cache", CacheWhat, "Safe to clean."));
            list.Add(E(KnownBase.RoamingAppData, @"Mozilla\Firefox\Profiles", KnownLevel.Careful,
                "Firefox profile", "Your bookmarks, history, saved passwords and settings for Firefox.",
                "To free space, clear the cache in Firefox: Settings > Privacy & Security > Cookies and Site Data > Clear Data > Cached Web Content."));
            list.Add(E(KnownBase.LocalAppData, @"CrashDumps", KnownLevel.Safe,
                "Crash dumps", "Memory snapshots saved when a program crashed. Only useful to the program's developers.",
                "Safe to clean."));
            list.Add(E(KnownBase.LocalAppData, @"Microsoft\Windows\WER", KnownLevel.Safe,
                "Windows error reports", "Reports about programs that crashed, already sent or no longer needed.", "Safe to clean."));
            list.Add(E(KnownBase.LocalAppData, @"D3DSCache", KnownLevel.Safe,
                "DirectX shader cache", "Prepared graphics code for games and apps. It rebuilds automatically; the next launch may be a little slower.", "Safe to clean."));
            list.Add(E(KnownBase.LocalAppData, @"NVIDIA\DXCache", KnownLevel.Safe,
                "NVIDIA shader cache", "Prepared graphics code for games and apps. It rebuilds automatically; the next launch may be a little slower.", "Safe to clean."));
            list.Add(E(KnownBase.LocalAppData, @"AMD\DxCache", KnownLevel.Safe,
                "AMD shader cache", "Prepared graphics code for games and apps. It rebuilds automatically; the next launch may be a little slower.", "Safe to clean."));
            list.Add(E(KnownBase.UserProfile, @"Saved Games", KnownLevel.Careful,
                "Game saves", "Saved games and game settings. Deleting them loses your progress.", null));
            list.Add(E(KnownBase.UserProfile, @"Documents\My Games", KnownLevel.Careful,
                "Game saves", "Saved games and game settings. Deleting them loses your progress.", null));

            list.Add(E(KnownBase.LocalAppData, @"Packages", KnownLevel.Careful,
                "Microsoft Store app data", "Settings and data for apps installed from the Microsoft Store.",
                "Uninstall apps from Settings > Apps instead."));
            list.Add(E(KnownBase.RoamingAppData, @"Microsoft", KnownLevel.Careful,
                "Windows and Office settings", "Settings and data for Windows, Office and other Microsoft programs.", null));
            // With a single literal this covers the rest of LocalAppData\Microsoft. Deeper entries
            // such as Microsoft\Windows\WER, with three literals, still outrank it.
            list.Add(E(KnownBase.LocalAppData, @"Microsoft", KnownLevel.Careful,
                "Windows and Office data", "Settings and data for Windows, Office and other Microsoft programs.", null));
            // The last segment is itself a glob, so this matches an entry named like mail.ost
            // directly under Outlook, and anything below it.
            list.Add(E(KnownBase.LocalAppData, @"Microsoft\Outlook\*.ost", KnownLevel.Careful,
                "Outlook offline mail", "Outlook's offline copy of your mailbox. Outlook downloads it again, but that can take hours.", null));
            list.Add(E(KnownBase.UserProfile, @"Documents\Outlook Files", KnownLevel.Careful,
                "Outlook data files", "Outlook mail files (.pst). These are often the only copy of old mail.", null));
            list.Add(E(KnownBase.UserProfile, @"VirtualBox VMs", KnownLevel.Careful,
                "Virtual machines", "Whole virtual computers. Deleting one loses everything inside it.", "Remove virtual machines from VirtualBox instead."));
            // This and the SystemDriveRoot tool entry below both have one literal, and both match
            // Windows.old on the system drive. Rank gives SystemDriveRoot 2 against 1, so the tool
            // entry wins there; on other drives only this Careful entry matches.
            list.Add(E(KnownBase.AnyDriveRoot, "Windows.old", KnownLevel.Careful,
                "Old Windows copy", "A copy of Windows from an earlier installation. Disk Cleanup can't remove it from this drive.", null));

            // Places that Windows' own tools free, not this app.
            Action<KnownBase, string, string, string, string, KnownTool> tool =
                (b, p, n, w, h, t) => { var e = E(b, p, KnownLevel.None, n, w, h); e.Tool = t; list.Add(e); };
            tool(KnownBase.SystemDriveRoot, "Windows.old", "Previous Windows installation",
                "Kept from an earlier Windows after an upgrade or reinstall.",
                "Remove it with Disk Cleanup > Clean up system files > Previous Windows installation(s), or Settings > System > Storage > Temporary files.", KnownTool.DiskCleanup);
            // Steps is attached by indexing the last element, so it must come directly after the
            // tool call that added its entry.
            list[list.Count - 1].Steps = "1. Click Open Disk Cleanup and say Yes to the Windows permission question. It can take a few minutes to appear.\n"
                + "2. Tick Previous Windows installation(s). It isn't ticked for you. Untick anything you want to keep, then click OK. If it isn't listed, try Settings > System > Storage > Temporary files.\n\n"
                + "Before you do: this can hold your own files and app data from before, such as documents, virtual machine disks or chat history. Look in the Windows.old folder and copy out anything you want. Removing it is permanent (nothing goes to the Recycle Bin), and you can't go back to the earlier Windows.";
            tool(KnownBase.Windows, "Temp", "Windows temporary files", "Temporary files used by Windows itself.",
                "Disk Cleanup removes the ones that are no longer needed.", KnownTool.DiskCleanup);
            list[list.Count - 1].Steps = "1. Click Open Disk Cleanup and say Yes to the Windows permission question. It can take a few minutes to appear.\n"
                + "2. Tick Temporary files. Untick anything you want to keep, then click OK.\n\n"
                + "It may free less than the size shown here.";
            tool(KnownBase.Windows, "WinSxS", "Windows component store", "Parts Windows needs to update and repair itself. Much of it is shared with the rest of Windows, so it looks bigger than it is.",
                "Disk Cleanup > Clean up system files > Windows Update Cleanup removes old versions.", KnownTool.DiskCleanup);
            list[list.Count - 1].Steps = "1. Click Open Disk Cleanup and say Yes to the Windows permission question. It can take a few minutes to appear.\n"
                + "2. Tick Windows Update Cleanup. Untick anything you want to keep, then click OK.\n\n"
                + "It removes only what Windows no longer needs, so it frees less than the size shown here. If it isn't listed, there is nothing to remove.";
            tool(KnownBase.Windows, "SoftwareDistribution", "Windows Update files", "Updates Windows downloaded and is installing or has installed.",
                "Disk Cleanup > Clean up system files > Windows Update Cleanup.", KnownTool.DiskCleanup);
            list[list.Count - 1].Steps = "1. Click Open Disk Cleanup and say Yes to the Windows permission question. It can take a few minutes to appear.\n"
                + "2. Tick Windows Update Cleanup. Untick anything you want to keep, then click OK.\n\n"
                + "It removes only what Windows no longer needs, so it frees less than the size shown here. If it isn't listed, there is nothing to remove.";
            foreach (var f in new[] { "pagefile.sys", "swapfile.sys" })
                tool(KnownBase.AnyDriveRoot, f, "Page file", "Windows uses this as extra memory when your RAM is full.",
                    "Its size is set under Advanced system settings > Performance > Advanced > Virtual memory.", KnownTool.VirtualMemory);
            tool(KnownBase.AnyDriveRoot, "hiberfil.sys", "Hibernation file", "Holds what's in memory while the PC hibernates.",
                "Turning hibernation off removes it: run powercfg /h off in a terminal opened as administrator.", KnownTool.None);
            tool(KnownBase.AnyDriveRoot, @"$Recycle.Bin", "Recycle Bin", "Things you deleted, kept so you can restore them.",
                "Use Empty Recycle Bin to free the space.", KnownTool.EmptyRecycleBin);
            tool(KnownBase.AnyDriveRoot, "System Volume Information", "Restore points", "System restore points and other Windows drive data.",
                "Manage how much space restore points use in System Protection.", KnownTool.SystemProtection);

            // Segs and Literals drive matching and ranking. Google\Chrome\User Data\*\Cache splits
            // into five segments, four of them literal, while ** gives one segment and zero
            // literals.
            foreach (var e in list)
            {
                e.Segs = e.Pattern.Split('\\');
                e.Literals = e.Segs.Count(s => s.IndexOf('*') < 0);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Turns forward slashes into backslashes and drops empty segments, so C:/Users//ann and
        /// C:\Users\ann both give C:, Users, ann. A UNC path loses its leading separators. Null or
        /// empty gives no segments.
        /// </summary>
        static string[] Split(string path)
            => string.IsNullOrEmpty(path) ? new string[0] : path.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Matches one path segment against a pattern with at most one star, case-insensitively:
        /// the segment must start with the text before the star and end with the text after it. The
        /// length check stops head and tail from overlapping. For example, ab*ba against aba has
        /// the right start and end but is too short (3 &lt; 4), so it fails.
        /// </summary>
        static bool Glob(string pat, string s)
        {
            int i = pat.IndexOf('*');
            if (i < 0) return string.Equals(pat, s, StringComparison.OrdinalIgnoreCase);
            if (pat == "*") return true;
            var head = pat.Substring(0, i);
            var tail = pat.Substring(i + 1);
            return s.Length >= head.Length + tail.Length
                && s.StartsWith(head, StringComparison.OrdinalIgnoreCase)
                && s.EndsWith(tail, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns an entry's base into leading path segments. The user-based bases put * where the
        /// user name goes, so UsersDir C:\Users with LocalAppData gives C:, Users, *, AppData,
        /// Local, which matches every profile. ?: marks any drive root and is checked by Matches,
        /// not Glob.
        /// </summary>
        static string[] BaseSegs(KnownBase b, KnownPlaces p)
        {
            Func<string[], string[], string[]> cat = (x, y) => x.Concat(y).ToArray();
            var users = cat(Split(p.UsersDir), new[] { "*" });
            switch (b)
            {
                case KnownBase.LocalAppData: return cat(users, new[] { "AppData", "Local" });
                case KnownBase.RoamingAppData: return cat(users, new[] { "AppData", "Roaming" });
                case KnownBase.LocalLowAppData: return cat(users, new[] { "AppData", "LocalLow" });
                case KnownBase.UserProfile: return users;
                case KnownBase.ProgramData: return Split(p.ProgramData);
                case KnownBase.Windows: return Split(p.WindowsDir);
                case KnownBase.SystemDriveRoot: return Split(p.SystemDrive);
                default: return new[] { "?:" };
            }
        }

        // Same place in the system outranks a name in someone's profile.
        static int Rank(KnownBase b) => b == KnownBase.AnyDriveRoot ? 1 : b == KnownBase.SystemDriveRoot ? 2 : 0;

        /// <summary>
        /// Checks the base segments, then the pattern's fixed segments, against the start of the
        /// path and ignores anything after them, so a path deep inside a matched folder still
        /// matches. C:\Users\ann\AppData\Local\Temp\a\b matches Temp because its first six segments
        /// fit.
        /// </summary>
        static bool Matches(KnownItem e, string[] path, KnownPlaces p)
        {
            var baseSegs = BaseSegs(e.Base, p);
            if (path.Length < baseSegs.Length) return false;
            for (int i = 0; i < baseSegs.Length; i++)
                if (baseSegs[i] == "?:") { if (path[i].Length != 2 || path[i][1] != ':') return false; }
                else if (!Glob(baseSegs[i], path[i])) return false;

            int rest = path.Length - baseSegs.Length;
            // A trailing ** is never passed to Glob; it only demands at least one more segment.
            // For the generic entries, AppData\Local itself (rest 0) fails, while
            // AppData\Local\Foo (rest 1) matches.
            bool recursive = e.Segs[e.Segs.Length - 1] == "**";
            int fixedCount = recursive ? e.Segs.Length - 1 : e.Segs.Length;
            if (rest < (recursive ? fixedCount + 1 : fixedCount)) return false;
            for (int i = 0; i < fixedCount; i++)
                if (!Glob(e.Segs[i], path[baseSegs.Length + i])) return false;
            return true;
        }

        /// <summary>
        /// With UsersDir C:\Users, the path C:\Users\ann\AppData\Local\Google\Chrome\User
        /// Data\Default\Cache ranks the Chrome web cache (four literals) above the Chrome profile
        /// (three) and App data (zero). Rank only separates entries with equal literal counts.
        /// </summary>
        static List<KnownItem> Candidates(string fullPath, KnownPlaces p)
        {
            var segs = Split(fullPath);
            return All.Where(e => Matches(e, segs, p))
                      .OrderByDescending(e => e.Literals)
                      .ThenByDescending(e => Rank(e.Base))
                      .ToList();
        }

        // The folder itself, or something inside it.
        public static KnownItem Match(string fullPath, KnownPlaces p)
        {
            // Null when no entry matches; otherwise the first after sorting, which on a tie is the
            // earlier entry in All.
            var c = Candidates(fullPath, p);
            return c.Count == 0 ? null : c[0];
        }

        // The two things we might call this that we just couldn't choose between.
        public static string FindTie(string fullPath, KnownPlaces p)
        {
            // Non-null only when the top two candidates share both literal count and rank. In that
            // case it names both, with their patterns, separated by |, while Match takes the first
            // of them.
            var c = Candidates(fullPath, p);
            return c.Count >= 2 && c[0].Literals == c[1].Literals && Rank(c[0].Base) == Rank(c[1].Base)
                ? c[0].Name + " [" + c[0].Pattern + "] | " + c[1].Name + " [" + c[1].Pattern + "]"
                : null;
        }

        // A harmless example of the place, for checking. Not a real folder.
        public static string SamplePath(KnownItem e, KnownPlaces p, string userName)
        {
            // Puts userName in place of the user *, D: in place of ?:, and x in place of ** or any
            // other star. With UsersDir C:\Users and userName ann, Outlook offline mail becomes
            // C:\Users\ann\AppData\Local\Microsoft\Outlook\x.ost, and hiberfil.sys becomes
            // D:\hiberfil.sys.
            var segs = new List<string>();
            foreach (var s in BaseSegs(e.Base, p)) segs.Add(s == "?:" ? "D:" : (s == "*" ? userName : s));
            foreach (var s in e.Segs) segs.Add(s == "**" ? "x" : s.Replace("*", "x"));
            return string.Join(@"\", segs);
        }

        // Whether a path lies inside the given profile folder.
        public static bool InProfile(string fullPath, string profile)
        {
            var path = Split(fullPath);
            var want = Split(profile);
            if (want.Length == 0 || path.Length < want.Length) return false;
            for (int i = 0; i < want.Length; i++)
                if (!string.Equals(path[i], want[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}
