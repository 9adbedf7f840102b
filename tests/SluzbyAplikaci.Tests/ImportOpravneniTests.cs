/*
 * Checks the permission import. Each test empties the Ipo source tables (centre access, person
 * access and centres), HrlGlobal's assignments and users, and the log. It then seeds them and the
 * directory through Adresar, runs Sluzba.ImportOpravneni, and reads UzivatelPrirazenaPolozka,
 * Uzivatel or the log back. The import brings the stored assignments in line with the source and
 * keeps the user table in step with them, taking the department and mail of new users from the
 * directory. Failure tests expect the stored tables to stay as they were and the log to carry a
 * message.
 */
using System;
using System.Linq;
using Xunit;

namespace SluzbyAplikaci.Tests
{
    public class ImportOpravneniTests
    {
        private const string Log = @"c:\winServices\ImportOpraveniTalberel\ImportTalberel.txt";

        private static void Vyprazdnit()
        {
            Databaze.Vyprazdnit(Databaze.Ipo, "dbo.Pristupna_strediska", "dbo.Pristupne_osoby", "dbo.ipostr");
            Databaze.Vyprazdnit(Databaze.HrlGlobal, "UzivatelPrirazenaPolozka", "Uzivatel");
            Databaze.VycistitLog(Log);
        }

        private static void PristupneStredisko(string ntUser, string prijmeni, string jmeno, string stredisko, int ixsStr, string kst)
        {
            // ON CONFLICT DO NOTHING lets two access rows share one centre id without a
            // duplicate-key failure. kst becomes the strediskoP of the assignment.
            Databaze.Proved(Databaze.Ipo, "INSERT INTO dbo.ipostr (ixs_str, str_text, ixs_strparent, haschildren) VALUES (@p0, @p1, NULL, 0) ON CONFLICT DO NOTHING", ixsStr, kst);
            Databaze.Proved(Databaze.Ipo, "INSERT INTO dbo.Pristupna_strediska (NT_uzivatel, prijmeni, jmeno, str_text, ixs_str) VALUES (@p0, @p1, @p2, @p3, @p4)", ntUser, prijmeni, jmeno, stredisko, ixsStr);
        }

        /// <summary>
        /// Stores an assignment directly. As the expected rows show, typUzivatel false marks a
        /// centre assignment with osCisloP "-", and true marks a person assignment with
        /// idStrediskaP "-".
        /// </summary>
        private static void UlozenaPolozka(string ntUser, string prijmeni, string stredisko, string osCisloP, string idStrediskaP, string strediskoP, bool typUzivatel)
        {
            Databaze.Proved(Databaze.HrlGlobal, "INSERT INTO UzivatelPrirazenaPolozka (ntUser, prijmeni, jmeno, stredisko, osCisloP, idStrediskaP, strediskoP, typUzivatel) VALUES (@p0, @p1, 'X', @p2, @p3, @p4, @p5, @p6)",
                ntUser, prijmeni, stredisko, osCisloP, idStrediskaP, strediskoP, typUzivatel);
        }

        private static void UlozenyUzivatel(string ntUser, string kst, string oddeleni)
        {
            // Stored users get an old-domain address and posilatEmail true, so the tests can tell
            // kept values from those taken from the directory.
            Databaze.Proved(Databaze.HrlGlobal, "INSERT INTO Uzivatel (ntUser, jmeno, prijmeni, oddeleni, kst, email, posilatEmail) VALUES (@p0, 'X', 'Y', @p1, @p2, @p3, @p4)",
                ntUser, oddeleni, kst, ntUser + "@stary.example", true);
        }

        private static object[] Uzivatel(string ntUser)
        {
            // Returns null when the user has no row; SingleOrDefault throws if ntUser occurs
            // twice.
            return Databaze.Nacti(Databaze.HrlGlobal, "SELECT kst, oddeleni, email, posilatEmail FROM Uzivatel WHERE ntUser = @p0", ntUser).SingleOrDefault();
        }

