// Part of the SQL Server stand-in (see Program.cs): TDS tokens and values.
using System.Globalization;
using System.Text;
using Npgsql;

namespace TdsServer
{
    /// <summary>Builds the payload of one server message (little-endian, as TDS tokens are).</summary>
    class TdsZapis
    {
        readonly MemoryStream data = new MemoryStream();
        long posledniDone = -1;

        public void Bajt(byte b) => data.WriteByte(b);
        public void Bajty(params byte[] b) => data.Write(b);
        public void U16(int v) => Bajty(BitConverter.GetBytes((ushort)v));
        public void I32(int v) => Bajty(BitConverter.GetBytes(v));
        public byte[] ToArray() => data.ToArray();

        public void BVarChar(string s)
        {
            Bajt((byte)s.Length);
            Bajty(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            U16(s.Length);
            Bajty(Encoding.Unicode.GetBytes(s));
        }

        public void EnvChange(byte typ, string nova, string stara)
        {
            Bajt(0xE3);
            U16(3 + 2 * (nova.Length + stara.Length));
            Bajt(typ);
            BVarChar(nova);
            BVarChar(stara);
        }

        public void Done(byte token, int status, int prikaz, long pocet)
        {
            Bajt(token);
            posledniDone = data.Position;
            U16(status);
            U16(prikaz);
            Bajty(BitConverter.GetBytes(pocet));
        }

        /// <summary>Ends a batch: its last DONE must not say that more follows; a batch that ran nothing gets one DONE.</summary>
        public void UkonciDavku()
        {
            if (posledniDone < 0)
            {
                Done(0xFD, 0, 0, 0);
                return;
            }
            long pozice = data.Position;
            data.Position = posledniDone;
            int status = data.ReadByte();
            data.Position = posledniDone;
            data.WriteByte((byte)(status & ~0x01));
            data.Position = pozice;
        }

        public void Chyba(int cislo, byte trida, string zprava)
        {
            var telo = new TdsZapis();
            telo.I32(cislo);
            telo.Bajt(1);
            telo.Bajt(trida);
            telo.UsVarChar(zprava);
            telo.BVarChar("TdsServer");
            telo.BVarChar("");
            telo.I32(1);
            byte[] b = telo.ToArray();
            Bajt(0xAA);
            U16(b.Length);
            Bajty(b);
        }
    }

    /// <summary>Reads an RPC request: parameter names and their TYPE_INFO and values.</summary>
    class TdsCteni
    {
        readonly byte[] data;
        int pozice;

        public TdsCteni(byte[] data, int pozice)
        {
            this.data = data;
            this.pozice = pozice;
        }

        public bool Konec => pozice >= data.Length;
        public byte Bajt() => data[pozice++];
        public int U16() { int v = BitConverter.ToUInt16(data, pozice); pozice += 2; return v; }
        int I32() { int v = BitConverter.ToInt32(data, pozice); pozice += 4; return v; }

        byte[] Bajty(int n)
        {
            var b = new byte[n];
            Array.Copy(data, pozice, b, 0, n);
            pozice += n;
            return b;
        }

        public string BVarChar() => Encoding.Unicode.GetString(Bajty(Bajt() * 2));

        public object Hodnota()
        {
            byte typ = Bajt();
            switch (typ)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                    {
                        Bajt();
                        int delka = Bajt();
                        if (delka == 0)
                            return null;
                        byte[] b = Bajty(delka);
                        if (typ == 0x68)
                            return b[0] != 0;
                        if (typ == 0x26)
                            return delka == 1 ? b[0] : delka == 2 ? BitConverter.ToInt16(b, 0) : delka == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                        if (typ == 0x6D)
                            return delka == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                        if (delka == 4)
                            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                    {
                        int maximum = U16();
                        Bajty(5);
                        if (maximum == 0xFFFF)
                            return Plp();
                        int delka = U16();
                        return delka == 0xFFFF ? null : Encoding.Unicode.GetString(Bajty(delka));
                    }
                case 0x63: // NTEXT
                    {
                        I32();
                        Bajty(5);
                        int delka = I32();
                        return delka == -1 ? null : Encoding.Unicode.GetString(Bajty(delka));
                    }
                default:
                    throw new NotSupportedException("TDS parameter type 0x" + typ.ToString("X2"));
            }
        }

        string Plp()
        {
            long celkem = BitConverter.ToInt64(data, pozice);
            pozice += 8;
            if (celkem == -1)
                return null;
            var b = new MemoryStream();
            for (int delka = I32(); delka != 0; delka = I32())
                b.Write(Bajty(delka));
            return Encoding.Unicode.GetString(b.ToArray());
        }
    }

