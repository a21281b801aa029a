using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// A NAV műveletek tesztjeinek segédei: a cég NAV azonosítói, OnlineSzamla.exe másolata saját
    /// beállításokkal, a NAV helyettesítő saját példánya.
    /// </summary>
    static class NavTeszt
    {
        /// <summary>
        /// A users.json első technikai felhasználójának aláíró kulcsa
        /// </summary>
        public const string AlairoKulcs = "5a-1f3c-9e27b4d8c6a0f1e3Q7KX2M9P4R";

        /// <summary>
        /// Kapcsolódás az adatbázishoz és a cég (teszt) NAV azonosítóinak beírása titkosítva, TokenOk = hamis
        /// </summary>
        public static void CegAzonosito(string db, string login, string jelszo, string alairoKulcs = AlairoKulcs)
        {
            string hiba = null;
            Assert.True(MyData.Kapcsolodas("localhost", db, null, ref hiba), hiba);
            Assert.True(MyData.KarbantartasBool("UPDATE CEG SET OtSzlaTnev = ?, OtSzlaPass = ?, OtSzlaKey = ?, OtSzlaCky = ?, TokenOk = ?",
                Teszt.NavAzonositoKodol(login), Teszt.NavAzonositoKodol(jelszo), Teszt.NavAzonositoKodol(alairoKulcs),
                Teszt.NavAzonositoKodol("4f8a2c6e1b9d3f7a"), false), MyData.LastException);
        }

        /// <summary>
        /// OnlineSzamla.exe másolata a temp könyvtárban; a beállítások (név, érték párok) az
        /// OnlineSzamla.exe.config-ban átírva. Visszaadja a könyvtárat.
        /// </summary>
        public static string ExeMasolat(string nev, params string[] beallitasok)
        {
            string konyvtar = Path.Combine(Path.GetTempPath(), "OnlineSzamla-" + nev);
            if (Directory.Exists(konyvtar)) Directory.Delete(konyvtar, true);
            Directory.CreateDirectory(konyvtar);
            foreach (string f in Directory.GetFiles(Path.GetDirectoryName(Teszt.OnlineSzamlaExe)))
                if (!f.EndsWith(".log")) File.Copy(f, Path.Combine(konyvtar, Path.GetFileName(f)));
            string config = Path.Combine(konyvtar, "OnlineSzamla.exe.config");
            string szoveg = File.ReadAllText(config);
            for (int i = 0; i < beallitasok.Length; i += 2)
                szoveg = Regex.Replace(szoveg, "(name=\"" + beallitasok[i] + "\"[^>]*>\\s*<value>)[^<]*", "${1}" + beallitasok[i + 1]);
            File.WriteAllText(config, szoveg);
            return konyvtar;
        }

        /// <summary>
        /// A másolat futtatása; visszaadja a log fájlját (futás előtt törölve).
        /// </summary>
        public static string Futtat(string konyvtar, string args)
        {
            string log = Path.Combine(konyvtar, "OnlineSzamla.log");
            File.Delete(log);
            string kimenet;
            if (Teszt.Futtat("mono", "\"" + Path.Combine(konyvtar, "OnlineSzamla.exe") + "\" " + args, 180, out kimenet) == -1)
                throw new TimeoutException("OnlineSzamla nem állt le: " + args + "\n" + kimenet);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
    }

    /// <summary>
    /// A NAV helyettesítő saját példánya a 8082-es porton, oldalanként egy számlakivonattal
    /// (a közös 8081-es példány 100-at ad egy oldalon)
    /// </summary>
    public sealed class NavPeldany : IDisposable
    {
        public const string Cim = "http://127.0.0.1:8082/invoiceService/v3/";
        readonly Process nav;

        public NavPeldany()
        {
            nav = Process.Start(new ProcessStartInfo("python3", "stubs/nav/navstub.py 8082 --page-size 1")
            {
                WorkingDirectory = Teszt.Gyoker,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            nav.BeginOutputReadLine();
            nav.BeginErrorReadLine();
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", 8082)) break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
            if (nav.HasExited) throw new Exception("A 8082-es port foglalt");
        }

        public void Dispose()
        {
            nav.Kill();
            nav.WaitForExit();
        }
    }
}
