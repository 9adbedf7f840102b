// Stand-in for Microsoft SQL Server, which can't be had on this machine. A small TDS 7.4 server on
// 127.0.0.1:1433 that hands every statement to PostgreSQL: the login's database (Initial Catalog)
// picks the PostgreSQL database of the same name, any user and password are accepted. It does only
// what SluzbyAplikaci's own SQL needs: SQL batches and sp_executesql calls, result sets of integer,
// boolean, float, date/time and text columns, row counts, and PostgreSQL's errors sent back as SQL
// errors. PostgreSQL is reached with the connection string in TDS_POSTGRES, by default through its
// Unix socket as the current user.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

namespace TdsServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string postgres = Environment.GetEnvironmentVariable("TDS_POSTGRES")
                ?? "Host=/var/run/postgresql;Username=" + Environment.UserName;
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
            listener.Start();
            Console.WriteLine("TDS stand-in listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient klient = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        using (klient)
                            new Spojeni(klient.GetStream(), postgres).Obsluhuj();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Connection ended: " + ex.Message);
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }

    class Spojeni
    {
        const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        readonly Stream proud;
        readonly string postgres;
        NpgsqlConnection pg;

        public Spojeni(Stream proud, string postgres)
        {
            this.proud = proud;
            this.postgres = postgres;
        }

        public void Obsluhuj()
        {
            try
            {
                while (true)
                {
                    byte[] data = CtiZpravu(out byte typ);
                    if (data == null)
                        return;
                    var odpoved = new TdsZapis();
                    switch (typ)
                    {
                        case 0x12: Prelogin(odpoved); break;
                        case 0x10: Login(data, odpoved); break;
                        case 0x01: Davka(data, odpoved); break;
                        case 0x03: Rpc(data, odpoved); break;
                        // An attention, which is a cancel request, gets an immediate DONE with the
                        // acknowledgment bit set. Unlike SQL Server, nothing is cancelled, because
                        // each request is answered only after it has run to the end.
                        case 0x06: odpoved.Done(0xFD, 0x20, 0, 0); break;
                        default: throw new NotSupportedException("TDS packet type " + typ);
                    }
                    Posli(odpoved.ToArray());
                }
            }
            finally
            {
                pg?.Dispose();
            }
        }

        byte[] CtiZpravu(out byte typ)
        {
            typ = 0;
            var zprava = new MemoryStream();
            var hlavicka = new byte[8];
            while (true)
            {
                if (!CtiPresne(hlavicka))
                    return null;
                typ = hlavicka[0];
                var telo = new byte[((hlavicka[2] << 8) | hlavicka[3]) - 8];
                if (!CtiPresne(telo))
                    return null;
                zprava.Write(telo);
                if ((hlavicka[1] & 0x01) != 0)
                    return zprava.ToArray();
            }
        }

        bool CtiPresne(byte[] buffer)
        {
            int precteno = 0;
            while (precteno < buffer.Length)
            {
                int n = proud.Read(buffer, precteno, buffer.Length - precteno);
                if (n == 0)
                    return false;
                precteno += n;
            }
            return true;
        }

        void Posli(byte[] data)
        {
            const int velikost = 4096 - 8;
            int pozice = 0;
            byte cislo = 1;
            do
            {
                int delka = Math.Min(velikost, data.Length - pozice);
                bool posledni = pozice + delka >= data.Length;
                var paket = new byte[delka + 8];
                paket[0] = 0x04;
                paket[1] = (byte)(posledni ? 0x01 : 0x00);
                paket[2] = (byte)((delka + 8) >> 8);
                paket[3] = (byte)(delka + 8);
                paket[6] = cislo++;
                Array.Copy(data, pozice, paket, 8, delka);
                proud.Write(paket);
                pozice += delka;
            } while (pozice < data.Length);
            proud.Flush();
        }

        static void Prelogin(TdsZapis odpoved)
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported), terminator.
            odpoved.Bajty(0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF);
            odpoved.Bajty(0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02);
        }

        void Login(byte[] data, TdsZapis odpoved)
        {
            string databaze = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
            try
            {
                var builder = new NpgsqlConnectionStringBuilder(postgres) { Database = databaze };
                pg = new NpgsqlConnection(builder.ConnectionString);
                pg.Open();
            }
            catch (Exception ex)
            {
                odpoved.Chyba(18456, 14, "Login failed: cannot open database \"" + databaze + "\": " + ex.Message);
                odpoved.Done(0xFD, DoneError, 0, 0);
                return;
            }
            odpoved.EnvChange(1, databaze, "");
            odpoved.Bajt(0xE3); odpoved.U16(8); odpoved.Bajt(7); odpoved.Bajt(5); odpoved.Bajty(TdsHodnoty.Collation); odpoved.Bajt(0);
            // The packet size is fixed at 4096, whatever the client asks for at login, while SQL
            // Server negotiates it; Posli splits its replies at this same size.
            odpoved.EnvChange(4, "4096", "4096");
            byte[] program = Encoding.Unicode.GetBytes("TDS stand-in");
            odpoved.Bajt(0xAD); odpoved.U16((ushort)(10 + program.Length));
            // The login acknowledgment always names TDS 7.4, whatever version the client offers.
            odpoved.Bajty(0x01, 0x74, 0x00, 0x00, 0x04);
            odpoved.Bajt((byte)(program.Length / 2)); odpoved.Bajty(program);
            odpoved.Bajty(0x10, 0x00, 0x00, 0x00);
            odpoved.Done(0xFD, 0, 0, 0);
        }

        void Davka(byte[] data, TdsZapis odpoved)
        {
            int zacatek = BitConverter.ToInt32(data, 0);
            string sql = Encoding.Unicode.GetString(data, zacatek, data.Length - zacatek);
            if (Proved(sql, null, odpoved, 0xFD))
                odpoved.UkonciDavku();
            else
                odpoved.Done(0xFD, DoneError, 0, 0);
        }

        void Rpc(byte[] data, TdsZapis odpoved)
        {
            var cteni = new TdsCteni(data, BitConverter.ToInt32(data, 0));
            if (cteni.U16() != 0xFFFF || cteni.U16() != 10)
            {
                odpoved.Chyba(2812, 16, "Only sp_executesql is supported.");
                odpoved.Done(0xFE, DoneError, 0, 0);
                return;
            }
            cteni.U16();
            string sql = null;
            var parametry = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int poradi = 0; !cteni.Konec; poradi++)
            {
                string jmeno = cteni.BVarChar();
                cteni.Bajt();
                object hodnota = cteni.Hodnota();
                if (poradi == 0)
                    sql = (string)hodnota;
                else if (poradi > 1)
                    parametry[jmeno] = hodnota;
            }
            if (Proved(sql, parametry, odpoved, 0xFF))
            {
                // The return status is always 0, because no stored procedure really runs.
                odpoved.Bajt(0x79); odpoved.I32(0);
                odpoved.Done(0xFE, 0, 0, 0);
            }
            else
                odpoved.Done(0xFE, DoneError, 0, 0);
        }

        bool Proved(string sql, IDictionary<string, object> parametry, TdsZapis odpoved, byte tokenDone)
        {
            long posledniPocet = 0;
            try
            {
                foreach (Prikaz prikaz in SqlPreklad.Preloz(sql, parametry))
                {
                    if (prikaz.JenKdyzNicNezmeneno && posledniPocet != 0)
                        continue;
                    using (var cmd = new NpgsqlCommand(prikaz.Text, pg))
                    {
                        foreach (object hodnota in prikaz.Hodnoty)
                            cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Unknown, Value = TdsHodnoty.NaText(hodnota) });
                        using (NpgsqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.FieldCount > 0)
                            {
                                posledniPocet = TdsHodnoty.ZapisVysledek(rdr, odpoved);
                                odpoved.Done(tokenDone, DoneMore | DoneCount, 0xC1, posledniPocet);
                            }
                            else
                            {
                                posledniPocet = Math.Max(rdr.RecordsAffected, 0);
                                odpoved.Done(tokenDone, DoneMore | DoneCount, 0xC3, posledniPocet);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is ArgumentException || ex is NotSupportedException || ex is InvalidCastException)
            {
                // Error numbers are fixed: 50000 for any PostgreSQL error and 137 for every other
                // failure, so they don't match the numbers SQL Server would give for the same
                // problem.
                odpoved.Chyba(ex is PostgresException ? 50000 : 137, 16, ex.Message);
                return false;
            }
            return true;
        }
    }
}
