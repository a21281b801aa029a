-- Quameno adatbázis: a táblák és oszlopok, amelyeket a programok (OnlineSzamla, a Quameno
-- munkafolyamat kliens és a közös könyvtár, Kozos) használnak.
-- Kulcsok: IDENTITY(1,1) ott, ahol a program maga szúr be sort és az új azonosítót olvassa
-- (MyData.Insert: SCOPE_IDENTITY) vagy kulcs nélkül szúr be; a törzsadatok kulcsát a felvevő
-- program adja. Pénzösszegek decimal(18,2), mennyiségek és egységárak decimal(18,4), logikai
-- értékek bit, szövegek nvarchar (kódok, adószámok varchar), XML és hosszú szöveg nvarchar(MAX),
-- képek és tömörített programok varbinary(MAX). Idegen kulcs megszorítás nincs; a NOT NULL
-- oszlopokat a programok üres érték vizsgálata nélkül olvassák.

-- ===========================================================================================
-- Beállítások, programok
-- ===========================================================================================

-- Cég (egy sor, CegID = 1): a saját cég adatai és NAV on-line számla azonosítói
-- (OnSzla*: éles, OtSzla*: teszt, titkosítva, karakterenként egy bájt). A program a
-- QuamenoDataSet.CEG táblába tölti (a közterület típus nevével a KOZTERTP-ből).
CREATE TABLE CEG (
    Cegkod nvarchar(10) NULL,
    Rovidnev nvarchar(30) NULL,
    Cegjegyzek varchar(20) NULL,
    CegID int NOT NULL PRIMARY KEY,
    Aktdatum datetime NULL,
    Zartev int NULL,
    Irsz varchar(10) NULL,
    Varos nvarchar(50) NULL,
    Kerulet nvarchar(10) NULL,
    KozterNev nvarchar(50) NULL,
    Hazszam nvarchar(20) NULL,
    Epulet nvarchar(10) NULL,
    Lepcsohaz nvarchar(10) NULL,
    Szint nvarchar(10) NULL,
    Adoszam varchar(20) NULL,
    Ajto nvarchar(10) NULL,
    KozAdoszam varchar(20) NULL,
    Telefon varchar(30) NULL,
    Fax varchar(30) NULL,
    Email varchar(100) NULL,
    Honlap varchar(100) NULL,
    cegnev nvarchar(100) NULL,
    Cegnev2 nvarchar(100) NULL,
    Utca nvarchar(100) NULL,
    Bankszamla varchar(30) NULL,
    Bank nvarchar(50) NULL,
    KoztertpID int NOT NULL DEFAULT 0,
    VarosID int NULL,
    Statjel varchar(20) NULL,
    Kamarai varchar(20) NULL,
    Ugyvezeto nvarchar(50) NULL,
    Kapcsnev nvarchar(50) NULL,
    Postairsz varchar(10) NULL,
    Postavaros nvarchar(50) NULL,
    Postacim nvarchar(100) NULL,
    Jovedeki varchar(20) NULL,
    OrszagID int NULL,
    CsAzon varchar(20) NULL,
    Tevekenyseg nvarchar(100) NULL,
    Teaor varchar(10) NULL,
    Megye nvarchar(30) NULL,
    Logo varchar(200) NULL,
    Dokpath varchar(200) NULL,
    Szlalablec nvarchar(200) NULL,
    Penzforgal bit NOT NULL DEFAULT 0,
    Kisadozo bit NOT NULL DEFAULT 0,
    Kepviselo nvarchar(50) NULL,
    TokenOk bit NOT NULL DEFAULT 0,
    NavEmail varchar(100) NULL,
    OnSzlaTnev varchar(200) NULL,
    OnSzlaPass varchar(200) NULL,
    OnSzlaKey varchar(200) NULL,
    OnSzlaCky varchar(200) NULL,
    OtSzlaTnev varchar(200) NULL,
    OtSzlaPass varchar(200) NULL,
    OtSzlaKey varchar(200) NULL,
    OtSzlaCky varchar(200) NULL,
    Hrsz nvarchar(20) NULL,
    Penznem varchar(3) NULL,
    Nyelv varchar(2) NULL,
    Iban varchar(34) NULL,
    Swift varchar(11) NULL,
    Eszamla bit NOT NULL DEFAULT 0,
    Megjegyzes nvarchar(500) NULL,
    Verzio varchar(20) NULL,
    Gln varchar(13) NULL,
    Telephely nvarchar(100) NULL,
    Cegforma nvarchar(20) NULL,
    Afakor char(1) NULL,
    Konyvelo nvarchar(50) NULL,
    Mobil varchar(30) NULL
)
GO

