// Part of the SQL Server stand-in (see Program.cs): turns a T-SQL batch of the program's own kind
// into PostgreSQL statements. [names] become "names", @parameters become $1, $2… (values are handed
// on as parameters, never spliced), a batch is split into its statements (with or without
// semicolons), "IF @@ROWCOUNT=0 stmt" runs stmt only when the statement before it touched no row,
// and "DELETE x WHERE" gets its FROM.
using System.Text;
using System.Text.RegularExpressions;

namespace TdsServer
{
    class Prikaz
    {
        public string Text;
        public List<object> Hodnoty = new List<object>();
        public bool JenKdyzNicNezmeneno;
    }

    static class SqlPreklad
    {
        static readonly HashSet<string> ZacatkyPrikazu = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "IF" };
        static readonly HashSet<string> PredSelectNedelit = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "UNION", "ALL", "EXCEPT", "INTERSECT" };

        public static List<Prikaz> Preloz(string sql, IDictionary<string, object> parametry)
        {
            var prikazy = new List<Prikaz>();
            var text = new StringBuilder();
            var cisla = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var aktualni = new Prikaz();
            int hloubka = 0;
            string prvniSlovo = null, posledniSlovo = null;
            bool cekaTeloIf = false;

            void Ukonci()
            {
                string t = text.ToString().Trim();
                if (t.Length > 0)
                {
                    Match podminka = Regex.Match(t, @"^IF\s+@@ROWCOUNT\s*=\s*0\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (podminka.Success)
                    {
                        aktualni.JenKdyzNicNezmeneno = true;
                        t = podminka.Groups[1].Value;
                    }
                    else if (t.StartsWith("IF", StringComparison.OrdinalIgnoreCase))
                        throw new NotSupportedException("Only IF @@ROWCOUNT=0 is supported: " + t);
                    aktualni.Text = Regex.Replace(t, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
                    prikazy.Add(aktualni);
                }
                aktualni = new Prikaz();
                text.Clear();
                cisla.Clear();
                prvniSlovo = posledniSlovo = null;
                cekaTeloIf = false;
            }

            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    int konec = i + 1;
                    while (konec < sql.Length && !(sql[konec] == c && (konec + 1 >= sql.Length || sql[konec + 1] != c)))
                        konec += sql[konec] == c ? 2 : 1;
                    text.Append(sql, i, Math.Min(konec + 1, sql.Length) - i);
                    i = konec + 1;
                }
                else if (c == '[')
                {
                    int konec = sql.IndexOf(']', i);
                    if (konec < 0) konec = sql.Length;
                    // The first ] always ends the name, whereas in SQL Server ]] inside brackets
                    // stands for one ].
                    text.Append('"').Append(sql.Substring(i + 1, konec - i - 1).Replace("\"", "\"\"")).Append('"');
                    i = konec + 1;
                }
                else if (c == '@' && i + 1 < sql.Length && sql[i + 1] == '@')
                {
                    int konec = i + 2;
                    while (konec < sql.Length && (char.IsLetterOrDigit(sql[konec]) || sql[konec] == '_')) konec++;
                    text.Append(sql, i, konec - i);
                    i = konec;
                }
                else if (c == '@')
                {
                    int konec = i + 1;
                    while (konec < sql.Length && (char.IsLetterOrDigit(sql[konec]) || sql[konec] == '_')) konec++;
                    string jmeno = sql.Substring(i, konec - i);
                    if (!cisla.TryGetValue(jmeno, out int cislo))
                    {
                        if (parametry == null || !parametry.TryGetValue(jmeno, out object hodnota))
                            throw new ArgumentException("Must declare the scalar variable \"" + jmeno + "\".");
                        aktualni.Hodnoty.Add(hodnota);
                        cislo = aktualni.Hodnoty.Count;
                        cisla[jmeno] = cislo;
                    }
                    text.Append('$').Append(cislo);
                    i = konec;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int konec = i;
                    while (konec < sql.Length && (char.IsLetterOrDigit(sql[konec]) || sql[konec] == '_' || sql[konec] == '$')) konec++;
                    string slovo = sql.Substring(i, konec - i);
                    // Only SELECT, INSERT, UPDATE, DELETE and IF start a new statement. A
                    // statement beginning with another keyword, such as SET, stays joined to the
                    // statement before it.
                    if (hloubka == 0 && ZacatkyPrikazu.Contains(slovo) && prvniSlovo != null)
                    {
                        bool dalsiPrikaz = !(slovo.Equals("SELECT", StringComparison.OrdinalIgnoreCase)
                            && (PredSelectNedelit.Contains(posledniSlovo ?? "") || "INSERT".Equals(prvniSlovo, StringComparison.OrdinalIgnoreCase)));
                        if (cekaTeloIf)
                        {
                            cekaTeloIf = false;
                            dalsiPrikaz = false;
                        }
                        if (dalsiPrikaz)
                            Ukonci();
                    }
                    if (prvniSlovo == null)
                    {
                        prvniSlovo = slovo;
                        cekaTeloIf = slovo.Equals("IF", StringComparison.OrdinalIgnoreCase);
                    }
                    posledniSlovo = slovo;
                    text.Append(slovo);
                    i = konec;
                }
                else
                {
                    if (c == '(') hloubka++;
                    else if (c == ')') hloubka--;
                    if (c == ';' && hloubka == 0)
                        Ukonci();
                    else
                        text.Append(c);
                    i++;
                }
            }
            Ukonci();
            return prikazy;
        }
    }
}
