/*
 * Checks that SpecialButton paints the image belonging to its ButtonState, and the disabled image
 * once Enabled is false. Filled makes solid-colour images so each state shows as one pixel colour,
 * and Painted renders the button off-screen and samples its centre.
 */
using System.Drawing;
using Gartelix.Common.CustomControls;
using Xunit;

namespace Gartelix.Tests
{
    public class SpecialButtonTests
    {
        static Bitmap Filled(Color color)
        {
            Bitmap image = new Bitmap(4, 4);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(color);
            }
            return image;
        }

        static Color Painted(SpecialButton button)
        {
            using (Bitmap shot = new Bitmap(button.Width, button.Height))
            {
                button.DrawToBitmap(shot, new Rectangle(0, 0, button.Width, button.Height));
                // The centre pixel of a 20 by 20 button is (10, 10), inside whichever image was
                // drawn.
                return shot.GetPixel(button.Width / 2, button.Height / 2);
            }
        }

        [Fact]
        public void PaintsTheImageOfItsState()
        {
            using (SpecialButton button = new SpecialButton())
            {
                button.Size = new Size(20, 20);
                button.NormalImage = Filled(Color.Red);
                button.HoverImage = Filled(Color.Lime);
                button.SelectedImage = Filled(Color.Blue);
                button.DisabledImage = Filled(Color.Yellow);

                // Colours are compared by ToArgb because a pixel read back is not a named colour,
                // so comparing the Color values directly would fail even when they match.
                Assert.Equal(Color.Red.ToArgb(), Painted(button).ToArgb());
                button.ButtonState = SpecialButtonState.Hover;
                Assert.Equal(Color.Lime.ToArgb(), Painted(button).ToArgb());
                button.ButtonState = SpecialButtonState.Selected;
                Assert.Equal(Color.Blue.ToArgb(), Painted(button).ToArgb());
                button.ButtonState = SpecialButtonState.Disabled;
                Assert.Equal(Color.Yellow.ToArgb(), Painted(button).ToArgb());
                button.ButtonState = SpecialButtonState.Normal;
                // State is Normal again, yet the yellow disabled image is expected, so disabling
                // the control must override ButtonState.
                button.Enabled = false;
                Assert.Equal(Color.Yellow.ToArgb(), Painted(button).ToArgb());
            }
        }
    }
}
