/*
 * Models a row of the Uzivatel table and provides its reads and writes, each on a short-lived
 * connection, with failure reported as null or false; UpdateUzivatele also shows a message box,
 * and SelectUzivatele appends to a log file. VyhledejMailPodleNT in ActiveDirectory fills oddeleni
 * and email into instances of this type. Equality covers ntUser, jmeno, prijmeni and kst only,
 * with a hash over the same fields, so hash-based collections and IEquatable-aware comparisons
 * treat records that differ only in other fields as the same user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.IO;
using System.Windows;

namespace SluzbyAplikaci.ImportOpravneniTalberel.Models
{
    class Uzivatel : IEquatable<Uzivatel>
    {
        public int id { get; set; }
        public string ntUser { get; set; }
        public string jmeno { get; set; }
        public string prijmeni { get; set; }
        public string oddeleni { get; set; }
        public string kst { get; set; }
        public string email { get; set; }
        public bool posilatEmail { get; set; } //1/0
        public ObservableCollection<Stredisko> seznamStredisek { get; set; }
        public ObservableCollection<UzivatelPrirazenaPolozka> prirazenePolozky { get; set; }
        public string seznamStredisekText { get; set; }



        //METODY TRIDY
        public static ObservableCollection<Uzivatel> SelectUzivatele()
        {
            // Empty list when the table has no rows, null when the read fails.
            ObservableCollection<Uzivatel> seznam = new ObservableCollection<Uzivatel>();

            // id, the two collections and seznamStredisekText are not selected and keep their
            // defaults.
            string proVolani = "SELECT ntUser, jmeno, prijmeni, oddeleni, kst, email, posilatEmail FROM Uzivatel";

            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(proVolani, conn);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        Uzivatel radek = new Uzivatel();
                        radek.ntUser = rdr.GetValue(0).ToString();
                        radek.jmeno = rdr.GetValue(1).ToString();
                        radek.prijmeni = rdr.GetValue(2).ToString();
                        radek.oddeleni = rdr.GetValue(3).ToString();
                        radek.kst = rdr.GetValue(4).ToString();
                        radek.email = rdr.GetValue(5).ToString();
                        // GetBoolean needs a non-NULL bit column; a NULL or another type makes the
                        // whole read fail with a null result.
                        radek.posilatEmail = rdr.GetBoolean(6);

                        seznam.Add(radek);
                    }
                    cmd.Dispose();
                }
                catch
                {
                    // Same append-only log folder and file as the OdpracovanoDPC readers, opened
                    // and flushed the same way.
                    string directory = @"c:\winServices\ImportOpraveniTalberel";
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    using (FileStream aFile = new FileStream(directory + @"\ImportTalberel.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter sw = new StreamWriter(aFile);
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":");

                        sw.WriteLine("Chyba mazani prirazenych stredisek");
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
        /// Inserts each user as its own statement with no transaction; a failure partway keeps the
        /// earlier inserts and returns false.
        /// </summary>
        public static bool VlozitSeznamUzivatelu(List<Uzivatel> seznam)
        {

           string query = "INSERT INTO Uzivatel (ntUser, jmeno, prijmeni, oddeleni, kst, email, posilatEmail)" +
           " VALUES (@ntUser, @jmeno, @prijmeni, @oddeleni, @kst, @email, @posilatEmail);";

        using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(query, conn);
                    foreach (Uzivatel radek in seznam)
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@ntUser", radek.ntUser);
                        cmd.Parameters.AddWithValue("@jmeno", radek.jmeno);
                        cmd.Parameters.AddWithValue("@prijmeni", radek.prijmeni);
                        // A missing department or mail address is stored as an empty string, not
                        // NULL.
                        if(radek.oddeleni != null)
                            cmd.Parameters.AddWithValue("@oddeleni", radek.oddeleni);
                        else
                            cmd.Parameters.AddWithValue("@oddeleni", "");
                        cmd.Parameters.AddWithValue("@kst", radek.kst);
                        if(radek.email!= null)
                            cmd.Parameters.AddWithValue("@email", radek.email);
                        else
                            cmd.Parameters.AddWithValue("@email", "");
                        // Every inserted user gets posilatEmail 0, whatever the object holds.
                        cmd.Parameters.AddWithValue("@posilatEmail", 0);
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
                    conn.Close();
                }
                return true;
            }
        }

        /// <summary>
        /// Sets oddeleni and kst on every row with the given ntUser; when no row matches, nothing
        /// changes and the result is still true.
        /// </summary>
        public static bool UpdateUzivatele(Uzivatel uz)
        {
            string query = "UPDATE Uzivatel SET oddeleni=@oddeleni, kst=@kst WHERE ntUser = @ntUser";

            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand(query, conn);
                    
                    if (uz.oddeleni != null)
                        cmd.Parameters.AddWithValue("@oddeleni", uz.oddeleni);
                    else
                        cmd.Parameters.AddWithValue("@oddeleni", "");
                    cmd.Parameters.AddWithValue("@kst", uz.kst);
                    // A null ntUser becomes an empty string, which matches only rows whose ntUser
                    // is empty.
                    cmd.Parameters.AddWithValue("@ntUser", uz.ntUser ?? "");

                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
                catch(Exception ex)
                {
                    // Unlike the other methods here, a failure shows a message box, which blocks
                    // until it is dismissed.
                    MessageBox.Show(ex.Message, "Problém s připojením");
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
        /// Removes every row whose ntUser equals each listed user's, one statement per user; a
        /// failure keeps the earlier deletions and returns false.
        /// </summary>
        public static bool SmazatSeznamUzivatelu(ObservableCollection<Uzivatel> seznam)
        {
            string query;

            using (SqlConnection conn = new SqlConnection(@"Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;"))
            {
                try
                {
                    conn.Open();
                    foreach (Uzivatel radek in seznam)
                    {
                        query = "DELETE FROM Uzivatel WHERE ntUser = @ntUser";
                        SqlCommand cmd = new SqlCommand(query, conn);
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@ntUser", radek.ntUser ?? "");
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
        /// Uses string equality, which is ordinal and case-sensitive, on the four fields; oddeleni,
        /// email and posilatEmail are ignored, so two records for the same account that differ only
        /// in department are equal.
        /// </summary>
        public bool Equals(Uzivatel uz)
        {
            if ((this.ntUser == uz.ntUser) && (this.jmeno == uz.jmeno) && (this.prijmeni == uz.prijmeni) && (this.kst == uz.kst))
                return true;
            return false;
        }

        /// <summary>
        /// XOR of the four field hashes, with null counted as 0, so equal fields always give equal
        /// hashes as Equals requires. XOR ignores order: swapping jmeno and prijmeni gives the same
        /// hash, and two identical field strings cancel out, which only causes collisions, not
        /// false equality.
        /// </summary>
        public override int GetHashCode()
        {
            int hashUserName = ntUser == null ? 0 : ntUser.GetHashCode();
            int hashJmeno = jmeno == null ? 0 : jmeno.GetHashCode();
            int hashPrjimeni = prijmeni == null ? 0 : prijmeni.GetHashCode();
            int hashKst = kst == null ? 0 : kst.GetHashCode();

            return hashUserName ^ hashJmeno ^ hashPrjimeni ^ hashKst;
        }
    }
}
