/*
 * Checks the advert check. Pripravit rebuilds five adverts and their employees in ETrainingQ, then
 * Sluzba.KontrolaInzeratu runs. The tests read which adverts are marked ukonceno, which employees
 * lost idZapujcenehoUseku, and what the log holds.
 */
using System;
using System.Linq;
using Xunit;

namespace SluzbyAplikaci.Tests
{
    public class KontrolaInzeratuTests
    {
        private const string Log = @"c:\winServices\Problem_sluzba\Alsadex.txt";

        private static void Pripravit()
        {
            DateTime dnes = DateTime.Now.Date;
            Databaze.Vyprazdnit(Databaze.ETrainingQ, "Inzerat_Inzerat", "Matice_Zamestnanec");
            // As the expectations show, status 1 adverts end once datumOd has passed and status 2
            // adverts once datumDo has passed. Adverts 2 and 4 fall exactly on today and stay
            // open, and advert 5 has no employee.
            string vlozit = "INSERT INTO Inzerat_Inzerat (id, datumOd, datumDo, status, idZam, ukonceno) VALUES (@p0, @p1, @p2, @p3, @p4, 0)";
            Databaze.Proved(Databaze.ETrainingQ, vlozit, 1, dnes.AddDays(-1), dnes.AddDays(30), 1, 10);
            Databaze.Proved(Databaze.ETrainingQ, vlozit, 2, dnes, dnes.AddDays(30), 1, 11);
            Databaze.Proved(Databaze.ETrainingQ, vlozit, 3, dnes.AddDays(-30), dnes.AddDays(-1), 2, 12);
            Databaze.Proved(Databaze.ETrainingQ, vlozit, 4, dnes.AddDays(-30), dnes, 2, 13);
            Databaze.Proved(Databaze.ETrainingQ, vlozit, 5, dnes.AddDays(-30), dnes.AddDays(-2), 2, null);
            // Every employee starts with a non-null idZapujcenehoUseku, so a release shows up as
            // NULL.
            foreach (int id in new[] { 10, 11, 12, 13 })
                Databaze.Proved(Databaze.ETrainingQ, "INSERT INTO Matice_Zamestnanec (id, idZapujcenehoUseku) VALUES (@p0, 7)", id);
        }

        private static int[] Ukoncene()
        {
            return Databaze.Nacti(Databaze.ETrainingQ, "SELECT id FROM Inzerat_Inzerat WHERE ukonceno = 1 ORDER BY id").Select(r => Convert.ToInt32(r[0])).ToArray();
        }

        [Fact]
        public void UkonciProsleInzeratyAUvolniZamestnance()
        {
            Pripravit();

            ALSADEX.Sluzba.KontrolaInzeratu();

            Assert.Equal(new[] { 1, 3, 5 }, Ukoncene());
            int[] uvolneni = Databaze.Nacti(Databaze.ETrainingQ, "SELECT id FROM Matice_Zamestnanec WHERE idZapujcenehoUseku IS NULL ORDER BY id").Select(r => Convert.ToInt32(r[0])).ToArray();
            // Only employee 12 is released: advert 1 has status 1 and advert 5 has no employee.
            Assert.Equal(new[] { 12 }, uvolneni);
        }

        [Fact]
        public void ChybaUvolneniZamestnanceSeZapiseDoLoguAInzeratyZustanouUkoncene()
        {
            Pripravit();
            Databaze.VycistitLog(Log);
            // Matice_Zamestnanec is unavailable during the run, so releasing employees fails.
            Databaze.BezTabulky(Databaze.ETrainingQ, "Matice_Zamestnanec", ALSADEX.Sluzba.KontrolaInzeratu);

            // The adverts stay ended even though the release failed.
            Assert.Equal(new[] { 1, 3, 5 }, Ukoncene());
            string log = Databaze.PrectiLog(Log);
            Assert.Contains("Chyba při updatu Zaměstnance", log);
            // The logged message also names the table, in lower case.
            Assert.Contains("matice_zamestnanec", log);
        }
    }
}
