/*
 * Cuts a light and a dark wordmark from one embedded image into bitmaps with per-pixel
 * transparency, then draws the variant that Theme.Dark selects, scaled to fit the control. Both
 * bitmaps are built once, when the type is first used. BrandIcon returns the icon associated with
 * the running assembly's file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GarteFen
{
    public sealed class BrandWordmark : Control
    {
        internal static readonly Bitmap LightArtwork = LoadArtwork(false);
        private static readonly Bitmap DarkArtwork = LoadArtwork(true);

        private static Bitmap LoadArtwork(bool dark)
        {
            using (System.IO.Stream source = typeof(BrandWordmark).Assembly.GetManifestResourceStream("Rozpocitano.Wordmark"))
            using (Bitmap sheet = new Bitmap(source))
            {
                // The crop is given against a 1774×887 reference and scaled to the real sheet size
                // by integer division. Only its top edge differs between the two variants, and the
                // crop's corner pixel serves as the background.
                int sourceX = 197 * sheet.Width / 1774; int sourceY = (dark ? 548 : 117) * sheet.Height / 887;
                int width = 1380 * sheet.Width / 1774; int height = 273 * sheet.Height / 887;
                Bitmap extracted = new Bitmap(width, height);
                Color background = sheet.GetPixel(sourceX,sourceY);
                Color letter = dark ? Color.FromArgb(250,250,250) : Color.FromArgb(9,24,66);
                Color green = dark ? Color.FromArgb(113,248,165) : Color.FromArgb(0,174,57);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        Color pixel = sheet.GetPixel(sourceX + x, sourceY + y);
                        // A pixel counts as green only when its green channel beats both red and
                        // blue by more than 12. Every other pixel is treated as letter ink.
                        bool isGreen = pixel.G - pixel.R > 12 && pixel.G - pixel.B > 12;
                        Color target = isGreen ? green : letter;
                        int alpha;
                        // Alpha measures how far a pixel has moved from the background towards its
                        // target colour, on a 0–255 scale. For example, dark letters (R 250) on a
                        // background with R 20 give a pixel with R 135 the alpha 115×255/230 =
                        // 127.
                        if (isGreen) alpha = dark ? (pixel.G-background.G)*255/Math.Max(1,green.G-background.G) : (background.R-pixel.R)*255/Math.Max(1,background.R-green.R);
                        else alpha = (pixel.R-background.R)*255/(letter.R-background.R);
                        // An alpha of 12 or less, including negative values, leaves the pixel
                        // unset. Anything above that is capped at 255.
                        if (alpha > 12) extracted.SetPixel(x, y, Color.FromArgb(Math.Min(255,alpha), target));
                    }
                return extracted;
            }
        }

        public BrandWordmark() { AccessibleName = "Rozpočítáno"; SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true); BackColor = Color.Transparent; }
        protected override void OnPaint(PaintEventArgs e)
        {
            Bitmap artwork = Theme.Dark ? DarkArtwork : LightArtwork;
            Rectangle source = new Rectangle(Point.Empty,artwork.Size);
            // Width is capped by the control's width, by 270, and by the width that keeps the
            // artwork's aspect ratio at the control's height. For example, 690×136 artwork in a
            // 40-high control is drawn at 202×39, left-aligned and vertically centred.
            int width = Math.Min(Width,Math.Min(270,Height*source.Width/source.Height)), height = width*source.Height/source.Width;
            if(width<=0) return; e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(artwork,new Rectangle(0,(Height-height)/2,width,height),source,GraphicsUnit.Pixel);
        }
    }

    public static class BrandIcon
    {
        public static System.Drawing.Icon Create()
        {
            return System.Drawing.Icon.ExtractAssociatedIcon(typeof(BrandIcon).Assembly.Location);
        }
    }
}
