-- Tesztadatok: a cég a NAV helyettesítő (stubs/nav/users.json) első technikai felhasználójának
-- teszt azonosítóival, úgy titkosítva, ahogy a program tárolja (MyUtility.JelszoKiKodol párja),
-- a számlázó program, a közterület típusok.
INSERT INTO CEG (CegID, Cegkod, cegnev, Adoszam, Irsz, Varos, KozterNev, Hazszam, Utca, Jovedeki, KoztertpID, Aktdatum,
 OtSzlaTnev, OtSzlaPass, OtSzlaKey, OtSzlaCky)
VALUES (1, 'MINTA', 'Minta Szolgáltató Kft.', '12345676-2-41', '1111', 'Budapest', 'Minta', '1.', 'Minta utca 1.', '', 1, '2024.01.01',
 CONVERT(varchar(200), 0xB97595AFE2B2388BA581735F01307211), CONVERT(varchar(200), 0x64D066F09FFD8458843DFD135462B0C9),
 CONVERT(varchar(200), 0x71F4BDCB28F4067294123A8328C81E92C7B9B772B21126496A0D303026FACA944E806B8BEFFE729B),
 CONVERT(varchar(200), 0x0D99F2B99BC891CE6E92BEFEF4A990A51BB6869F41662F90))
GO
INSERT INTO PROGRAMS (PrgID, PrgName, Prgtitle, PrgVersion) VALUES (1, 'OnlineSzamla', 'Számlázó', '1.4.2.7')
GO
INSERT INTO KOZTERTP (KoztertpID, KoztertpNv) VALUES (1, 'utca')
GO
INSERT INTO KOZTERTP (KoztertpID, KoztertpNv) VALUES (2, 'tér')
GO
