/*
 * Finds the listings in Inzerat_Inzerat that are not yet finished, then marks chosen listings as
 * finished and clears idZapujcenehoUseku on chosen employees. Each public method opens its own
 * SqlConnection and closes it in finally. Each catches every exception and appends a dated message
 * to Alsadex.txt under c:\winServices\Problem_sluzba, so callers never see a database error. The
 * two update methods share VytvoritPrikaz, which turns a comma-separated id string into one
 * numbered parameter per id inside an IN list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace SluzbyAplikaci.ALSADEX.Models
{
    class Inzerat
    {
        public int id { get; set; }
        public DateTime datumOd { get; set; }
        public DateTime datumDo { get; set; }

        public int status { get; set; }

        public int idZam { get; set; }

        /// <summary>
        /// Returns only rows with ukonceno = 0. If reading fails partway, the rows read so far are
        /// returned, so the result may be partial or empty.
        /// </summary>
        public static List<Inzerat> SelectInzeraty()
        {
            List<Inzerat> obj = new List<Inzerat>();
            string strSql = "SELECT id, datumOd, datumDo, status, idZam FROM Inzerat_Inzerat WHERE ukonceno = 0";

            using (SqlConnection sqlConn = new SqlConnection("Data Source=sqlserver.example;Initial Catalog=eTrainingQ; user id=<user>; password=<password>;"))
            {

                try
                {
                    sqlConn.Open();

                    SqlCommand cmd = new SqlCommand(strSql, sqlConn);

                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        Inzerat i = new Inzerat();
                        // Ordinals follow the column order of the SELECT. A NULL in columns 0 to 3
                        // makes the typed getter throw, and that exception ends up in the catch
                        // below.
                        i.id = rdr.GetInt32(0);
                        i.datumOd = rdr.GetDateTime(1);
                        i.datumDo = rdr.GetDateTime(2);
                        i.status = rdr.GetInt32(3);

                        // When idZam is NULL it stays at the int default of 0, and
                        // KontrolaInzeratu still adds that 0 to its employee id list.
                        if(rdr.GetValue(4) != DBNull.Value)
                        { 
                            i.idZam = rdr.GetInt32(4);
                        }
                        obj.Add(i);
                    }
                    cmd.Dispose();
                }
                catch (Exception ex)
                {
                    string LogPath = @"c:\winServices\Problem_sluzba";
                    if (!Directory.Exists(LogPath))
                    {
                        Directory.CreateDirectory(LogPath);
                    }
                    // OpenOrCreate does not truncate the file, and the Seek to the end makes each
                    // write append after the earlier entries.
                    using (FileStream ws2 = new FileStream(LogPath + @"\Alsadex.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(ws2))
                    {
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":\n");
                        sw.WriteLine($"Chyba při načtení inzerátů {ex.Message}\n");
                        sw.Flush();
                    }
                }
                finally
                {
                    sqlConn.Close();
                }
            }
            return obj;
        }

        private static SqlCommand VytvoritPrikaz(string strSql, string IDs, SqlConnection sqlConn)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = sqlConn;
            string[] ids = (IDs ?? "").Split(',');
            string[] names = new string[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                names[i] = "@id" + i;
                cmd.Parameters.AddWithValue(names[i], int.Parse(ids[i].Trim()));
            }
            cmd.CommandText = string.Format(strSql, string.Join(",", names));
            return cmd;
        }

        /// <summary>
        /// Setting ukonceno to 1 keeps these listings out of later SelectInzeraty results. A
        /// failure is only logged, so the listings are selected again on the next run.
        /// </summary>
        public static void UpdateUkonceno(string IDs)
        {
            string strSql = "UPDATE Inzerat_Inzerat SET ukonceno=1 WHERE id IN ({0})";

            using (SqlConnection sqlConn = new SqlConnection("Data Source=sqlserver.example;Initial Catalog=eTrainingQ; user id=<user>; password=<password>;"))
            {

                try
                {
                    sqlConn.Open();

                    SqlCommand cmd = VytvoritPrikaz(strSql, IDs, sqlConn);
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
                catch (Exception ex)
                {
                    string LogPath = @"c:\winServices\Problem_sluzba";
                    if (!Directory.Exists(LogPath))
                    {
                        Directory.CreateDirectory(LogPath);
                    }
                    using (FileStream ws2 = new FileStream(LogPath + @"\Alsadex.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(ws2))
                    {
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":\n");
                        sw.WriteLine($"Chyba při updatu inzerátů {ex.Message}\n");
                        sw.Flush();
                    }
                }
                finally
                {
                    sqlConn.Close();
                }
            }
        }

        /// <summary>
        /// IDs here are Matice_Zamestnanec ids taken from idZam, not listing ids. The update runs
        /// on its own connection, so it can succeed even when UpdateUkonceno failed, and the other
        /// way round.
        /// </summary>
        public static void UpdateZam(string IDs)
        {
            string strSql = "UPDATE Matice_Zamestnanec SET idZapujcenehoUseku=null WHERE id IN ({0})";

            using (SqlConnection sqlConn = new SqlConnection("Data Source=sqlserver.example;Initial Catalog=eTrainingQ; user id=<user>; password=<password>;"))
            {

                try
                {
                    sqlConn.Open();

                    SqlCommand cmd = VytvoritPrikaz(strSql, IDs, sqlConn);
                    cmd.ExecuteNonQuery();
                    cmd.Dispose();
                }
                catch (Exception ex)
                {
                    string LogPath = @"c:\winServices\Problem_sluzba";
                    if (!Directory.Exists(LogPath))
                    {
                        Directory.CreateDirectory(LogPath);
                    }
                    using (FileStream ws2 = new FileStream(LogPath +@"\Alsadex.txt", FileMode.OpenOrCreate, FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(ws2))
                    {
                        sw.BaseStream.Seek(0, SeekOrigin.End);
                        sw.WriteLine("\n" + DateTime.Now.ToShortDateString() + ":\n");
                        sw.WriteLine($"Chyba při updatu Zaměstnance {ex.Message}\n");
                        sw.Flush();
                    }
                }
                finally
                {
                    sqlConn.Close();
                }
            }
        }
    }
}
