/*
 * Builds a PetForm, sets its presentation by severity, message and exit address, and checks two
 * outputs: the accessible name and the badge colour sampled from an offscreen render.
 */
using System.Drawing;
using Xunit;

namespace GuardDesk
{
    public class PetFormTests
    {
        /// <summary>
        /// Renders the whole form with DrawToBitmap and samples one pixel; the test expects the
        /// badge to cover point (65, 45) at the form's default size.
        /// </summary>
        static Color Badge(PetForm pet)
        {
            using (var bitmap = new Bitmap(pet.Width, pet.Height))
            {
                pet.DrawToBitmap(bitmap, new Rectangle(0, 0, pet.Width, pet.Height));
                return bitmap.GetPixel(65, 45);
            }
        }

        [Fact]
        public void PresentationShowsTheSeverityAndTheExit()
        {
            using (var pet = new PetForm())
            {
                // Severity 0 with an empty exit: the name is the fixed prefix plus the message,
                // with no exit line, and the badge is grey.
                pet.SetPresentation(0, "待确认。", "");
                Assert.Equal("环境守护桌宠，待确认。", pet.AccessibleName);
                // Colours are compared as ToArgb integers because Color equality also compares how
                // the colour was created, not only its channels.
                Assert.Equal(Color.FromArgb(135, 133, 136).ToArgb(), Badge(pet).ToArgb());
                // A non-empty exit appends a newline and an exit line to the name, and severity 2
                // turns the badge red.
                pet.SetPresentation(2, "默认出口 · IP 不符。请核对。", "1.2.3.4");
                Assert.Equal("环境守护桌宠，默认出口 · IP 不符。请核对。\n出口 1.2.3.4", pet.AccessibleName);
                Assert.Equal(Color.FromArgb(196, 55, 42).ToArgb(), Badge(pet).ToArgb());
            }
        }
    }
}
