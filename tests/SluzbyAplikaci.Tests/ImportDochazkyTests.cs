/*
 * Checks the attendance import end to end against two databases. Each test empties the source
 * tables in Ipo, the stored days and evaluations in HrlGlobal, and the log. It then seeds
 * agreements, shifts or already stored days through the insert helpers, runs Sluzba.ImportDochazky
 * once or twice, and reads DPC_Odpracovano, DPC_Zamestnanec or the log back. All dates are derived
 * from today, so the window of imported days and every period boundary move with the run date, and
 * the expected values are computed the same way. Failure tests expect a logged message and
 * untouched tables rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SluzbyAplikaci.Tests
{
    public class ImportDochazkyTests
    {
        /// <summary>
        /// The log file that the service writes to; tests clear it before a run and search its text
        /// afterwards.
        /// </summary>
        private const string Log = @"c:\winServices\ImportDochazkyTalberel\ImportTalberel.txt";
        /// <summary>
        /// Midnight of the current day; the month boundaries below are derived from it.
        /// </summary>
        private static readonly DateTime Dnes = DateTime.Now.Date;
        // First day of this month, of the previous month, and the last day of the previous month.
        private static readonly DateTime PrvniDen = new DateTime(Dnes.Year, Dnes.Month, 1);
        private static readonly DateTime PrvniDenMinule = PrvniDen.AddMonths(-1);
        private static readonly DateTime PosledniDenMinule = PrvniDen.AddDays(-1);

        /// <summary>
        /// Resets both databases and the log so that each test starts from the same empty state,
        /// which the insert helpers rely on.
        /// </summary>
        private static void Vyprazdnit()
        {
            Databaze.Vyprazdnit(Databaze.Ipo, "dbo.iporef", "dbo.ipostr", "dbo.ipodensmen");
            Databaze.Vyprazdnit(Databaze.HrlGlobal, "DPC_Odpracovano", "DPC_Zamestnanec");
            Databaze.VycistitLog(Log);
        }

        /// <summary>
        /// Writes an already imported day straight into DPC_Odpracovano, bypassing the import. The
        /// minutes count as hours in the evaluation, so 240 minutes appear as 4 h in the
        /// assertions. Every row gets centre S10 and model 213, and platnostDo may be null, which
        /// the read error test uses.
        /// </summary>
        private static void Ulozeno(string osCislo, DateTime platnostOd, DateTime? platnostDo, DateTime den, int minuty)
        {
            Databaze.Proved(Databaze.HrlGlobal, "INSERT INTO DPC_Odpracovano (osCislo, prijmeni, jmeno, platnostOd, platnostDo, stredisko, den, odpracovano, modelDoby) VALUES (@p0, 'Příjmení', 'Jméno', @p1, @p2, 'S10', @p3, @p4, 213)",
                osCislo, platnostOd, platnostDo, den, minuty);
        }

        /// <summary>
        /// Adds a source agreement. ixsRef ties it to the shifts of Smena, oc becomes osCislo, and
        /// a null platnost_do marks it as open-ended. ixs_str 10 points at the centre row that the
        /// first test inserts into dbo.ipostr.
        /// </summary>
        private static void Dohoda(int ixsRef, string oc, DateTime platnostOd, DateTime? platnostDo)
        {
            Databaze.Proved(Databaze.Ipo, "INSERT INTO dbo.iporef (ixs_ref, oc, prijmeni, jmeno, platnost_od, platnost_do, ixs_str) VALUES (@p0, @p1, 'Příjmení', 'Jméno', @p2, @p3, 10)",
                ixsRef, oc, platnostOd, platnostDo);
        }

        /// <summary>
        /// Adds one shift day for agreement ixsRef. The model decides whether the import takes the
        /// day over: the first test expects 213 and 214 to be taken and 100 to be left out.
        /// </summary>
        private static void Smena(int ixsRef, DateTime den, int minuty, int model)
        {
            Databaze.Proved(Databaze.Ipo, "INSERT INTO dbo.ipodensmen (ixs_ref, den, odprac, model) VALUES (@p0, @p1, @p2, @p3)", ixsRef, den, minuty, model);
        }

        /// <summary>osCislo, start, end, prumer, celkem, zbyvajici, typUpozorneni, pocetPosunuti, komentar of each evaluated record.</summary>
        private static List<object[]> Vyhodnoceno()
        {
            // Sorted by osCislo and period start, so a person's periods come in time order and
            // tests can index the rows directly.
            return Databaze.Nacti(Databaze.HrlGlobal, "SELECT osCislo, zacatekZuctovacihoObdobi, konecZuctovacihoObdobi, prumer, celkemOdpracovanoHodin, zbyvajiciPocetHodin, typUpozorneni, pocetPosunuti, komentar FROM DPC_Zamestnanec ORDER BY osCislo, zacatekZuctovacihoObdobi");
        }

        /// <summary>
        /// Compares the first seven columns of a Vyhodnoceno row. The average is rounded to two
        /// decimals and the hour totals to one, so a derived limit such as 301 * 20 / 7 - celkem
        /// needs no exact floating-point match. pocetPosunuti and komentar are checked separately
        /// where a test needs them.
        /// </summary>
        private static void Zaznam(object[] radek, string osCislo, DateTime zacatek, DateTime konec, double prumer, double celkem, double zbyva, int uroven)
        {
            Assert.Equal(osCislo, radek[0]);
            Assert.Equal(zacatek, radek[1]);
            Assert.Equal(konec, radek[2]);
            Assert.Equal(prumer, (double)radek[3], 2);
            Assert.Equal(celkem, (double)radek[4], 1);
            Assert.Equal(zbyva, (double)radek[5], 1);
            Assert.Equal(uroven, radek[6]);
        }

        /// <summary>
        /// Counts the rows of a HrlGlobal table by reading its osCislo column.
        /// </summary>
        private static int Pocet(string tabulka)
        {
            return Databaze.Nacti(Databaze.HrlGlobal, "SELECT osCislo FROM " + tabulka).Count;
        }

        [Fact]
        public void PrevezmeDnyZDochazkyAVyhodnotiObdobi()
        {
            Vyprazdnit();
            // odA..doA spans 301 days counting both ends, which is exactly 43 weeks. otevrena is
            // the end date the test expects to be stored for an agreement without platnost_do.
            DateTime odA = PrvniDen.AddDays(-100), doA = PrvniDen.AddDays(200), odB = PrvniDen.AddDays(-30), otevrena = new DateTime(9999, 12, 31);
            // The centre text carries a trailing space; the stredisko assertion below expects S10,
            // so the import must trim it.
            Databaze.Proved(Databaze.Ipo, "INSERT INTO dbo.ipostr (ixs_str, str_text, ixs_strparent, haschildren) VALUES (10, 'S10 ', NULL, 0)");
            Dohoda(1, "A1", odA, doA);
            Dohoda(2, "B1", odB, null);
            Dohoda(3, "C1", odA, doA);
            // A works 240 minutes on every day of the window, B once, C only under another model.
            int dnyOkna = (Dnes.AddDays(-1) - PosledniDenMinule).Days + 1;
            for (int i = 0; i < dnyOkna; i++)
                Smena(1, PosledniDenMinule.AddDays(i), 240, 213 + i % 2);
            Smena(2, PosledniDenMinule, 120, 214);
            // C's only shift has model 100, so no day of C reaches DPC_Odpracovano and C gets no
            // evaluation.
            Smena(3, PosledniDenMinule, 480, 100);
            // History before the window, a stored day whose hours changed and one no longer in the source.
            for (int i = 1; i <= 9; i++)
                Ulozeno("A1", odA, doA, PosledniDenMinule.AddDays(-i), 240);
            // B's stored rows already carry otevrena, which matches what the import writes for its
            // null platnost_do.
            Ulozeno("B1", odB, otevrena, PosledniDenMinule.AddDays(-1), 120);
            Ulozeno("B1", odB, otevrena, PosledniDenMinule.AddDays(-2), 120);
            // A's stored 200 minutes on PosledniDenMinule must be replaced by the source's 240.
            // D1, which is absent from the source, must disappear from the window.
            Ulozeno("A1", odA, doA, PosledniDenMinule, 200);
            Ulozeno("D1", odA, doA, PosledniDenMinule, 100);

            ImportOpravneniTalberel.Sluzba.ImportDochazky();

            // Reads back only the window; the older history rows are left out here and show up
            // again in the totals below.
            var okno = Databaze.Nacti(Databaze.HrlGlobal, "SELECT osCislo, den, odpracovano, platnostDo, stredisko FROM DPC_Odpracovano WHERE den >= @p0 ORDER BY osCislo, den", PosledniDenMinule);
            var ocekavano = Enumerable.Range(0, dnyOkna).Select(i => "A1|" + PosledniDenMinule.AddDays(i).ToShortDateString() + "|240|" + doA.ToShortDateString())
                .Concat(new[] { "B1|" + PosledniDenMinule.ToShortDateString() + "|120|" + otevrena.ToShortDateString() });
            // The exact sequence proves four things: every window day of A is at 240 minutes, B
            // has its single day with the open end date, C and D1 have no rows, and the changed
            // day has no duplicate.
            Assert.Equal(ocekavano, okno.Select(r => r[0] + "|" + ((DateTime)r[1]).ToShortDateString() + "|" + r[2] + "|" + ((DateTime)r[3]).ToShortDateString()));
            Assert.All(okno, r => Assert.Equal("S10", r[4]));

            // A: one period (agreement of 301 days), 9 + dnyOkna days of 4 h, so a weekly average of 28 h.
            // B: open-ended, first 364-day period, 3 days of 2 h, so a daily average.
            double celkemA = (9 + dnyOkna) * 4;
            var vysledek = Vyhodnoceno();
            // Only A1 and B1 are evaluated, because C1 has no imported day and D1's only day is
            // gone.
            Assert.Equal(2, vysledek.Count);
            // A's remaining hours are 20 h a week over 43 weeks, which is 860, minus celkemA. A
            // weekly average of 28 h expects level 3.
            Zaznam(vysledek[0], "A1", odA, doA, 28, celkemA, Math.Round(301 * 20 / 7.0 - celkemA, 1), 3);
            // B's limit is 52 weeks of 20 h, which is 1040, minus the 6 h worked. A daily average
            // of 2 h expects level 1.
            Zaznam(vysledek[1], "B1", odB, odB.AddDays(363), 2, 6, 1040 - 6, 1);

            int odpracovano = Pocet("DPC_Odpracovano");
            // A second run over the same data must neither duplicate days nor add evaluations.
            ImportOpravneniTalberel.Sluzba.ImportDochazky();
            Assert.Equal(odpracovano, Pocet("DPC_Odpracovano"));
            Assert.Equal(2, Pocet("DPC_Zamestnanec"));
        }

        [Fact]
        public void UrovneUpozorneniPodleDennihoATydennihoPrumeru()
        {
            Vyprazdnit();
            // od..do is again 301 days, so every limit is 860 h. Every stored day lies before the
            // window, where the import keeps history as it is.
            DateTime od = PrvniDen.AddDays(-100), @do = PrvniDen.AddDays(200);
            var dohody = new Dictionary<string, int[]>()
            {
                { "R1", new[] { 150, 150, 150, 150, 150, 150, 150 } },  // 17.5 h a week
                { "R2", new[] { 163, 163, 163, 163, 163, 163, 162 } },  // 19 h a week
                { "R3", new[] { 171, 171, 171, 171, 171, 171, 174 } },  // 20 h a week
                { "R4", new[] { 180, 180, 180 } },                      // 3 h a day
                { "R5", new[] { 120, 180 } },                           // 2.5 h a day
            };
            foreach (var dohoda in dohody)
                for (int i = 0; i < dohoda.Value.Length; i++)
                    Ulozeno(dohoda.Key, od, @do, PosledniDenMinule.AddDays(-1 - i), dohoda.Value[i]);

            ImportOpravneniTalberel.Sluzba.ImportDochazky();

            var vysledek = Vyhodnoceno().ToDictionary(r => (string)r[0]);
            // Seven days expect a weekly average: 1050 minutes is 17.5 h at level 1, while 1140
            // and 1200 minutes (19 h and 20 h) both give level 2.
            Zaznam(vysledek["R1"], "R1", od, @do, 17.5, 17.5, 860 - 17.5, 1);
            Zaznam(vysledek["R2"], "R2", od, @do, 19, 19, 860 - 19, 2);
            Zaznam(vysledek["R3"], "R3", od, @do, 20, 20, 860 - 20, 2);
            // Two or three days expect a daily average: 3 h a day gives level 3 and 2.5 h gives
            // level 1.
            Zaznam(vysledek["R4"], "R4", od, @do, 3, 9, 860 - 9, 3);
            Zaznam(vysledek["R5"], "R5", od, @do, 2.5, 5, 860 - 5, 1);
        }

        [Fact]
        public void UkonceneObdobiDostaneVlastniZaznamSUrovni4Nebo5()
        {
            Vyprazdnit();
            // The second period starts 10 days after the first day of the previous month.
            DateTime noveObdobi = PrvniDenMinule.AddDays(10), od = noveObdobi.AddDays(-364), @do = PrvniDen.AddDays(400);
            Ulozeno("Z4", od, @do, noveObdobi.AddDays(-1), 60);
            Ulozeno("Z4", od, @do, noveObdobi.AddDays(-2), 60);
            // Ten days of 6300 minutes, 105 h each, make 1050 h in total. That is 735 h a week on
            // average (1050 / 10 * 7) and 10 h over the 1040 limit.
            for (int i = 1; i <= 10; i++)
                Ulozeno("Z5", od, @do, noveObdobi.AddDays(-i), 6300);
            // ZP's second period starts on the first day of the previous month.
            Ulozeno("ZP", PrvniDenMinule.AddDays(-364), @do, PrvniDenMinule.AddDays(-1), 60);

            ImportOpravneniTalberel.Sluzba.ImportDochazky();

            var vysledek = Vyhodnoceno();
            Assert.Equal(6, vysledek.Count);
            // Z4's ended period stays under its limit and expects level 4, while Z5's goes over
            // and expects level 5. Each successor period starts empty, with the full 1040 h and
            // level 1.
            Zaznam(vysledek[0], "Z4", od, noveObdobi.AddDays(-1), 1, 2, 1040 - 2, 4);
            Zaznam(vysledek[1], "Z4", noveObdobi, noveObdobi.AddDays(363), 0, 0, 1040, 1);
            Zaznam(vysledek[2], "Z5", od, noveObdobi.AddDays(-1), 735, 1050, -10, 5);
            Zaznam(vysledek[3], "Z5", noveObdobi, noveObdobi.AddDays(363), 0, 0, 1040, 1);
            // ZP's boundary falls exactly on PrvniDenMinule and still yields both records.
            Zaznam(vysledek[4], "ZP", PrvniDenMinule.AddDays(-364), PrvniDenMinule.AddDays(-1), 1, 1, 1040 - 1, 4);
            Zaznam(vysledek[5], "ZP", PrvniDenMinule, PrvniDenMinule.AddDays(363), 0, 0, 1040, 1);
            // Columns 7 and 8: the ended period keeps pocetPosunuti 0 and gets the comment, while
            // the new period counts one shift and has a null comment.
            Assert.Equal(new object[] { 0, "Ukončené zúčtovací období", 1, DBNull.Value }, new[] { vysledek[0][7], vysledek[0][8], vysledek[1][7], vysledek[1][8] });
        }

        [Fact]
        public void ObdobiSeNeposouvaZaKonecDohody()
        {
            Vyprazdnit();
            // The agreement ended on the first day of the previous month; a third period would start 10 days later.
            DateTime od = PrvniDenMinule.AddDays(10 - 728);
            // The single day, PrvniDenMinule - 300 = od + 418, falls in the second period.
            Ulozeno("K1", od, PrvniDenMinule, PrvniDenMinule.AddDays(-300), 60);

            ImportOpravneniTalberel.Sluzba.ImportDochazky();

            var vysledek = Vyhodnoceno();
            Assert.Single(vysledek);
            // The second period is cut at the agreement end: od + 364 to od + 718 is 355 days.
            // That gives a limit of 355 * 20 / 7, about 1014.3 h, minus the 1 h worked, at level
            // 1.
            Zaznam(vysledek[0], "K1", od.AddDays(364), PrvniDenMinule, 1, 1, Math.Round(355 * 20 / 7.0 - 1, 1), 1);
        }

        [Fact]
        public void ChybaCteniPriVyhodnoceniSeZapiseANicNezapise()
        {
            Vyprazdnit();
            DateTime od = PrvniDen.AddDays(-100), @do = PrvniDen.AddDays(200);
            // The day without an end date can't be read, so the days after it would be left out.
            Ulozeno("N1", od, @do, PosledniDenMinule.AddDays(-30), 60);
            Ulozeno("N1", od, null, PosledniDenMinule.AddDays(-20), 60);
            Ulozeno("N1", od, @do, PosledniDenMinule.AddDays(-10), 60);

            // The source tables are empty, so the run reaches the evaluation with only these
            // stored days.
            ImportOpravneniTalberel.Sluzba.ImportDochazky();

            // The failure leaves no partial evaluation: not even the rows read before the bad one
            // are written.
            Assert.Equal(0, Pocet("DPC_Zamestnanec"));
            Assert.Contains("Chyba ve vypoctu prumeru", Databaze.PrectiLog(Log));

            // Without DPC_Zamestnanec the agreements themselves can't be read.
            Databaze.Proved(Databaze.HrlGlobal, "DELETE FROM DPC_Odpracovano WHERE platnostDo IS NULL");
            // The log is cleared so the next assertion can only match a message from this run.
            Databaze.VycistitLog(Log);
            Databaze.BezTabulky(Databaze.HrlGlobal, "DPC_Zamestnanec", ImportOpravneniTalberel.Sluzba.ImportDochazky);

            Assert.Contains("Chyba ve vypoctu prumeru", Databaze.PrectiLog(Log));
        }

        [Fact]
        public void ChybaDotazuDochazkySeZapiseAnicNezmeni()
        {
            Vyprazdnit();
            DateTime od = PrvniDen.AddDays(-100), @do = PrvniDen.AddDays(200);
            // A stored day inside the window; the failed source read must leave it in place rather
            // than treat it as missing from the source.
            Ulozeno("A1", od, @do, PosledniDenMinule, 240);
            // dbo.iporef is unavailable during this run.
            Databaze.BezTabulky(Databaze.Ipo, "dbo.iporef", ImportOpravneniTalberel.Sluzba.ImportDochazky);

            Assert.Contains("Chyba v naceteni z TALBEREL", Databaze.PrectiLog(Log));
            // Nothing is deleted and nothing is evaluated, so the run stops at the source read.
            Assert.Equal(1, Pocet("DPC_Odpracovano"));
            Assert.Equal(0, Pocet("DPC_Zamestnanec"));
        }
    }
}
