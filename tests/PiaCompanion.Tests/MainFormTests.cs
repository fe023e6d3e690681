/*
 * Exercises MainForm's private parts through reflection: the static PickMultiline announcement
 * parser, and the skin bitmap the form builds from cat-bg.png in the user's local application data
 * folder. The skin test writes its own image there, waits on the private skinReady flag, then
 * checks the result pixel by pixel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PiaNative.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Calls the private static parser with the element id fixed to bt-name.
        /// </summary>
        static string PickMultiline(string html) { return (string)typeof(MainForm).GetMethod("PickMultiline", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { html, "bt-name" }); }

        /// <summary>
        /// Reads a private instance field by name; ProgramTests also uses it to reach the start and
        /// stop buttons.
        /// </summary>
        internal static object Field(MainForm form, string name) { return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

        [Fact]
        public void AnnouncementKeepsUpToFiveDecodedNonBlankLines()
        {
            // The <i> tag is dropped, &amp; decodes, every <br> spelling splits lines, blank lines
            // vanish, edges are trimmed, and 7, the sixth line, is cut off.
            Assert.Equal("一 & 二\n三\n4\n5\n6", PickMultiline("<div id=\"bt-name\"> 一 &amp; <i>二<br><br/> <br />三<BR>4<br>5<br>6<br>7</div>"));
            // Without an element of that id the result is an empty string, not null.
            Assert.Equal("", PickMultiline("<div id=\"other\">一</div>"));
        }

        [Fact]
        public void SkinIsHardEdgedAndRingedGreyThenPink()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PiaCompanion", "img", "cat-bg.png");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (Bitmap source = new Bitmap(480, 252, PixelFormat.Format32bppArgb))
            {
                // A white 200x100 block at (100,100) on a transparent canvas, so the shape's left
                // edge is x = 100.
                using (Graphics g = Graphics.FromImage(source)) g.FillRectangle(Brushes.White, 100, 100, 200, 100);
                source.Save(file, ImageFormat.Png);
            }
            // The finally removes the test image even when an assertion fails.
            try
            {
                using (MainForm form = new MainForm())
                {
                    // The skin is built apart from the constructor's thread, so the flag is polled
                    // for up to ten seconds before the bitmap is read.
                    Stopwatch wait = Stopwatch.StartNew();
                    while (!(bool)Field(form, "skinReady") && wait.ElapsedMilliseconds < 10000) Thread.Sleep(50);
                    Bitmap skin = (Bitmap)Field(form, "skinCat");
                    Assert.Equal(new Size(480, 252), skin.Size);
                    for (int y = 0; y < 252; y++)
                        for (int x = 0; x < 480; x++)
                            Assert.Contains(skin.GetPixel(x, y).A, new byte[] { 0, 255 });
                    // Along row 150 the shape stays white at 100, then comes one grey pixel at 99,
                    // two pink pixels at 98 and 97, and full transparency at 96.
                    Assert.Equal(Color.FromArgb(255, 255, 255), skin.GetPixel(100, 150));
                    Assert.Equal(Color.FromArgb(240, 240, 240), skin.GetPixel(99, 150));
                    Assert.Equal(Color.FromArgb(252, 212, 223), skin.GetPixel(98, 150));
                    Assert.Equal(Color.FromArgb(252, 212, 223), skin.GetPixel(97, 150));
                    Assert.Equal(0, skin.GetPixel(96, 150).A);
                }
            }
            finally { File.Delete(file); }
        }
    }
}