        [Fact]
        public void SrovnaPrirazeniAUzivateleSeSystememDochazky()
        {
            Vyprazdnit();
            PristupneStredisko("anovak", "Nováková", "Anna", "S1", 100, "KST100");
            PristupneStredisko("bnovy", "Nový", "Bohumil", "S2", 200, "KST200");
            // A person assignment: cpresun may see person 1234 in centre S3.
            Databaze.Proved(Databaze.Ipo, "INSERT INTO dbo.Pristupne_osoby (NT_uzivatel, prijmeni, jmeno, str_text, oc, jmeno_P, prijmeni_P) VALUES ('cpresun', 'Přesunutý', 'Cyril', 'S3', '1234', 'Petr', 'Podřízený')");
            // anovak's centre assignment already exists with a different surname; dodchod's person
            // assignment has no counterpart in the source.
            UlozenaPolozka("anovak", "Stará", "S1", "-", "100", "KST100", false);
            UlozenaPolozka("dodchod", "Odešlý", "S4", "5555", "-", null, true);
            UlozenyUzivatel("anovak", "S1", "Účtárna");
            UlozenyUzivatel("cpresun", "S9", "Staré");
            UlozenyUzivatel("dodchod", "S4", "Sklad");
            // Directory entries for the new user bnovy and the moved user cpresun.
            Adresar.Pridat("bnovy", "bnovy@corp.example", "Vývoj");
            Adresar.Pridat("cpresun", "cpresun@corp.example", "Nákup");

            ImportOpravneniTalberel.Sluzba.ImportOpravneni();

            var polozky = Databaze.Nacti(Databaze.HrlGlobal, "SELECT ntUser, osCisloP, idStrediskaP, strediskoP, typUzivatel, prijmeni, prijmeniP FROM UzivatelPrirazenaPolozka ORDER BY ntUser")
                .Select(r => string.Join("|", r)).ToArray();
            // anovak keeps the stored surname Stará, so a matching assignment is not rewritten.
            // bnovy's row is added, cpresun gets the person fields, and dodchod's row is gone.
            Assert.Equal(new[]
            {
                "anovak|-|100|KST100|False|Stará|",
                "bnovy|-|200|KST200|False|Nový|",
                "cpresun|1234|-||True|Přesunutý|Podřízený",
            }, polozky);
            // anovak is unchanged, and bnovy takes department and mail from the directory with
            // posilatEmail false. cpresun gets the new kst and department but keeps the stored
            // mail and flag, and dodchod, left with no assignment, is deleted.
            Assert.Equal(new object[] { "S1", "Účtárna", "anovak@stary.example", true }, Uzivatel("anovak"));
            Assert.Equal(new object[] { "S2", "Vývoj", "bnovy@corp.example", false }, Uzivatel("bnovy"));
            Assert.Equal(new object[] { "S3", "Nákup", "cpresun@stary.example", true }, Uzivatel("cpresun"));
            Assert.Null(Uzivatel("dodchod"));
            Assert.Contains("Aktualizace opravneni probehla v poradku", Databaze.PrectiLog(Log));
        }

        [Fact]
        public void NovyUzivatelMimoAdresarSeVloziSPrazdnymMailemAOddelenim()
        {
            Vyprazdnit();
            // Removes any directory entry so that the user is missing there.
            Adresar.Smazat("enikde");
            PristupneStredisko("enikde", "Nikde", "Eva", "S5", 500, "KST500");

            ImportOpravneniTalberel.Sluzba.ImportOpravneni();

            // Department and mail become empty strings rather than null.
            Assert.Equal(new object[] { "S5", "", "", false }, Uzivatel("enikde"));
        }

        [Fact]
        public void UzivatelSeZavorkouVeJmenuSeNajdeVAdresari()
        {
            Vyprazdnit();
            // The name contains parentheses; the expected row shows that the directory lookup
            // still matches it.
            Adresar.Pridat("fnovak(ext)", "fnovak.ext@corp.example", "Servis");
            PristupneStredisko("fnovak(ext)", "Nováková", "Františka", "S6", 600, "KST600");

            ImportOpravneniTalberel.Sluzba.ImportOpravneni();

            Assert.Equal(new object[] { "S6", "Servis", "fnovak.ext@corp.example", false }, Uzivatel("fnovak(ext)"));
        }

        [Fact]
        public void NecitelnyUzivatelZastaviSrovnaniUzivatelu()
        {
            Vyprazdnit();
            PristupneStredisko("anovak", "Nováková", "Anna", "S1", 100, "KST100");
            // posilatEmail NULL can't be read as a bool.
            Databaze.Proved(Databaze.HrlGlobal, "INSERT INTO Uzivatel (ntUser, jmeno, prijmeni, oddeleni, kst, email, posilatEmail) VALUES ('anovak', 'Anna', 'Nováková', 'Účtárna', 'S1', '', NULL)");

            ImportOpravneniTalberel.Sluzba.ImportOpravneni();

            // The stored row stays the only one, so the failure stops the comparison before any
            // user is inserted or deleted.
            Assert.Single(Databaze.Nacti(Databaze.HrlGlobal, "SELECT ntUser FROM Uzivatel"));
            Assert.Contains("Neznama chyba", Databaze.PrectiLog(Log));
        }

        [Fact]
        public void NecitelnyZdrojZastaviImportPredZapisem()
        {
            Vyprazdnit();
            PristupneStredisko("anovak", "Nováková", "Anna", "S1", 100, "KST100");
            UlozenaPolozka("dodchod", "Odešlý", "S4", "5555", "-", null, true);
            UlozenyUzivatel("dodchod", "S4", "Sklad");
            // dbo.Pristupne_osoby is unavailable during the run.
            Databaze.BezTabulky(Databaze.Ipo, "dbo.Pristupne_osoby", ImportOpravneniTalberel.Sluzba.ImportOpravneni);

            // dodchod's assignment and user survive although they are absent from the source, so
            // nothing is written after the failed read.
            Assert.Single(Databaze.Nacti(Databaze.HrlGlobal, "SELECT ntUser FROM UzivatelPrirazenaPolozka"));
            Assert.Equal("dodchod", Databaze.Nacti(Databaze.HrlGlobal, "SELECT ntUser FROM Uzivatel").Single()[0]);
            Assert.Contains("Neznama chyba", Databaze.PrectiLog(Log));
        }
    }
}
