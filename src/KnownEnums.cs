/*
 * Declares three enums; KnownBase members number upward from zero implicitly, while KnownLevel and
 * KnownTool fix None at zero.
 */
namespace DiskSpaceViewer
{
    internal enum KnownBase
    {
        LocalAppData,
        RoamingAppData,
        LocalLowAppData,
        ProgramData,
        SystemDriveRoot,
        AnyDriveRoot,
        Windows,
        UserProfile
    }

    internal enum KnownLevel
    {
        None = 0,
        /// <summary>
        /// Safe and Careful take the values one and two by position.
        /// </summary>
        Safe,
        Careful
    }

    internal enum KnownTool
    {
        None = 0,
        DiskCleanup,
        StorageSettings,
        EmptyRecycleBin,
        SystemProtection,
        VirtualMemory
    }
}
