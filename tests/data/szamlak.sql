-- Számla tesztadatok (az alapadatok.sql után): vevők címmel, számlatömbök, számlák tételekkel,
-- törzsadatok, ONLINEST 'K' sorok, vevőnév változás a naplóban. A számlaszámokat a tesztek
-- futásonként egyedi előtaggal látják el (a NAV helyettesítő egy futás alatt mindet megőrzi).
INSERT INTO ORSZAG (OrszagID, AbevKod, EUtag) VALUES (1, 'HU', 1), (2, 'DE', 1)
GO
INSERT INTO VAROSOK (VarosID, VarosIrsz, VarosNev, Kerulet, OrszagID) VALUES (1, '1111', 'Budapest', 'XI', 1), (2, '6720', 'Szeged', NULL, 1), (3, '10115', 'Berlin', NULL, 2)
GO
INSERT INTO UTCAK (UtcaID, CsakNev, UtcaNev, KoztertpID) VALUES (1, 'Fő', 'Fő utca', 1), (2, 'Kossuth', 'Kossuth tér', 2)
GO
-- 1: hazai cég (12-14. A ép. 2. em. 5. ajtó), 2: nevet váltott cég, 3: magánszemély, 4: hibás címvég, 5: német cég
INSERT INTO VEVO (VevoID, VevoNev, VevoNevF, Adoszam, VarosID, UtcaID, Cim, vcimveg, Ebesorol) VALUES
 (1, 'Alfa Kft.', NULL, '11111111-2-42', 1, 1, 'Fő utca', '12|14|A|2||5|', NULL),
 (2, 'Új Név Kft.', NULL, '22222222-2-06', 2, 2, 'Kossuth tér', '3||||||', NULL),
 (3, 'Kiss Anna', NULL, NULL, 2, NULL, 'Tisza u. 1.', NULL, 'L'),
 (4, 'Gamma Zrt.', NULL, '33333333-2-41', 1, 1, 'Fő utca', 'x|y', NULL),
 (5, 'Delta GmbH', NULL, 'DE123456789', 3, NULL, 'Unter den Linden 1', NULL, NULL)
