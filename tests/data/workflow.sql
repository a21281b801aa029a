-- Tesztadatok a munkafolyamat klienshez (003): felhasználók (2-nek fényképe van, 4x4-es PNG),
-- a továbbításkor választható lista, két séma és az 1-es felhasználó egy nyitott lépése.
INSERT INTO SZEMELY (SZEMELYID, Nev, kep) VALUES (2, 'Kovács Anna', 0x89504e470d0a1a0a0000000d494844520000000400000004080200000026930929000000104944415478da6338a32408470cc47100aa530ff1921788e20000000049454e44ae426082)
GO
INSERT INTO USERS (UserID, UserNev, SZEMELYID) VALUES (1, 'Teszt Elek', NULL)
GO
INSERT INTO USERS (UserID, UserNev, SZEMELYID) VALUES (2, 'Kovács Anna', 2)
GO
INSERT INTO user2 (userID2, UserNev) VALUES (1, 'Teszt Elek')
GO
INSERT INTO user2 (userID2, UserNev) VALUES (2, 'Kovács Anna')
GO
INSERT INTO WFSEMAS (WFsemasID, Nev) VALUES (1, 'Szabadság igénylés')
GO
INSERT INTO WFSEMAS (WFsemasID, Nev) VALUES (2, 'Beszerzés')
GO
INSERT INTO WFFEJ (WFsemasID, Nev, CreUser) VALUES (2, 'Beszerzés', 1)
GO
INSERT INTO WFSOR (WFfejID, WFsemasID, CreUser, UserID) VALUES (1, 2, 1, 1)
GO
