/*
 * Synchronizes user assignments and users from the Talberel lists into stored lists. It also
 * imports attendance rows and derives settlement-period figures from them. Both public methods
 * load a source list and a stored list and pair items by key fields, removing each stored match.
 * Whatever stays in the stored list is deleted, and the unmatched source items are inserted. Each
 * database step runs only after the previous one reported success, and every outcome or caught
 * exception is appended as a dated line to a text log under c:\winServices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SluzbyAplikaci.ImportOpravneniTalberel.Models;
using System.DirectoryServices;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;

namespace SluzbyAplikaci.ImportOpravneniTalberel
{
    /// <summary>
    /// Holds no fields, so nothing is shared between calls; every call reloads all its lists from
    /// the data layer.
    /// </summary>
    class Sluzba
    {
        /// <summary>
        /// Runs in a fixed order: delete stale assignments, insert new ones, then reconcile users
        /// (update, delete, insert) and log success. The first failing step logs its own message
        /// and stops the rest, and nothing is returned, so the outcome is visible only in the log.
        /// </summary>
        public static void ImportOpravneni()
        {
            try
            {
                UzivatelPrirazenaPolozka existujiciPolozka;
                // Stored assignments; matched items are removed from it in the loop below, so
                // after the loop it holds only stored rows with no source counterpart.
                ObservableCollection<UzivatelPrirazenaPolozka> seznamCelkem = UzivatelPrirazenaPolozka.SelectPrirazenePolozkyUzivatelu();
                ObservableCollection<UzivatelPrirazenaPolozka> seznamSmazat = new ObservableCollection<UzivatelPrirazenaPolozka>();
                // Union drops source items only when the item type's Equals and GetHashCode treat
                // them as equal.
                ObservableCollection<UzivatelPrirazenaPolozka> seznamPridat = new ObservableCollection<UzivatelPrirazenaPolozka>(UzivatelPrirazenaPolozka.SelectPrirazenaStrediskaTalberel().Union(UzivatelPrirazenaPolozka.SelectPrirazeniUzivateleTalberel()));
                // One user entry per source assignment, with stredisko carried as kst; Distinct
                // merges them only as far as Uzivatel's equality allows, so a user with two
                // strediska can yield two entries.
                List<Uzivatel> seznamUzivateluSePrirazenimi = seznamPridat.Select(d => new Uzivatel() { ntUser = d.ntUser, jmeno = d.jmeno, prijmeni = d.prijmeni, kst = d.stredisko }).Distinct().ToList();
                ObservableCollection<Uzivatel> seznamUzivatelu = Uzivatel.SelectUzivatele();

                foreach (var item2 in seznamPridat)
                {
                    // Pairs on ntUser, osCisloP and idStrediskaP only; if two stored rows share
                    // that key, one match is removed per source item, so a stored duplicate can
                    // remain and be deleted.
                    existujiciPolozka = seznamCelkem.Where(d => d.ntUser == item2.ntUser && d.osCisloP == item2.osCisloP && d.idStrediskaP == item2.idStrediskaP).FirstOrDefault();

                    // A matched stored row is kept by taking it out of the deletion list; an
                    // unmatched source item goes to seznamSmazat, which is what VlozitPrirazeni
                    // later inserts.
                    if (existujiciPolozka != null)
                        seznamCelkem.Remove(existujiciPolozka);
                    else
                        seznamSmazat.Add(item2);
                }

                // The Count check short-circuits, so an empty list skips the database call and
                // counts as success; a false result skips every later step.
                if (seznamCelkem.Count == 0 || UzivatelPrirazenaPolozka.SmazatPrirazeni(seznamCelkem))
                {
                    // Distinct again relies on the item type's own equality to avoid inserting the
                    // same assignment twice.
                    if (seznamSmazat.Count == 0 || UzivatelPrirazenaPolozka.VlozitPrirazeni(seznamSmazat.Distinct().ToList()))
                    {
                        Uzivatel pomocnyUzivatel;
                        List<Uzivatel> SeznamUzivateluChybejiciVDB = new List<Uzivatel>();

                        // Each source user is checked against stored users, first by ntUser and
                        // kst together, then by ntUser alone; stored users never matched remain in
                        // seznamUzivatelu for deletion.
                        foreach (var item in seznamUzivateluSePrirazenimi)
                        {
                            // An exact match needs no change; removing it only protects that
                            // stored user from deletion.
                            pomocnyUzivatel = seznamUzivatelu.Where(d => d.ntUser == item.ntUser && d.kst == item.kst).FirstOrDefault();
                            if (pomocnyUzivatel != null)
                            {
                                seznamUzivatelu.Remove(pomocnyUzivatel);
                                continue;
                            }

                            // The Active Directory lookup runs only for users without an exact
                            // match; a null result means no department or e-mail is copied.
                            pomocnyUzivatel = seznamUzivatelu.Where(d => d.ntUser == item.ntUser).FirstOrDefault();
                            Uzivatel adUzivatel = ActiveDirectory.VyhledejMailPodleNT(item.ntUser);

                            // A stored user found under the same ntUser but a different kst is
                            // rewritten in place and protected from deletion. If the source holds
                            // the same ntUser with two strediska, the first claims this stored row
                            // and the second finds none and is inserted as new.
                            if (pomocnyUzivatel != null)
                            {
                                pomocnyUzivatel.kst = item.kst;
                                if (adUzivatel != null)
                                {
                                    pomocnyUzivatel.oddeleni = adUzivatel.oddeleni;
                                }
                                // The return value of UpdateUzivatele is not checked, so a failed
                                // update does not stop the run or reach the log.
                                Uzivatel.UpdateUzivatele(pomocnyUzivatel);
                                seznamUzivatelu.Remove(pomocnyUzivatel);
                                continue;
                            }
                            else
                            {
                                // A brand-new user takes e-mail and department from the directory
                                // when found, otherwise is inserted with only the fields taken
                                // from the assignment.
                                if (adUzivatel != null)
                                {
                                    item.email = adUzivatel.email;
                                    item.oddeleni = adUzivatel.oddeleni;
                                }
                                SeznamUzivateluChybejiciVDB.Add(item);
                            }
                        }

                        // What is left are stored users with no assignment in the source; they are
                        // deleted before the new users are inserted.
                        if (seznamUzivatelu.Count == 0 || Uzivatel.SmazatSeznamUzivatelu(seznamUzivatelu))
                        {
                            if (SeznamUzivateluChybejiciVDB.Count == 0 || Uzivatel.VlozitSeznamUzivatelu(SeznamUzivateluChybejiciVDB))
                            {
                                // Success path: the log line is written only when every delete and
                                // insert above reported success.
                                string folderPath = @"c:\winServices\ImportOpraveniTalberel";
                                if (!Directory.Exists(folderPath))
                                    Directory.CreateDirectory(folderPath);

                                // OpenOrCreate with a seek to the end appends to the file. The
                                // writer is flushed explicitly because it is never disposed, and
                                // its buffered text would otherwise be lost when the FileStream
                                // closes.
                                using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                                {
                                    StreamWriter m_Writer = new StreamWriter(fs);
                                    m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                                    m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                                    m_Writer.WriteLine("Aktualizace opravneni probehla v poradku");
                                    m_Writer.Flush();
                                }
                            }
                            else
                            {
                                // Same append pattern, recording that inserting the missing users
                                // failed after the deletions had already been done.
                                string folderPath = @"c:\winServices\ImportOpraveniTalberel";
                                if (!Directory.Exists(folderPath))
                                    Directory.CreateDirectory(folderPath);

                                using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                                {
                                    StreamWriter m_Writer = new StreamWriter(fs);
                                    m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                                    m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                                    m_Writer.WriteLine("Chyba vkladani novych uzivatelu");
                                    m_Writer.Flush();
                                }
                            }
                        }
                        else
                        {
                            // Logged when deleting users failed; no users were inserted in this
                            // run.
                            string folderPath = @"c:\winServices\ImportOpraveniTalberel";
                            if (!Directory.Exists(folderPath))
                                Directory.CreateDirectory(folderPath);

                            using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                            {
                                StreamWriter m_Writer = new StreamWriter(fs);
                                m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                                m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                                m_Writer.WriteLine("Chyba mazani uzivatelu");
                                m_Writer.Flush();
                            }
                        }
                    }
                    else
                    {
                        // Logged when inserting new assignments failed after stale assignments had
                        // already been deleted.
                        string folderPath = @"c:\winServices\ImportOpraveniTalberel";
                        if (!Directory.Exists(folderPath))
                            Directory.CreateDirectory(folderPath);

                        using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            StreamWriter m_Writer = new StreamWriter(fs);
                            m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                            m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                            m_Writer.WriteLine("Chyba prirazeni novych stredisek");
                            m_Writer.Flush();
                        }
                    }
                }
                else
                {
                    // Logged when deleting stale assignments failed; nothing else was changed.
                    string folderPath = @"c:\winServices\ImportOpraveniTalberel";
                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);

                    using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter m_Writer = new StreamWriter(fs);
                        m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                        m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                        m_Writer.WriteLine("Chyba mazani prirazenych stredisek");
                        m_Writer.Flush();
                    }
                }
            }
            catch
            {
                // Catches any exception from the loads, the directory lookups, the database calls
                // or the log writes above. If writing this log line throws, that exception leaves
                // the method.
                string folderPath = @"c:\winServices\ImportOpraveniTalberel";
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                {
                    StreamWriter m_Writer = new StreamWriter(fs);
                    m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                    m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                    m_Writer.WriteLine("Neznama chyba");
                    m_Writer.Flush();
                }
            }
        }

        /// <summary>
        /// Replaces stored attendance rows with the source rows by difference. It then recomputes
        /// period figures through NactiData and stores them with VlozitZamestnance. Unlike
        /// ImportOpravneni, a fully successful run writes no log line.
        /// </summary>
        public static void ImportDochazky()
        {
            try
            {
                // A null result is treated as a failed load, and no stored data is touched.
                var dane = OdpracovanoDPC.SelectDPCodpracovanoTALBEREL();

                if (dane == null)
                {
                    string folderPath = @"c:\winServices\ImportDochazkyTalberel";
                    if (!Directory.Exists(folderPath))
                        Directory.CreateDirectory(folderPath);

                    using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter m_Writer = new StreamWriter(fs);
                        m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                        m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                        m_Writer.WriteLine("Chyba v naceteni z TALBEREL");
                        m_Writer.Flush();
                    }
                }
                else
                {
                    // Stored rows are paired on all six fields, so a row whose worked time changed
                    // counts as one deletion plus one insertion.
                    var starases = OdpracovanoDPC.SelectDPCodpracovanoSQL();
                    var novezaznamy = new ObservableCollection<OdpracovanoDPC>();


                    foreach (var item in dane)
                    {
                        OdpracovanoDPC pomocnaPolozka = starases.Where(d => d.osCislo == item.osCislo && d.platnostOd == item.platnostOd && d.platnostDo == item.platnostDo && d.stredisko == item.stredisko && d.den == item.den && d.odpracovano == item.odpracovano).FirstOrDefault();
                        if (pomocnaPolozka != null)
                            starases.Remove(pomocnaPolozka);
                        else
                            novezaznamy.Add(item);
                    }

                    // Called even when starases is empty; only a true result lets the insert and
                    // the recalculation run.
                    if (OdpracovanoDPC.SmazatDataNaMigraci(starases) == true)
                    {
                        if (OdpracovanoDPC.VlozitTALBEREL(novezaznamy) == true)
                        {
                            //Upravení záznamů s ohledem na posuvné zúčtovací období
                            ObservableCollection<OdpracovanoDPC> DavkaZamDataVyhodnocena = NactiData();

                            // NactiData returns null whenever any exception occurs inside it, so
                            // one bad person aborts the whole recalculation.
                            if (DavkaZamDataVyhodnocena == null)
                            {
                                string folderPath = @"c:\winServices\ImportDochazkyTalberel";
                                if (!Directory.Exists(folderPath))
                                    Directory.CreateDirectory(folderPath);

                                using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                                {
                                    StreamWriter m_Writer = new StreamWriter(fs);
                                    m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                                    m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                                    m_Writer.WriteLine("Chyba ve vypoctu prumeru");
                                    m_Writer.Flush();
                                }
                            }
                            else
                            {
                                // Receives both the closed-period records and the current-period
                                // records built by NactiData.
                                if (OdpracovanoDPC.VlozitZamestnance(DavkaZamDataVyhodnocena) == false)
                                {
                                    string folderPath = @"c:\winServices\ImportDochazkyTalberel";
                                    if (!Directory.Exists(folderPath))
                                        Directory.CreateDirectory(folderPath);

                                    using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                                    {
                                        StreamWriter m_Writer = new StreamWriter(fs);
                                        m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                                        m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                                        m_Writer.WriteLine("Chyba pri updatu zamestnancu");
                                        m_Writer.Flush();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Logged when inserting new rows failed after the old rows had already
                            // been deleted.
                            string folderPath = @"c:\winServices\ImportDochazkyTalberel";
                            if (!Directory.Exists(folderPath))
                                Directory.CreateDirectory(folderPath);

                            using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                            {
                                StreamWriter m_Writer = new StreamWriter(fs);
                                m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                                m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                                m_Writer.WriteLine("Chyba vkladani novych dat");
                                m_Writer.Flush();
                            }
                        }
                    }
                    else
                    {
                        // Logged when deleting the unmatched stored rows failed; nothing was
                        // inserted.
                        string folderPath = @"c:\winServices\ImportDochazkyTalberel";
                        if (!Directory.Exists(folderPath))
                            Directory.CreateDirectory(folderPath);

                        using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            StreamWriter m_Writer = new StreamWriter(fs);
                            m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                            m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                            m_Writer.WriteLine("Chyba v mazani starych dat");
                            m_Writer.Flush();
                        }
                    }

                }
            }
            catch
            {
                // Catches any exception in the import, including a null stored list; a failure in
                // this log write itself escapes the method.
                string folderPath = @"c:\winServices\ImportDochazkyTalberel";
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                using (FileStream fs = new FileStream(folderPath + "\\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                {
                    StreamWriter m_Writer = new StreamWriter(fs);
                    m_Writer.BaseStream.Seek(0, SeekOrigin.End);
                    m_Writer.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");
                    m_Writer.WriteLine("Neznama chyba");
                    m_Writer.Flush();
                }
            }
        }

        /// <summary>
        /// For each person it rolls a 364-day settlement period forward from platnostOd up to the
        /// previous month. It adds a record for each period that ended recently and then evaluates
        /// the current period. Averages, remaining hours and a warning type are set on every record
        /// returned.
        /// </summary>
        private static ObservableCollection<OdpracovanoDPC> NactiData()
        {
            try
            {
                ObservableCollection<OdpracovanoDPC> MigraceDataVyhodnoceni = new ObservableCollection<OdpracovanoDPC>();
                // First day of the current month; AddDays(-1) gives the last day of the previous
                // month, and AddMonths(-1) the first day of the previous month.
                var dneskaniDatum = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

                var DavkaDatOdpracovana = OdpracovanoDPC.SelectDPCodpracovano();
                var DavkaDPCLide = OdpracovanoDPC.SelectDPCLide();

                foreach (var item in DavkaDPCLide)
                {
                    // Names and platnostDo come from the person's latest day row; a person with no
                    // rows gives null here, the access throws, and the method returns null.
                    var zamestnanec = DavkaDatOdpracovana.Where(d => d.osCislo == item.osCislo && d.platnostOd == item.platnostOd).OrderByDescending(d => d.den).FirstOrDefault();
                    item.prijmeni = zamestnanec.prijmeni;
                    item.jmeno = zamestnanec.jmeno;
                    item.platnostDo = zamestnanec.platnostDo;

                    // The period start always restarts at platnostOd and is rolled forward below,
                    // so the result does not depend on the value already loaded.
                    item.zacatekZuctovacihoObdobi = item.platnostOd;
                    // Entered only when the contract runs past its first 365-day window.
                    if (item.platnostOd.AddDays(364) < item.platnostDo)
                    {
                        // i is the offset of the next period's start from platnostOd. Example:
                        // platnostDo is platnostOd plus 800 and the previous month ends on day
                        // 750. Offsets 364 and 728 both pass, the start moves to day 728 and the
                        // loop stops at 1092.
                        int i = 364;
                        // Each pass moves the period start by 364 days while the end of the
                        // current window is at or before the last day of the previous month and
                        // the new start is not after platnostDo. For example, if platnostOd plus
                        // 364 falls before that day, the start moves once and pocetPosunuti grows
                        // by 1.
                        while (item.platnostOd.AddDays(i) <= dneskaniDatum.AddDays(-1) && item.platnostOd.AddDays(i) <= item.platnostDo)
                        {
                            i = i + 364;
                            item.zacatekZuctovacihoObdobi = item.zacatekZuctovacihoObdobi.AddDays(364);

                            // A closed-period record is produced when the new start lies on or
                            // after the first day of the previous month, so each period is
                            // recorded by the run of the month after its successor starts;
                            // earlier closed periods are skipped on later runs.
                            if (dneskaniDatum.AddMonths(-1) <= item.zacatekZuctovacihoObdobi)
                            {
                                // Describes the period that just closed, copying the person's
                                // identity and contract fields.
                                OdpracovanoDPC zaznamPomocny = new OdpracovanoDPC();

                                zaznamPomocny.osCislo = item.osCislo;
                                zaznamPomocny.jmeno = item.jmeno;
                                zaznamPomocny.prijmeni = item.prijmeni;
                                zaznamPomocny.platnostOd = item.platnostOd;
                                zaznamPomocny.platnostDo = item.platnostDo;
                                
                                zaznamPomocny.stredisko = item.stredisko;
                                // Copied before the increment below, so the record holds the shift
                                // count from before this shift.
                                zaznamPomocny.pocetPosunuti = item.pocetPosunuti;
                                zaznamPomocny.model = item.model;

                                // Steps back to the closed period's start; adding 363 makes a
                                // 364-day period, so in the example the record covers days 364 to
                                // 727.
                                zaznamPomocny.zacatekZuctovacihoObdobi = item.zacatekZuctovacihoObdobi.AddDays(-364);
                                zaznamPomocny.konecZuctovacihoObdobi = zaznamPomocny.zacatekZuctovacihoObdobi.AddDays(363);
                                zaznamPomocny.komentar = "Ukončené zúčtovací období";
                                List<OdpracovanoDPC> pomocnaData = DavkaDatOdpracovana.Where(d => d.osCislo == zaznamPomocny.osCislo && d.platnostOd == zaznamPomocny.platnostOd && d.den >= zaznamPomocny.zacatekZuctovacihoObdobi && d.den <= zaznamPomocny.konecZuctovacihoObdobi).ToList();

                                if (pomocnaData.Count > 0)
                                {
                                    // With fewer than 7 rows the average per row is kept in hours
                                    // and flagged as daily. Otherwise it is multiplied by 7 into a
                                    // weekly figure, so an average of 180 gives 3 × 7 = 21.
                                    if (pomocnaData.Count < 7)
                                    {
                                        zaznamPomocny.prumer = Math.Round(pomocnaData.Select(d => d.odpracovano).Average() / (double)60, 2);
                                        zaznamPomocny.denniPrumer = true;
                                    }
                                    else
                                        zaznamPomocny.prumer = Math.Round(pomocnaData.Select(d => d.odpracovano).Average() / (double)60 * 7, 2);
                                    zaznamPomocny.celkemOdpracovanoHodin = Math.Round(pomocnaData.Select(d => d.odpracovano).Sum() / (double)60, 1);

                                    // The 364-day period times 20/7 gives a target of 1040 hours.
                                    // Subtracting 62,400 worked minutes (1040 hours) leaves 0,
                                    // which gives warning type 5.
                                    zaznamPomocny.zbyvajiciPocetHodin = Math.Round((zaznamPomocny.konecZuctovacihoObdobi.AddDays(1) - zaznamPomocny.zacatekZuctovacihoObdobi).Days * 20 / (double)7 - pomocnaData.Select(d => d.odpracovano).Sum() / (double)60, 1);
                                }
                                else
                                {
                                    zaznamPomocny.prumer = 0;
                                    // With no rows, the span is again 364 days, so the full 1040
                                    // hours remain.
                                    zaznamPomocny.zbyvajiciPocetHodin = Math.Round((zaznamPomocny.konecZuctovacihoObdobi - zaznamPomocny.zacatekZuctovacihoObdobi.AddDays(-1)).Days * 20 / (double)7, 1);
                                }
                                // Type 4 marks a closed period with hours still missing, type 5
                                // one that reached the target.
                                if (zaznamPomocny.zbyvajiciPocetHodin > 0)
                                    zaznamPomocny.typUpozorneni = 4;
                                else
                                    zaznamPomocny.typUpozorneni = 5;

                                MigraceDataVyhodnoceni.Add(zaznamPomocny);
                            }
                            // Counts every shift, including those whose closed period was older
                            // than the previous month and got no record.
                            item.pocetPosunuti = item.pocetPosunuti + 1;
                        }

                    }

                    // A failure in this evaluation only zeroes prumer, so the person still gets a
                    // warning type and stays in the result.
                    try
                    {
                        // While another full window fits before platnostDo, the end is derived
                        // from platnostOd and the shift count; otherwise the period ends at
                        // platnostDo (day 800 in the example).
                        if (item.zacatekZuctovacihoObdobi.AddDays(364) < item.platnostDo)
                            item.konecZuctovacihoObdobi = item.platnostOd.AddDays(item.pocetPosunuti * 364 + 363);
                        else
                            item.konecZuctovacihoObdobi = item.platnostDo;

                        List<OdpracovanoDPC> rozpracovaneData = DavkaDatOdpracovana.Where(d => d.osCislo == item.osCislo && d.platnostOd == item.platnostOd && d.den >= item.zacatekZuctovacihoObdobi && d.den <= item.konecZuctovacihoObdobi).ToList();

                        if (rozpracovaneData.Count > 0)
                        {
                            if (rozpracovaneData.Count < 7)
                            {
                                item.denniPrumer = true;
                                item.prumer = Math.Round(rozpracovaneData.Select(d => d.odpracovano).Average() / (double)60, 2);
                            }
                            else
                                item.prumer = Math.Round(rozpracovaneData.Select(d => d.odpracovano).Average() / (double)60 * 7, 2);
                            item.celkemOdpracovanoHodin = Math.Round(rozpracovaneData.Select(d => d.odpracovano).Sum() / (double)60, 1);

                            // Uses the rounded celkemOdpracovanoHodin, while the closed-period
                            // calculation uses the unrounded sum.
                            item.zbyvajiciPocetHodin = Math.Round((item.konecZuctovacihoObdobi.AddDays(1) - item.zacatekZuctovacihoObdobi).Days * 20 / (double)7 - item.celkemOdpracovanoHodin, 1);
                        }
                        else
                        {
                            // No rows means prumer 0, which yields warning type 1 in either branch
                            // below.
                            item.prumer = 0;
                            item.celkemOdpracovanoHodin = 0;

                            item.zbyvajiciPocetHodin = Math.Round((item.konecZuctovacihoObdobi - item.zacatekZuctovacihoObdobi.AddDays(-1)).Days * 20 / (double)7, 1);
                        }
                    }
                    catch
                    {
                        item.prumer = 0;
                    }
                    // 2.857 is 20/7 rounded, the daily share of 20 weekly hours; the daily scale
                    // has no middle band.
                    if (item.denniPrumer == true)
                    {
                        if (item.prumer < 2.857)
                            item.typUpozorneni = 1;
                        else
                            item.typUpozorneni = 3;
                    }
                    else
                    {
                        // Weekly scale: below 19 gives 1, 19 to 20 inclusive gives 2, above 20
                        // gives 3.
                        if (item.prumer < 19)
                            item.typUpozorneni = 1;
                        else if (item.prumer >= 19 && item.prumer <= 20)
                            item.typUpozorneni = 2;
                        else
                            item.typUpozorneni = 3;
                    }

                    // The current-period record follows any closed-period records added for the
                    // same person.
                    MigraceDataVyhodnoceni.Add(item);
                }
                return MigraceDataVyhodnoceni;
            }
            catch
            {
                // Any exception, such as the null dereference for a person without rows, discards
                // all partial results.
                return null;
            }
        }
    }
}
