/*
 * Builds a borderless 480x320 window whose magenta background is keyed out, so only the painted
 * skin image, the logo, the labels and the buttons show. The constructor lays out the controls and
 * starts a 3-second timer. On each tick the timer downloads an HTML page and shows up to five
 * lines from one element in the announcement label. The constructor then calls LoadSkin, which
 * fetches or reuses cached images on background tasks, reshapes their alpha, and hands them back
 * to the UI thread through continuations that repaint the form. The start and stop buttons raise
 * StartRequested and StopRequested for the owner, and Buttons and SetStatus let the owner update
 * the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PiaNative
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Written by a background task in LoadSkin before skinReady is set, so OnPaintBackground
        /// checks the flag and then the reference before drawing it.
        /// </summary>
        private Image skinCat;
        private bool skinReady;
        /// <summary>
        /// Filled the same way as skinCat, by the logo task, with logoReady set after the
        /// assignment.
        /// </summary>
        private Image skinLogo;
        private bool logoReady;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr h, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr h, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, IntPtr lp);

        private readonly Button start = new Button();
        private readonly Button stop = new Button();
        /// <summary>
        /// Never shown: it is 1x1, invisible, and only SetStatus writes to it.
        /// </summary>
        private readonly Label status = new Label();
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so each LoadRemoteText it starts can
        /// set the label's text directly after its await.
        /// </summary>
        private readonly System.Windows.Forms.Timer remoteTextTimer = new System.Windows.Forms.Timer();
        private readonly MarqueeLabel title = new MarqueeLabel();
        private readonly SharpLabel announcement = new SharpLabel();
        /// <summary>
        /// Raised by the start button's click with this form as sender; with no subscriber the
        /// click does nothing.
        /// </summary>
        public event EventHandler StartRequested;
        public event EventHandler StopRequested;

        /// <summary>
        /// Runs after base so Handle exists. It reads the window style (GWL_STYLE, -16) and clears
        /// the maximize-box bit. It then calls SetWindowPos with no-size, no-move, no-z-order and
        /// frame-changed flags, so Windows applies the new style without moving the window. Any
        /// failure is swallowed.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                int style = GetWindowLong(Handle, -16);
                SetWindowLong(Handle, -16, style & ~0x00010000);
                SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets a left-button drag on the form's own surface move the window. Capture is released,
        /// and then a non-client button-down with the caption hit-test is sent, so Windows runs its
        /// title-bar drag loop. Clicks on child controls don't reach this handler.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                try
                {
                    ReleaseCapture();
                    SendMessage(Handle, 0x00A1, new IntPtr(2), IntPtr.Zero);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Until the cat image is ready this falls back to the plain magenta background. After that
        /// the whole area is cleared to magenta, so anything outside the images becomes transparent
        /// through TransparencyKey. The image is stretched into the band from y=68 to y=320
        /// (68+252) across the full width. The logo goes on top at x=173, which is (480-134)/2 and
        /// so centred. Its y of -25 clips its top edge.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!skinReady || skinCat == null) { base.OnPaintBackground(e); return; }
            try
            {
                Graphics g = e.Graphics;
                g.Clear(Color.Magenta);
                g.DrawImage(skinCat, new Rectangle(0, 68, ClientRectangle.Width, 252), new Rectangle(0, 0, skinCat.Width, skinCat.Height), GraphicsUnit.Pixel);
                if (logoReady && skinLogo != null)
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(skinLogo, new Rectangle(173, -25, 134, 130));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called only from the cat task's continuation on the UI thread. It sets the same title,
        /// announcement and button colours the constructor sets, and attaches another pair of hover
        /// handlers to each button.
        /// </summary>
        private void ApplySkinColors()
        {
            title.ForeColor = Color.White;
            announcement.ForeColor = Color.White;
            foreach (Button b in new[] { start, stop })
            {
                b.ForeColor = Color.FromArgb(150, 56, 96);
                b.BackColor = Color.White;
                b.FlatAppearance.BorderColor = Color.FromArgb(205, 60, 85);
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 246, 250);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(238, 150, 172);
                b.MouseEnter += (s, e) => { b.ForeColor = Color.FromArgb(120, 30, 60); b.FlatAppearance.BorderColor = Color.FromArgb(180, 40, 70); };
                b.MouseLeave += (s, e) => { b.ForeColor = Color.FromArgb(150, 56, 96); b.FlatAppearance.BorderColor = Color.FromArgb(205, 60, 85); };
            }
        }

        /// <summary>
        /// Must run on the UI thread. FromCurrentSynchronizationContext needs a current context, or
        /// it throws into the outer catch and nothing repaints. Both images are cached in a folder
        /// under local application data, and each is loaded by its own independent task.
        /// </summary>
        private void LoadSkin()
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PiaCompanion", "img");
                System.IO.Directory.CreateDirectory(dir);
                Task tCat = Task.Run(async () =>
                {
                    string file = System.IO.Path.Combine(dir, "cat-bg.png");
                    // Downloads only when the cached file is missing or shorter than 100 bytes, so
                    // a cached copy is reused across runs. Download errors are ignored, and the
                    // check below decides.
                    if (!System.IO.File.Exists(file) || new System.IO.FileInfo(file).Length < 100)
                        try
                        {
                            using (System.Net.WebClient wc = new System.Net.WebClient())
                            {
                                wc.Encoding = System.Text.Encoding.UTF8;
                                await wc.DownloadFileTaskAsync("https://media.companion.example/img/cat-bg.png", file);
                            }
                        }
                        catch { }
                    // Without a usable file the task ends with skinReady still false, and the form
                    // keeps its default background.
                    if (!System.IO.File.Exists(file) || new System.IO.FileInfo(file).Length <= 100) return;
                    try
                    {
                        // The source bitmap is disposed as soon as it has been redrawn into img32,
                        // so the cached file is not held open.
                        using (Bitmap orig = new Bitmap(file))
                        {
                            // Scaled to exactly the 480x252 rectangle OnPaintBackground draws
                            // into.
                            Bitmap img32 = new Bitmap(480, 252, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            using (Graphics gfx = Graphics.FromImage(img32))
                            {
                                gfx.Clear(Color.Transparent);
                                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                gfx.DrawImage(orig, 0, 0, 480, 252);
                            }
                            Rectangle rect = new Rectangle(0, 0, 480, 252);
                            System.Drawing.Imaging.BitmapData bd = img32.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            int total = Math.Abs(bd.Stride) * bd.Height;
                            byte[] buffer = new byte[total];
                            Marshal.Copy(bd.Scan0, buffer, 0, total);
                            // Format32bppArgb bytes are in B, G, R, A order. Alpha above 80
                            // becomes fully opaque and anything else becomes fully transparent
                            // black, so no half-transparent pixel is blended over magenta into a
                            // tint the transparency key would not remove. Example: alpha 81
                            // becomes 255, alpha 80 becomes 0.
                            for (int i = 0; i < total; i += 4)
                            {
                                byte a = buffer[i + 3];
                                if (a > 80) { buffer[i + 3] = 255; }
                                else { buffer[i] = 0; buffer[i + 1] = 0; buffer[i + 2] = 0; buffer[i + 3] = 0; }
                            }
                            int stride = Math.Abs(bd.Stride);
                            // Outline colour for each pass, as R, G, B: pass 0 is (240,240,240),
                            // and passes 1 and 2 are (252,212,223). They are written in B, G, R
                            // order below.
                            int[] outR = { 240, 252, 252 };
                            int[] outG = { 240, 212, 212 };
                            int[] outB = { 240, 223, 223 };
                            // Each pass turns every transparent pixel that touches an opaque one
                            // (alpha at least 200) into an opaque outline pixel. Reads come from
                            // buffer and writes go to the clone, so one pass grows the shape by
                            // exactly one ring. The pixels it adds count as opaque in the next
                            // pass. Three passes give a 3-pixel border: grey next to the shape,
                            // then two pink rings.
                            for (int pass = 0; pass < 3; pass++)
                            {
                                byte[] grown = (byte[])buffer.Clone();
                                int or = outR[pass], og = outG[pass], ob = outB[pass];
                                // The first and last rows and columns are skipped so every
                                // neighbour index stays inside the buffer. Edge pixels never get
                                // an outline.
                                for (int y = 1; y < 251; y++)
                                    for (int x = 1; x < 479; x++)
                                    {
                                        int idx = y * stride + x * 4;
                                        if (buffer[idx + 3] == 0)
                                        {
                                            bool isOutline = false;
                                            // The break leaves only the dx loop; the !isOutline
                                            // test stops the dy loop.
                                            for (int dy = -1; dy <= 1 && !isOutline; dy++)
                                                for (int dx = -1; dx <= 1; dx++)
                                                {
                                                    int ni = (y + dy) * stride + (x + dx) * 4;
                                                    if (buffer[ni + 3] >= 200) { isOutline = true; break; }
                                                }
                                            if (isOutline) { grown[idx] = (byte)ob; grown[idx + 1] = (byte)og; grown[idx + 2] = (byte)or; grown[idx + 3] = 255; }
                                        }
                                    }
                                buffer = grown;
                            }
                            // The edited bytes must be copied back before UnlockBits, or the
                            // bitmap keeps the unmodified pixels.
                            Marshal.Copy(buffer, 0, bd.Scan0, total);
                            img32.UnlockBits(bd);
                            // The image is assigned before the flag is set, so a paint that sees
                            // skinReady true finds skinCat set.
                            skinCat = img32;
                            skinReady = true;
                        }
                    }
                    catch { }
                });
                // Same cache-or-download steps as the cat task, with the image scaled to the
                // 134x130 rectangle used when painting.
                Task tLogo = Task.Run(async () =>
                {
                    string f = System.IO.Path.Combine(dir, "logo2.png");
                    if (!System.IO.File.Exists(f) || new System.IO.FileInfo(f).Length < 100)
                        try
                        {
                            using (System.Net.WebClient wc = new System.Net.WebClient())
                            {
                                wc.Encoding = System.Text.Encoding.UTF8;
                                await wc.DownloadFileTaskAsync("https://media.companion.example/img/logo2.png", f);
                            }
                        }
                        catch { }
                    if (!System.IO.File.Exists(f) || new System.IO.FileInfo(f).Length <= 100) return;
                    try
                    {
                        using (Bitmap orig = new Bitmap(f))
                        {
                            Bitmap img32 = new Bitmap(134, 130, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            using (Graphics gfx = Graphics.FromImage(img32))
                            {
                                gfx.Clear(Color.Transparent);
                                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                gfx.DrawImage(orig, 0, 0, 134, 130);
                            }
                            // If the alpha pass fails, the logo is still used with its unadjusted
                            // alpha.
                            try
                            {
                                Rectangle rect = new Rectangle(0, 0, 134, 130);
                                System.Drawing.Imaging.BitmapData bd = img32.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                                int stride = bd.Stride;
                                byte[] buffer = new byte[stride * 130];
                                Marshal.Copy(bd.Scan0, buffer, 0, buffer.Length);
                                for (int y = 0; y < 130; y++)
                                    for (int x = 0; x < 134; x++)
                                    {
                                        int i = y * stride + x * 4;
                                        byte a = buffer[i + 3];
                                        // A hard cut at alpha 170 with no outline. Colour bytes
                                        // are kept and only alpha becomes 0 or 255.
                                        if (a >= 170) { buffer[i + 3] = 255; }
                                        else { buffer[i + 3] = 0; }
                                    }
                                Marshal.Copy(buffer, 0, bd.Scan0, buffer.Length);
                                img32.UnlockBits(bd);
                            }
                            catch { }
                            skinLogo = img32;
                            logoReady = true;
                        }
                    }
                    catch { }
                });
                // Both continuations run on the UI thread whatever the task's outcome, and check
                // the ready flag so that a failed load changes nothing. The cat result also
                // reapplies colours; the logo result only repaints.
                tCat.ContinueWith(_ => { try { if (skinReady) { ApplySkinColors(); Invalidate(); } } catch { } }, TaskScheduler.FromCurrentSynchronizationContext());
                tLogo.ContinueWith(_ => { try { if (logoReady) Invalidate(); } catch { } }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch { }
        }

        /// <summary>
        /// Builds the layout, starts the announcement polling, wires the buttons and the two drawn
        /// caption buttons, and calls LoadSkin last.
        /// </summary>
        public MainForm()
        {
            Text = "Pia戏唱歌伴侣v4.7";
            ClientSize = new Size(480, 320);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Because the back colour equals the transparency key, the form is see-through
            // wherever neither a control nor the skin paints.
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            ForeColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10);
            // Reduces flicker when the full background is repainted by OnPaintBackground.
            DoubleBuffered = true;
            // The icon is read from an embedded resource and cloned, because the using block
            // disposes both the stream and the loaded icon.
            using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PiaCompanion.ico"))
            using (Icon ico = new Icon(s, new Size(32, 32)))
                Icon = (Icon)ico.Clone();
            title.Text = "Pia戏唱歌伴侣v4.7";
            title.Font = new Font("Microsoft YaHei UI", 20, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.BackColor = Color.Transparent;
            title.Bounds = new Rectangle(20, 100, 440, 30);
            Controls.Add(title);
            title.BringToFront();
            announcement.Text = "";
            announcement.Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold);
            announcement.ForeColor = Color.White;
            announcement.BackColor = Color.Transparent;
            announcement.TextAlign = ContentAlignment.MiddleCenter;
            announcement.Bounds = new Rectangle(40, 146, 400, 92);
            Controls.Add(announcement);
            announcement.BringToFront();
            start.Text = "启动净化"; stop.Text = "关闭净化";
            start.Bounds = new Rectangle(60, 240, 170, 42); stop.Bounds = new Rectangle(250, 240, 170, 42);
            status.Text = "";
            status.Visible = false;
            status.Bounds = new Rectangle(0, 0, 1, 1);
            Controls.Add(status);
            // The first load runs at once; after that the timer starts another independent request
            // every 3000 ms.
            LoadRemoteText(announcement);
            remoteTextTimer.Interval = 3000;
            remoteTextTimer.Tick += (sender, args) => LoadRemoteText(announcement);
            remoteTextTimer.Start();
            foreach (Button b in new[] { start, stop })
            {
                b.FlatStyle = FlatStyle.Flat;
                b.BackColor = Color.White;
                b.ForeColor = Color.FromArgb(150, 56, 96);
                b.FlatAppearance.BorderColor = Color.FromArgb(205, 60, 85);
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 246, 250);
                b.FlatAppearance.MouseDownBackColor = Color.FromArgb(238, 150, 172);
                b.MouseEnter += (s, e) => { b.ForeColor = Color.FromArgb(120, 30, 60); b.FlatAppearance.BorderColor = Color.FromArgb(180, 40, 70); };
                b.MouseLeave += (s, e) => { b.ForeColor = Color.FromArgb(150, 56, 96); b.FlatAppearance.BorderColor = Color.FromArgb(205, 60, 85); };
                Controls.Add(b);
            }
            // The clicks are forwarded with this form as sender and the original event args.
            start.Click += (sender, args) => { if (StartRequested != null) StartRequested(this, args); };
            stop.Click += (sender, args) => { if (StopRequested != null) StopRequested(this, args); };
            // A transparent, text-free label that draws its own minimize glyph; clicking it
            // minimizes the form.
            Label minBtn = new Label { BackColor = Color.Transparent, Text = "", Bounds = new Rectangle(384, 89, 30, 26) };
            minBtn.Click += (s, e) => WindowState = FormWindowState.Minimized;
            // A local captured by the three handlers below, and shared between them to switch the
            // hover look.
            bool minHover = false;
            minBtn.MouseEnter += (s, e) => { minHover = true; minBtn.Invalidate(); };
            minBtn.MouseLeave += (s, e) => { minHover = false; minBtn.Invalidate(); };
            minBtn.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // On hover it adds a translucent white fill and draws with a whiter, thicker pen
                // (2.8 instead of 2.2).
                if (minHover)
                {
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(110, 255, 255, 255)))
                        e.Graphics.FillRectangle(sb, 2, 2, 26, 22);
                }
                using (Pen p = new Pen(minHover ? Color.White : Color.FromArgb(230, 230, 230), minHover ? 2.8f : 2.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    e.Graphics.DrawRectangle(p, 5, 4, 20, 20);
                    e.Graphics.DrawLine(p, 10, 14, 20, 14);
                }
            };
            Controls.Add(minBtn); minBtn.BringToFront();
            // Same drawn-label pattern as minBtn, but it draws a boxed cross and closes the form.
            Label closeBtn = new Label { BackColor = Color.Transparent, Text = "", Bounds = new Rectangle(418, 89, 30, 26) };
            closeBtn.Click += (s, e) => Close();
            bool closeHover = false;
            closeBtn.MouseEnter += (s, e) => { closeHover = true; closeBtn.Invalidate(); };
            closeBtn.MouseLeave += (s, e) => { closeHover = false; closeBtn.Invalidate(); };
            closeBtn.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (closeHover)
                {
                    using (SolidBrush sb = new SolidBrush(Color.FromArgb(110, 255, 255, 255)))
                        e.Graphics.FillRectangle(sb, 2, 2, 26, 22);
                }
                using (Pen p = new Pen(closeHover ? Color.White : Color.FromArgb(230, 230, 230), closeHover ? 2.8f : 2.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    e.Graphics.DrawRectangle(p, 4, 4, 22, 20);
                    e.Graphics.DrawLine(p, 8, 8, 22, 20);
                    e.Graphics.DrawLine(p, 22, 8, 8, 20);
                }
            };
            Controls.Add(closeBtn); closeBtn.BringToFront();
            LoadSkin();
        }

        /// <summary>
        /// Disposes the processed skin images, then lets the base dispose the controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try { if (skinCat != null) skinCat.Dispose(); } catch { }
            try { if (skinLogo != null) skinLogo.Dispose(); } catch { }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Start is enabled only when neither enabled nor busy is true, and stop follows enabled.
        /// Example: enabled=false, busy=false gives start on and stop off; enabled=true gives start
        /// off and stop on.
        /// </summary>
        public void Buttons(bool enabled, bool busy, bool ready)
        {
            start.Enabled = !enabled && !busy;
            stop.Enabled = enabled;
        }

        /// <summary>
        /// Null or empty text is ignored, so the previous status stays, and equal text is not
        /// reassigned.
        /// </summary>
        public void SetStatus(string text)
        {
            if (!string.IsNullOrEmpty(text) && status.Text != text)
                status.Text = text;
        }

        /// <summary>
        /// Finds the first tag with id="id" or id='id' and captures lazily up to the next "&lt;/".
        /// The id is inserted into the pattern unescaped. Example: &lt;p id="x"&gt;a
        /// &lt;b&gt;b&lt;/b&gt;&lt;/p&gt; captures "a &lt;b&gt;b". Tags become spaces, giving "a
        /// b", and collapsing whitespace gives "a b".
        /// </summary>
        private static string PickText(string html, string id)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(html, "<[^>]*id=[\"']" + id + "[\"'][^>]*>([\\s\\S]*?)</", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            string s = m.Groups[1].Value;
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", " ");
            return System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(s, "\\s+", " ")).Trim();
        }

        /// <summary>
        /// Uses the same capture as PickText, but turns line-break tags into newlines, strips other
        /// tags with no space, decodes entities, drops blank lines and keeps at most five. Example:
        /// "L1&lt;br&gt;L2&lt;br/&gt; &lt;br&gt;L3" becomes "L1\nL2\nL3".
        /// </summary>
        private static string PickMultiline(string html, string id)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(html, "<[^>]*id=[\"']" + id + "[\"'][^>]*>([\\s\\S]*?)</", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            string s = m.Groups[1].Value;
            s = System.Text.RegularExpressions.Regex.Replace(s, "<br\\s*/?>|</p>|</div>|</li>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");
            s = System.Net.WebUtility.HtmlDecode(s);
            string[] parts = s.Split('\n');
            List<string> lines = parts.Select(l => l.Trim()).Where(l => l != "").ToList();
            if (lines.Count > 5) lines = lines.Take(5).ToList();
            return string.Join("\n", lines).Trim();
        }

        /// <summary>
        /// An async void method started from the constructor and from timer ticks, so its await
        /// resumes on the UI thread and it can set target.Text. An empty result or unchanged text
        /// leaves the label as it is, and every failure is swallowed, so the label keeps its last
        /// good text.
        /// </summary>
        private async void LoadRemoteText(Label target)
        {
            try
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    string html = await wc.DownloadStringTaskAsync("https://media.companion.example/bt.html");
                    string name = PickMultiline(html, "bt-name");
                    if (name != "" && name != target.Text)
                        target.Text = name;
                }
            }
            catch { }
        }
    }
}
