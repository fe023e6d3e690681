/*
 * Calls MarqueeLabel's private Step and reads its offset field to check when text scrolls, by how
 * much, and where it wraps.
 */
using System.Reflection;
using Xunit;

namespace PiaNative.Tests
{
    public class MarqueeLabelTests
    {
        static float Step(MarqueeLabel label)
        {
            typeof(MarqueeLabel).GetMethod("Step", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(label, null);
            return (float)typeof(MarqueeLabel).GetField("offset", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(label);
        }

        [Fact]
        public void OnlyWideSingleLineTextScrollsAndReentersAtTheRight()
        {
            using (MarqueeLabel label = new MarqueeLabel { Width = 60 })
            {
                label.CreateControl();
                label.Text = "Pia戏唱歌伴侣 a title far wider than the label";
                // Each step moves wide text two pixels left.
                Assert.Equal(-2, Step(label));
                Assert.Equal(-4, Step(label));
                float textW = (float)typeof(MarqueeLabel).GetField("textW", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(label);
                // Steps until offset drops below -textW + 2, the point where the text has left the
                // label; the next step puts it back at the width, 60.
                float offset = -4;
                while (offset >= -textW + 2) offset = Step(label);
                Assert.Equal(60, Step(label));
                label.Text = "Pia";
                Assert.Equal(0, Step(label));
                // A line break stops scrolling even when the text is wider than the label.
                label.Text = "Pia戏唱歌伴侣 a title far wider\nthan the label";
                Assert.Equal(0, Step(label));
            }
        }
    }
}
