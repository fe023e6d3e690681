/*
 * Runs the real startup wiring from Program.CreateMainForm and checks its side effects on the
 * current user's registry and local application data, which is why both are cleaned up in a
 * finally block.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Windows Forms under Mono is not safe to drive from several threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PiaNative.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartAndStopTurnTheStoredModeAndLogonEntryOnAndOff()
        {
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PiaCompanion4.0");
            // The path the Run entry must point at once starting has been clicked.
            string installedExe = Path.Combine(installDir, "Pia戏唱歌伴侣4.0.exe");
            try
            {
                using (MainForm form = Program.CreateMainForm(new string[0]))
                {
                    // PerformClick does nothing unless the button can be selected, which needs the
                    // form to be shown.
                    form.Show();
                    Button start = (Button)MainFormTests.Field(form, "start"), stop = (Button)MainFormTests.Field(form, "stop");
                    start.PerformClick();
                    Assert.True(Persistence.Enabled);
                    // The Run value quotes the installed path and adds --background, the argument
                    // that makes CreateMainForm start minimized.
                    using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        Assert.Equal("\"" + installedExe + "\" --background", run.GetValue("PiaCompanion4.0"));
                    Assert.True(File.Exists(installedExe));
                    // The buttons flip so only the opposite action can be clicked.
                    Assert.False(start.Enabled);
                    Assert.True(stop.Enabled);
                    stop.PerformClick();
                    Assert.False(Persistence.Enabled);
                    using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                        Assert.Null(run.GetValue("PiaCompanion4.0"));
                    Assert.True(start.Enabled);
                }
            }
            finally
            {
                // Cleanup runs even after a failed assertion; the false lets DeleteSubKeyTree pass
                // quietly when the key is absent.
                Persistence.Disable();
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\PiaCompanion", false);
                if (Directory.Exists(installDir)) Directory.Delete(installDir, true);
            }
        }

        [Fact]
        public void BackgroundArgumentStartsMinimized()
        {
            using (MainForm form = Program.CreateMainForm(new[] { "--background" }))
                Assert.Equal(FormWindowState.Minimized, form.WindowState);
        }
    }
}
