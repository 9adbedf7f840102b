-- Stand-in for the tables of the attendance system's SQL Server database ipo (another system's),
-- only the columns that the two imports read. Its tables live in schema dbo, which is on the
-- database's search path, so both dbo.iporef and ipostr name them.
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo;

CREATE TABLE IF NOT EXISTS ipostr (
    ixs_str integer PRIMARY KEY,
    str_text text,
    ixs_strparent integer,
    haschildren integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Pristupna_strediska (
    NT_uzivatel text,
    prijmeni text,
    jmeno text,
    str_text text,
    ixs_str integer
);

CREATE TABLE IF NOT EXISTS Pristupne_osoby (
    NT_uzivatel text,
    prijmeni text,
    jmeno text,
    str_text text,
    oc text,
    jmeno_P text,
    prijmeni_P text
);

CREATE TABLE IF NOT EXISTS iporef (
    ixs_ref integer PRIMARY KEY,
    oc text,
    prijmeni text,
    jmeno text,
    platnost_od date,
    platnost_do date,
    ixs_str integer
);

CREATE TABLE IF NOT EXISTS ipodensmen (
    ixs_ref integer,
    den date,
    odprac integer,
    model integer
);
