using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// Közös teszt segédek: útvonalak, tesztadatbázis a sémából és a tests/data fájlokból,
    /// programfuttatás Mono alatt (a tests/run.sh által indított helyettesítőkkel).
    /// </summary>
    static class Teszt
    {
        public static readonly string Gyoker = GyokerKeres();

        public static string OnlineSzamlaExe { get { return Path.Combine(Gyoker, "OnlineSzamla", "bin", "Debug", "net48", "OnlineSzamla.exe"); } }
        public static string QuamenoExe { get { return Path.Combine(Gyoker, "Quameno", "bin", "Debug", "net48", "Quameno.exe"); } }

        static string GyokerKeres()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Quameno.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// Új adatbázis (a TDS helyettesítő adatkönyvtárában) a sémából és a megadott tests/data fájlokból
        /// </summary>
        public static void AdatbazisLetrehoz(string nev, params string[] adatFajlok)
        {
            // A régi adatbázisfájlhoz kötött kapcsolatok ne maradjanak a poolban.
            System.Data.SqlClient.SqlConnection.ClearAllPools();
            string sql = File.ReadAllText(Path.Combine(Gyoker, "Kozos", "Database", "Quameno.sql"));
            foreach (string f in adatFajlok) sql += "\nGO\n" + File.ReadAllText(Path.Combine(Gyoker, "tests", "data", f));
            string tmp = Path.GetTempFileName();
            File.WriteAllText(tmp, sql);
            string kimenet;
            int rc = Futtat("python3", "stubs/tds/tds_server.py --data stubs/run/tds --load " + nev + " \"" + tmp + "\"", 120, out kimenet);
            File.Delete(tmp);
            if (rc != 0) throw new Exception("Sikertelen adatbázis létrehozás: " + kimenet);
        }

        /// <summary>
        /// Egy program futtatása a gyökérkönyvtárból; a kimenet (stdout+stderr) a kimenet-ben. -1: időtúllépés.
        /// </summary>
        public static int Futtat(string fajl, string args, int masodperc, out string kimenet)
        {
            ProcessStartInfo psi = new ProcessStartInfo(fajl, args)
            {
                WorkingDirectory = Gyoker,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_THREADS_SUSPEND"] = "hybrid";
            StringBuilder sb = new StringBuilder();
            using (Process p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (s, e) => { lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { lock (sb) sb.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(masodperc * 1000))
                {
                    try { p.Kill(); } catch { }
                    kimenet = sb.ToString();
                    return -1;
                }
                p.WaitForExit();
                kimenet = sb.ToString();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// OnlineSzamla.exe futtatása a megadott paraméterekkel; visszaadja a futás alatt írt log sorokat.
        /// </summary>
        public static string OnlineSzamla(string args, int masodperc = 180)
        {
            string logFajl = Path.Combine(Path.GetDirectoryName(OnlineSzamlaExe), "OnlineSzamla.log");
            long kezdet = File.Exists(logFajl) ? new FileInfo(logFajl).Length : 0;
            string kimenet;
            int rc = Futtat("mono", "\"" + OnlineSzamlaExe + "\" " + args, masodperc, out kimenet);
            if (rc == -1) throw new TimeoutException("OnlineSzamla nem állt le: " + args + "\n" + kimenet);
            if (!File.Exists(logFajl)) return "";
            using (FileStream fs = new FileStream(logFajl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(Math.Min(kezdet, fs.Length), SeekOrigin.Begin);
                return new StreamReader(fs, Encoding.UTF8).ReadToEnd();
            }
        }

        /// <summary>
        /// A MyData két mellékszálon egyszerre, szálanként 100 lekérdezéssel (ott a LekerdezesDS nem
        /// próbálja újra): egy percen belül mindegyik a saját lekérdezésének eredményét kapja.
        /// </summary>
        public static void KetSzalEgyszerre()
        {
            Task<int?[]>[] szalak = Enumerable.Range(0, 2).Select(szal => Task.Factory.StartNew(() =>
                Enumerable.Range(szal * 1000, 100).Select(i => MyData.LekerdezesDR("SELECT ?", i)?[0] as int?).ToArray(), TaskCreationOptions.LongRunning)).ToArray();
            Assert.True(Task.WaitAll(szalak, 60000), "A lekérdezések nem értek véget egy perc alatt");
            Assert.Equal(Enumerable.Range(0, 100).Cast<int?>(), szalak[0].Result);
            Assert.Equal(Enumerable.Range(1000, 100).Cast<int?>(), szalak[1].Result);
        }

        /// <summary>
        /// NAV azonosító titkosítása úgy, ahogy a CEG/SZALLITO tárolja (MyUtility.JelszoKiKodol párja):
        /// TripleDES ECB PKCS7, kulcs a kulcsszöveg MD5 hash-e, karakterenként egy bájt.
        /// </summary>
        public static string NavAzonositoKodol(string szoveg)
        {
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("YOUR_DECODE_KEY"));
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                byte[] adat = Encoding.UTF8.GetBytes(szoveg);
                return new string(tdes.CreateEncryptor().TransformFinalBlock(adat, 0, adat.Length).Select(b => (char)b).ToArray());
            }
        }
    }
}
