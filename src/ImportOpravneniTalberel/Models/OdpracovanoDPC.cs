/*
 * Carries daily worked-time rows per person and per-person period summaries, and moves them
 * between a source database and a reporting database. SelectDPCodpracovanoTALBEREL and
 * SelectDPCodpracovanoSQL cover the same date window, one reading the source and one reading
 * DPC_Odpracovano; VlozitTALBEREL inserts rows into that table and SmazatDataNaMigraci deletes
 * rows matching given ones. SelectDPCodpracovano and SelectDPCLide read a longer history and the
 * people still valid, and VlozitZamestnance writes summaries to DPC_Zamestnanec as
 * update-or-insert. Each method opens and closes its own connection and reports failure by
 * returning null or false, some also appending a line to a log file.
 */
using System;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Windows;
using System.IO;
using System.Collections.ObjectModel;
using System.Data;

namespace SluzbyAplikaci.ImportOpravneniTalberel.Models
{
    /// <summary>
    /// One object serves two shapes: a day row (osCislo through stredisko plus den, odpracovano and
    /// modelDoby) filled by the readers, and a per-person summary (model, prumer, the period dates,
    /// hour totals, komentar, typUpozorneni) written by VlozitZamestnance.
    /// </summary>
    public class OdpracovanoDPC
    {
        public string osCislo { get; set; }
        public string prijmeni { get; set; }
        public string jmeno { get; set; }
        public string model { get; set; }

        public DateTime platnostOd { get; set; }
        public DateTime platnostDo { get; set; }
        public string stredisko { get; set; }
        public string komentar { get; set; }
        public int pocetPosunuti { get; set; }
        public double prumer { get; set; }

        public DateTime konecZuctovacihoObdobi { get; set; }
        public DateTime zacatekZuctovacihoObdobi { get; set; }

        public double zbyvajiciPocetHodin { get; set; }
        public double celkemOdpracovanoHodin { get; set; }
        public double fondHodin { get; set; }
        public int pocetDniDoKonceObdobi { get; set; }

        public double procentoOdpracovanoZbyva { get; set; }

        public bool denniPrumer { get; set; }

        public int typUpozorneni { get; set; }


        /// <summary>
        /// Surname first, separated by one space; a null part concatenates as empty, which leaves a
        /// stray leading or trailing space.
        /// </summary>
        public string zobrazeneJmeno { get { return prijmeni + " " + jmeno; } }

        //VLASTNOSTI PRO ODPRACOVANO
        public DateTime den { get; set; }
        /// <summary>
        /// Holds the source odprac column value unchanged, as an int.
        /// </summary>
        public int odpracovano { get; set; }
        public double odpracovanoHodin { get; set; }
        public int modelDoby { get; set; }