GO
INSERT INTO SETUP (SetupID, Ertek) VALUES (41, '999')
GO
INSERT INTO FIZMODOK (FizmodID, NAVPayment) VALUES (1, '1'), (2, '2'), (9, '9')
GO
INSERT INTO DEVIZA (DevizaID, DevizaJel) VALUES (1, 'HUF'), (2, 'EUR')
GO
INSERT INTO RIPORTOK (RiportokID, Egyszeru) VALUES (1, 0), (2, 1)
GO
INSERT INTO RIPORTOS (RiportosID, RiportokID) VALUES (1, 1), (2, 2)
GO
INSERT INTO MEE (MeID, MeNev) VALUES (1, 'db'), (2, 'zsák'), (3, 'óra')
GO
INSERT INTO AFAK (AfaID, Szaz, MentesKod) VALUES (1, 27, NULL), (2, 5, NULL), (3, 0, 'T'), (4, 0, 'Á')
GO
INSERT INTO CIKK (CikkID, CikkNev, MeID, VTSZ, VTSZType) VALUES (1, 'Csavar', 1, '7318 15', NULL), (2, 'Cement', 2, NULL, NULL)
GO
INSERT INTO SZOLGAL (SzolgID, SzolgNev, SzolgLeir, SZJ, SzolgKod, MeID, KozvSzolg) VALUES (1, 'Tanácsadás', NULL, '7414', 'TAN', 3, 0)
GO
-- 1: egyedi számlák, 2: tömbös küldés, 3: üres (a tesztek ide tesznek egy-egy számlát)
INSERT INTO SZLATOMB (TombID, TombJel, TombAfa, Kozuzemi) VALUES (1, 'A', 'N', 0), (2, 'B', 'N', 0), (3, 'C', 'N', 0)
GO
-- 1: 27/5/0 (TAM) % tételek 10 % kedvezménnyel, 2: egyszerűsített, 3: EUR tárolt árfolyam nélkül,
-- 4: az 1. módosítója, 5: az 1. stornója, 6: névváltozás előtt készült, 7: magánszemély 0 % (ÁTK),
-- 8: hibás címvég, 9: ismeretlen fizetésmód, 10: a 6. számlaszáma még egyszer, 11-13: 2. tömb
INSERT INTO SZAMLAK (SzamlaID, Szszam, TombID, VevoID, Szkelt, Tkelt, Fizhat, FizmodID, DevizaID, Arfolyam, DevizaErt, Netto, AFA, Brutto, Kedvezmeny, Storno, SzlaHiv, Eszolgal, RiportosID, KeszPrgID, CreTime) VALUES
 (1, 'A-1', 1, 1, '2024.03.01', '2024.03.01', '2024.03.09', 1, NULL, NULL, NULL, 19800, 4221, 24021, 10, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (2, 'A-2', 1, 1, '2024.03.01', '2024.03.01', '2024.03.01', 2, NULL, NULL, NULL, 2000, 320, 2320, NULL, NULL, NULL, 'E', 2, 1, '2024.03.01'),
 (3, 'A-3', 1, 5, '2024.03.01', '2024.03.01', '2024.03.09', 1, 2, NULL, 127, 30708.66, 8291.34, 39000, NULL, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (4, 'A-4', 1, 1, '2024.03.05', '2024.03.05', '2024.03.13', 1, NULL, NULL, NULL, -1000, -270, -1270, NULL, NULL, 'A-1', '-', 1, 1, '2024.03.05'),
 (5, 'A-5', 1, 1, '2024.03.06', '2024.03.06', '2024.03.14', 1, NULL, NULL, NULL, -2000, -540, -2540, NULL, 1, 'A-1', '-', 1, 1, '2024.03.06'),
 (6, 'A-6', 1, 2, '2024.02.01', '2024.02.01', '2024.02.09', 1, NULL, NULL, NULL, 1000, 270, 1270, NULL, NULL, NULL, '-', 1, 1, '2024.02.01'),
 (7, 'A-7', 1, 3, '2024.03.01', '2024.03.01', '2024.03.01', 2, NULL, NULL, NULL, 1000, 0, 1000, NULL, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (8, 'A-8', 1, 4, '2024.03.01', '2024.03.01', '2024.03.09', 1, NULL, NULL, NULL, 1000, 270, 1270, NULL, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (9, 'A-9', 1, 1, '2024.03.01', '2024.03.01', '2024.03.09', 9, NULL, NULL, NULL, 1000, 270, 1270, NULL, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (10, 'A-6', 1, 1, '2024.03.01', '2024.03.01', '2024.03.09', 1, NULL, NULL, NULL, 1000, 270, 1270, NULL, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (11, 'B-1', 2, 1, '2024.03.01', '2024.03.01', '2024.03.09', 1, NULL, NULL, NULL, 1000, 270, 1270, NULL, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (12, 'B-2', 2, 1, '2024.03.01', '2024.03.01', '2024.03.09', 1, NULL, NULL, NULL, 1000, 270, 1270, NULL, NULL, NULL, '-', 1, 1, '2024.03.01'),
 (13, 'B-3', 2, 1, '2024.03.01', '2024.03.01', '2024.03.09', 1, NULL, NULL, NULL, 1000, 270, 1270, NULL, NULL, NULL, '-', 1, 1, '2024.03.01')
GO
INSERT INTO SZTETEL (SztetelID, SzamlaID, Tipus, CikkID, SzolgID, AfaID, Afakulcs, EgysegAr, DevizaAr, Mennyiseg, Egyeb) VALUES
 (1, 1, 'C', 1, NULL, 1, 27, 1000, NULL, 2, NULL),
 (2, 1, 'S', NULL, 1, 1, 27, 5000, NULL, 3, NULL),
 (3, 1, 'C', 2, NULL, 2, 5, 2000, NULL, 1, NULL),
 (4, 1, NULL, NULL, NULL, 3, 0, 3000, NULL, 1, 'Könyv' + CHAR(13) + CHAR(10) + 'kötet' + CHAR(13) + CHAR(10) + '4901 99'),
 (5, 2, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL),
 (6, 2, 'C', 2, NULL, 2, 5, 1000, NULL, 1, NULL),
 (7, 3, 'S', NULL, 1, 1, 27, 30708.66, 100, 1, NULL),
 (8, 4, 'C', 1, NULL, 1, 27, 1000, NULL, -1, NULL),
 (9, 5, 'C', 1, NULL, 1, 27, 1000, NULL, -2, NULL),
 (10, 6, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL),
 (11, 7, 'S', NULL, 1, 4, 0, 1000, NULL, 1, NULL),
 (12, 8, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL),
 (13, 9, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL),
 (14, 10, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL),
 (15, 11, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL),
 (16, 12, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL),
 (17, 13, 'C', 1, NULL, 1, 27, 1000, NULL, 1, NULL)
GO
INSERT INTO ONLINEST (SzamlaID, OnSzlaStat) SELECT SzamlaID, 'K' FROM SZAMLAK
GO
-- Naplózott mezők: a 2. vevő neve 2024.02.15-én 'Régi Név Kft.'-ről, az 1. mértékegység neve
-- 2024.01.10-én 'darab'-ról változott.
INSERT INTO MLT (Sltid, Tablaid, Tablanev, Mezonev) VALUES (375, 59, 'BIZSOR', 'SztetelID'), (401, 12, 'VEVO', 'VevoNev'), (402, 13, 'MEE', 'MeNev')
GO
INSERT INTO HISTORY (HistID, Tablaid, Rekordid, Esemeny, Sikertelen, CreTime) VALUES (1, 12, 2, 'J', 0, '2024.02.15 10:00:00'), (2, 13, 1, 'J', 0, '2024.01.10 10:00:00')
GO
INSERT INTO HISTORYS (HistID, MltID, RegiTartal) VALUES (1, 401, 'Régi Név Kft.'), (2, 402, 'darab')
