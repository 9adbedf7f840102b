/*
 * Finds inactive employees whose end date is more than two years old and deletes them together
 * with their dependent rows. SelectZamKeSmazani returns the matching ids as a comma-separated
 * string, which is the format SmazatZam accepts. SmazatZam binds each id as a parameter and
 * deletes from six tables in one command. Each method opens its own connection, and on an
 * exception appends the date and error message to Alsadex.txt under c:\winServices\Problem_sluzba.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows;

namespace SluzbyAplikaci.ALSADEX.Models
{
    class Zamestnanec
    {
        public static string SelectZamKeSmazani()
        {
            // Stays empty when no rows match or the query fails, so callers get an empty string
            // rather than null.
            string IDs = "";
            string query = "SELECT id FROM Zamestnanec WHERE aktivni = 0 AND datumUkonceni < @datum";
            using(SqlConnection Connection = new SqlConnection("Data Source=sql01.example;Initial Catalog=eTrainingQ; user id=<user>; password=<password>;"))
            {
                try
                {
                    Connection.Open();
                    SqlCommand command = new SqlCommand(query, Connection);
                    // The cutoff is today's midnight minus two years and the comparison is strict,
                    // so an employee who ended on that exact day is kept.
                    command.Parameters.AddWithValue("@datum", DateTime.Now.Date.AddYears(-2));
                    SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Every id is followed by a comma, so ids 5 and 9 build "5,9,".
                        IDs += "" + reader.GetInt32(0) + ",";
                    }
                    command.Dispose();
                    if(IDs != "")
                    {
                        // Removes the trailing comma, turning "5,9," into "5,9"; the guard keeps
                        // an empty string from being indexed at -1.
                        IDs = IDs.Remove(IDs.Length - 1, 1);
                    }
                }
                catch(Exception Ex)
                {
                    string directoryName = @"c:\winServices\Problem_sluzba";
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    using (var fs = new FileStream(directoryName + @"\Alsadex.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter sw = new StreamWriter(fs);
                        // Seeking to the end makes OpenOrCreate append to the existing log instead
                        // of overwriting it from the start.
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":\n");
                        sw.WriteLine("Chyba při načtení zaměstnanců pro smazání " + Ex.Message + "\n");
                        sw.Flush();
                    }
                }
                finally
                {
                    Connection.Close();
                }            
            }
            return IDs;
        }

        public static bool SmazatZam(string IDs)
        {
            bool b = false;
            // Null is treated as empty, and RemoveEmptyEntries drops blanks, so "5,,9," yields two
            // ids.
            string[] ids = (IDs ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] nazvyParametru = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                // Builds one name per id (@id0, @id1, ...), and the same names are reused in all
                // six IN lists.
                nazvyParametru[i] = "@id" + i;
            }
            string parametry = string.Join(",", nazvyParametru);
            // Dependent tables are cleared before Zamestnanec, so employee rows are deleted last
            // within the single batch.
            string query = "DELETE Zaskoleni " +
                "WHERE idZam IN (" + parametry + ") " +
                "DELETE CheckListZam WHERE idZam IN (" + parametry + ") " +
                "DELETE CheckListStanice WHERE idZam IN (" + parametry + ") " +
                "DELETE Hodnoceni WHERE idZam IN (" + parametry + ") " +
                "DELETE Matice_Kompetence WHERE idZam IN (" + parametry + ") " +
                "DELETE Zamestnanec WHERE id IN (" + parametry + ")";

            using (SqlConnection Connection = new SqlConnection("Data Source=sql01.example;Initial Catalog=eTrainingQ; user id=<user>; password=<password>;"))
            {
                try
                {
                    Connection.Open();
                    SqlCommand command = new SqlCommand(query, Connection);
                    for (int i = 0; i < ids.Length; i++)
                    {
                        // Each value is bound as a string with surrounding spaces trimmed, so " 9"
                        // matches id 9.
                        command.Parameters.AddWithValue(nazvyParametru[i], ids[i].Trim());
                    }
                    command.ExecuteNonQuery();
                    command.Dispose();
                    // Set only when the whole batch ran without an exception; it says nothing
                    // about how many rows were deleted.
                    b = true;
                }
                catch (Exception Ex)
                {
                    string directoryName = @"c:\winServices\Problem_sluzba";
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    using (var fs = new FileStream(directoryName + @"\Alsadex.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter sw = new StreamWriter(fs);
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":\n");
                        sw.WriteLine("Chyba při smazaní zaměstnanců " + Ex.Message + "\n");
                        sw.Flush();
                    }
                }
                finally
                {
                    Connection.Close();
                }
            }
            return b;
        }
    }
}
