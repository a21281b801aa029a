namespace Quameno.Properties
{
    using System.Drawing;
    using System.IO;

    /// <summary>
    /// The program's images, as the resource designer would give them, cut to the ones used. Each
    /// is a PNG embedded under its file name (Resources\*.png); every call returns a new Bitmap.
    /// </summary>
    internal class Resources
    {
        internal Resources()
        {
        }

        private static Bitmap Kep(string nev)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(nev))
            using (Image kep = Image.FromStream(stream))
            {
                // The copy no longer needs the stream, which is closed here.
                return new Bitmap(kep);
            }
        }

        internal static Bitmap find_user
        {
            get { return Kep("find_user.png"); }
        }

        internal static Bitmap client_48x48
        {
            get { return Kep("client_48x48.png"); }
        }

        internal static Bitmap navigateLeft_32x32
        {
            get { return Kep("navigateLeft_32x32.png"); }
        }

        internal static Bitmap navigateRight_32x32
        {
            get { return Kep("navigateRight_32x32.png"); }
        }
    }
}
