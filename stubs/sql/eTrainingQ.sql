-- Stand-in for the tables of the SQL Server database eTrainingQ (another system's), only the
-- columns that the posting check reads and writes.
CREATE TABLE IF NOT EXISTS Inzerat_Inzerat (
    id integer PRIMARY KEY,
    datumOd date NOT NULL,
    datumDo date NOT NULL,
    status integer NOT NULL,
    idZam integer,
    ukonceno integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Matice_Zamestnanec (
    id integer PRIMARY KEY,
    idZapujcenehoUseku integer
);
