/*
 * Supplies the display face for the splash screen's brand text. The character art and its
 * typeface are not part of this repository: no art is drawn (missing art stays blank) and the
 * display face is the plain system face.
 */
using System.Drawing;

namespace Bribetro.LostArkManager.Startup
{
    internal static class SplashCharacterArt
    {
        /// <summary>
        /// Returns a new font sized in pixels (GraphicsUnit.Pixel) on every call; the caller owns
        /// and disposes it. A missing face falls back to the default face as GDI+ does.
        /// </summary>
        internal static Font Display(float px)
        {
            return new Font("Microsoft YaHei UI", px, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        internal static void Dispose()
        {
            // No art or typeface is loaded, so there is nothing to release.
        }
    }
}