    /// <summary>Converts values between TDS and PostgreSQL.</summary>
    static class TdsHodnoty
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>Parameters go to PostgreSQL as text of unknown type, which it casts to the column's type.</summary>
        public static object NaText(object hodnota)
        {
            switch (hodnota)
            {
                case null: return DBNull.Value;
                case bool b: return b ? "true" : "false";
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToString(hodnota, CultureInfo.InvariantCulture);
            }
        }

        enum Druh { Cele, Velke, Bit, Plovouci, Datum, Text }

        static Druh DruhSloupce(Type typ)
        {
            if (typ == typeof(short) || typ == typeof(int)) return Druh.Cele;
            if (typ == typeof(long)) return Druh.Velke;
            if (typ == typeof(bool)) return Druh.Bit;
            // Decimal columns are sent as 8-byte floats, so exact decimal values can lose digits,
            // where SQL Server would send a DECIMAL.
            if (typ == typeof(float) || typ == typeof(double) || typ == typeof(decimal)) return Druh.Plovouci;
            if (typ == typeof(DateTime) || typ == typeof(DateOnly)) return Druh.Datum;
            return Druh.Text;
        }

        /// <summary>Writes COLMETADATA and the rows of the result set; returns the number of rows.</summary>
        public static long ZapisVysledek(NpgsqlDataReader rdr, TdsZapis odpoved)
        {
            var druhy = new Druh[rdr.FieldCount];
            odpoved.Bajt(0x81);
            odpoved.U16(rdr.FieldCount);
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                druhy[i] = DruhSloupce(rdr.GetFieldType(i));
                odpoved.I32(0);
                // Every column is marked nullable, whatever PostgreSQL reports about it.
                odpoved.U16(0x0009);
                switch (druhy[i])
                {
                    case Druh.Cele: odpoved.Bajty(0x26, 0x04); break;
                    case Druh.Velke: odpoved.Bajty(0x26, 0x08); break;
                    case Druh.Bit: odpoved.Bajty(0x68, 0x01); break;
                    case Druh.Plovouci: odpoved.Bajty(0x6D, 0x08); break;
                    case Druh.Datum: odpoved.Bajty(0x6F, 0x08); break;
                    // Any other column type, binary or UUID among them, goes out as its
                    // invariant-culture text in an nvarchar(4000).
                    default: odpoved.Bajty(0xE7, 0x40, 0x1F); odpoved.Bajty(Collation); break;
                }
                odpoved.BVarChar(rdr.GetName(i));
            }
            long pocet = 0;
            while (rdr.Read())
            {
                odpoved.Bajt(0xD1);
                for (int i = 0; i < druhy.Length; i++)
                {
                    object hodnota = rdr.IsDBNull(i) ? null : rdr.GetValue(i);
                    if (hodnota == null)
                    {
                        if (druhy[i] == Druh.Text) odpoved.U16(0xFFFF); else odpoved.Bajt(0);
                        continue;
                    }
                    switch (druhy[i])
                    {
                        case Druh.Cele: odpoved.Bajt(4); odpoved.I32(Convert.ToInt32(hodnota)); break;
                        case Druh.Velke: odpoved.Bajt(8); odpoved.Bajty(BitConverter.GetBytes(Convert.ToInt64(hodnota))); break;
                        case Druh.Bit: odpoved.Bajt(1); odpoved.Bajt((bool)hodnota ? (byte)1 : (byte)0); break;
                        case Druh.Plovouci: odpoved.Bajt(8); odpoved.Bajty(BitConverter.GetBytes(Convert.ToDouble(hodnota))); break;
                        case Druh.Datum:
                            {
                                DateTime d = hodnota is DateOnly den ? den.ToDateTime(TimeOnly.MinValue) : (DateTime)hodnota;
                                long tiky = Math.Min((long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3), 300L * 86400 - 1);
                                odpoved.Bajt(8);
                                odpoved.I32((d.Date - new DateTime(1900, 1, 1)).Days);
                                odpoved.Bajty(BitConverter.GetBytes((uint)tiky));
                                break;
                            }
                        default:
                            byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(hodnota, CultureInfo.InvariantCulture));
                            odpoved.U16(b.Length);
                            odpoved.Bajty(b);
                            break;
                    }
                }
                pocet++;
            }
            return pocet;
        }
    }
}
