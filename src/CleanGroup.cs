namespace DiskSpaceViewer
{
    using System.Collections.Generic;

    // One catalogued item that the Clean up view offers to free, with the folders it
    // was found in and what they hold. Nothing in here touches a drive.
    internal sealed class CleanGroup
    {
        public KnownItem Item;
        public long Size;
        public bool Ticked;
        public OldBinsFound OldBins;
        /// <summary>
        /// Anything not Safe counts as a tool item unless it carries OldBins. Tool entries have
        /// level None, so they always count.
        /// </summary>
        public bool IsTool { get { return Item.Level != KnownLevel.Safe && OldBins == null; } }
        public List<string> Folders = new List<string>();
        // What the folders contain at the top level, and how much each one is.
        public List<string> Children = new List<string>();
        public Dictionary<string, long> ChildSizes = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
    }
}