-- Rendszerbeállítások (pl. SetupID 41: a készpénzes gyűjtővevő VevoID-ja)
CREATE TABLE SETUP (
    SetupID int NOT NULL PRIMARY KEY,
    Ertek nvarchar(250) NULL
)
GO

-- Programok: PrgID 1 a számlázó (neve, verziója a NAV kérésekben); az önfrissítés a PrgName
-- nevű program PrgVersion verzióját és PrgZip tömörített fájljait használja.
CREATE TABLE PROGRAMS (
    PrgID int NOT NULL PRIMARY KEY,
    PrgName varchar(50) NULL,
    Prgtitle nvarchar(100) NULL,
    PrgVersion varchar(20) NULL,
    PrgZip varbinary(MAX) NULL
)
GO

-- Mezőlista: a változásnaplóba írt táblák mezői (Sltid = HISTORYS.MltID, Tablaid =
-- HISTORY.Tablaid), pl. (375, 59, 'BIZSOR', 'SztetelID')
CREATE TABLE MLT (
    Sltid int NOT NULL PRIMARY KEY,
    Tablaid int NOT NULL,
    Tablanev varchar(30) NOT NULL,
    Mezonev varchar(30) NOT NULL
)
GO

-- Változásnapló: módosításonként egy sor (Esemeny 'J': módosítás; Sikertelen: nem történt meg)
CREATE TABLE HISTORY (
    HistID int NOT NULL PRIMARY KEY,
    Tablaid int NOT NULL,
    Rekordid int NOT NULL,
    Esemeny char(1) NOT NULL,
    Sikertelen bit NULL,
    CreTime datetime NOT NULL,
    CreUser int NULL
)
GO

-- A módosítás mezői: a mező (MLT.Sltid) módosítás előtti értéke szövegként (szám
-- tizedesponttal, bit 1/0, dátum 'yyyy.MM.dd HH:mm:ss'; NULL, ha üres volt)
CREATE TABLE HISTORYS (
    HistID int NOT NULL,
    MltID int NOT NULL,
    RegiTartal nvarchar(MAX) NULL,
    PRIMARY KEY (HistID, MltID)
)
GO

-- ===========================================================================================
-- Címek
-- ===========================================================================================

CREATE TABLE ORSZAG (
    OrszagID int NOT NULL PRIMARY KEY,
    AbevKod varchar(2) NULL,
    EUtag bit NULL
)
GO

CREATE TABLE VAROSOK (
    VarosID int NOT NULL PRIMARY KEY,
    VarosIrsz varchar(10) NULL,
    VarosNev nvarchar(50) NULL,
    Kerulet nvarchar(10) NULL,
    OrszagID int NOT NULL
)
GO

-- Közterület típusok (utca, út, tér, ...)
CREATE TABLE KOZTERTP (
    KoztertpID int NOT NULL PRIMARY KEY,
    KoztertpNv nvarchar(30) NULL
)
GO

-- Utcák: CsakNev a közterület neve típus nélkül, UtcaNev a teljes név
CREATE TABLE UTCAK (
    UtcaID int NOT NULL PRIMARY KEY,
    CsakNev nvarchar(50) NULL,
    UtcaNev nvarchar(100) NULL,
    KoztertpID int NULL
)
GO

-- ===========================================================================================
-- Partnerek
-- ===========================================================================================

-- Vevők: Cim a szabad szöveges cím, vcimveg a kódolt házszám rész (MyUtility.CimKiKodolas),
-- CsAzon a csoportazonosító, Ebesorol 'L' magánszemély
CREATE TABLE VEVO (
    VevoID int NOT NULL PRIMARY KEY,
    VevoNev nvarchar(100) NULL,
    VevoNevF nvarchar(100) NULL,
    Adoszam varchar(20) NULL,
    CsAzon varchar(20) NULL,
    VarosID int NOT NULL,
    UtcaID int NULL,
    Cim nvarchar(100) NULL,
    vcimveg nvarchar(100) NULL,
    VCsopID int NOT NULL DEFAULT 0,
    Ebesorol char(1) NULL
)
GO

