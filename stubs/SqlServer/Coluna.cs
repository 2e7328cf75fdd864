// Stand-in for Microsoft SQL Server: the TDS type of each result column and the encoding of its values.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public enum Tipo { Int1, Int2, Int4, Int8, Bit, Float, Money, Decimal, DataHora, Texto, Bytes }

    /// <summary>
    /// A result column: its type comes from the SQLite declared type when every value fits it, else
    /// from the values (integers → int or bigint, doubles → float, text → varchar or, in the stored
    /// 'yyyy-MM-dd HH:mm:ss.fff' form, datetime, blobs → varbinary). Always the nullable N-variants.
    /// </summary>
    public sealed class Coluna
    {
        public const string FormatoData = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly string[] s_formatos = { FormatoData, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss" };
        private static readonly DateTime s_1900 = new DateTime(1900, 1, 1);
        /// <summary>
        /// Every text column is sent with this one fixed collation, whereas SQL Server sends the
        /// collation of each column.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public string Nome;
        public Tipo Tipo;
        public int Escala;

        /// <summary>
        /// Result column types are taken from the declared SQLite type and, when a value does not
        /// fit it, from the values themselves, so the same query can report different column types
        /// for different rows; SQL Server derives a column's type from the query alone, whatever
        /// the rows hold.
        /// </summary>
        public static Coluna[] Tipifica(Resultado r)
        {
            Coluna[] cols = new Coluna[r.Nomes.Length];
            for (int i = 0; i < cols.Length; i++)
            {
                Coluna c = new Coluna();
                c.Nome = r.Nomes[i];
                if (!c.DoDeclarado(r.Declarados[i]) || !c.Cabem(r, i))
                {
                    c.Escala = 0;
                    c.Tipo = Inferido(r, i);
                }
                cols[i] = c;
            }
            return cols;
        }

        private bool DoDeclarado(string d)
        {
            Match m = Regex.Match(d, @"^\s*(\w+)(?:\s*\(\s*\d+\s*(?:,\s*(\d+))?)?");
            string t = m.Groups[1].Value;
            switch (t)
            {
                case "tinyint": Tipo = Tipo.Int1; return true;
                case "smallint": Tipo = Tipo.Int2; return true;
                case "bigint": Tipo = Tipo.Int8; return true;
                case "bit": Tipo = Tipo.Bit; return true;
                case "money": case "smallmoney": Tipo = Tipo.Money; return true;
                case "float": case "real": case "double": Tipo = Tipo.Float; return true;
                case "datetime": case "smalldatetime": case "date": Tipo = Tipo.DataHora; return true;
                case "image": case "varbinary": case "binary": case "blob": Tipo = Tipo.Bytes; return true;
                case "decimal": case "numeric":
                    Tipo = Tipo.Decimal;
                    Escala = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
                    return true;
            }
            if (t.Contains("int"))
            {
                Tipo = Tipo.Int4;
                return true;
            }
            if (t.Contains("char") || t.Contains("text") || t.Contains("clob"))
            {
                Tipo = Tipo.Texto;
                return true;
            }
            return false;
        }

        private bool Cabem(Resultado r, int i)
        {
            try
            {
                foreach (object[] l in r.Linhas)
                {
                    Converte(l[i]);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Tipo Inferido(Resultado r, int i)
        {
            bool inteiros = true, numeros = true, bytes = true, datas = true, algum = false;
            foreach (object[] l in r.Linhas)
            {
                object v = l[i];
                if (v == null)
                {
                    continue;
                }
                algum = true;
                inteiros &= v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue;
                numeros &= v is long || v is double;
                bytes &= v is byte[];
                DateTime d;
                datas &= v is string && DateTime.TryParseExact((string)v, FormatoData, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
            }
            if (!algum)
            {
                return Tipo.Texto;
            }
            if (inteiros)
            {
                return Tipo.Int4;
            }
            if (numeros)
            {
                bool todosLong = true;
                foreach (object[] l in r.Linhas)
                {
                    todosLong &= l[i] == null || l[i] is long;
                }
                return todosLong ? Tipo.Int8 : Tipo.Float;
            }
            return bytes ? Tipo.Bytes : datas ? Tipo.DataHora : Tipo.Texto;
        }

        /// <summary>The value as this column's .NET type (null stays null); throws when it does not fit.</summary>
        private object Converte(object v)
        {
            if (v == null)
            {
                return null;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (Tipo)
            {
                case Tipo.Int1: return checked((byte)Inteiro(v));
                case Tipo.Int2: return checked((short)Inteiro(v));
                case Tipo.Int4: return checked((int)Inteiro(v));
                case Tipo.Int8: return Inteiro(v);
                case Tipo.Bit: return Inteiro(v) != 0;
                case Tipo.Float: return v is string ? double.Parse((string)v, inv) : Convert.ToDouble(v, inv);
                case Tipo.Money:
                case Tipo.Decimal:
                    decimal m = v is string ? decimal.Parse((string)v, NumberStyles.Float, inv) : Convert.ToDecimal(v, inv);
                    return Math.Round(m, Tipo == Tipo.Money ? 4 : Escala);
                case Tipo.DataHora:
                    return DateTime.ParseExact((string)v, s_formatos, inv, DateTimeStyles.None);
                case Tipo.Bytes:
                    return v is byte[] ? v : Encoding.UTF8.GetBytes(Convert.ToString(v, inv));
                default:
                    return v is byte[] ? BitConverter.ToString((byte[])v).Replace("-", "") : v is double ? ((double)v).ToString("R", inv) : Convert.ToString(v, inv);
            }
        }

        private static long Inteiro(object v)
        {
            if (v is double && Math.Floor((double)v) == (double)v)
            {
                return checked((long)(double)v);
            }
            return v is string ? long.Parse((string)v, CultureInfo.InvariantCulture) : (long)v;
        }

        /// <summary>COLMETADATA for this column: user type, flags (nullable), TYPE_INFO, name.</summary>
        public void EscreveMeta(BinaryWriter w)
        {
            w.Write(0);
            w.Write((ushort)0x0009);
            switch (Tipo)
            {
                case Tipo.Int1: w.Write((byte)0x26); w.Write((byte)1); break;
                case Tipo.Int2: w.Write((byte)0x26); w.Write((byte)2); break;
                case Tipo.Int4: w.Write((byte)0x26); w.Write((byte)4); break;
                case Tipo.Int8: w.Write((byte)0x26); w.Write((byte)8); break;
                case Tipo.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case Tipo.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case Tipo.Money: w.Write((byte)0x6E); w.Write((byte)8); break;
                case Tipo.DataHora: w.Write((byte)0x6F); w.Write((byte)8); break;
                case Tipo.Decimal: w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write((byte)Escala); break;
                case Tipo.Bytes: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
            Sessao.BVarChar(w, Nome);
        }

        /// <summary>One value of a ROW token.</summary>
        public void EscreveValor(BinaryWriter w, object valor)
        {
            object v = Converte(valor);
            if (Tipo == Tipo.Texto || Tipo == Tipo.Bytes)
            {
                if (v == null)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                byte[] b = Tipo == Tipo.Bytes ? (byte[])v : Encoding.Unicode.GetBytes((string)v);
                w.Write((long)b.Length);
                if (b.Length > 0)
                {
                    w.Write(b.Length);
                    w.Write(b);
                }
                w.Write(0);
                return;
            }
            if (v == null)
            {
                w.Write((byte)0);
                return;
            }
            switch (Tipo)
            {
                case Tipo.Int1: w.Write((byte)1); w.Write((byte)v); break;
                case Tipo.Int2: w.Write((byte)2); w.Write((short)v); break;
                case Tipo.Int4: w.Write((byte)4); w.Write((int)v); break;
                case Tipo.Int8: w.Write((byte)8); w.Write((long)v); break;
                case Tipo.Bit: w.Write((byte)1); w.Write((bool)v ? (byte)1 : (byte)0); break;
                case Tipo.Float: w.Write((byte)8); w.Write((double)v); break;
                case Tipo.Money:
                    long dm = (long)((decimal)v * 10000m);
                    w.Write((byte)8);
                    w.Write((int)(dm >> 32));
                    w.Write((uint)dm);
                    break;
                case Tipo.DataHora:
                    DateTime d = (DateTime)v;
                    w.Write((byte)8);
                    w.Write((d.Date - s_1900).Days);
                    w.Write((uint)Math.Min(25919999, Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)));
                    break;
                case Tipo.Decimal:
                    decimal x = (decimal)v;
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(x) * (decimal)Math.Pow(10, Escala)));
                    w.Write((byte)17);
                    w.Write(x < 0 ? (byte)0 : (byte)1);
                    w.Write(bits[0]);
                    w.Write(bits[1]);
                    w.Write(bits[2]);
                    w.Write(0);
                    break;
            }
        }
    }
}
