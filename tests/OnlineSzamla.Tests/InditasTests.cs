using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Microsoft.CSharp;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// 8. indítás: paraméterek, programfrissítés, hibanapló és hibalevél
    /// </summary>
    public class InditasTests
    {
        const string Db = "InditasTeszt";
        const string Alap = " -test:1 -server:localhost -database:" + Db;

        /// <summary>
        /// Hibás vagy hiányzó paraméter, elérhetetlen adatbázis: az ok a naplóban, a művelet nem fut
        /// </summary>
        [Fact]
        public void HibasParameterek()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            NavTeszt.CegAzonosito(Db, "quamenotech0001", "Teszt.Jelszo.01");
            foreach (string[] eset in new[] {
                new[] { "-operation:queryTax" + Alap, "Ismeretlen művelet: queryTax" },
                new[] { "-operation:tokenExchangeTest -test:2 -server:localhost -database:" + Db, "A test nem igaz/hamis" },
                new[] { "-operation:queryTaxpayer -taxNumber:1234567" + Alap, "A taxNumber nem 8 számjegyű adószám: 1234567" },
                new[] { "-operation:queryInvoiceDigest -dateFrom:2024.03.01 -invoiceDirection:1" + Alap, "Hiányzó paraméter: dateFrom, dateTo és invoiceDirection" },
                new[] { "-operation:queryInvoiceDigest -dateFrom:2024.02.30 -dateTo:2024.03.31 -invoiceDirection:1" + Alap, "A dateFrom nem dátum" },
                new[] { "-operation:tokenExchangeTest -fromDownload:2" + Alap, "A FromDownload nem igaz/hamis" },
                new[] { "-operation:tokenExchangeTest -test:1 -server:localhost -database:NincsIlyen", "Nem sikerült kapcsolódni az adatbázishoz" } })
                Assert.Contains(eset[1], Teszt.OnlineSzamla(eset[0]));
            Assert.Equal(0, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM ONLINESZ"));
        }

        /// <summary>
        /// Újabb program az adatbázisban: a frissítő (tortator) kicsomagolva az exe mellé, és az kapja a
        /// vezérlést ugyanazokkal a paraméterekkel (a szóközös is egyben), a művelet nem fut;
        /// -fromDownload:1 mellett nincs ellenőrzés, a művelet fut.
        /// </summary>
        [Fact]
        public void FrissitesAFrissitonekAdja()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            NavTeszt.CegAzonosito(Db, "quamenotech0001", "Teszt.Jelszo.01");
            MyData.Karbantartas("INSERT INTO PROGRAMS (PrgID, PrgName, Prgtitle, PrgVersion, PrgZip) VALUES (?, ?, ?, ?, ?)", 2, "tortator", "Frissítő", "2.0.0.0", FrissitoZip());
            MyData.Karbantartas("UPDATE PROGRAMS SET PrgVersion = ?, PrgZip = ? WHERE PrgName = ?", "1.5.0.0", new byte[] { 1 }, "OnlineSzamla");
            string konyvtar = NavTeszt.ExeMasolat("Frissites");
            string args = "-operation:tokenExchangeTest -invoiceNumber:\"A 1\"" + Alap;
            string vart = string.Join("\n", "-operation:tokenExchangeTest", "-invoiceNumber:A 1", "-test:1", "-server:localhost", "-database:" + Db);

            NavTeszt.Futtat(konyvtar, args);
            string atadas = Path.Combine(konyvtar, "tortator.exe.txt"), atadott = null;
            for (int i = 0; i < 100 && atadott != vart; i++)
            {
                Thread.Sleep(100);
                if (File.Exists(atadas)) atadott = File.ReadAllText(atadas);
            }
            Assert.Equal(vart, atadott);
            Assert.Equal(0, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM ONLINESZ"));

            NavTeszt.Futtat(konyvtar, args + " -fromDownload:1");
            Assert.Equal(true, MyData.LekerdezesErtekBool("SELECT TokenOk FROM CEG"));
        }

        /// <summary>
        /// A frissítő program tömörítve: paramétereit soronként a saját neve + ".txt" fájlba írja (Mono a
        /// Process.Start "\" elválasztós útját adja át neki).
        /// </summary>
        static byte[] FrissitoZip()
        {
            string exe = Path.Combine(Path.GetTempPath(), "tortator.exe");
            CompilerResults eredmeny = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "[assembly: System.Reflection.AssemblyFileVersion(\"2.0.0.0\")] class P { static void Main(string[] a) { " +
                "System.IO.File.WriteAllText(System.Environment.GetCommandLineArgs()[0].Replace('\\\\', '/') + \".txt\", string.Join(\"\\n\", a)); } }");
            Assert.False(eredmeny.Errors.HasErrors, string.Join("\n", eredmeny.Errors.Cast<CompilerError>()));
            using (ZipFile zip = new ZipFile())
            using (MemoryStream ms = new MemoryStream())
            {
                zip.AddFile(exe, "");
                zip.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// NAV hiba: a naplóba, és ha a beállításokban van címzett, levélben az SMTP helyettesítőn át
        /// </summary>
        [Fact]
        public void HibaNaplobaEsLevelben()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            NavTeszt.CegAzonosito(Db, "quamenotech0001", "Rossz.Jelszo");
            string smtpLog = Path.Combine(Teszt.Gyoker, "stubs", "run", "smtp.log"), args = "-operation:tokenExchangeTest" + Alap;
            int hossz = File.ReadAllText(smtpLog).Length;
            Assert.Contains("Helytelen authentikációs adatok!", Teszt.OnlineSzamla(args));
            Assert.Equal(hossz, File.ReadAllText(smtpLog).Length);

            Assert.Contains("Helytelen authentikációs adatok!", NavTeszt.Futtat(NavTeszt.ExeMasolat("Level", "HibaEmailCimzett", "hiba@localhost"), args));
            // A DebuggingServer a levél sorait b'...' alakban írja; a törzs (az üres sor után) base64.
            string[] sorok = File.ReadAllText(smtpLog).Substring(hossz).Split('\n').Select(x => x.Trim()).ToArray();
            Assert.Contains("b'To: hiba@localhost'", sorok);
            string torzs = string.Concat(sorok.SkipWhile(x => x != "b''").Skip(1).TakeWhile(x => x.StartsWith("b'")).Select(x => x.Substring(2, x.Length - 3)));
            Assert.Contains("Helytelen authentikációs adatok!", Encoding.UTF8.GetString(Convert.FromBase64String(torzs)));
        }
    }
}
