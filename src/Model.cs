using System;
using System.Collections.Generic;
using System.Drawing;

namespace DiskSpaceViewer
{
    // One folder of a scanned tree. Size and FileCount hold everything beneath it once a scan
    // has added each folder into its parents.
    internal sealed class Node
    {
        public string Name, FullPath;
        public Node Parent;
        public List<Node> Children = new List<Node>();
        public long Size, FileCount;
    }

    // One of the biggest files a scan found.
    internal sealed class BigFile
    {
        public string Path;
        public long Size;
        public DateTime Modified;
    }

    // A file lying directly in a folder.
    internal sealed class FileRow
    {
        public string Name, FullPath;
        public long Len;
    }

    // One tile of the map: a folder, a file, or a folder's "(other files)".
    internal sealed class MapItem
    {
        public string Name, Path;
        public long Size;
        public Node Node;
        public Color Color;
        public float Hue;
        public bool IsFile, IsLoose;
        /// <summary>Why it can't be deleted, or null.</summary>
        public string Locked;
        public bool LockAll, ParentLocked, HasKids;
        public RectangleF Rect;
    }
}
