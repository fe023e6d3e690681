using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PiaNative {
    // Remote switch: the address answers "1" when use is allowed; anything else disables.
    // Results are cached briefly so a withdrawn permission takes effect quickly.
    internal sealed class RemoteAuthorization : IDisposable {
        public const string Address = "https://license.example/yz.php";
        public const string DisabledMessage = "可能网络波动导致程序停用，请重启尝试如果多次依旧打不开。怀疑可能是被作者禁用了，联系客服(微信demo0000)反馈问题。";
        private readonly HttpClient client;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private bool allowed;
        private DateTime checkedAt = DateTime.MinValue;
        /// <summary>
        /// With redirects off, a 3xx answer is not OK and so counts as disallowed. The OR adds TLS
        /// 1.2 to the process-wide protocol setting and keeps the protocols already enabled.
        /// </summary>
        public RemoteAuthorization() : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        /// <summary>
        /// A body larger than 128 bytes makes the read throw, and that counts as disallowed. Each
        /// request gives up after 6 seconds.
        /// </summary>
        internal RemoteAuthorization(HttpMessageHandler handler) { client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6), MaxResponseContentBufferSize = 128 }; }
        public async Task<bool> Check(bool force = false) {
            // This fast path skips the gate. Within 10 seconds of the last check the stored result
            // is returned. Because checkedAt starts at MinValue, the first call always sends a
            // request. force skips both cache checks.
            if (!force && DateTime.UtcNow - checkedAt < TimeSpan.FromSeconds(10)) return allowed;
            await gate.WaitAsync();
            try {
                // Check again after taking the gate. A caller that waited while another request
                // was running then gets that fresh result instead of sending a second request.
                if (!force && DateTime.UtcNow - checkedAt < TimeSpan.FromSeconds(10)) return allowed;
                bool ok = false;
                try {
                    // The unique query suffix keeps intermediary caches from serving an old answer.
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Address + "?t=" + DateTime.UtcNow.Ticks)) {
                        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
                        request.Headers.Pragma.Add(new System.Net.Http.Headers.NameValueHeaderValue("no-cache"));
                        using (HttpResponseMessage response = await client.SendAsync(request))
                            if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                                string text = await response.Content.ReadAsStringAsync();
                                // Accept a leading BOM that some file hosts add to the "0"/"1" answer.
                                ok = text.Trim().TrimStart('\uFEFF').Trim() == "1";
                            }
                    }
                } catch { ok = false; }
                // Failures also stamp checkedAt. A timeout, a non-200 status or an exception
                // stores false, and callers get false for the next 10 seconds unless they pass
                // force.
                allowed = ok; checkedAt = DateTime.UtcNow; return allowed;
            } finally { gate.Release(); }
        }
        public static void ShowDisabled() { MessageBox.Show(DisabledMessage, "Pia戏唱歌伴侣v4.7", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        public void Dispose() { client.Dispose(); }
    }

    // User-visible on/off.
    internal static class Persistence {
        const string SettingsKey = @"Software\PiaCompanion\4.0"; const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run"; const string RunName = "PiaCompanion4.0";
        /// <summary>
        /// Only a stored value of exactly 1 counts as on. A missing key or missing value reads as
        /// off.
        /// </summary>
        public static bool Enabled { get { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey)) return key != null && Convert.ToInt32(key.GetValue("Enabled", 0)) == 1; } }
        public static void Enable() {
            // Install an independent executable so future portable running does not alter
            // the copy used by the logon Run entry.
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunName); Directory.CreateDirectory(installDir);
            string installedExe = Path.Combine(installDir, "Pia戏唱歌伴侣4.0.exe");
            // Copying is skipped when this process already runs from the installed copy, because a
            // running executable cannot overwrite itself.
            if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(installedExe), StringComparison.OrdinalIgnoreCase)) {
                try { File.Copy(Application.ExecutablePath, installedExe, true); }
                // When replacement is blocked, stop other running processes with the same
                // name and retry once; if that also fails, register the current executable.
                catch {
                    try {
                        int currentPid = Process.GetCurrentProcess().Id;
                        foreach (Process current in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(installedExe))) {
                            // The current process is skipped so the loop never kills its caller.
                            if (current.Id == currentPid) continue;
                            try { current.Kill(); current.WaitForExit(2000); } catch {}
                        }
                    } catch {}
                    Thread.Sleep(300);
                    try { File.Copy(Application.ExecutablePath, installedExe, true); } catch { installedExe = Application.ExecutablePath; }
                }
            }
            // The path is quoted so spaces in the profile folder survive in the logon command.
            using (RegistryKey key=Registry.CurrentUser.CreateSubKey(RunKey))key.SetValue(RunName,"\""+installedExe+"\" --background",RegistryValueKind.String);
            using (RegistryKey key=Registry.CurrentUser.CreateSubKey(SettingsKey))key.SetValue("Enabled",1,RegistryValueKind.DWord);
        }
        public static void Disable() {
            using (RegistryKey key=Registry.CurrentUser.CreateSubKey(SettingsKey))key.SetValue("Enabled",0,RegistryValueKind.DWord);
            // Passing false means an entry that is already absent causes no error.
            using (RegistryKey key=Registry.CurrentUser.OpenSubKey(RunKey,true))if(key!=null)key.DeleteValue(RunName,false);
        }
    }
    // Text that does not fit scrolls like a ticker so the whole text is readable over
    // time instead of being cut off. Centred when it fits. Text containing a line break
    // is centred in the control and never scrolled.
    internal sealed class MarqueeLabel : Label {
        float offset; float textW; int textH; bool measured; readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        public MarqueeLabel() { DoubleBuffered = true; AutoSize = false; timer.Interval = 30; timer.Tick += (s, e) => Step(); timer.Start(); }
        /// <summary>
        /// Clearing these makes the next tick or paint remeasure, and new text starts from offset
        /// 0.
        /// </summary>
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); measured=false; offset=0; }
        /// <summary>
        /// Without a handle, measured stays false, so measuring is retried on a later tick or
        /// paint.
        /// </summary>
        private void Measure() { if (!IsHandleCreated) return; using (Graphics g = CreateGraphics()) { SizeF size=g.MeasureString(Text,Font); textW=size.Width; textH=(int)Math.Ceiling(size.Height);} measured=true; }
        private void Step() {
            if (Width <= 0 || string.IsNullOrEmpty(Text) || !IsHandleCreated) return;
            // Multiline text: keep it centred in both axes and never horizontally marquee it.
            if (Text.Contains('\n')) { if (offset!=0) { offset=0; Invalidate(); } return; }
            // The paint handler also measures if the text has changed since the last tick.
            if (!measured) Measure();
            if (textW <= Width) { if (offset != 0) { offset = 0; Invalidate(); } return; }
            // The text moves 2 px every 30 ms tick. Once it has fully left on the left side, it
            // re-enters from the right edge.
            offset -= 2; if (offset < -textW) offset = Width; Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics; if (string.IsNullOrEmpty(Text)) return;
            using (SolidBrush brush = new SolidBrush(ForeColor)) {
                if (Text.Contains('\n')) {
                    g.SetClip(ClientRectangle);
                    using (StringFormat format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})
                    g.DrawString(Text,Font,brush,ClientRectangle,format);
                    return;
                }
                if (!measured) Measure();
                // Example: a client height of 30 and textH of 17 give y = 6.
                int y = (ClientRectangle.Height - textH) / 2;
                if (textW <= Width) g.DrawString(Text, Font, brush, (ClientRectangle.Width - (int)textW) / 2f, y);
                else { g.SetClip(ClientRectangle); g.DrawString(Text, Font, brush, offset, y); }
            }
        }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
    }
    // Enables ClearType text and anti-aliasing for a sharper look.
    internal sealed class SharpLabel : Label { public SharpLabel() { SetStyle(ControlStyles.Opaque, false); } protected override void OnPaint(PaintEventArgs e) { e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit; e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; base.OnPaint(e); } }
}
