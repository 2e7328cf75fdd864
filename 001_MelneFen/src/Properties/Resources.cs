// Stand-in for the generated resources class: the first commit names these images but does not
// hold them, so each is a blank placeholder bitmap (32 bpp ARGB, so the code can draw on it).
using System.Drawing;

namespace MelneFen.Properties
{
    internal static class Resources
    {
        private static Bitmap Branco(int tamanho)
        {
            return new Bitmap(tamanho, tamanho, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        internal static Bitmap check_24 { get { return Branco(24); } }
        internal static Bitmap no_picture { get { return Branco(256); } }
        internal static Bitmap Mesa_Green_256 { get { return Branco(256); } }
        internal static Bitmap Mesa_red_256 { get { return Branco(256); } }
        internal static Bitmap Datetime_Overlay_256 { get { return Branco(256); } }
        internal static Bitmap Cashier_Overlay_256 { get { return Branco(256); } }
    }
}
