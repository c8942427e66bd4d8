/*
 * Tests SvgLogo, which reads a small subset of SVG into filled shapes with optional clip paths and
 * draws them scaled into a rectangle with System.Drawing. The Read helper wraps a body in an svg
 * root, by default with a 10 by 10 viewBox. Anything outside that subset throws FormatException.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using Badlands.Launcher;
using Xunit;

namespace Badlands.Launcher.Tests
{
    public class SvgLogoTests
    {
        private static SvgLogo Read(string body, string viewBox = "viewBox=\"0 0 10 10\"")
            => SvgLogo.Read(new MemoryStream(Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" " + viewBox + ">" + body + "</svg>")));

        /// <summary>
        /// In order, the cases are: an empty viewBox, a circle element, an arc command, path data
        /// that does not begin with a command, an L with one coordinate, a clip-path naming an
        /// undefined id, a named colour, and numbers after Z with no command. Each throws
        /// FormatException.
        /// </summary>
        [Theory]
        [InlineData("", "")]
        [InlineData("<circle r=\"5\"/>", "viewBox=\"0 0 10 10\"")]
        [InlineData("<path d=\"M0 0 A5 5 0 0 1 10 10\"/>", "viewBox=\"0 0 10 10\"")]
        [InlineData("<path d=\"0 0 L10 10\"/>", "viewBox=\"0 0 10 10\"")]
        [InlineData("<path d=\"M0 0 L10\"/>", "viewBox=\"0 0 10 10\"")]
        [InlineData("<path d=\"M0 0 H10 V10 Z\" clip-path=\"url(#missing)\"/>", "viewBox=\"0 0 10 10\"")]
        [InlineData("<path d=\"M0 0 H10 V10 Z\" fill=\"red\"/>", "viewBox=\"0 0 10 10\"")]
        [InlineData("<path d=\"M0 0 H10 V10 Z 5 5\"/>", "viewBox=\"0 0 10 10\"")]
        public void RefusesWhatItDoesNotRead(string body, string viewBox)
            => Assert.Throws<FormatException>(() => Read(body, viewBox));

        [Fact]
        public void DrawsEachFilledShapeInsideItsClip()
        {
            // The clip covers the left half. The red square gets its fill and its clip through
            // style attributes, the clip coming from the enclosing group. The polygon's fill is
            // none, so it is not counted and ShapeCount is 1.
            var logo = Read("<defs><clipPath id=\"left\"><rect x=\"0\" y=\"0\" width=\"5\" height=\"10\"/></clipPath></defs>" +
                            "<g style=\"clip-path:url(#left)\"><path d=\"M0 0 h10 v10 h-10 z\" style=\"fill:#f00\"/></g>" +
                            "<polygon points=\"0,0 10,0 10,10\" fill=\"none\"/>");
            Assert.Equal(1, logo.ShapeCount);

            using (var image = new Bitmap(20, 20))
            {
                using (var g = Graphics.FromImage(image))
                    logo.Draw(g, new RectangleF(0, 0, 20, 20));
                // A 10 by 10 viewBox drawn into 20 by 20 pixels scales by 2, so the clip's x range
                // 0 to 5 becomes pixels 0 to 10. Pixel (4,10) is inside the clip and red, and
                // (15,10) is outside it and stays transparent.
                Assert.Equal(Color.FromArgb(255, 255, 0, 0).ToArgb(), image.GetPixel(4, 10).ToArgb());
                Assert.Equal(0, image.GetPixel(15, 10).A);
            }
        }

        [Fact]
        public void AShapeThatNamesNoFillTakesItsGroups()
        {
            // The path names no fill, so it inherits the group's #00f.
            var logo = Read("<g fill=\"#00f\"><path d=\"M0 0 h10 v10 h-10 z\"/></g>");
            using (var image = new Bitmap(10, 10))
            {
                using (var g = Graphics.FromImage(image))
                    logo.Draw(g, new RectangleF(0, 0, 10, 10));
                Assert.Equal(Color.FromArgb(255, 0, 0, 255).ToArgb(), image.GetPixel(5, 5).ToArgb());
            }
        }
    }
}
