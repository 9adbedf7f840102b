/*
 * Reads, inserts and deletes assignments of a user login either to a person or to a cost centre,
 * with typUzivatel choosing which: true for a person, false for a centre. One reader loads the
 * stored assignments from the UzivatelPrirazenaPolozka table, and two readers build candidate
 * assignments from the Pristupna_strediska and Pristupne_osoby sources on a second server. The
 * column that does not apply to a row holds the "-" placeholder, so ntUser, osCisloP and
 * idStrediskaP together identify a row, and SmazatPrirazeni deletes by that triple. Each reader
 * returns null on any failure, and each writer returns false.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;

namespace SluzbyAplikaci.ImportOpravneniTalberel.Models
{
    /// <summary>
    /// One assignment row: ntUser, prijmeni, jmeno and stredisko describe the user, and the
    /// properties ending in P describe the assigned person or centre.
    /// </summary>
    public class UzivatelPrirazenaPolozka
    {
        public string ntUser { get; set; }
        public string prijmeni { get; set; }
        public string jmeno { get; set; }
        public string stredisko { get; set; }
        /// <summary>
        /// Personal number of the assigned person; "-" for centre rows, as the readers and
        /// VlozitPrirazeni set it.
        /// </summary>
        public string osCisloP { get; set; }
        public string prijmeniP { get; set; }
        public string jmenoP { get; set; }
        /// <summary>
        /// Id of the assigned centre; "-" for person rows. It is part of the delete key with ntUser
        /// and osCisloP.
        /// </summary>
        public string idStrediskaP { get; set; }
        /// <summary>
        /// Only filled for centre rows; person rows read back from the table leave it null.
        /// </summary>
        public Stredisko strediskoP { get; set; }
        public bool typUzivatel { get; set; }

        /// <summary>
        /// Loads every stored assignment. Any exception, including a NULL in typUzivatel, which
        /// GetBoolean cannot read, replaces the result with null, so null means failure and an
        /// empty collection means an empty table.
        /// </summary>
        public static ObservableCollection<UzivatelPrirazenaPolozka> SelectPrirazenePolozkyUzivatelu()
        {
            ObservableCollection<UzivatelPrirazenaPolozka> seznam = new ObservableCollection<UzivatelPrirazenaPolozka>();

            // The reader reads by index, so this column order is binding: 4 is typUzivatel, 6
            // jmenoP, 7 prijmeniP, 8 idStrediskaP and 9 strediskoP, with jmenoP before prijmeniP,
            // unlike the INSERT.
            string dotaz = "SELECT ntUser, prijmeni, jmeno, stredisko, typUzivatel, osCisloP, " +
                                         "jmenoP, prijmeniP, idStrediskaP, strediskoP FROM UzivatelPrirazenaPolozka";
            using (SqlConnection connection = new SqlConnection("Data Source=sql01.example;Initial Catalog=hrlGlobal; user id=<USER_ID>; password=<PASSWORD>;"))
                try
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand(dotaz, connection);
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // GetValue(...).ToString() turns a database NULL into an empty string, so
                        // these string properties are never null here.
                        UzivatelPrirazenaPolozka prirazenaPolozka = new UzivatelPrirazenaPolozka
                        {
                            ntUser = reader.GetValue(0).ToString(),
                            prijmeni = reader.GetValue(1).ToString(),
                            jmeno = reader.GetValue(2).ToString(),
                            stredisko = reader.GetValue(3).ToString(),
                            typUzivatel = reader.GetBoolean(4),
                            osCisloP = reader.GetValue(5).ToString(),
                            idStrediskaP = reader.GetValue(8).ToString(),
                        };
                        // Person rows take the names from columns 6 and 7. Centre rows get a
                        // Stredisko whose idTalberel repeats column 8 and whose kst comes from
                        // column 9.
                        if (prirazenaPolozka.typUzivatel)
                        {
                            prirazenaPolozka.jmenoP = reader.GetValue(6).ToString();
                            prirazenaPolozka.prijmeniP = reader.GetValue(7).ToString();
                        }
                        else
                        {
                            prirazenaPolozka.strediskoP = new Stredisko()
                            {
                                idTalberel = reader.GetValue(8).ToString(),
                                kst = reader.GetValue(9).ToString()
                            };
                        }
                        seznam.Add(prirazenaPolozka);
                    }
                    cmd.Dispose();
                }
                catch
                {
                    // Partial results read before the exception are dropped.
                    seznam = null;
                }
                finally
                {
                    connection.Close();
                }
            return seznam;

        }

        /// <summary>
        /// Builds one centre assignment per distinct row of accessible centres. The join to ipostr
        /// adds each centre's text, its parent id and whether it has children.
        /// </summary>
        public static ObservableCollection<UzivatelPrirazenaPolozka> SelectPrirazenaStrediskaTalberel()
        {
            ObservableCollection<UzivatelPrirazenaPolozka> seznam = new ObservableCollection<UzivatelPrirazenaPolozka>();
            // Column 4 (a.ixs_str) feeds both strediskoP.idTalberel and idStrediskaP. The rows are
            // distinct over all eight columns, so a login can still appear once per centre.
            string dotaz = "SELECT DISTINCT a.NT_uzivatel, a.prijmeni, a.jmeno, a.str_text, a.ixs_str, b.str_text, b.ixs_strparent, b.haschildren " +
                           "FROM dbo.Pristupna_strediska AS a " +
                           "JOIN ipostr AS b ON b.ixs_str = a.ixs_str";

            using (SqlConnection connection = new SqlConnection("Data Source = sql02.example; Initial Catalog = ipo; user id = <USER_ID>; password = <PASSWORD>; "))
                try
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand(dotaz, connection);
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        UzivatelPrirazenaPolozka uzivatelPolozka = new UzivatelPrirazenaPolozka()
                        {
                            ntUser = reader.GetValue(0).ToString().Trim(),
                            prijmeni = reader.GetValue(1).ToString(),
                            jmeno = reader.GetValue(2).ToString(),
                            stredisko = reader.GetValue(3).ToString().Trim(),
                            strediskoP = new Stredisko()
                            {
                                idTalberel = reader.GetValue(4).ToString().Trim(),
                                kst = reader.GetValue(5).ToString().Trim(),
                                rodicovskeId = reader.GetValue(6).ToString().Trim(),
                                maPotomka = System.Convert.ToInt16(reader.GetValue(7)),
                            },
                            idStrediskaP = reader.GetValue(4).ToString().Trim(),
                            osCisloP = "-",
                            typUzivatel = false

                        };
                        seznam.Add(uzivatelPolozka);
                    }
                    cmd.Dispose();
                }
                catch
                {
                    seznam = null;
                }
                finally
                {
                    connection.Close();
                }
            return seznam;
        }

        /// <summary>
        /// Builds one person assignment per distinct row of accessible persons. idStrediskaP is set
        /// to "-", the value VlozitPrirazeni stores for person rows.
        /// </summary>
        public static ObservableCollection<UzivatelPrirazenaPolozka> SelectPrirazeniUzivateleTalberel()
        {
            ObservableCollection<UzivatelPrirazenaPolozka> seznam = new ObservableCollection<UzivatelPrirazenaPolozka>();
            string dotaz = "SELECT DISTINCT NT_uzivatel, prijmeni, jmeno, str_text, oc, jmeno_P, prijmeni_P " +
                           "FROM Pristupne_osoby";

            using (SqlConnection connection = new SqlConnection("Data Source = sql02.example; Initial Catalog = ipo; user id = <USER_ID>; password = <PASSWORD>;"))
                try
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand(dotaz, connection);
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        UzivatelPrirazenaPolozka uzivatelPolozka = new UzivatelPrirazenaPolozka()
                        {
                            ntUser = reader.GetValue(0).ToString().Trim(),
                            prijmeni = reader.GetValue(1).ToString(),
                            jmeno = reader.GetValue(2).ToString(),
                            stredisko = reader.GetValue(3).ToString().Trim(),
                            osCisloP = reader.GetValue(4).ToString(),
                            jmenoP = reader.GetValue(5).ToString(),
                            prijmeniP = reader.GetValue(6).ToString(),
                            idStrediskaP = "-",
                            typUzivatel = true

                        };
                        seznam.Add(uzivatelPolozka);
                    }
                    cmd.Dispose();
                }
                catch
                {
                    seznam = null;
                }
                finally
                {
                    connection.Close();
                }
            return seznam;
        }

        /// <summary>
        /// Inserts every item using one reused command, with its parameters cleared before each
        /// row. The first failing row ends the loop and returns false. Rows inserted before it
        /// stay, because no transaction wraps the loop.
        /// </summary>
        public static bool VlozitPrirazeni(List<UzivatelPrirazenaPolozka> seznam)
        {
            string dotaz = "INSERT INTO UzivatelPrirazenaPolozka (ntUser, prijmeni, jmeno, stredisko, osCisloP, prijmeniP, jmenoP, idStrediskaP, strediskoP, typUzivatel) " +
                         "VALUES (@ntUser, @prijmeni, @jmeno, @stredisko, @osCisloP, @prijmeniP, @jmenoP, @idStrediskaP, @strediskoP, @typUzivatel);";
            using (SqlConnection connection = new SqlConnection("Data Source=sql01.example;Initial Catalog=hrlGlobal; user id=<USER_ID>; password=<PASSWORD>;"))
                try
                {
                    connection.Open();
                    SqlCommand cmd = new SqlCommand(dotaz, connection);
                    foreach (UzivatelPrirazenaPolozka polozka in seznam)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@ntUser", polozka.ntUser);
                        cmd.Parameters.AddWithValue("@prijmeni", polozka.prijmeni);
                        cmd.Parameters.AddWithValue("@jmeno", polozka.jmeno);
                        // A missing centre text is stored as SQL NULL instead of passing a null
                        // parameter value.
                        if (polozka.stredisko != null)
                            cmd.Parameters.AddWithValue("@stredisko", polozka.stredisko);
                        else
                            cmd.Parameters.AddWithValue("@stredisko", System.DBNull.Value);
                        // Person rows store the person columns, "-" in idStrediskaP and NULL in
                        // strediskoP. Centre rows store "-" in osCisloP, NULL names, and the id
                        // and kst of strediskoP, so a centre row needs a non-null strediskoP.
                        if (polozka.typUzivatel)
                        {
                            cmd.Parameters.AddWithValue("@osCisloP", polozka.osCisloP);
                            cmd.Parameters.AddWithValue("@prijmeniP", polozka.prijmeniP);
                            cmd.Parameters.AddWithValue("@jmenoP", polozka.jmenoP);
                            cmd.Parameters.AddWithValue("@idStrediskaP", "-");
                            cmd.Parameters.AddWithValue("@strediskoP", System.DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@osCisloP", "-");
                            cmd.Parameters.AddWithValue("@prijmeniP", System.DBNull.Value);
                            cmd.Parameters.AddWithValue("@jmenoP", System.DBNull.Value);
                            cmd.Parameters.AddWithValue("@idStrediskaP", polozka.strediskoP.idTalberel);
                            cmd.Parameters.AddWithValue("@strediskoP", polozka.strediskoP.kst);
                        }
                        // Stored as a bit: true for a person, false for a centre.
                        cmd.Parameters.AddWithValue("@typUzivatel", polozka.typUzivatel);

                        cmd.ExecuteNonQuery();
                    }
                    cmd.Dispose();
                }
                catch
                {
                    return false;
                }
                finally
                {
                    connection.Close();
                }
            return true;
        }

        /// <summary>
        /// Deletes each item by its triple of ntUser, osCisloP and idStrediskaP, using a new
        /// command per item on one open connection. It returns false at the first failure, and
        /// earlier deletions are kept.
        /// </summary>
        public static bool SmazatPrirazeni(ObservableCollection<UzivatelPrirazenaPolozka> seznam)
        {
            string smazDotaz;
            using (SqlConnection connection = new SqlConnection("Data Source=sql01.example;Initial Catalog=hrlGlobal; user id=<USER_ID>; password=<PASSWORD>;"))
                try
                {
                    connection.Open();
                    foreach (UzivatelPrirazenaPolozka polozka in seznam)
                    {
                        // Example: a centre row with ntUser "user1", osCisloP "-" and idStrediskaP
                        // "120" removes every stored row with exactly those three values. The "-"
                        // placeholders let the unused column match.
                        smazDotaz = "DELETE FROM UzivatelPrirazenaPolozka WHERE ntUser = @ntUser AND osCisloP = @osCisloP AND idStrediskaP = @idStrediskaP";
                        SqlCommand cmd = new SqlCommand(smazDotaz, connection);
                        cmd.Parameters.Clear();
                        // A null key part is sent as an empty string, so the parameter always has
                        // a value. Such a row matches only stored rows where that column is empty.
                        cmd.Parameters.AddWithValue("@ntUser", polozka.ntUser ?? string.Empty);
                        cmd.Parameters.AddWithValue("@osCisloP", polozka.osCisloP ?? string.Empty);
                        cmd.Parameters.AddWithValue("@idStrediskaP", polozka.idStrediskaP ?? string.Empty);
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
                    connection.Close();
                }          
            return true;
        }
    }
}