-- Szállítók, megbízók: a megbízó nevében kiállított számlák kibocsátója (SZLATOMB.MegbizoID)
CREATE TABLE SZALLITO (
    SzallitoID int NOT NULL PRIMARY KEY,
    Szneve nvarchar(100) NULL,
    SzneveFoly nvarchar(100) NULL,
    Adoszama varchar(20) NULL,
    CsAzon varchar(20) NULL,
    VarosID int NOT NULL,
    UtcaID int NULL,
    Cim nvarchar(100) NULL,
    cimveg nvarchar(100) NULL,
    PenzForgal bit NULL,
    Kisadozo bit NULL,
    OnSzlaTnev varchar(200) NULL,
    OnSzlaPass varchar(200) NULL,
    OnSzlaKey varchar(200) NULL,
    OnSzlaCky varchar(200) NULL
)
GO

-- ===========================================================================================
-- Törzsadatok
-- ===========================================================================================

CREATE TABLE DEVIZA (
    DevizaID int NOT NULL PRIMARY KEY,
    DevizaJel varchar(3) NULL
)
GO

-- Fizetési módok; NAVPayment: 1 átutalás, 2 készpénz, 3 kártya, 4 utalvány, 5 egyéb
CREATE TABLE FIZMODOK (
    FizmodID int NOT NULL PRIMARY KEY,
    NAVPayment char(1) NULL
)
GO

-- ÁFA kulcsok; MentesKod a 0%-os kulcs mentességi kódja (T, K, E, N, A, Á, 3, 2, 1, H, R)
CREATE TABLE AFAK (
    AfaID int NOT NULL PRIMARY KEY,
    Szaz decimal(5,2) NULL,
    MentesKod nchar(1) NULL
)
GO

-- Mennyiségi egységek
CREATE TABLE MEE (
    MeID int NOT NULL PRIMARY KEY,
    MeNev nvarchar(20) NULL
)
GO

-- Cikkek; VTSZType a termékkód fajtája (VTSZ, ...)
CREATE TABLE CIKK (
    CikkID int NOT NULL PRIMARY KEY,
    CikkNev nvarchar(100) NULL,
    MeID int NOT NULL,
    VTSZ varchar(20) NULL,
    VTSZType varchar(10) NULL
)
GO

-- Szolgáltatások; KozvSzolg: közvetített szolgáltatás
CREATE TABLE SZOLGAL (
    SzolgID int NOT NULL PRIMARY KEY,
    SzolgNev nvarchar(100) NULL,
    SzolgLeir nvarchar(200) NULL,
    SZJ varchar(20) NULL,
    SzolgKod varchar(20) NULL,
    MeID int NOT NULL,
    KozvSzolg bit NULL
)
GO

-- Számlasor nevek (közüzemi számlák sorai); SznevekNeH a rövid név
CREATE TABLE SZNEVEK (
    SznevekID int NOT NULL PRIMARY KEY,
    SznevekKod varchar(10) NULL,
    SznevekNev nvarchar(100) NULL,
    SznevekNeH nvarchar(100) NULL
)
GO

-- Edény típusok és edények (hulladékszállítás)
CREATE TABLE KEDENYEK (
    KedenyekID int NOT NULL PRIMARY KEY,
    KedenyekNv nvarchar(50) NULL
)
GO

CREATE TABLE KEDENY (
    KEdenyID int NOT NULL PRIMARY KEY,
    Kedenyekid int NULL
)
GO

-- Számlaképek: a tizedesjegyek száma (mennyiség, egységár, érték), egyszerűsített számla
CREATE TABLE RIPORTOK (
    RiportokID int NOT NULL PRIMARY KEY,
    Egyszeru bit NULL
)
GO

CREATE TABLE RIPORTOS (
    RiportosID int NOT NULL PRIMARY KEY,
    RiportokID int NULL,
    MennyisegT int NULL,
    EgysegarT int NULL,
    ErtekT int NULL
)
GO

-- ===========================================================================================
-- Számlák
-- ===========================================================================================

