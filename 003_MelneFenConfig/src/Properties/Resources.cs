// Stand-in for the generated resources class: the first commit names these images but does not
// hold them, so each is a blank placeholder bitmap of the size the window shows.
using System.Drawing;

namespace MelneFenConfig.Properties
{
    internal static class Resources
    {
        private static Bitmap Branco(int tamanho)
        {
            return new Bitmap(tamanho, tamanho);
        }

        internal static Bitmap bullet_square_glass_red { get { return Branco(16); } }
        internal static Bitmap bullet_triangle_glass_green { get { return Branco(16); } }
        internal static Bitmap Gravar { get { return Branco(24); } }
        internal static Bitmap Close { get { return Branco(24); } }
        internal static Bitmap Cancelar { get { return Branco(24); } }
        internal static Bitmap Ok { get { return Branco(24); } }
        internal static Bitmap DalnefenService { get { return Branco(32); } }
    }
}
