using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// 9-11. A munkafolyamat kliens (003) ablakai úgy, ahogy a program összeköti őket: főablak,
    /// Workflow > Motor, Workflow > Folyamataim (továbbítás, megjegyzés, naptár).
    /// </summary>
    public class WorkflowTests : IDisposable
    {
        const string Db = "WorkflowTeszt";
        static readonly string[] Parameterek = { "-server:localhost", "-database:" + Db, "-user:1" };

        /// <summary>
        /// A bezárt üzenetablakok szövegei, sorban.
        /// </summary>
        readonly List<string> uzenetek = new List<string>();

        /// <summary>
        /// Minden ablak, ami a teszt alatt nyitva volt: a program a modális ablakait nem szabadítja
        /// fel, és a Mono a tartomány végén a véglegesítőjükben elakad, ezért a teszt végén itt.
        /// </summary>
        readonly HashSet<Form> ablakok = new HashSet<Form>();

        public WorkflowTests()
        {
            Teszt.AdatbazisLetrehoz(Db, "workflow.sql");
        }

        public void Dispose()
        {
            ablakok.UnionWith(Application.OpenForms.Cast<Form>());
            foreach (Form f in ablakok.Reverse())
                f.Dispose();
        }

        static T Elem<T>(Control szulo, string nev) where T : Control
        {
            return (T)szulo.Controls.Find(nev, true).Single();
        }

        static void Kattint(Control c)
        {
            if (c is Button) ((Button)c).PerformClick();
            else typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
        }

        static void Menu(Form fo, string menu, string pont)
        {
            ToolStripMenuItem m = fo.Controls.OfType<MenuStrip>().Single().Items.Cast<ToolStripMenuItem>().Single(i => i.Text == menu);
            m.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == pont).PerformClick();
        }

        static T Ablak<T>() where T : Form
        {
            return Application.OpenForms.OfType<T>().Last();
        }

        /// <summary>
        /// Az inditas-t futtatja (ami modális ablakokat nyithat); a lépések ablak típusnév, Action&lt;Form&gt;
        /// párok, sorban a legfelső látható ablakra, amikor az ilyen típusú; az Uzenet magában áll: az
        /// üzenetablakot a szövegét feljegyezve bezárja. Egy Timer végzi, ami a modális ablakok
        /// üzenetciklusában is fut; 60 s után mindent bezár, és a teszt elbukik.
        /// </summary>
        void Dialogusok(Action inditas, params object[] lepesek)
        {
            Queue<object> sor = new Queue<object>(lepesek);
            Exception hiba = null;
            DateTime hatar = DateTime.Now.AddSeconds(60);
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    ablakok.UnionWith(Application.OpenForms.Cast<Form>());
                    Form felso = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                    if (DateTime.Now > hatar)
                    {
                        timer.Stop();
                        hiba = hiba ?? new TimeoutException("Nem jött a várt ablak: " + (sor.Count > 0 ? sor.Peek() : "(a program nem állt le)"));
                        foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close();
                    }
                    else if (felso != null && sor.Count > 0 && felso.GetType().Name == (string)sor.Peek())
                    {
                        Action<Form> lepes = (string)sor.Dequeue() == Uzenet ? null : (Action<Form>)sor.Dequeue();
                        // A Mono nem hívja újra a Tick-et, amíg az előző fut: a lépés (ami maga is
                        // nyithat modális ablakot) a Tick után, az üzenetsorból fut.
                        felso.BeginInvoke((Action)(() =>
                        {
                            try
                            {
                                if (lepes == null)
                                {
                                    uzenetek.Add((string)felso.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(felso));
                                    felso.Close();
                                }
                                else
                                    lepes(felso);
                            }
                            catch (Exception ex)
                            {
                                hiba = hiba ?? ex;
                                hatar = DateTime.MinValue;
                            }
                        }));
                    }
                };
                timer.Start();
                inditas();
            }
            if (hiba != null)
                throw new Exception("Ablak lépés", hiba);
            Assert.Empty(sor);
        }

        const string Uzenet = "MessageBoxForm";

        FoForm Foablak()
        {
            FoForm fo = new FoForm(Parameterek);
            fo.Show();
            return fo;
        }

        /// <summary>
        /// 9. A főablak kapcsolódva nyílik: felhasználó és adatbázis a címben, Workflow és Szerviz menü.
        /// A program úgy indul, ahogy a felhasználó indítja, és fut (nem áll le).
        /// </summary>
        [Fact]
        public void FoablakKapcsolodva()
        {
            string kimenet;
            Assert.Equal(-1, Teszt.Futtat("mono", "\"" + Teszt.QuamenoExe + "\" " + string.Join(" ", Parameterek), 8, out kimenet));
            Assert.DoesNotContain("Exception", kimenet);

            FoForm fo = Foablak();
            Assert.Equal("Quameno - Teszt Elek - localhost / " + Db, fo.Text);
            Assert.Equal(1, Vezerlo.UserID);
            Assert.True(Directory.Exists(Vezerlo.DokumentumPath));
            MenuStrip menu = fo.Controls.OfType<MenuStrip>().Single();
            Assert.Equal(new[] { "Workflow", "Szervi&z" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.Equal(new[] { "Folyamataim", "Motor" }, ((ToolStripMenuItem)menu.Items[0]).DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.Equal(4, ((ToolStripMenuItem)menu.Items[1]).DropDownItems.Count);
        }

        /// <summary>
        /// 9. Rossz szerver, ismeretlen adatbázis vagy felhasználó, hiányzó paraméter: üzenet, és a
        /// program véget ér (az Application.Run visszatér).
        /// </summary>
        [Theory]
        [InlineData("-server:127.0.0.1,1 -database:" + Db + " -user:1", "Nem sikerült kapcsolódni az adatbázishoz! Hibás adatbázis vagy szerver név!")]
        [InlineData("-server:localhost -database:Nincs -user:1", "Nem sikerült kapcsolódni az adatbázishoz! Hibás adatbázis vagy szerver név!")]
        [InlineData("-server:localhost -database:" + Db + " -user:99", "Ismeretlen felhasználó: 99")]
        [InlineData("-server:localhost -database:" + Db, "Hiányzó paraméter!")]
        public void HibasInditasUzenetEsVege(string args, string vart)
        {
            Dialogusok(() => Application.Run(new FoForm(args.Split(' '))), Uzenet);
            Assert.StartsWith(vart, uzenetek.Single());
        }

        /// <summary>
        /// 10. Workflow > Motor: a sémák listája; Indítás: WFFEJ sor és első WFSOR lépése a bejelentkezett
        /// felhasználónak, ami a Folyamataim között megjelenik.
        /// </summary>
        [Fact]
        public void MotorFolyamatotIndit()
        {
            FoForm fo = Foablak();
            Menu(fo, "Workflow", "Motor");
            WFmotorForm motor = Ablak<WFmotorForm>();
            ListBox semak = Elem<ListBox>(motor, "semakListBox");
            Assert.Equal(new[] { "Beszerzés", "Szabadság igénylés" }, semak.Items.Cast<DataRowView>().Select(r => r["Nev"]));
            semak.SelectedIndex = 1;
            Dialogusok(() => Kattint(Elem<Button>(motor, "inditasButton")), Uzenet);
            Assert.Equal("Folyamat elindítva: Szabadság igénylés (2)\nAz első lépés a Folyamataim között van.", uzenetek.Single());

            Assert.Equal(new object[] { 1, "Szabadság igénylés", 1 }, MyData.LekerdezesDR("SELECT WFsemasID, Nev, CreUser FROM WFFEJ WHERE WFfejID = 2").ItemArray);
            DataTable lepes = MyData.Lekerdezes("SELECT WFsorID, WFsemasID, CreUser, UserID, FoWfsorID, SendTime FROM WFSOR WHERE WFfejID = 2");
            Assert.Equal(new object[] { 2, 1, 1, 1, DBNull.Value, DBNull.Value }, lepes.Rows.Cast<DataRow>().Single().ItemArray);

            Menu(fo, "Workflow", "Folyamataim");
            DataGridView lepesek = Elem<DataGridView>(Ablak<WFUserForm>(), "lepesekDataGridView");
            Assert.Equal(new object[] { "Beszerzés", "Szabadság igénylés" }, lepesek.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["Folyamat"].Value));
        }

        /// <summary>
        /// 11. Továbbítás: felhasználó a keresőből (user2), a fényképe a DokumentumPath alá írva és
        /// megjelenítve, a határidő mentve, a lépés elküldve, új lépés a választottnak.
        /// </summary>
        [Fact]
        public void TovabbitasKivalasztottFelhasznalonak()
        {
            Menu(Foablak(), "Workflow", "Folyamataim");
            WFUserForm lista = Ablak<WFUserForm>();
            DataGridView lepesek = Elem<DataGridView>(lista, "lepesekDataGridView");
            Assert.Equal("Beszerzés", lepesek.Rows.Cast<DataGridViewRow>().Single().Cells["Folyamat"].Value);
            string fotoFajl = Vezerlo.DokumentumPath + "2_user.jpg";
            File.Delete(fotoFajl);
            DateTime hatarido = new DateTime(2027, 3, 15, 10, 30, 0);
            string nev = null;
            System.Drawing.Size kepMeret = default(System.Drawing.Size);

            Dialogusok(() => Kattint(Elem<Button>(lista, "tovabbitasButton")),
                "NextUserForm", (Action<Form>)(f => Kattint(Elem<PictureBox>(f, "pictureFindUser"))),
                "TorzsKeresesForm", (Action<Form>)(f =>
                {
                    DataGridView g = Elem<DataGridView>(f, "torzsDataGridView");
                    g.CurrentCell = g.Rows.Cast<DataGridViewRow>().Single(r => r.Cells["userID2"].Value.Equals(2)).Cells[0];
                    Kattint(Elem<Button>(f, "rendbenButton"));
                }),
                "NextUserForm", (Action<Form>)(f =>
                {
                    nev = Elem<TextBox>(f, "textBoxNextUserName").Text;
                    kepMeret = Elem<PictureBox>(f, "nextUserPicturebox").Image.Size;
                    Elem<MyDateTimePicker>(f, "datePickerTimeLimit").MyValue = hatarido;
                    Kattint(Elem<Button>(f, "rendbenButton"));
                }),
                Uzenet);

            Assert.Equal("Kovács Anna", nev);
            Assert.Equal(new System.Drawing.Size(4, 4), kepMeret);
            Assert.Equal(MyData.LekerdezesErtekObject("SELECT kep FROM SZEMELY WHERE SZEMELYID = 2"), File.ReadAllBytes(fotoFajl));
            Assert.Equal("Továbbítva:Kovács Anna", uzenetek.Single());
            Assert.NotNull(MyData.LekerdezesErtekDateTime("SELECT SendTime FROM WFSOR WHERE WFsorID = 1"));
            Assert.Equal(new object[] { 1, 2, 1, 1, 2, hatarido, DBNull.Value },
                MyData.LekerdezesDR("SELECT WFfejID, WFsemasID, CreUser, FoWfsorID, UserID, TimeLimit, SendTime FROM WFSOR WHERE WFsorID = 2").ItemArray);
            // A lista frissült: az elküldött lépés már nincs benne.
            Assert.Equal(0, lepesek.Rows.Count);
        }

        /// <summary>
        /// 11. Rendben felhasználó nélkül (a keresőt Mégsemmel zárva sincs): "Kinek tobábbítsam?", az
        /// ablak nyitva marad; a Mégsem bezárja, semmi nem változik.
        /// </summary>
        [Fact]
        public void TovabbitasFelhasznaloNelkul()
        {
            Menu(Foablak(), "Workflow", "Folyamataim");
            WFUserForm lista = Ablak<WFUserForm>();
            Dialogusok(() => Kattint(Elem<Button>(lista, "tovabbitasButton")),
                "NextUserForm", (Action<Form>)(f => Kattint(Elem<PictureBox>(f, "pictureFindUser"))),
                "TorzsKeresesForm", (Action<Form>)(f => Kattint(Elem<Button>(f, "megsemButton"))),
                "NextUserForm", (Action<Form>)(f => Kattint(Elem<Button>(f, "rendbenButton"))),
                Uzenet,
                "NextUserForm", (Action<Form>)(f => Kattint(Elem<Button>(f, "megsemButton"))));

            Assert.Equal(new[] { "Kinek tobábbítsam?" }, uzenetek);
            Assert.Equal(1, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM WFSOR WHERE SendTime IS NULL"));
            Assert.Equal(1, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM WFSOR"));
            Assert.Equal(1, Elem<DataGridView>(lista, "lepesekDataGridView").Rows.Count);
        }

        /// <summary>
        /// 11. Megjegyzés: a szöveg levágva a WFSORInf-be; újranyitva az utolsó megjegyzés látszik; a
        /// meglévőt üresre törölve üres szöveg mentődik, üresből üresen és Kilépéssel semmi.
        /// </summary>
        [Fact]
        public void MegjegyzesMentese()
        {
            Menu(Foablak(), "Workflow", "Folyamataim");
            WFUserForm lista = Ablak<WFUserForm>();
            List<string> kezdo = new List<string>();
            Action<string, string> megjegyzes = (szoveg, gomb) => Dialogusok(() => Kattint(Elem<Button>(lista, "megjegyzesButton")),
                "MegjegyzesForm", (Action<Form>)(f =>
                {
                    kezdo.Add(Elem<TextBox>(f, "megjegyzesTextBox").Text);
                    Elem<TextBox>(f, "megjegyzesTextBox").Text = szoveg;
                    Kattint(Elem<Button>(f, gomb));
                }));

            megjegyzes("  Sürgős, holnapig!  ", "rendbenButton");
            megjegyzes("   ", "rendbenButton");
            megjegyzes("", "rendbenButton");
            megjegyzes("Nem mentett", "kilepButton");

            Assert.Equal(new[] { "", "Sürgős, holnapig!", "", "" }, kezdo);
            Assert.Equal(new[] { "Sürgős, holnapig!", "" },
                MyData.Lekerdezes("SELECT Megjegyzes FROM WFSORInf WHERE WFSORID = 1 AND Creuser = 1 ORDER BY WFSORInfID").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Equal(2, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM WFSORInf"));
        }

        /// <summary>
        /// 11. Naptár: ez a hét hétfőtől, előző és következő hét, beírt hétszám, sormagasság csúszka.
        /// </summary>
        [Fact]
        public void NaptarHetei()
        {
            Menu(Foablak(), "Workflow", "Folyamataim");
            Kattint(Elem<Button>(Ablak<WFUserForm>(), "naptarButton"));
            WNaptarForm naptar = Ablak<WNaptarForm>();
            Calendar.DayView nap = Elem<Calendar.DayView>(naptar, "dayView");
            DateTime hetfo = DateTime.Today;
            while (hetfo.DayOfWeek != DayOfWeek.Monday) hetfo = hetfo.AddDays(-1);
            Assert.Equal(hetfo, nap.StartDate);
            Assert.Equal(Enumerable.Range(0, 7).Select(i => hetfo.AddDays(i).ToShortDateString()),
                new[] { "nap1Label", "nap2Label", "nap3Label", "nap4Label", "nap5Label", "nap6Label", "nap7Label" }.Select(n => Elem<Label>(naptar, n).Text));

            Kattint(Elem<Button>(naptar, "kovetkezoHetButton"));
            Assert.Equal(hetfo.AddDays(7), nap.StartDate);
            Assert.Equal(hetfo.AddDays(7).ToShortDateString(), Elem<Label>(naptar, "nap1Label").Text);
            Kattint(Elem<Button>(naptar, "elozoHetButton"));
            Kattint(Elem<Button>(naptar, "elozoHetButton"));
            Assert.Equal(hetfo.AddDays(-7), nap.StartDate);

            HetBeir(naptar, 10);
            DateTime vart = new DateTime(hetfo.AddDays(-1).Year, 1, 1).AddDays(63);
            while (vart.DayOfWeek != DayOfWeek.Monday) vart = vart.AddDays(-1);
            Assert.Equal(vart, nap.StartDate);
            Assert.Equal(10, Elem<NumericUpDown>(naptar, "hetNumericUpDown").Value);

            TrackBar csuszka = Elem<TrackBar>(naptar, "magassagTrackBar");
            foreach (int ertek in new[] { 30, -15 })
            {
                csuszka.Value = ertek;
                typeof(TrackBar).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(csuszka, new object[] { EventArgs.Empty });
                Assert.Equal(30 + ertek, nap.HalfHourHeight);
            }
        }

        /// <summary>
        /// A hétszám beírása és a mező elhagyása (a fókusz a következő hét gombra megy).
        /// </summary>
        static void HetBeir(WNaptarForm naptar, int het)
        {
            NumericUpDown hetMezo = Elem<NumericUpDown>(naptar, "hetNumericUpDown");
            naptar.ActiveControl = hetMezo;
            hetMezo.Text = het.ToString();
            naptar.ActiveControl = Elem<Button>(naptar, "kovetkezoHetButton");
        }

        /// <summary>
        /// Hetek az év határán (a hét, amelyben január 1. van, az 1. hét akkor is, ha hétfője még
        /// decemberi; a beírt hét a látott hét vasárnapjának évében értendő, hétfőre igazítva).
        /// </summary>
        [Theory]
        [InlineData("2024-12-23", "kov 2024-12-30 1|3 2025-01-13 3|elozo 2025-01-06 2|1 2024-12-30 1|elozo 2024-12-23 52|1 2024-01-01 1")]
        [InlineData("2012-12-24", "kov 2012-12-31 1|kov 2013-01-07 2|elozo 2012-12-31 1|2 2013-01-07 2|elozo 2012-12-31 1|elozo 2012-12-24 53|1 2011-12-26 1")]
        public void NaptarEvHataran(string kezdet, string lepesek)
        {
            WNaptarForm naptar = new WNaptarForm();
            naptar.Show();
            Calendar.DayView nap = Elem<Calendar.DayView>(naptar, "dayView");
            nap.StartDate = DateTime.Parse(kezdet, CultureInfo.InvariantCulture);
            foreach (string[] lepes in lepesek.Split('|').Select(l => l.Split(' ')))
            {
                if (lepes[0] == "kov") Kattint(Elem<Button>(naptar, "kovetkezoHetButton"));
                else if (lepes[0] == "elozo") Kattint(Elem<Button>(naptar, "elozoHetButton"));
                else HetBeir(naptar, int.Parse(lepes[0]));
                Assert.Equal(lepes[1], nap.StartDate.ToString("yyyy-MM-dd"));
                Assert.Equal(lepes[2], Elem<NumericUpDown>(naptar, "hetNumericUpDown").Value.ToString());
            }
        }
    }
}