-- Számlatömbök; TombAfa 'E' közösségi, 'F' fordított adózás; TombJel 'TF' távhő, 'H' hulladék,
-- 'KÖZ' közös; MegbizoID: a megbízó SZALLITO sora (NULL vagy -1: a saját cég); NavnakFut: a
-- tömb beküldése folyamatban
CREATE TABLE SZLATOMB (
    TombID int NOT NULL PRIMARY KEY,
    TombJel nvarchar(10) NULL,
    TombAfa char(1) NOT NULL DEFAULT 'N',
    Kozuzemi bit NOT NULL DEFAULT 0,
    MegbizoID int NULL,
    NavnakFut bit NOT NULL DEFAULT 0
)
GO

-- Számlák; Fizeto a fizető vevő (ha más), SzlaHiv a módosított/stornózott számla száma,
-- Eszolgal '-' papír alapú, KulonAFA 'L' időszakos elszámolás, KpVevonev a készpénzes vevő
-- adatai soronként, KeszPrgID a készítő program (PROGRAMS)
CREATE TABLE SZAMLAK (
    SzamlaID int NOT NULL PRIMARY KEY,
    Szszam varchar(50) NOT NULL,
    TombID int NOT NULL,
    VevoID int NOT NULL,
    Fizeto int NULL,
    Szkelt datetime NOT NULL,
    Tkelt datetime NULL,
    Fizhat datetime NULL,
    FizmodID int NULL,
    DevizaID int NULL,
    Arfolyam decimal(18,6) NULL,
    DevizaErt decimal(18,2) NULL,
    Netto decimal(18,2) NOT NULL DEFAULT 0,
    AFA decimal(18,2) NOT NULL DEFAULT 0,
    Brutto decimal(18,2) NOT NULL DEFAULT 0,
    Kedvezmeny decimal(18,2) NULL,
    Kerekites decimal(18,2) NULL,
    Storno bit NULL,
    Stornozott bit NULL,
    SzlaHiv varchar(50) NULL,
    Eszolgal char(1) NULL,
    KulonAFA char(1) NULL,
    KpVevonev nvarchar(MAX) NULL,
    RiportosID int NULL,
    KeszPrgID int NULL,
    VerzioSzam varchar(20) NULL,
    CreTime datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- Számlák kiegészítő adatai (közüzemi számlák): elszámolási időszak, zóna; Veg: 'V' (és a
-- távhőnél 'I'-n kívül minden) a hivatkozott számlák számai a KpVevonev-ben, 'J' a jövedéki
-- engedélyszámmal
CREATE TABLE SZAMLAKV (
    SzamlaID int NOT NULL PRIMARY KEY,
    Zona int NULL,
    Tkelt1 datetime NULL,
    Tkelt2 datetime NULL,
    HaviMegtak decimal(18,2) NULL,
    HaviMegta2 decimal(18,2) NULL,
    Veg char(1) NULL
)
GO

-- Számlatételek; Tipus 'C' cikk, 'S' szolgáltatás; a mennyiség a Mennyiseg, m3, Korrekcios és
-- Mennyiseg2 szorzata; Egyeb a semleges tétel szövege soronként
CREATE TABLE SZTETEL (
    SztetelID int NOT NULL PRIMARY KEY,
    SzamlaID int NOT NULL,
    Tipus char(1) NULL,
    CikkID int NULL,
    SzolgID int NULL,
    SznevekID int NULL,
    AfaID int NULL,
    Afakulcs decimal(5,2) NOT NULL DEFAULT 0,
    EgysegAr decimal(18,4) NOT NULL DEFAULT 0,
    DevizaAr decimal(18,4) NULL,
    Mennyiseg decimal(18,4) NULL,
    m3 decimal(18,4) NULL,
    Korrekcios decimal(18,4) NULL,
    Mennyiseg2 decimal(18,4) NULL,
    Engedmeny decimal(18,2) NULL,
    FohelyID int NULL,
    Egyeb nvarchar(MAX) NULL
)
GO

-- Szállítólevelek fejei és sorai (a számlatételhez tartozó szállítólevél kelte)
CREATE TABLE BIZFEJ (
    BizfejID int NOT NULL PRIMARY KEY,
    Kelt datetime NULL
)
GO

CREATE TABLE BIZSOR (
    BizsorID int NOT NULL PRIMARY KEY,
    BizfejID int NULL,
    SztetelID int NULL
)
GO

-- ===========================================================================================
-- NAV on-line számla
-- ===========================================================================================

-- A számlák on-line státusza: OnSzlaStat 'K' küldendő, 'E' elindítva, 'B' befogadva
-- (RECEIVED), 'M' mentett (SAVED), 'F' feldolgozás alatt, 'O' rendben (DONE), 'H' hibás
-- (ABORTED), 'S' sikertelen, 'X' kihagyva; OnSzlaTrID a tranzakció azonosító; Proba a küldési
-- kísérletek száma (legfeljebb 255)
CREATE TABLE ONLINEST (
    SzamlaID int NOT NULL PRIMARY KEY,
    OnSzlaStat char(1) NOT NULL DEFAULT 'K',
    OnSzlaTrID varchar(30) NULL,
    Proba int NULL,
    CreTime datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- NAV kérések és válaszok; SendType 'T' token, 'M' számla beküldés, 'S' státusz, 'D' számla
-- lekérés, 'P' adózó lekérdezés; FuncCode a válasz funcCode-jának első betűje
CREATE TABLE ONLINESZ (
    OnLineSzID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SzamlaID int NULL,
    SendType char(1) NULL,
    FuncCode char(1) NULL,
    StationID int NULL,
    CreUser int NULL,
    SendXml nvarchar(MAX) NULL,
    ReceiveXML nvarchar(MAX) NULL,
    CreTime datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- A több számlát tartalmazó beküldések számlái; SzlaIndex a számla sorszáma a kérésben (1-től)
CREATE TABLE ONLINESS (
    OnLineSzID int NOT NULL,
    SzlaIndex int NOT NULL,
    SzamlaID int NOT NULL,
    PRIMARY KEY (OnLineSzID, SzlaIndex)
)
GO

-- Lekérdezések válaszai munkaállomásonként és felhasználónként (számla lista, számla lekérés)
CREATE TABLE TMPONLSZ (
    TmpOnlSzID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    StationID int NULL,
    CreUser int NULL,
    ReceiveXML nvarchar(MAX) NULL,
    CreTime datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- ===========================================================================================
-- Felhasználók
-- ===========================================================================================

-- Személyek; kep a fénykép (jpg)
CREATE TABLE SZEMELY (
    SZEMELYID int NOT NULL PRIMARY KEY,
    Nev nvarchar(100) NULL,
    kep varbinary(MAX) NULL
)
GO

CREATE TABLE USERS (
    UserID int NOT NULL PRIMARY KEY,
    UserNev nvarchar(50) NULL,
    SZEMELYID int NULL
)
GO

-- A továbbításkor választható felhasználók listája
CREATE TABLE user2 (
    userID2 int NOT NULL PRIMARY KEY,
    UserNev nvarchar(50) NULL
)
GO

-- ===========================================================================================
-- Munkafolyamatok
-- ===========================================================================================

-- Munkafolyamat sémák
CREATE TABLE WFSEMAS (
    WFsemasID int NOT NULL PRIMARY KEY,
    Nev nvarchar(100) NULL
)
GO

-- Elindított folyamatok
CREATE TABLE WFFEJ (
    WFfejID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    WFsemasID int NULL,
    Nev nvarchar(100) NULL,
    CreUser int NULL,
    CreTime datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- A folyamatok lépései: UserID a lépés felhasználója, FoWfsorID az előző lépés, TimeLimit a
-- határidő, SendTime a továbbítás ideje (NULL: nyitott lépés), CreTime az érkezés ideje
CREATE TABLE WFSOR (
    WFsorID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    WFfejID int NULL,
    WFsemasID int NULL,
    FoWfsorID int NULL,
    CreUser int NULL,
    UserID int NULL,
    TimeLimit datetime NULL,
    SendTime datetime NULL,
    CreTime datetime NOT NULL DEFAULT (GETDATE())
)
GO

-- Megjegyzések a lépésekhez; Alairta: a felhasználó aláírta
CREATE TABLE WFSORInf (
    WFSORInfID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    WFSORID int NOT NULL,
    Megjegyzes nvarchar(MAX) NULL,
    Alairta bit NOT NULL DEFAULT 0,
    Creuser int NULL,
    CreTime datetime NOT NULL DEFAULT (GETDATE())
)
GO
