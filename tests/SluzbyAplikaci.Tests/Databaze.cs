using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace SluzbyAplikaci.Tests
{
    /// <summary>
    /// Seeds and reads the stand-in databases through SqlClient, as the program does; values go
    /// as parameters @p0, @p1, …
    /// </summary>
    static class Databaze
    {
        public const string ETrainingQ = "Data Source=sqlserver.example;Initial Catalog=eTrainingQ; user id=<user>; password=<password>;";
        public const string HrlGlobal = "Data Source=globalsql.example;Initial Catalog=hrlGlobal; user id=hrlGlobUser; password=<password>;";
        public const string Ipo = "Data Source=sql02.example;Initial Catalog=ipo; user id=<USER_ID>; password=<PASSWORD>;";

        private static SqlCommand Prikaz(SqlConnection conn, string sql, object[] hodnoty)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            for (int i = 0; i < hodnoty.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, hodnoty[i] ?? DBNull.Value);
            return cmd;
        }

        public static void Proved(string spojeni, string sql, params object[] hodnoty)
        {
            using (SqlConnection conn = new SqlConnection(spojeni))
            {
                conn.Open();
                using (SqlCommand cmd = Prikaz(conn, sql, hodnoty))
                    cmd.ExecuteNonQuery();
            }
        }

        public static List<object[]> Nacti(string spojeni, string sql, params object[] hodnoty)
        {
            List<object[]> radky = new List<object[]>();
            using (SqlConnection conn = new SqlConnection(spojeni))
            {
                conn.Open();
                using (SqlCommand cmd = Prikaz(conn, sql, hodnoty))
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        object[] radek = new object[rdr.FieldCount];
                        rdr.GetValues(radek);
                        radky.Add(radek);
                    }
                }
            }
            return radky;
        }

        public static void Vyprazdnit(string spojeni, params string[] tabulky)
        {
            foreach (string tabulka in tabulky)
                Proved(spojeni, "DELETE FROM " + tabulka);
        }

        /// <summary>
        /// Runs a job while the table is renamed to tabulka_jinde, so that the job's queries of it
        /// fail; the table gets its name back afterwards.
        /// </summary>
        public static void BezTabulky(string spojeni, string tabulka, Action beh)
        {
            string jmeno = tabulka.Substring(tabulka.LastIndexOf('.') + 1);
            Proved(spojeni, "ALTER TABLE " + tabulka + " RENAME TO " + jmeno + "_jinde");
            try
            {
                beh();
            }
            finally
            {
                Proved(spojeni, "ALTER TABLE " + tabulka + "_jinde RENAME TO " + jmeno);
            }
        }

        /// <summary>Removes a log file of the program (the same literal path that the program uses).</summary>
        public static void VycistitLog(string cesta)
        {
            if (File.Exists(cesta))
                File.Delete(cesta);
        }

        public static string PrectiLog(string cesta)
        {
            return File.Exists(cesta) ? File.ReadAllText(cesta) : "";
        }
    }
}
