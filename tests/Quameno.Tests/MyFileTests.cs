using System;
using System.IO;
using System.Linq;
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
            // Felülírja; a "\r\n"-nél és a '\n'-nél tör, a sor végén nem marad '\r'.
            MyFile.WriteFile(fajl, "a\r\nb\nc", true);
            Assert.Equal("a" + nl + "b" + nl + "c" + nl, File.ReadAllText(fajl));
            File.Delete(fajl);
        }

        /// <summary>
        /// A napló a futó program mellé, a program nevén kerül (az adat napló _data végű), ezért egy kis
        /// programból hívjuk; egy bejegyzés: idő, üzenet, a leghosszabb sornál eggyel rövidebb elválasztó.
        /// </summary>
        [Fact]
        public void Naplo()
        {
            string dir = Path.Combine(Path.GetTempPath(), "naplo_teszt");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            File.Copy(Teszt.QuamenoExe, Path.Combine(dir, "Quameno.exe"));
            File.WriteAllText(Path.Combine(dir, "Naplo.cs"), @"class Naplo { static void Main() {
                System.Type t = System.Type.GetType(""Quameno.MyFile, Quameno"");
                t.GetMethod(""Log"").Invoke(null, new object[] { ""Hiba:\nhosszabb sor"", Quameno.LogTipus.Program });
                t.GetMethod(""Log"").Invoke(null, new object[] { """", Quameno.LogTipus.Program });
                t.GetMethod(""Log"").Invoke(null, new object[] { ""12ms: SELECT 1"", Quameno.LogTipus.Adat }); } }");
            string kimenet;
            Assert.Equal(0, Teszt.Futtat("mcs", "-r:\"" + dir + "/Quameno.exe\" -out:\"" + dir + "/Naplo.exe\" \"" + dir + "/Naplo.cs\"", 120, out kimenet));
            Assert.Equal(0, Teszt.Futtat("mono", "\"" + dir + "/Naplo.exe\"", 60, out kimenet));

            string[] sorok = File.ReadAllLines(Path.Combine(dir, "Naplo.log"));
            Assert.Equal(6, sorok.Length);
            Assert.True(DateTime.Now - DateTime.ParseExact(sorok[0], "yyyy.MM.dd HH:mm:ss", null) < TimeSpan.FromMinutes(1));
            Assert.Equal(new[] { "Hiba:", "hosszabb sor", new string('-', 11) }, new[] { sorok[1], sorok[2], sorok[3] });
            // Üres üzenetnél az elválasztó hibát dob, amit a Log elnyel: csak idő és üres sor.
            Assert.Equal("", sorok[5]);
            Assert.Equal(new[] { "12ms: SELECT 1", new string('-', 13) }, File.ReadAllLines(Path.Combine(dir, "Naplo_data.log")).Skip(1));
            Directory.Delete(dir, true);
        }
    }
}