        //METODY TRIDY
        public static ObservableCollection<OdpracovanoDPC> SelectDPCodpracovanoTALBEREL()
        {
            // Stays empty but non-null when no rows match; the catch below replaces it with null,
            // so callers can tell an empty window from a failed read.
            ObservableCollection<OdpracovanoDPC> seznam = new ObservableCollection<OdpracovanoDPC>();
            // The window runs from the last day of the previous month through yesterday, both ends
            // inclusive under BETWEEN: run on the 15th it spans that last day plus the 1st to the
            // 14th, and run on the 1st both ends are the same day. Model codes are compared as the
            // strings '213' and '214'.
            string proVolani = "SELECT dbo.iporef.oc AS [Osobní číslo], dbo.iporef.prijmeni AS Příjmení, dbo.iporef.jmeno AS Jméno," +
            " dbo.iporef.platnost_od AS [Platnost od], dbo.iporef.platnost_do AS [Platnost do], dbo.ipostr.str_text AS Středisko," +
            " dbo.ipodensmen.den, dbo.ipodensmen.odprac, dbo.ipodensmen.model FROM dbo.iporef INNER JOIN dbo.ipostr ON" +
            " dbo.iporef.ixs_str = dbo.ipostr.ixs_str INNER JOIN dbo.ipodensmen ON dbo.iporef.ixs_ref = dbo.ipodensmen.ixs_ref" +
            " WHERE(dbo.ipodensmen.model = '213' OR dbo.ipodensmen.model = '214') AND" +
            " (dbo.ipodensmen.den BETWEEN '" + new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddDays(-1).Date.ToString("yyyy-MM-dd")
            + "' AND '" + (DateTime.Now.AddDays(-1).Date.ToString("yyyy-MM-dd") + "')");

            // The using block disposes the connection even when the catch sets a null result, and
            // the reader is left to close along with it.
            using (SqlConnection conn = new SqlConnection(@"Data Source = anetsql.example; Initial Catalog = ipo;" +
             " user id = agworkers; password = <password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(proVolani, conn);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        OdpracovanoDPC odpracovano = new OdpracovanoDPC();
                        // Columns are read by ordinal, so the order here must match the SELECT
                        // list above; changing one without the other shifts every field.
                        odpracovano.osCislo = rdr.GetValue(0).ToString();
                        odpracovano.prijmeni = rdr.GetValue(1).ToString();
                        odpracovano.jmeno = rdr.GetValue(2).ToString();
                        // GetDateTime and GetInt32 throw on NULL or on a different column type,
                        // which sends control to the catch and discards every row read so far.
                        odpracovano.platnostOd = rdr.GetDateTime(3);
                        // A NULL end date becomes 9999-12-31, so the value is always a real
                        // DateTime and passes the platnostDo >= checks in SelectDPCodpracovano and
                        // SelectDPCLide as open-ended.
                        if (rdr.GetValue(4) != DBNull.Value)
                            odpracovano.platnostDo = rdr.GetDateTime(4);
                        else
                            odpracovano.platnostDo = new DateTime(9999, 12, 31);
                        // Only this reader trims the centre text, so rows inserted from it carry
                        // the trimmed form, while the reporting-table readers return the stored
                        // text as is.
                        odpracovano.stredisko = rdr.GetValue(5).ToString().Trim();
                        odpracovano.den = rdr.GetDateTime(6);
                        odpracovano.odpracovano = rdr.GetInt32(7);
                        odpracovano.modelDoby = rdr.GetInt32(8);
                        seznam.Add(odpracovano);
                    }
                    cmd.Dispose();
                }
                catch
                {
                    // Any exception, including one thrown inside the read loop, turns the whole
                    // result into null rather than a partial list.
                    seznam = null;
                }
                finally
                {
                    conn.Close();
                }
            }
            return seznam;
        }

