-- Tesztadatok: a cég (NAV azonosítóit a tesztek írják be paraméterként, titkosítva), a
-- számlázó program, a közterület típusok.
INSERT INTO CEG (CegID, Cegkod, cegnev, Adoszam, Irsz, Varos, KozterNev, Hazszam, Utca, Jovedeki, KoztertpID, Aktdatum)
VALUES (1, 'MINTA', 'Minta Szolgáltató Kft.', '12345676-2-41', '1111', 'Budapest', 'Minta', '1.', 'Minta utca 1.', '', 1, '2024.01.01')
GO
INSERT INTO PROGRAMS (PrgID, PrgName, Prgtitle, PrgVersion) VALUES (1, 'OnlineSzamla', 'Számlázó', '1.4.2.7')
GO
INSERT INTO KOZTERTP (KoztertpID, KoztertpNv) VALUES (1, 'utca')
GO
INSERT INTO KOZTERTP (KoztertpID, KoztertpNv) VALUES (2, 'tér')
GO
