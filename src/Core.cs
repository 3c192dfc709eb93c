/*
 * Defines one entry of the known-junk database and the folders and user SID of this PC that its
 * patterns are resolved against. ForThisPC builds those places once from the running user's
 * environment.
 */
using System;
using System.IO;

namespace DiskSpaceViewer
{
    // One entry of the known-junk database.
    class KnownItem
    {
        public KnownBase Base;
        public string Pattern, Name, What, HowToFree, Steps;
        public KnownLevel Level;
        public bool Generic;
        public int MinAgeDays;
        public KnownTool Tool;
        internal String[] Segs; internal int Literals;
    }

    // The places on the PC this runs on that known-junk patterns are resolved against.
    class KnownPlaces
    {
        public string SystemDrive, WindowsDir, UsersDir, ProgramData, CurrentProfile, CurrentSid;

        public static KnownPlaces ForThisPC()
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string sid = null;
            // If the current Windows identity can't be read, CurrentSid stays null, so code that
            // uses it must handle a missing SID.
            try { sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch { } // no SID: left null
            // UsersDir is the parent of the current profile, so a profile at C:\Users\<name> gives
            // C:\Users.
            return new KnownPlaces
            {
                WindowsDir = windows,                      // "C:\Windows"
                SystemDrive = Path.GetPathRoot(windows),   // "C:\"
                CurrentProfile = profile,                  // "C:\Users\<name>"
                CurrentSid = sid,
                UsersDir = Path.GetDirectoryName(profile),
                ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            };
        }
    }
}
