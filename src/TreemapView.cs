/*
 * Shows a folder's subfolders and files as a nested squarified treemap, where each tile's area is
 * proportional to its size. SetFolder builds the sorted top-level tiles. When the view is dirty or
 * resized, OnPaint calls Render, and LayoutLevel recurses through folder tiles to fill the placed
 * list. That list fixes both the drawing order and what HitTest finds. Mouse movement sets Hover
 * and the tip* fields, which the owner-drawn tooltip's Popup and Draw handlers read to show a
 * coloured lock or known-folder band. Hosts supply the lock, description and file-listing
 * delegates and handle the click events.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace DiskSpaceViewer
{
    internal class TreemapView : Control
    {
        public event Action<Node> FolderClicked;      // left-click a folder -> navigate into it
        public event Action<MapItem> FileActivated;   // double-click a file -> show it
        /// <summary>
        /// LayoutLevel stops recursing once depth reaches this value, so tiles nest at most four
        /// levels deep (depths 0 to 3).
        /// </summary>
        const int MaxDepth = 3;

        /// <summary>
        /// top holds the current folder's own tiles, largest first; placed holds every tile laid
        /// out by the last Render, with each parent before its children.
        /// </summary>
        List<MapItem> top = new List<MapItem>();
        List<MapItem> placed = new List<MapItem>();
        Node folder;
        string message = "Click  ▶ Scan  to build a colour map of your disk";
        /// <summary>
        /// Set whenever content or size changes; OnPaint then rebuilds the cached bitmap before
        /// drawing it.
        /// </summary>
        bool dirty = true;

        public MapItem Hover;
        public MapItem Clicked;
        public Func<Node, List<FileRow>> FileProvider;
        public Func<string, string> LockReason;             // why it isn't safe to delete here, or null
        public Func<string, bool, bool> LocksAll;           // true = the WHOLE folder can't be removed
        public Func<string, KnownItem> Known;               // what a folder is, if recognised
        public Func<string, string> NoteExtra;              // an extra note about it (e.g. a newer install is present)
        /// <summary>
        /// Captured for the tile under the mouse in OnMouseMove and read later by the band
        /// properties while the tooltip sizes and paints itself.
        /// </summary>
        string tipLock; bool tipLockAll; KnownItem tipKnown; string tipExtra;

        Font labelFont, headFont, msgFont, tipFont, tipBold;

        string LockTitle { get { return tipLockAll ? "Protected - can't be deleted" : "This folder itself is protected"; } }
        Color TipLockColor { get { return tipLockAll ? Theme.LockColor : Color.FromArgb(150, 152, 185); } }
        string TipLockText
        {
            get
            {
                return tipLockAll
                    ? "Not allowed because " + tipLock
                    : "You can delete the files and folders inside it, just not the folder itself.";
            }
        }
        /// <summary>
        /// A band appears when the tile is locked or recognised. Every band property assumes this,
        /// so when tipLock is null, tipKnown is non-null wherever they are used.
        /// </summary>
        bool HasBand { get { return tipLock != null || tipKnown != null; } }
        string BandTitle { get { return tipLock != null ? LockTitle : tipKnown.Name; } }
        string NoteText
        {
            get
            {
                if (tipKnown == null) return "";
                return tipKnown.What
                    + (tipKnown.HowToFree != null ? "\n" + tipKnown.HowToFree : "")
                    + (tipExtra != null ? "\n" + tipExtra : "");
            }
        }
        string BandText
        {
            get
            {
                // A tile that is both locked and recognised shows the lock text first, then a
                // blank line, then "Name: note".
                if (tipLock == null) return NoteText;
                return tipKnown != null ? TipLockText + "\n\n" + tipKnown.Name + ": " + NoteText : TipLockText;
            }
        }
        Color BandColor
        {
            get
            {
                // A lock takes precedence over the known level's colour; levels other than Careful
                // and Safe get the neutral blue-grey.
                if (tipLock != null) return TipLockColor;
                return tipKnown.Level == KnownLevel.Careful ? Theme.CarefulColor
                     : tipKnown.Level == KnownLevel.Safe ? Theme.SafeColor
                     : Color.FromArgb(150, 152, 185);
            }
        }
        Color BandFill
        {
            get
            {
                if (tipLock != null) return tipLockAll ? Color.FromArgb(58, 44, 22) : Color.FromArgb(40, 40, 60);
                return tipKnown.Level == KnownLevel.Careful ? Color.FromArgb(60, 38, 22)
                     : tipKnown.Level == KnownLevel.Safe ? Color.FromArgb(24, 50, 36)
                     : Color.FromArgb(40, 40, 60);
            }
        }
        /// <summary>
        /// Space is reserved for a padlock only on locked bands; 0 means band text starts at pad +
        /// D(10).
        /// </summary>
        int BandIcon { get { return tipLock != null ? Theme.D(22) : 0; } }

        /// <summary>
        /// Yields null (not locked) when the host gave no LockReason or the tile has no path.
        /// </summary>
        string LockOf(string path) { return LockReason != null && path != null ? LockReason(path) : null; }
        /// <summary>
        /// Fills the tile's lock fields. Without a LocksAll delegate, any reason locks the whole
        /// item. ParentLocked marks tiles inside a wholly locked folder so DrawItem does not repeat
        /// the badge on each of them.
        /// </summary>
        MapItem Lock(MapItem it, MapItem parent)
        {
            it.Locked = LockOf(it.Path);
            it.LockAll = it.Locked != null && (LocksAll == null || LocksAll(it.Path, it.IsFile));
            it.ParentLocked = parent != null && parent.LockAll;
            return it;
        }

        public TreemapView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Theme.Bg;
            // Fonts use pixel units scaled by Theme.D, so text grows with the same factor as tile
            // margins and thresholds.
            labelFont = new Font("Segoe UI", Theme.D(11), GraphicsUnit.Pixel);
            headFont = new Font("Segoe UI Semibold", Theme.D(11), GraphicsUnit.Pixel);
            msgFont = new Font("Segoe UI Light", Theme.D(22), GraphicsUnit.Pixel);
            tipFont = new Font("Segoe UI", Theme.D(12), GraphicsUnit.Pixel);
            tipBold = new Font("Segoe UI Semibold", Theme.D(12), GraphicsUnit.Pixel);

            // Drawn by hand so tips can sit on a coloured band -
            // what a folder is, whether it's safe to free - and fit whatever they say.
            // Shown whether the window is active or not: under Mono with no window manager it
            // never is.
            tip = new ToolTip { OwnerDraw = true, InitialDelay = 250, ReshowDelay = 50, AutoPopDelay = 20000, ShowAlways = true };
            // The tooltip's size comes from TipLayout before each Draw, so the band text always
            // has room.
            tip.Popup += (s, e) => { e.ToolTipSize = TipLayout(); };
            // Paints the plain tooltip text at the top, then, when there is a band, fills
            // everything below it with the band: a coloured left stripe, an optional padlock, a
            // bold title and word-wrapped text.
            tip.Draw += (s, e) =>
            {
                var g = e.Graphics;
                var r = e.Bounds;
                using (var bg = new SolidBrush(Theme.Panel2)) g.FillRectangle(bg, r);
                int pad = Theme.D(8);
                var flags = TextFormatFlags.NoPrefix;
                var sz = TextRenderer.MeasureText(g, e.ToolTipText, tipFont, Size.Empty, flags);
                TextRenderer.DrawText(g, e.ToolTipText, tipFont,
                    new Rectangle(pad, pad, r.Width - 2 * pad, sz.Height), Theme.Text, flags);
                if (HasBand)
                {
                    int gap = Theme.D(6);
                    int y = pad + sz.Height + gap;
                    // Inset by one pixel on the left, right and bottom so the border drawn last
                    // stays visible.
                    var band = new Rectangle(1, y, r.Width - 2, r.Height - y - 1);
                    using (var b = new SolidBrush(BandFill)) g.FillRectangle(b, band);
                    using (var b = new SolidBrush(BandColor)) g.FillRectangle(b, band.X, band.Y, Theme.D(3), band.Height);
                    int icon = BandIcon;
                    if (icon > 0)
                        Theme.DrawLock(g, new RectangleF(pad + Theme.D(2), band.Y + (band.Height - icon) / 2f, icon, icon), BandColor);
                    int tx = pad + icon + Theme.D(10);
                    int titleH = TextRenderer.MeasureText(g, BandTitle, tipBold, Size.Empty, flags).Height;
                    TextRenderer.DrawText(g, BandTitle, tipBold, new Point(tx, band.Y + Theme.D(6)), BandColor, flags);
                    TextRenderer.DrawText(g, BandText, tipFont,
                        new Rectangle(tx, band.Y + Theme.D(6) + titleH, r.Width - tx - pad, band.Height),
                        Theme.Text, flags | TextFormatFlags.WordBreak);
                }
                // The border takes the band colour when there is one, tying the outline to the
                // lock or known state.
                using (var pen = new Pen(HasBand ? BandColor : Theme.Accent2))
                    g.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
            };
        }

        // tooltip width/height - grows to fit the band of meaning text so nothing is clipped
        Size TipLayout()
        {
            // Measures the text most recently set by OnMouseMove, the same text Draw will paint.
            string text = tip.GetToolTip(this);
            int pad = Theme.D(8);
            var flags = TextFormatFlags.NoPrefix;
            var sz = TextRenderer.MeasureText(text, tipFont, Size.Empty, flags);
            int w = sz.Width + 2 * pad, h = sz.Height + 2 * pad;
            if (HasBand)
            {
                int icon = BandIcon;
                int tx = pad + icon + Theme.D(10);
                var ts = TextRenderer.MeasureText(BandTitle, tipBold, Size.Empty, flags);
                // Band text wraps at no less than D(260), or wider if the title or main text is
                // wider. For example, at scale 1 with a padlock (tx = 40) and main width w = 400,
                // textW = max(max(title, 260), 352) = 352 for a shorter title.
                int textW = Math.Max(Math.Max(ts.Width, Theme.D(260)), w - tx - pad);
                var bs = TextRenderer.MeasureText(BandText, tipFont,
                    new Size(textW, int.MaxValue), flags | TextFormatFlags.WordBreak);
                w = Math.Max(w, tx + textW + pad);
                // Adds the gap above the band, the taller of the icon and title-plus-text, and the
                // band's own margins, then subtracts one pad because the base height already
                // reserved a bottom pad.
                h += Theme.D(6) + Math.Max(icon, ts.Height + bs.Height) + Theme.D(12) - pad + Theme.D(4);
            }
            return new Size(w, h);
        }

        public Node Folder { get { return folder; } }

        /// <summary>
        /// Clearing folder and the tile lists makes OnPaint show the message instead of a map.
        /// </summary>
        public void SetMessage(string m) { message = m; folder = null; top.Clear(); placed.Clear(); Hover = null; dirty = true; Invalidate(); }

        ToolTip tip;

        /// <summary>
        /// Builds the top-level tiles: subfolders coloured by their index, files by name, and each
        /// checked for locks with no parent. Entries of zero or negative size are skipped because
        /// they would get no area.
        /// </summary>
        public void SetFolder(Node n, List<FileRow> files)
        {
            folder = n;
            var items = new List<MapItem>();
            for (int i = 0; i < n.Children.Count; i++)
            {
                var c = n.Children[i];
                if (c.Size <= 0) continue;
                Color col = Theme.FolderColor(i);
                items.Add(Lock(new MapItem { Name = c.Name, Path = c.FullPath, Size = c.Size, Node = c, Color = col, Hue = col.GetHue() }, null));
            }
            foreach (var f in files)
            {
                if (f.Len <= 0) continue;
                Color col = Theme.FileColor(f.Name);
                items.Add(Lock(new MapItem { Name = f.Name, Path = f.FullPath, Size = f.Len, IsFile = true, Color = col, Hue = col.GetHue() }, null));
            }
            // Squarify expects the largest first, and its row-building only works well on
            // descending sizes.
            items.Sort((a, b) => b.Size.CompareTo(a.Size));
            top = items; Hover = null; dirty = true; Invalidate();
        }

        // ---- squarified treemap layout ----

        static void Squarify(List<MapItem> items, RectangleF r)
        {
            // scale turns item sizes into pixel area. For example, a 100×50 rectangle holding a
            // total of 1000 gives 5 square pixels per unit.
            double total = 0; foreach (var i in items) total += i.Size;
            if (total <= 0) return;
            double scale = r.Width * r.Height / total;
            double x = r.X, y = r.Y, w = r.Width, h = r.Height;
            int k = 0, n = items.Count;
            while (k < n)
            {
                // Each row is laid along the shorter side of the space still free.
                double shortSide = Math.Min(w, h);
                // Once the free space collapses, every remaining item gets an empty rect, which
                // LayoutLevel then skips.
                if (shortSide <= 0) { for (; k < n; k++) items[k].Rect = RectangleF.Empty; break; }
                int start = k;
                double sum = 0, worst = double.MaxValue, rowMin = double.MaxValue, rowMax = 0;
                for (; k < n; k++)
                {
                    double a = items[k].Size * scale;
                    double newSum = sum + a;
                    double nMin = Math.Min(rowMin, a), nMax = Math.Max(rowMax, a);
                    double w2 = newSum * newSum, dEff = shortSide * shortSide;
                    // Worst aspect ratio in the row if this item joins it. With a short side of
                    // 10, area 60 alone gives max(6000/3600, 3600/6000) = 6; adding 40 gives
                    // max(6000/10000, 10000/4000) = 2.5, which is better, so 40 joins the row.
                    double nWorst = Math.Max(dEff * nMax / w2, w2 / (dEff * nMin));
                    // The first item of a row is always accepted, so the loop always progresses;
                    // later items join only while they do not worsen the ratio.
                    if (k > start && nWorst > worst) break;
                    sum = newSum; rowMin = nMin; rowMax = nMax; worst = nWorst;
                }
                // Row thickness is its area divided by the short side. In a wide space the row is
                // a column on the left, and its items stack downward with lengths of area over
                // thickness.
                double rowLen = sum / shortSide;
                double o = 0;
                bool horiz = w >= h;
                for (int j = start; j < k; j++)
                {
                    double len = items[j].Size * scale / rowLen;
                    items[j].Rect = horiz
                        ? new RectangleF((float)x, (float)(y + o), (float)rowLen, (float)len)
                        : new RectangleF((float)(x + o), (float)y, (float)len, (float)rowLen);
                    o += len;
                }
                // The finished row is cut off the free space before the next row starts.
                if (horiz) { x += rowLen; w -= rowLen; } else { y += rowLen; h -= rowLen; }
            }
        }

        void LayoutLevel(List<MapItem> items, RectangleF r, int depth)
        {
            if (items.Count == 0 || r.Width < 2 || r.Height < 2) return;
            Squarify(items, r);
            foreach (var it in items)
            {
                // Tiles under 1.5 px are not added to placed, so they are neither drawn nor
                // hit-tested.
                if (it.Rect.Width < 1.5f || it.Rect.Height < 1.5f) continue;
                placed.Add(it);
                // Top-level items are kept between layouts, so each layout sets HasKids afresh.
                it.HasKids = false;
                // Only real folder tiles recurse; files and "(other files)" tiles are leaves.
                if (it.IsFile || it.IsLoose || it.Node == null) continue;
                if (depth >= MaxDepth) continue;
                var b = it.Rect;
                // A header strip is reserved only on large tiles; otherwise children sit inside a
                // 3-px inset on every side.
                bool drawHeader = b.Width > Theme.D(60) && b.Height > Theme.D(44);
                var inner = RectangleF.FromLTRB(b.Left + 3, b.Top + (drawHeader ? Theme.D(17) : 3),
                                                b.Right - 3, b.Bottom - 3);
                if (inner.Width < Theme.D(14) || inner.Height < Theme.D(14)) continue;
                var kids = Kids(it, depth, inner);
                if (kids.Count == 0) continue;
                // HasKids is true only when there is a header, so a small folder with children is
                // painted as a plain tile and its children are drawn over it afterwards.
                it.HasKids = drawHeader;
                LayoutLevel(kids, inner, depth + 1);
            }
        }

        /// <summary>
        /// Children take colours from the parent hue, offset by -18 to +18 degrees on a five-step
        /// cycle. Lightness cycles over three steps and darkens with depth, clamped to 0.30–0.70.
        /// For example, at depth 0 the first child gets 0.52 - 0.05 - 0.06 = 0.41.
        /// </summary>
        List<MapItem> Kids(MapItem p, int depth, RectangleF inner)
        {
            var items = new List<MapItem>();
            long covered = 0; int c = 0;
            foreach (var ch in p.Node.Children)
            {
                // Counted before the size check, so covered sums every subfolder's size, whatever
                // its sign.
                covered += ch.Size;
                if (ch.Size <= 0) continue;
                double lum = Math.Max(0.30, Math.Min(0.70, 0.52 - 0.05 * (depth + 1) + (c % 3 - 1) * 0.06));
                Color col = Theme.Hsl(p.Hue + (c % 5 - 2) * 9, 0.78, lum);
                items.Add(Lock(new MapItem { Name = ch.Name, Path = ch.FullPath, Size = ch.Size, Node = ch,
                                  Color = col, Hue = p.Hue + (c % 5 - 2) * 9 }, p));
                c++;
            }
            // Bytes that belong to the folder itself rather than its subfolders.
            long loose = p.Node.Size - covered;
            if (loose > 0)
            {
                // The pixel area those loose bytes would get. The file list is fetched only if
                // that area is at least D(24)², and then only the 60 largest files are shown.
                double innerArea = p.Node.Size > 0 ? (double)inner.Width * inner.Height * loose / p.Node.Size : 0;
                if (FileProvider != null && innerArea >= Theme.D(24) * Theme.D(24))
                {
                    foreach (var f in FileProvider(p.Node).Where(f => f.Len > 0).OrderByDescending(f => f.Len).Take(60))
                    {
                        Color col = Theme.FileColor(f.Name);
                        items.Add(Lock(new MapItem { Name = f.Name, Path = f.FullPath, Size = f.Len, IsFile = true,
                                          Color = col, Hue = col.GetHue() }, p));
                        loose -= f.Len;
                    }
                }
                // Whatever the listed files do not cover becomes one "(other files)" tile. It
                // carries the parent's Node and Path, so clicking it opens the parent.
                if (loose > 0)
                    items.Add(new MapItem { Name = "(other files)", Path = p.Path, Size = loose, Node = p.Node,
                                     IsLoose = true, Color = Theme.Hsl(p.Hue, 0.30, 0.46), Hue = p.Hue });
            }
            items.Sort((a, b) => b.Size.CompareTo(a.Size));
            return items;
        }

        // ---- rendering ----

        Bitmap cache;

        /// <summary>
        /// Rebuilds the cached bitmap from scratch. A zero-sized client area leaves cache null, and
        /// Hover is cleared because placed is about to be rebuilt.
        /// </summary>
        void Render()
        {
            if (cache != null) { cache.Dispose(); cache = null; }
            int w = ClientSize.Width, h = ClientSize.Height;
            if (w <= 0 || h <= 0) return;
            cache = new Bitmap(w, h);
            using (var g = Graphics.FromImage(cache))
            {
                g.Clear(Theme.Bg);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                placed.Clear();
                Hover = null;
                LayoutLevel(top, new RectangleF(Theme.D(4), Theme.D(4), w - Theme.D(8), h - Theme.D(8)), 0);
                // Drawn in placed order, so each parent is painted first and its children cover
                // its body.
                foreach (var it in placed) DrawItem(g, it);
            }
            dirty = false;
        }

        void DrawItem(Graphics g, MapItem it)
        {
            var r = it.Rect;
            if (r.Width < 1 || r.Height < 1) return;

            // Darkening parents makes their children stand out against them.
            Color baseC = it.HasKids ? Theme.Darken(it.Color, 0.35f) : it.Color;
            using (var grad = new LinearGradientBrush(
                new RectangleF(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2),
                Theme.Lighten(baseC, 0.28f), Theme.Darken(baseC, 0.42f), 45f))
                g.FillRectangle(grad, r);

            if (r.Width > 6 && r.Height > 6)
            {
                // A white highlight fading out over the top 35% of the tile.
                var shine = new RectangleF(r.X, r.Y, r.Width, Math.Max(2, r.Height * 0.35f));
                using (var s = new LinearGradientBrush(
                    new RectangleF(shine.X, shine.Y - 1, shine.Width, shine.Height + 2),
                    Color.FromArgb(55, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                    g.FillRectangle(s, shine);
            }
            using (var pen = new Pen(Color.FromArgb(120, 0, 0, 0)))
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);

            float badgePad = 0;
            // The badge goes only on the outermost wholly locked tile.
            if (it.LockAll && !it.ParentLocked)
            {
                // On header tiles the badge matches the header strip; on others it shrinks to the
                // tile less 4 px, and it is dropped if that leaves less than D(10).
                float need = it.HasKids ? Theme.D(15) : Math.Min(Theme.D(18), Math.Min(r.Width, r.Height) - 4);
                if (need >= Theme.D(10))
                {
                    Theme.DrawLockBadge(g, new RectangleF(r.Right - need - 2, r.Y + (it.HasKids ? 1 : 2), need, need));
                    badgePad = need + 2;
                }
            }

            if (it.HasKids)
            {
                ShadowText(g, it.Name + "   " + Theme.Fmt(it.Size), headFont,
                           new RectangleF(r.X + 4, r.Y + 1, r.Width - 8 - badgePad, Theme.D(15)), false);
            }
            else if (r.Width > Theme.D(38) && r.Height > Theme.D(16))
            {
                string txt = r.Height > Theme.D(34) ? it.Name + "\n" + Theme.Fmt(it.Size) : it.Name;
                var rr = RectangleF.Inflate(r, -3, -2);
                // Tiles at least D(44) tall have room beside the centred label, so only shorter
                // ones narrow it to clear the badge.
                if (badgePad > 0 && r.Height < Theme.D(44)) rr.Width -= badgePad;
                ShadowText(g, txt, labelFont, rr, true);
            }
        }

        /// <summary>
        /// Draws a dark copy offset by 1 px, then white text on top, ellipsised rather than wrapped
        /// when it does not fit.
        /// </summary>
        static void ShadowText(Graphics g, string s, Font f, RectangleF r, bool center)
        {
            using (var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap })
            {
                sf.Alignment = center ? StringAlignment.Center : StringAlignment.Near;
                sf.LineAlignment = center ? StringAlignment.Center : StringAlignment.Near;
                using (var sh = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                    g.DrawString(s, f, sh, new RectangleF(r.X + 1, r.Y + 1, r.Width, r.Height), sf);
                g.DrawString(s, f, Brushes.White, r, sf);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // With no folder it shows the message; with a folder but no sized children or files it
            // says the folder is empty.
            if (folder == null || top.Count == 0)
            {
                g.Clear(Theme.Bg);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                var rr = new RectangleF(0, 0, Width, Height);
                using (var tb = new LinearGradientBrush(new RectangleF(0, 0, Math.Max(1, Width), Math.Max(1, Height)),
                    Theme.Accent2, Theme.Accent3, 0f))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(folder == null ? message : "This folder is empty", msgFont, tb, rr, sf);
                return;
            }
            // Re-renders when content changed or the client size no longer matches the cached
            // bitmap.
            if (dirty || cache == null || cache.Width != ClientSize.Width || cache.Height != ClientSize.Height)
                Render();
            if (cache == null) return;
            g.DrawImageUnscaled(cache, 0, 0);
            // The hover highlight is drawn over the cache on every paint, so moving the mouse
            // never needs a re-render.
            if (Hover != null)
            {
                var r = Hover.Rect;
                bool locked = Hover.LockAll;
                using (var ov = new SolidBrush(Color.FromArgb(45, 255, 255, 255))) g.FillRectangle(ov, r);
                using (var pen = new Pen(locked ? Theme.LockColor : Color.White, 2f))
                    g.DrawRectangle(pen, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
                // the hover badge is normally drawn along the tile's edge by DrawItem. If the
                // tile is too small for that, float the padlock over its middle instead, so a
                // protected tile is unmistakable when you point at it
                bool edge = Hover.LockAll && !Hover.ParentLocked &&
                            (Hover.HasKids || Math.Min(r.Width, r.Height) - 4f >= Theme.D(10));
                if (locked && !edge)
                {
                    float need = Theme.D(20);
                    RectangleF br;
                    // The padlock goes inside the top-right corner if the tile fits it with a
                    // margin. Otherwise it is centred on that corner and kept inside the client
                    // area.
                    if (r.Width >= need + 6f && r.Height >= need + 6f)
                        br = new RectangleF(r.Right - need - 3, r.Y + 3, need, need);
                    else
                        br = new RectangleF(
                            Math.Max(0f, Math.Min(ClientSize.Width - need, r.Right - need / 2)),
                            Math.Max(0f, Math.Min(ClientSize.Height - need, r.Y - need / 2)), need, need);
                    Theme.DrawLockBadge(g, br);
                }
            }
        }

        protected override void OnResize(EventArgs e) { dirty = true; base.OnResize(e); Invalidate(); }

        // ---- interaction ----

        MapItem HitTest(Point p)
        {
            // Children follow their parents in placed, so searching backwards returns the deepest
            // tile under the point.
            for (int i = placed.Count - 1; i >= 0; i--)   // smallest tiles are drawn last
                if (placed[i].Rect.Contains(p)) return placed[i];
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var h = HitTest(e.Location);
            // Nothing is updated while the same tile stays hovered, which keeps the tooltip from
            // being reset on every move.
            if (h == Hover) return;
            Hover = h;
            Invalidate();
            // Empty text hides the tooltip, and clearing tipLock and tipKnown removes the band.
            if (h == null) { tipLock = null; tipKnown = null; tip.SetToolTip(this, ""); Cursor = Cursors.Default; return; }
            // Percent of the whole current folder. For example, a tile of 250 in a folder of 1000
            // shows 25.0%.
            double pct = folder != null && folder.Size > 0 ? 100.0 * h.Size / folder.Size : 0;
            string act = h.IsFile ? "Double-click to show in Explorer"
                       : h.IsLoose ? "Smaller files in this folder - click to open it"
                       : "Click to zoom into this folder";
            tipLock = h.Locked;                        // why it can't be deleted, null if it can
            tipLockAll = h.LockAll;
            // Loose tiles carry their parent's path, so they are not described as that folder.
            tipKnown = Known != null && !h.IsLoose ? Known(h.Path) : null;   // what it is, if it's a known one
            tipExtra = tipKnown != null && NoteExtra != null ? NoteExtra(h.Path) : null;
            // Setting this text is what triggers Popup and TipLayout, so the tip* fields must
            // already be set above.
            tip.SetToolTip(this, h.Name + "\n" + Theme.Fmt(h.Size) + "   (" + pct.ToString("0.0") + "% of this view)\n" + h.Path + "\n" + act);
            Cursor = h.IsFile ? Cursors.Default : Cursors.Hand;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Hover = null;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Recorded on every press, including on empty space, where it becomes null.
            Clicked = HitTest(e.Location);   // the tile under the last press
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            var h = HitTest(e.Location);
            // Left-clicking any folder tile or "(other files)" tile raises FolderClicked with its
            // folder, unless that folder is the one already shown.
            if (e.Button == MouseButtons.Left && h != null && !h.IsFile && h.Node != null && h.Node != folder && FolderClicked != null)
                FolderClicked(h.Node);
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            var h = HitTest(e.Location);
            // Only file tiles react to a double-click; folder tiles have already navigated on the
            // first click.
            if (h != null && h.IsFile && FileActivated != null) FileActivated(h);
        }
    }
}
