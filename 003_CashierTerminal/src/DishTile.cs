/*
 * Draws a clickable dish card for the cashier screen and raises AddRequested on any click. The
 * card uses either a tall layout or a short side-by-side layout, chosen once in the constructor.
 * Photos load on thread-pool threads through one static cache of lazy bitmaps keyed by URL, so
 * tiles that show the same image and the PreloadAll warm-up share a single download and a single
 * downscaled bitmap. A tile that finds its bitmap already built uses it at once. Otherwise a
 * background load passes the bitmap to the UI thread with BeginInvoke, and OnHandleCreated
 * re-reads the cache for loads that finished before a window handle existed. Failed loads are
 * removed from the cache so a later request can retry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CashierTerminal {
    internal sealed class DishTile : Control {
        /// <summary>
        /// Shared by every tile and by PreloadAll, with URLs compared case-insensitively.
        /// ExecutionAndPublication lets only one thread run DownloadPhoto for a URL while other
        /// threads wait for that same result. A Lazy whose factory threw keeps rethrowing that
        /// exception, which is why every caller removes the entry on failure.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Bitmap>> PhotoCache = new ConcurrentDictionary<string, Lazy<Bitmap>>(StringComparer.OrdinalIgnoreCase);
        public DishItem Dish;
        public event EventHandler AddRequested;
        private bool _hover;
        /// <summary>
        /// Refers to a bitmap owned by PhotoCache and shared with other tiles. It is assigned in
        /// the constructor, in OnHandleCreated or inside the BeginInvoke callback.
        /// </summary>
        private Image _photo;
        private readonly bool _compact1366;
        /// <summary>
        /// Kept so that OnHandleCreated can look up the same cache key later; it is null when the
        /// dish has no image path.
        /// </summary>
        private string _resolvedPhotoUrl;
        public DishTile(DishItem d, string baseUrl, bool compact1366) {
            // Compact tiles are 150×136 with 4px margins and full tiles are 236×342 with 8px
            // margins; both paint methods place everything at fixed offsets that assume these
            // sizes. LoadPhoto runs last so that Dish is already set when the URL is built.
            Dish = d; _compact1366 = compact1366; Width = compact1366 ? 150 : 236; Height = compact1366 ? 136 : 342; Margin = compact1366 ? new Padding(4) : new Padding(8); Cursor = Cursors.Hand; DoubleBuffered = true; LoadPhoto(baseUrl);
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (_photo == null) LoadPhotoFromCache(); }
        /// <summary>
        /// Only the reference is dropped; the bitmap is not disposed because the cache still holds
        /// it for other tiles.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _photo = null; base.Dispose(disposing); }
        /// <summary>
        /// Normalises backslashes, strips leading slashes and escapes each path segment on its own,
        /// so the separators survive. For example, "\img\beef noodle.png" with base "base/" becomes
        /// "base/img/beef%20noodle.png".
        /// </summary>
        private static string PhotoUrl(DishItem dish, string baseUrl) {
            if (dish == null || string.IsNullOrEmpty(dish.ImagePath)) return null;
            string rel = dish.ImagePath.Replace('\\', '/').TrimStart('/');
            string encoded = "/" + string.Join("/", rel.Split('/').Select(part => Uri.EscapeDataString(part)).ToArray());
            return (baseUrl ?? "").TrimEnd('/') + encoded;
        }
        private static Bitmap LoadOrGetPhoto(string url) {
            // GetOrAdd can build a spare Lazy under a race, but only the stored one is returned
            // and evaluated, so each cached entry downloads once. Value blocks the caller until
            // the download finishes or throws.
            Lazy<Bitmap> loader = PhotoCache.GetOrAdd(url, key => new Lazy<Bitmap>(() => DownloadPhoto(key), LazyThreadSafetyMode.ExecutionAndPublication));
            return loader.Value;
        }
        private static Bitmap DownloadPhoto(string url) {
            using (WebClient wc = new WebClient()) {
                wc.Headers[HttpRequestHeader.UserAgent] = "CashierTerminal/1.0";
                // A synchronous download; network and HTTP errors surface here and propagate
                // through the Lazy to the callers' catch blocks.
                byte[] d = wc.DownloadData(url);
                using (MemoryStream ms = new MemoryStream(d))
                using (Image img = Image.FromStream(ms)) {
                    int maxW = 452, maxH = 400;
                    // Fits the image inside 452×400 and keeps its aspect ratio, enlarging small
                    // images as well as shrinking large ones. A 904×600 source gets scale min(0.5,
                    // 0.667) = 0.5 and becomes 452×300; a 226×200 source gets scale 2 and becomes
                    // 452×400.
                    double scale = Math.Min((double)maxW / img.Width, (double)maxH / img.Height);
                    int w = Math.Max(1, (int)Math.Round(img.Width * scale));
                    int h = Math.Max(1, (int)Math.Round(img.Height * scale));
                    Bitmap bmp = new Bitmap(w, h);
                    try {
                        using (Graphics g = Graphics.FromImage(bmp)) {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.DrawImage(img, new Rectangle(0, 0, w, h));
                        }
                        return bmp;
                    } catch {
                        bmp.Dispose();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Reads only values that are already built and never starts a download. It recovers a
        /// photo whose background load finished while SetPhoto was still rejecting it for lack of a
        /// handle.
        /// </summary>
        private void LoadPhotoFromCache() {
            string url = _resolvedPhotoUrl;
            if (string.IsNullOrEmpty(url)) return;
            Lazy<Bitmap> cached;
            if (PhotoCache.TryGetValue(url, out cached) && cached.IsValueCreated) { _photo = cached.Value; Invalidate(); }
        }
        internal static void PreloadAll(string baseUrl, IEnumerable<DishItem> dishes) {
            if (dishes == null) return;
            // Uses the same case-insensitive comparison as the cache, so URLs differing only in
            // case are fetched once.
            string[] urls = dishes.Select(dish => PhotoUrl(dish, baseUrl)).Where(url => !string.IsNullOrEmpty(url)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (urls.Length == 0) return;
            // Starting at -1 means the first Interlocked.Increment yields index 0. With 10 URLs,
            // up to 6 workers each claim distinct indices 0–9 and stop once the counter passes 9.
            int next = -1;
            int workers = Math.Min(6, urls.Length);
            for (int i = 0; i < workers; i++) {
                ThreadPool.QueueUserWorkItem(delegate {
                    int index;
                    while ((index = Interlocked.Increment(ref next)) < urls.Length) {
                        string url = urls[index];
                        // Removing the failed Lazy stops its cached exception from being rethrown
                        // to tiles that request this URL later.
                        try { LoadOrGetPhoto(url); } catch { Lazy<Bitmap> ignored; PhotoCache.TryRemove(url, out ignored); }
                    }
                });
            }
        }
        private void LoadPhoto(string baseUrl) {
            _resolvedPhotoUrl = PhotoUrl(Dish, baseUrl);
            if (string.IsNullOrEmpty(_resolvedPhotoUrl)) return;
            Lazy<Bitmap> cached;
            // Fast path: the bitmap is assigned directly while the tile is still being built, so
            // the first paint already shows it.
            if (PhotoCache.TryGetValue(_resolvedPhotoUrl, out cached) && cached.IsValueCreated) { _photo = cached.Value; return; }
            string url = _resolvedPhotoUrl;
            // The download and any wait on another thread's download run off the UI thread.
            ThreadPool.QueueUserWorkItem(delegate {
                try { SetPhoto(LoadOrGetPhoto(url)); }
                catch { Lazy<Bitmap> ignored; PhotoCache.TryRemove(url, out ignored); }
            });
        }
        private void SetPhoto(Image photo) {
            // Before a handle exists BeginInvoke cannot be used, so the photo is skipped here and
            // OnHandleCreated picks it up from the cache.
            if (photo == null || IsDisposed || !IsHandleCreated) return;
            try {
                BeginInvoke(new Action(delegate {
                    // Checked again on the UI thread because the tile may have been disposed after
                    // the callback was queued.
                    if (IsDisposed) return;
                    _photo = photo;
                    Invalidate();
                }));
            } catch {}
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Any click on the tile raises AddRequested, not only a click on the round plus button.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); if (AddRequested != null) AddRequested(this, EventArgs.Empty); }
        protected override void OnPaint(PaintEventArgs e) {
            // Avoids building rounded paths and rectangles with zero or negative sizes.
            if (Width <= 2 || Height <= 2) return;
            if (_compact1366) { PaintCompact1366(e); return; }
            if (Width <= 2 || Height <= 2) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color bg = _hover ? Color.FromArgb(255, 246, 246) : Color.White;
            Color border = _hover ? Color.FromArgb(244, 170, 172) : CashierTheme.Line;
            using (GraphicsPath p = UiDraw.RoundRect(r, 16)) { using (SolidBrush b = new SolidBrush(bg)) e.Graphics.FillPath(b, p); }
            using (GraphicsPath p = UiDraw.RoundRect(r, 16)) { using (Pen pen = new Pen(border)) e.Graphics.DrawPath(pen, p); }
            // With the default width of 236, the photo area is 216×184 at offset (10,10).
            Rectangle photoBox = new Rectangle(10, 10, Width - 20, 184);
            using (GraphicsPath clip = UiDraw.RoundRect(photoBox, 13)) {
                // Saving the graphics state lets Restore lift the rounded clip before the text
                // below is drawn.
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SetClip(clip);
                if (_photo != null) DrawContain(e.Graphics, _photo, photoBox); else {
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(255, 232, 232))) e.Graphics.FillRectangle(sb, photoBox);
                    // Without a photo, the first character of the dish name is drawn as a
                    // placeholder, or a fixed character when the name is empty.
                    string mark = string.IsNullOrEmpty(Dish.Name) ? "菜" : Dish.Name.Substring(0, 1);
                    TextRenderer.DrawText(e.Graphics, mark, CashierTheme.Font(39, FontStyle.Bold), photoBox, CashierTheme.Red, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                e.Graphics.Restore(state);
            }
            if (Dish.Stock == 0) {
                // At width 236 this gives 216 − 16 = 200, which is capped to 150, and the badge
                // sits 8px in from the photo's bottom-right corner.
                int badgeW = Math.Min(150, Math.Max(72, photoBox.Width - 16));
                Rectangle badge = new Rectangle(photoBox.Right - badgeW - 8, photoBox.Bottom - 38 - 8, badgeW, 38);
                using (GraphicsPath p = UiDraw.RoundRect(badge, 8))
                using (SolidBrush shade = new SolidBrush(Color.FromArgb(145, 190, 25, 30))) {
                    e.Graphics.FillPath(shade, p);
                }
                TextRenderer.DrawText(e.Graphics, "已售罄", CashierTheme.Font(18, FontStyle.Bold), badge, Color.FromArgb(235, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            TextRenderer.DrawText(e.Graphics, Dish.Name, CashierTheme.Font(18, FontStyle.Bold), new Rectangle(14, 206, Width - 28, 28), CashierTheme.Text, TextFormatFlags.EndEllipsis);
            // The description is shown when present; otherwise the category fills that line.
            string meta = string.IsNullOrEmpty(Dish.Desc) ? Dish.Category : Dish.Desc;
            TextRenderer.DrawText(e.Graphics, meta, CashierTheme.Font(11, FontStyle.Regular), new Rectangle(14, 238, Width - 28, 22), CashierTheme.Sub, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, "¥" + Dish.Price.ToString("0.00"), CashierTheme.Font(21, FontStyle.Bold), new Rectangle(14, 267, Width - 66, 36), CashierTheme.Red, TextFormatFlags.VerticalCenter);
            // A negative stock draws no stock label at all. Zero shows the sold-out wording in
            // red, 1–4 a low-stock wording in orange, and 5 or more the plain count.
            if (Dish.Stock >= 0) {
                string stockText = Dish.Stock == 0 ? "已售罄" : Dish.Stock < 5 ? "仅剩 " + Dish.Stock + " 份" : "剩余 " + Dish.Stock + " 份";
                Color stockColor = Dish.Stock == 0 ? Color.FromArgb(190, 25, 30) : Dish.Stock < 5 ? Color.FromArgb(206, 105, 0) : CashierTheme.Sub;
                TextRenderer.DrawText(e.Graphics, stockText, CashierTheme.Font(11, FontStyle.Bold), new Rectangle(82, 270, Width - 148, 30), stockColor, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            int d = 38;
            // The 38px plus circle is anchored 14px from the right edge and 16px from the bottom.
            Rectangle rb = new Rectangle(Width - d - 14, Height - d - 16, d, d);
            using (SolidBrush b = new SolidBrush(_hover ? CashierTheme.RedDark : CashierTheme.Red)) e.Graphics.FillEllipse(b, rb);
            using (Pen pen = new Pen(Color.White, 2)) { int cx = rb.Left + d / 2, cy = rb.Top + d / 2; e.Graphics.DrawLine(pen, cx - 7, cy, cx + 7, cy); e.Graphics.DrawLine(pen, cx, cy - 7, cx, cy + 7); }
            // The category pill is at most 108px wide and narrows on smaller tiles so it stays
            // clear of the plus button.
            Rectangle tag = new Rectangle(14, 309, Math.Min(Width - 78, 108), 23);
            using (GraphicsPath p = UiDraw.RoundRect(tag, 11)) using (SolidBrush b = new SolidBrush(Color.FromArgb(247, 248, 251))) e.Graphics.FillPath(b, p);
            TextRenderer.DrawText(e.Graphics, Dish.Category ?? "", CashierTheme.Font(10, FontStyle.Bold), tag, CashierTheme.Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        private void PaintCompact1366(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color bg = _hover ? Color.FromArgb(255, 246, 246) : Color.White;
            Color border = _hover ? Color.FromArgb(244, 170, 172) : CashierTheme.Line;
            using (GraphicsPath p = UiDraw.RoundRect(r, 12)) using (SolidBrush b = new SolidBrush(bg)) e.Graphics.FillPath(b, p);
            using (GraphicsPath p = UiDraw.RoundRect(r, 12)) using (Pen pen = new Pen(border)) e.Graphics.DrawPath(pen, p);
            // In compact mode the photo is a 50px-wide strip on the left; at height 136 it is
            // 124px tall.
            Rectangle photoBox = new Rectangle(6, 6, 50, Height - 12);
            using (GraphicsPath clip = UiDraw.RoundRect(photoBox, 9)) {
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SetClip(clip);
                if (_photo != null) DrawContain(e.Graphics, _photo, photoBox); else {
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(255, 232, 232))) e.Graphics.FillRectangle(sb, photoBox);
                    string mark = string.IsNullOrEmpty(Dish.Name) ? "菜" : Dish.Name.Substring(0, 1);
                    TextRenderer.DrawText(e.Graphics, mark, CashierTheme.Font(24, FontStyle.Bold), photoBox, CashierTheme.Red, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                e.Graphics.Restore(state);
            }
            if (Dish.Stock == 0) {
                Rectangle badge = new Rectangle(photoBox.Left + 3, photoBox.Bottom - 22, photoBox.Width - 6, 18);
                using (GraphicsPath p = UiDraw.RoundRect(badge, 5))
                using (SolidBrush shade = new SolidBrush(Color.FromArgb(145, 190, 25, 30))) {
                    e.Graphics.FillPath(shade, p);
                }
                TextRenderer.DrawText(e.Graphics, "已售罄", CashierTheme.Font(9, FontStyle.Bold), badge, Color.FromArgb(235, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            int textX = 63;
            // At width 150 the text column is 150 − 63 − 7 = 80px wide; the 35px floor applies
            // only to much narrower tiles.
            int textW = Math.Max(35, Width - textX - 7);
            TextRenderer.DrawText(e.Graphics, Dish.Name, CashierTheme.Font(13, FontStyle.Bold), new Rectangle(textX, 7, textW, 35), CashierTheme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            string meta = string.IsNullOrEmpty(Dish.Desc) ? Dish.Category : Dish.Desc;
            TextRenderer.DrawText(e.Graphics, meta, CashierTheme.Font(9, FontStyle.Regular), new Rectangle(textX, 45, textW, 24), CashierTheme.Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
            TextRenderer.DrawText(e.Graphics, "¥" + Dish.Price.ToString("0.00"), CashierTheme.Font(15, FontStyle.Bold), new Rectangle(textX, 73, textW, 28), CashierTheme.Red, TextFormatFlags.VerticalCenter);
            if (Dish.Stock >= 0) {
                string stockText = Dish.Stock == 0 ? "已售罄" : Dish.Stock < 5 ? "仅剩 " + Dish.Stock : "余 " + Dish.Stock;
                // Here any stock below 5, including zero, uses the orange colour.
                Color stockColor = Dish.Stock < 5 ? Color.FromArgb(206, 105, 0) : CashierTheme.Sub;
                TextRenderer.DrawText(e.Graphics, stockText, CashierTheme.Font(8, FontStyle.Bold), new Rectangle(textX + 44, 76, Math.Max(30, textW - 44), 22), stockColor, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            Rectangle tag = new Rectangle(textX, 105, Math.Min(62, textW), 20);
            using (GraphicsPath p = UiDraw.RoundRect(tag, 9)) using (SolidBrush b = new SolidBrush(Color.FromArgb(247, 248, 251))) e.Graphics.FillPath(b, p);
            TextRenderer.DrawText(e.Graphics, Dish.Category ?? "", CashierTheme.Font(8, FontStyle.Bold), tag, CashierTheme.Sub, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            int d = 28;
            Rectangle rb = new Rectangle(Width - d - 7, Height - d - 8, d, d);
            using (SolidBrush b = new SolidBrush(_hover ? CashierTheme.RedDark : CashierTheme.Red)) e.Graphics.FillEllipse(b, rb);
            using (Pen pen = new Pen(Color.White, 1.8f)) { int cx = rb.Left + d / 2, cy = rb.Top + d / 2; e.Graphics.DrawLine(pen, cx - 5, cy, cx + 5, cy); e.Graphics.DrawLine(pen, cx, cy - 5, cx, cy + 5); }
        }
        private static void DrawContain(Graphics g, Image img, Rectangle box) {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(248, 249, 251))) g.FillRectangle(b, box);
            // Scales the image to fit the box without cropping and centres it over a light fill. A
            // 452×300 photo in a 216×184 box at (10,10) gets scale 0.478 and is drawn at 216×143,
            // positioned at (10,30).
            double scale = Math.Min((double)box.Width / img.Width, (double)box.Height / img.Height);
            int w = Math.Max(1, (int)Math.Round(img.Width * scale));
            int h = Math.Max(1, (int)Math.Round(img.Height * scale));
            int x = box.Left + (box.Width - w) / 2;
            int y = box.Top + (box.Height - h) / 2;
            g.DrawImage(img, new Rectangle(x, y, w, h));
        }
    }
}
