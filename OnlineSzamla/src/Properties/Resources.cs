using System.IO;
using System.Text;

namespace Quameno.Properties
{
    /// <summary>
    /// A program erőforrásai: a NAV Online Számla API 3.0 XML sémái, amelyekkel az XMLEllenorzes
    /// a kéréseket és a számla adatokat ellenőrzi. A sémák beágyazott fájlok (Resources\*.xsd).
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// http://schemas.nav.gov.hu/NTCA/1.0/common séma
        /// </summary>
        internal static string common
        {
            get { return BeagyazottSzoveg("common.xsd"); }
        }

        /// <summary>
        /// http://schemas.nav.gov.hu/OSA/3.0/base séma
        /// </summary>
        internal static string invoiceBase
        {
            get { return BeagyazottSzoveg("invoiceBase.xsd"); }
        }

        /// <summary>
        /// http://schemas.nav.gov.hu/OSA/3.0/data séma
        /// </summary>
        internal static string invoiceData
        {
            get { return BeagyazottSzoveg("invoiceData.xsd"); }
        }

        /// <summary>
        /// http://schemas.nav.gov.hu/OSA/3.0/api séma
        /// </summary>
        internal static string invoiceApi
        {
            get { return BeagyazottSzoveg("invoiceApi.xsd"); }
        }

        /// <summary>
        /// A megadott nevű beágyazott fájl tartalma UTF-8 szövegként
        /// </summary>
        private static string BeagyazottSzoveg(string nev)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(nev))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
