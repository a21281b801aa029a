using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// 14. MyFile: szövegfájl írása (tördeléssel és anélkül), napló
    /// </summary>
    public class MyFileTests
    {
        [Fact]
        public void WriteFileTordelessel()
        {
            string fajl = Path.GetTempFileName();
            string nl = Environment.NewLine;
            MyFile.WriteFile(fajl, "első\r\nmásodik");
            Assert.Equal("első\r\nmásodik" + nl, File.ReadAllText(fajl));
            // Felülírja; a '\n'-nél tör, a '\r' a sor végén marad.
            MyFile.WriteFile(fajl, "a\r\nb\nc", true);
            Assert.Equal("a\r" + nl + "b" + nl + "c" + nl, File.ReadAllText(fajl));
            File.Delete(fajl);
        }

        /// <summary>
        /// A napló a program mellett, a program nevén (az adat napló _data végű); egy bejegyzés: idő,
        /// üzenet, a leghosszabb sornál eggyel rövidebb elválasztó.
        /// </summary>
        [Fact]
        public void Naplo()
        {
            string nev = Path.Combine(Application.StartupPath, Assembly.GetEntryAssembly().GetName().Name);
            foreach (string f in new[] { nev + ".log", nev + "_data.log" })
                File.Delete(f);

            MyFile.Log("Hiba:\nhosszabb sor", LogTipus.Program);
            MyFile.Log("", LogTipus.Program);
            MyFile.Log("12ms: SELECT 1", LogTipus.Adat);

            string[] sorok = File.ReadAllLines(nev + ".log");
            Assert.Equal(6, sorok.Length);
            Assert.True(DateTime.Now - DateTime.ParseExact(sorok[0], "yyyy.MM.dd HH:mm:ss", null) < TimeSpan.FromMinutes(1));
            Assert.Equal(new[] { "Hiba:", "hosszabb sor", new string('-', 11) }, new[] { sorok[1], sorok[2], sorok[3] });
            // Üres üzenetnél az elválasztó hibát dob, amit a Log elnyel: csak idő és üres sor.
            Assert.Equal("", sorok[5]);
            Assert.Equal(new[] { "12ms: SELECT 1", new string('-', 13) }, new[] { File.ReadAllLines(nev + "_data.log")[1], File.ReadAllLines(nev + "_data.log")[2] });
            foreach (string f in new[] { nev + ".log", nev + "_data.log" })
                File.Delete(f);
        }
    }
}
