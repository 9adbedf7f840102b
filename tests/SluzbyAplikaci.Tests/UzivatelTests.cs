/*
 * Checks in memory that building users from one person's assignments and calling Distinct yields
 * one user per distinct centre. The assembly attribute below also makes all tests run one at a
 * time.
 */
using System.Collections.Generic;
using System.Linq;
using SluzbyAplikaci.ImportOpravneniTalberel.Models;
using Xunit;

// The tests share the databases of the stand-ins: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SluzbyAplikaci.Tests
{
    public class UzivatelTests
    {
        private static UzivatelPrirazenaPolozka Polozka(string ntUser, string stredisko, string osCisloP)
        {
            // Only ntUser, stredisko and osCisloP vary; jmeno and prijmeni are fixed.
            return new UzivatelPrirazenaPolozka() { ntUser = ntUser, jmeno = "Jan", prijmeni = "Novák", stredisko = stredisko, osCisloP = osCisloP };
        }

        [Fact]
        public void DvePrirazeniJednohoUzivateleDajiJednohoJineStrediskoDruheho()
        {
            var seznamPridat = new List<UzivatelPrirazenaPolozka>()
            {
                Polozka("jnovak", "100", "1"),
                Polozka("jnovak", "100", "2"),
                Polozka("jnovak", "200", "3"),
            };

            // The same expression as in Sluzba.ImportOpravneni.
            List<Uzivatel> seznamUzivateluSePrirazenimi = seznamPridat.Select(d => new Uzivatel() { ntUser = d.ntUser, jmeno = d.jmeno, prijmeni = d.prijmeni, kst = d.stredisko }).Distinct().ToList();

            // Three items become two users, so Uzivatel must compare by value. With reference
            // equality, Distinct would keep all three and yield 100, 100, 200. osCisloP plays no
            // part because it is not copied.
            Assert.Equal(new[] { "100", "200" }, seznamUzivateluSePrirazenimi.Select(u => u.kst));
        }
    }
}
