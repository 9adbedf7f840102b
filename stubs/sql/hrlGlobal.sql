-- Stand-in for the tables of the SQL Server database hrlGlobal (another system's), only the
-- columns that the permissions import and the attendance import read and write.
CREATE TABLE IF NOT EXISTS Uzivatel (
    ntUser text NOT NULL,
    jmeno text,
    prijmeni text,
    oddeleni text,
    kst text,
    email text,
    posilatEmail boolean DEFAULT false
);

CREATE TABLE IF NOT EXISTS UzivatelPrirazenaPolozka (
    ntUser text,
    prijmeni text,
    jmeno text,
    stredisko text,
    osCisloP text,
    prijmeniP text,
    jmenoP text,
    idStrediskaP text,
    strediskoP text,
    typUzivatel boolean NOT NULL
);

CREATE TABLE IF NOT EXISTS DPC_Odpracovano (
    osCislo text NOT NULL,
    prijmeni text,
    jmeno text,
    platnostOd date NOT NULL,
    platnostDo date,
    stredisko text,
    den date NOT NULL,
    odpracovano integer NOT NULL,
    modelDoby integer NOT NULL
);

CREATE TABLE IF NOT EXISTS DPC_Zamestnanec (
    osCislo text NOT NULL,
    prijmeni text,
    jmeno text,
    model text,
    stredisko text,
    platnostOd date,
    platnostDo date,
    prumer float,
    zacatekZuctovacihoObdobi date,
    konecZuctovacihoObdobi date,
    zbyvajiciPocetHodin float,
    pocetPosunuti integer,
    komentar text,
    typUpozorneni integer,
    celkemOdpracovanoHodin float
);