        /// <summary>
        /// Reads what the reporting table already holds for the same window as
        /// SelectDPCodpracovanoTALBEREL. Returns null on failure, otherwise a possibly empty list.
        /// </summary>
        public static ObservableCollection<OdpracovanoDPC> SelectDPCodpracovanoSQL()
        {
            ObservableCollection<OdpracovanoDPC> seznam = new ObservableCollection<OdpracovanoDPC>();
            string proVolani = "SELECT osCislo, prijmeni, jmeno, platnostOd, platnostDo, stredisko, den, odpracovano, modelDoby FROM DPC_Odpracovano" +
            " WHERE (den BETWEEN '" + new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddDays(-1).Date.ToString("yyyy-MM-dd")
                +"' AND '" + DateTime.Now.Date.AddDays(-1).ToString("yyyy-MM-dd")
                + "')"; 
            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(proVolani, conn);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        OdpracovanoDPC odpracovano = new OdpracovanoDPC();
                        odpracovano.osCislo = rdr.GetValue(0).ToString();
                        odpracovano.prijmeni = rdr.GetValue(1).ToString();
                        odpracovano.jmeno = rdr.GetValue(2).ToString();
                        odpracovano.platnostOd = rdr.GetDateTime(3);
                        // Unlike the source reader, a NULL end date is not replaced here; it makes
                        // the read fail and return null.
                        odpracovano.platnostDo = rdr.GetDateTime(4);
                        // No Trim here, so the text comes back exactly as stored.
                        odpracovano.stredisko = rdr.GetValue(5).ToString();
                        odpracovano.den = rdr.GetDateTime(6);
                        odpracovano.odpracovano = rdr.GetInt32(7);
                        odpracovano.modelDoby = rdr.GetInt32(8);
                        seznam.Add(odpracovano);
                    }
                    cmd.Dispose();
                }
                catch
                {
                    seznam = null;
                }
                finally
                {
                    conn.Close();
                }
            }
            return seznam;
        }

        /// <summary>
        /// Reads the stored history of every person who has at least one row valid on or after the
        /// first day of the previous month, keeping only days later than one year before that date.
        /// Rows are sorted by osCislo then den, so each person's days are contiguous and in date
        /// order. On failure it logs a line and returns null.
        /// </summary>
        public static ObservableCollection<OdpracovanoDPC> SelectDPCodpracovano()
        {
            ObservableCollection<OdpracovanoDPC> seznam = new ObservableCollection<OdpracovanoDPC>();

            // Year and month both come from the same date shifted back one month, so in January
            // this gives the 1st of December of the year before.
            DateTime prvniDenMesice = new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, 1);

            // The subquery selects people, not rows: once a person qualifies, all their rows in
            // the day range come back, including rows whose own platnostDo is older. The den
            // comparison is strict, so the first day of that month a year earlier is excluded.
            string proVolani = "SELECT osCislo, prijmeni, jmeno, platnostOd, platnostDo, stredisko, den, odpracovano, modelDoby FROM DPC_Odpracovano" +
            " WHERE osCislo IN( SELECT osCislo FROM DPC_Odpracovano where platnostDo >= '" + prvniDenMesice.ToString("yyyy-MM-dd") + "') AND" +
            " den > '" + prvniDenMesice.AddYears(-1).ToString("yyyy-MM-dd") + "' ORDER BY osCislo, den";

            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal;"+
             " user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(proVolani, conn);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        OdpracovanoDPC odpracovano = new OdpracovanoDPC();
                        odpracovano.osCislo = rdr.GetValue(0).ToString();
                        odpracovano.prijmeni = rdr.GetValue(1).ToString();
                        odpracovano.jmeno = rdr.GetValue(2).ToString();
                        odpracovano.platnostOd = rdr.GetDateTime(3);
                        odpracovano.platnostDo = rdr.GetDateTime(4);
                        odpracovano.stredisko = rdr.GetValue(5).ToString();
                        odpracovano.den = rdr.GetDateTime(6);
                        odpracovano.odpracovano = rdr.GetInt32(7);
                        odpracovano.modelDoby = rdr.GetInt32(8);
                        seznam.Add(odpracovano);
                    }
                    cmd.Dispose();
                }
                catch
                {
                    // Fixed log folder, created on the first failure if absent; CreateDirectory
                    // also creates any missing parent folders.
                    string directory = @"c:\winServices\ImportOpraveniTalberel";
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    // OpenOrCreate does not truncate, and together with the seek to the end the
                    // log is appended to instead of overwritten.
                    using (FileStream aFile = new FileStream(directory + @"\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter sw = new StreamWriter(aFile);
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        // The leading newline puts an empty line between entries before the short
                        // date of the failure.
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");

                        sw.WriteLine("Chyba nacteni odpracovano DPC lidi");
                        // The writer is flushed but not disposed, so this Flush must stay before
                        // the using block closes the stream or the buffered lines are lost.
                        sw.Flush();
                    }
                    seznam = null;
                }
                finally
                {
                    conn.Close();
                }
            }
            return seznam;
        }

        /// <summary>
        /// Lists each distinct combination of person, validity start and centre still valid on or
        /// after the first day of the previous month, with the model taken from a matching
        /// DPC_Zamestnanec row. The LEFT JOIN keeps people who have no summary row yet; a person
        /// whose matching summary rows hold different models appears once per model.
        /// </summary>
        public static ObservableCollection<OdpracovanoDPC> SelectDPCLide()
        {
            ObservableCollection<OdpracovanoDPC> seznam = new ObservableCollection<OdpracovanoDPC>();

            string proVolani = "SELECT DISTINCT a.osCislo, a.platnostOd, a.stredisko, b.model" +
            " FROM DPC_Odpracovano AS a LEFT JOIN DPC_Zamestnanec AS b ON (b.osCislo = a.osCislo AND b.platnostOd = a.platnostOd AND b.stredisko = a.stredisko)"+
            "WHERE a.platnostDo >= '" + new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, 1).ToString("yyyy-MM-dd") + "'"+
            " ORDER BY a.osCislo";

            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal;"+
             " user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(proVolani, conn);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        OdpracovanoDPC zamestnanec = new OdpracovanoDPC();
                        zamestnanec.osCislo = rdr.GetValue(0).ToString();
                        zamestnanec.platnostOd = rdr.GetDateTime(1);
                        zamestnanec.stredisko = rdr.GetValue(2).ToString();
                        // A missing summary row leaves model NULL, and such people get the text
                        // "DPČ" as their model.
                        if (rdr.GetValue(3) != DBNull.Value)
                            zamestnanec.model = rdr.GetValue(3).ToString();
                        else
                            zamestnanec.model = "DPČ";
                        // pocetPosunuti starts at 0 for every listed person; no stored value is
                        // read for it.
                        zamestnanec.pocetPosunuti = 0;
                        seznam.Add(zamestnanec);
                    }
                    cmd.Dispose();
                }

                catch
                {
                    string directory = @"c:\winServices\ImportOpraveniTalberel";
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    using (FileStream aFile = new FileStream(directory + @"\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter sw = new StreamWriter(aFile);
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");

                        sw.WriteLine("Chyba nacteni DPC lidi");
                        sw.Flush();
                    }
                    seznam = null;
                }
                finally
                {
                    conn.Close();
                }
            }
            return seznam;
        }

        /// <summary>
        /// Inserts each given row into DPC_Odpracovano as a separate statement with no transaction,
        /// so a failure partway leaves the earlier rows inserted and returns false; an empty list
        /// inserts nothing and returns true.
        /// </summary>
        public static bool VlozitTALBEREL(ObservableCollection<OdpracovanoDPC> odpracovano)
        {
            string proVolani = "INSERT INTO DPC_Odpracovano (osCislo, prijmeni, jmeno, platnostOd, platnostDo, stredisko, den, odpracovano, modelDoby)" +
            " VALUES (@osCislo, @prijmeni, @jmeno, @platnostOd, @platnostDo, @stredisko, @den, @odpracovano, @modelDoby);"; 
            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(proVolani, conn);
                    foreach (OdpracovanoDPC radek in odpracovano)
                    {
                        // One command is reused for every row, so its parameters must be cleared
                        // first; adding the same names again would make the statement fail.
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@osCislo", radek.osCislo);
                        cmd.Parameters.AddWithValue("@prijmeni", radek.prijmeni);
                        cmd.Parameters.AddWithValue("@jmeno", radek.jmeno);
                        // AddWithValue types each parameter from its .NET value, so the DateTime
                        // fields go as dates and odpracovano and modelDoby as integers.
                        cmd.Parameters.AddWithValue("@platnostOd", radek.platnostOd);
                        cmd.Parameters.AddWithValue("@platnostDo", radek.platnostDo);
                        cmd.Parameters.AddWithValue("@stredisko", radek.stredisko);
                        cmd.Parameters.AddWithValue("@den", radek.den);
                        cmd.Parameters.AddWithValue("@odpracovano", radek.odpracovano);
                        cmd.Parameters.AddWithValue("@modelDoby", radek.modelDoby);
                        cmd.ExecuteNonQuery();
                    }
                    cmd.Dispose();
                }
                catch
                {
                    // Returning from the catch still runs the finally block, so the connection is
                    // closed on both outcomes.
                    return false;
                }
                finally
                {
                    conn.Close();
                }
                return true;
            }
        }

        /// <summary>
        /// For each given row, deletes every DPC_Odpracovano row equal to it on osCislo, both
        /// validity dates, stredisko, den and odpracovano; names and modelDoby are not compared,
        /// and duplicates in the table all go. Deletes run one by one without a transaction, so a
        /// failure keeps the earlier deletions and returns false.
        /// </summary>
        public static bool SmazatDataNaMigraci(ObservableCollection<OdpracovanoDPC> seznam)
        {
            string proVolani = "";

            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    foreach (OdpracovanoDPC radek in seznam)
                    {
                        // Dates are written as yyyy-MM-dd literals, so stored values are matched
                        // at day level, and odpracovano is spliced in as a number; because this
                        // text changes per row, a new command is built each time.
                        proVolani =
                        "DELETE FROM DPC_Odpracovano WHERE osCislo = @osCislo AND platnostOd = '" + radek.platnostOd.ToString("yyyy-MM-dd")
                        + "' AND platnostDo = '" + radek.platnostDo.ToString("yyyy-MM-dd") + "' AND stredisko = @stredisko"
                        + " AND den = '" + radek.den.ToString("yyyy-MM-dd") + "' AND odpracovano = " + radek.odpracovano;

                        SqlCommand cmd = new SqlCommand(proVolani, conn);
                        cmd.Parameters.Clear();
                        // A null osCislo or stredisko is sent as an empty string, which matches
                        // only rows that hold an empty string.
                        cmd.Parameters.AddWithValue("@osCislo", radek.osCislo ?? "");
                        cmd.Parameters.AddWithValue("@stredisko", radek.stredisko ?? "");
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    conn.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Writes each summary to DPC_Zamestnanec as an update-or-insert batch keyed on osCislo,
        /// the period start day and stredisko. fondHodin, pocetDniDoKonceObdobi,
        /// procentoOdpracovanoZbyva and denniPrumer are not among the written columns. Rows are
        /// sent one by one without a transaction, so a failure keeps the earlier writes and returns
        /// false.
        /// </summary>
        public static bool VlozitZamestnance(ObservableCollection<OdpracovanoDPC> seznam)
        {
            string proVolani = "";

            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    foreach (OdpracovanoDPC co in seznam)
                    {
                        // @@ROWCOUNT holds the count from the UPDATE just run, so the INSERT fires
                        // only when no row had that key: the first write for a person, centre and
                        // period start inserts, and later writes with the same key overwrite that
                        // row.
                        proVolani = "UPDATE DPC_Zamestnanec SET osCislo=@osCislo, prijmeni=@prijmeni, jmeno=@jmeno, model=@model, stredisko=@stredisko,"+
                        " platnostOd=@platnostOd, platnostDo=@platnostDo, prumer=@prumer, zacatekZuctovacihoObdobi=@zacatekZuctovacihoObdobi,"+
                        " konecZuctovacihoObdobi=@konecZuctovacihoObdobi, zbyvajiciPocetHodin=@zbyvajiciPocetHodin, pocetPosunuti=@pocetPosunuti,"+
                        " komentar=@komentar, typUpozorneni=@typUpozorneni, celkemOdpracovanoHodin=@celkemOdpracovanoHodin WHERE osCislo = @osCislo " +
                        " AND zacatekZuctovacihoObdobi = '" + co.zacatekZuctovacihoObdobi.ToString("yyyy-MM-dd") + "' "+
                        " AND stredisko = @stredisko"+
                        " IF @@ROWCOUNT=0 "+
                        " INSERT INTO DPC_Zamestnanec (osCislo, prijmeni, jmeno, model, stredisko, platnostOd, platnostDo, prumer, zacatekZuctovacihoObdobi,"+
                        " konecZuctovacihoObdobi, zbyvajiciPocetHodin, pocetPosunuti, komentar, typUpozorneni, celkemOdpracovanoHodin)" +
                        " VALUES (@osCislo, @prijmeni, @jmeno, @model, @stredisko, @platnostOd, @platnostDo, @prumer, @zacatekZuctovacihoObdobi, @konecZuctovacihoObdobi,"+
                        " @zbyvajiciPocetHodin, @pocetPosunuti, @komentar, @typUpozorneni, @celkemOdpracovanoHodin) ;";

                        SqlCommand cmd = new SqlCommand(proVolani, conn);
                        cmd.Parameters.Clear();

                        cmd.Parameters.AddWithValue("@osCislo", co.osCislo);
                        cmd.Parameters.AddWithValue("@prijmeni", co.prijmeni);
                        cmd.Parameters.AddWithValue("@jmeno", co.jmeno);
                        cmd.Parameters.AddWithValue("@model", co.model);
                        cmd.Parameters.AddWithValue("@stredisko", co.stredisko);
                        cmd.Parameters.AddWithValue("@platnostOd", co.platnostOd);
                        cmd.Parameters.AddWithValue("@platnostDo", co.platnostDo);
                        cmd.Parameters.AddWithValue("@prumer", co.prumer);
                        cmd.Parameters.AddWithValue("@zacatekZuctovacihoObdobi", co.zacatekZuctovacihoObdobi);
                        cmd.Parameters.AddWithValue("@konecZuctovacihoObdobi", co.konecZuctovacihoObdobi);
                        cmd.Parameters.AddWithValue("@zbyvajiciPocetHodin", co.zbyvajiciPocetHodin);
                        cmd.Parameters.AddWithValue("@pocetPosunuti", co.pocetPosunuti);
                        // A null comment is sent as SQL NULL rather than leaving the parameter
                        // without a value.
                        if (co.komentar != null)
                            cmd.Parameters.AddWithValue("@komentar", co.komentar);
                        else
                            cmd.Parameters.AddWithValue("@komentar", DBNull.Value);
                        cmd.Parameters.AddWithValue("@typUpozorneni", co.typUpozorneni);
                        cmd.Parameters.AddWithValue("@celkemOdpracovanoHodin", co.celkemOdpracovanoHodin);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }
                catch
                {
                    return false;
                }
                finally
                {
                    conn.Close();
                }
                return true;
            }
        }
    }
}
