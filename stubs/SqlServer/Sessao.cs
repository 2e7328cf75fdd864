// Stand-in for Microsoft SQL Server: one client connection speaking TDS 7.4 (PRELOGIN, LOGIN7, SQL
// batches, RPC sp_executesql, Transaction Manager requests, attention), answered through SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class Sessao
    {
        private const int TamanhoPacote = 4096;
        /// <summary>
        /// Every PRELOGIN gets this same fixed reply whatever the client offers, whereas SQL Server
        /// builds its answer from the client's options and its own settings.
        /// </summary>
        private static readonly byte[] s_preLogin = Hex("00001a00060100200001020021000103002200000400220001ff0f0008450000020000");
        private static long s_transaccoes;

        private readonly Servidor m_srv;
        private readonly TcpClient m_cliente;
        private readonly Stream m_rede;
        private readonly MemoryStream m_saida = new MemoryStream();
        private readonly BinaryWriter m_w;
        private Base m_base, m_baseLogin;
        private Base m_trans;               // the database whose transaction this session owns
        private byte[] m_descritor = new byte[8];
        private byte m_numPacote;

        public Sessao(Servidor srv, TcpClient cliente)
        {
            m_srv = srv;
            m_cliente = cliente;
            m_rede = cliente.GetStream();
            m_w = new BinaryWriter(m_saida, Encoding.Unicode);
        }

        public void Corre()
        {
            try
            {
                byte tipo, estado;
                byte[] dados;
                while ((dados = LeMensagem(out tipo, out estado)) != null)
                {
                    // Only the open transaction and the current database are reset here; SQL
                    // Server's connection reset also clears other session state, such as SET
                    // options and temporary tables.
                    if ((estado & 0x08) != 0 && m_baseLogin != null)
                    {
                        Termina(false);         // a pooled connection's reset: back to the login's database
                        m_base = m_baseLogin;
                    }
                    switch (tipo)
                    {
                        case 0x12:
                            m_w.Write(s_preLogin);
                            break;
                        case 0x10:
                            if (!Login(dados))
                            {
                                Envia();
                                return;
                            }
                            break;
                        case 0x01:
                            int h = BitConverter.ToInt32(dados, 0);
                            Executa(Encoding.Unicode.GetString(dados, h, dados.Length - h), null);
                            break;
                        case 0x03:
                            Rpc(dados);
                            break;
                        case 0x0E:
                            Transaccao(dados);
                            break;
                        case 0x06:
                            // An attention is read only after the previous request has finished
                            // and been answered, so nothing is cancelled; SQL Server stops the
                            // running request when the attention arrives.
                            Done(0x0020, 0, 0);
                            break;
                        default:
                            Erro(50000, 16, "Unsupported TDS packet type " + tipo);
                            Done(0x0002, 0, 0);
                            break;
                    }
                    Envia();
                }
            }
            catch (Exception)
            {
                // the client went away (or sent what this stand-in cannot read): the session ends
            }
            finally
            {
                try
                {
                    Termina(false);
                }
                catch (Exception)
                {
                }
                m_cliente.Close();
            }
        }

        // ---- packets ----

        private byte[] LeMensagem(out byte tipo, out byte estado)
        {
            MemoryStream ms = new MemoryStream();
            byte[] cab = new byte[8];
            tipo = estado = 0;
            bool primeiro = true;
            while (true)
            {
                if (!Le(cab, 8))
                {
                    return null;
                }
                if (primeiro)
                {
                    tipo = cab[0];
                    estado = cab[1];
                    primeiro = false;
                }
                int len = (cab[2] << 8 | cab[3]) - 8;
                byte[] corpo = new byte[len];
                if (!Le(corpo, len))
                {
                    return null;
                }
                ms.Write(corpo, 0, len);
                if ((cab[1] & 0x01) != 0)
                {
                    return ms.ToArray();
                }
            }
        }

        private bool Le(byte[] b, int n)
        {
            int lidos = 0;
            while (lidos < n)
            {
                int k = m_rede.Read(b, lidos, n - lidos);
                if (k <= 0)
                {
                    return false;
                }
                lidos += k;
            }
            return true;
        }

        /// <summary>Sends the tokens written so far as one reply message (packet type 0x04).</summary>
        private void Envia()
        {
            byte[] b = m_saida.ToArray();
            m_saida.SetLength(0);
            int pos = 0;
            do
            {
                int n = Math.Min(TamanhoPacote - 8, b.Length - pos);
                int total = n + 8;
                byte[] cab = { 0x04, (byte)(pos + n >= b.Length ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0x34, ++m_numPacote, 0 };
                m_rede.Write(cab, 0, 8);
                m_rede.Write(b, pos, n);
                pos += n;
            }
            while (pos < b.Length);
            m_rede.Flush();
        }

        // ---- login ----

        private bool Login(byte[] d)
        {
            // Only user name, password and database are read from LOGIN7; the rest, such as the
            // requested packet size and TDS version, is ignored, and the reply always announces
            // the same server version.
            string utilizador = Campo(d, 40, false), senha = Campo(d, 44, true), nome = Campo(d, 68, false);
            if (!m_srv.LoginValido(utilizador, senha))
            {
                Erro(18456, 14, string.Format("Login failed for user '{0}'.", utilizador));
                Done(0x0002, 0, 0);
                return false;
            }
            Base b = m_srv.Procura(nome == "" ? "master" : nome);
            if (b == null)
            {
                Erro(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", nome));
                Done(0x0002, 0, 0);
                return false;
            }
            m_base = m_baseLogin = b;
            EnvChange(1, b.Nome, "master");
            m_w.Write((byte)0xE3);
            m_w.Write((ushort)8);
            m_w.Write((byte)7);
            m_w.Write((byte)5);
            m_w.Write(Coluna.Collation);
            m_w.Write((byte)0);
            EnvChange(2, "us_english", "");
            m_w.Write((byte)0xAD);
            m_w.Write((ushort)(1 + 4 + 1 + 2 * 10 + 4));
            m_w.Write((byte)1);
            m_w.Write(new byte[] { 0x74, 0, 0, 4 });
            BVarChar(m_w, "SQL Server");
            m_w.Write(new byte[] { 15, 0, 8, 0x45 });
            EnvChange(4, "8000", "4096");
            Done(0, 0, 0);
            return true;
        }

        private static string Campo(byte[] d, int pos, bool senha)
        {
            int ini = BitConverter.ToUInt16(d, pos), n = BitConverter.ToUInt16(d, pos + 2) * 2;
            byte[] b = new byte[n];
            Array.Copy(d, ini, b, 0, n);
            if (senha)
            {
                for (int i = 0; i < n; i++)
                {
                    int x = b[i] ^ 0xA5;
                    b[i] = (byte)((x << 4 | x >> 4) & 0xFF);
                }
            }
            return Encoding.Unicode.GetString(b);
        }

        // ---- requests ----

        /// <summary>RPC sp_executesql: the statement, the declarations (ignored), then the typed parameters.</summary>
        private void Rpc(byte[] d)
        {
            int p = BitConverter.ToInt32(d, 0);
            int nomeLen = BitConverter.ToUInt16(d, p);
            p += 2;
            // Any procedure other than sp_executesql is refused here, whereas SQL Server runs any
            // stored procedure called by RPC.
            if (nomeLen != 0xFFFF || BitConverter.ToUInt16(d, p) != 10)
            {
                Erro(2812, 16, "Only sp_executesql is supported.");
                Done(0x0002, 0, 0);
                return;
            }
            p += 4;
            Dictionary<string, object> pares = new Dictionary<string, object>();
            string sql = null;
            try
            {
                for (int k = 0; p < d.Length && d[p] != 0x80 && d[p] != 0xFF; k++)
                {
                    string nome = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
                    p += 1 + d[p] * 2 + 1;
                    object v = Parametro(d, ref p);
                    if (k == 0)
                    {
                        sql = (string)v;
                    }
                    else if (k > 1)
                    {
                        pares[nome.ToLowerInvariant()] = v;
                    }
                }
            }
            catch (Exception e)
            {
                Erro(8016, 16, e.Message);
                Done(0x0002, 0, 0);
                return;
            }
            Executa(sql, pares);
        }

        /// <summary>Reads one parameter's TYPE_INFO and value, as the value SQLite binds.</summary>
        private static object Parametro(byte[] d, ref int p)
        {
            byte t = d[p++];
            int escala = 0;
            bool colacao = false, plp = false;
            switch (t)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    p++;
                    break;
                case 0x6A: case 0x6C:
                    p += 2;
                    escala = d[p++];
                    break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    plp = BitConverter.ToUInt16(d, p) == 0xFFFF;
                    p += 2;
                    colacao = t != 0xA5 && t != 0xAD;
                    break;
                case 0x23: case 0x63: case 0x22:
                    p += 4;
                    colacao = t != 0x22;
                    break;
                case 0x28:
                    break;
                default:
                    throw new NotSupportedException("parameter type " + t);
            }
            if (colacao)
            {
                p += 5;
            }
            byte[] v = null;
            if (plp)
            {
                v = Plp(d, ref p);
            }
            else
            {
                bool curto = t == 0xA7 || t == 0xAF || t == 0xE7 || t == 0xEF || t == 0xA5 || t == 0xAD;
                bool longo = t == 0x23 || t == 0x63 || t == 0x22;
                int n = longo ? BitConverter.ToInt32(d, p) : curto ? BitConverter.ToUInt16(d, p) : d[p];
                p += longo ? 4 : curto ? 2 : 1;
                if (curto ? n != 0xFFFF : longo ? n >= 0 : n > 0)
                {
                    v = new byte[n];
                    Array.Copy(d, p, v, 0, n);
                    p += n;
                }
            }
            return v == null ? null : Valor(t, v, escala);
        }

        private static byte[] Plp(byte[] d, ref int p)
        {
            long total = BitConverter.ToInt64(d, p);
            p += 8;
            if (total == -1)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();
            int n;
            while ((n = BitConverter.ToInt32(d, p)) != 0)
            {
                ms.Write(d, p + 4, n);
                p += 4 + n;
            }
            p += 4;
            return ms.ToArray();
        }

        private static object Valor(byte t, byte[] v, int escala)
        {
            switch (t)
            {
                case 0x26:
                    return v.Length == 1 ? v[0] : v.Length == 2 ? BitConverter.ToInt16(v, 0) : v.Length == 4 ? BitConverter.ToInt32(v, 0) : BitConverter.ToInt64(v, 0);
                case 0x68:
                    return (long)v[0];
                case 0x6D:
                    return v.Length == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                case 0x6E:
                    decimal m = v.Length == 4 ? BitConverter.ToInt32(v, 0) : ((long)BitConverter.ToInt32(v, 0) << 32 | BitConverter.ToUInt32(v, 4));
                    // Money here, and decimal and numeric values below, are bound as double, so
                    // digits beyond a double's precision are not kept, whereas SQL Server keeps
                    // the exact value.
                    return (double)(m / 10000m);
                case 0x6A: case 0x6C:
                    byte[] g = new byte[16];
                    Array.Copy(v, 1, g, 0, v.Length - 1);
                    decimal x = new decimal(BitConverter.ToInt32(g, 0), BitConverter.ToInt32(g, 4), BitConverter.ToInt32(g, 8), v[0] == 0, (byte)escala);
                    return (double)x;
                case 0x6F:
                    DateTime dt = v.Length == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) / 0.3));
                    return dt.ToString(Coluna.FormatoData, CultureInfo.InvariantCulture);
                case 0x28:
                    return new DateTime(1, 1, 1).AddDays(v[0] | v[1] << 8 | v[2] << 16).ToString(Coluna.FormatoData, CultureInfo.InvariantCulture);
                case 0x24:
                    return new Guid(v).ToString();
                case 0xA7: case 0xAF: case 0x23:
                    return Encoding.GetEncoding(1252).GetString(v);
                case 0xE7: case 0xEF: case 0x63:
                    return Encoding.Unicode.GetString(v);
                default:
                    return v;
            }
        }

        /// <summary>
        /// USE, and likewise CREATE DATABASE, is recognised only when it is the whole batch; inside
        /// a longer batch it goes to the translation like any other statement, whereas SQL Server
        /// runs USE anywhere in a batch.
        /// </summary>
        private static readonly Regex s_use = new Regex(@"^\s*use\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex s_criaBase = new Regex(@"^\s*create\s+database\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);

        /// <summary>A T-SQL batch: USE and CREATE DATABASE here, the rest translated and run statement by statement.</summary>
        private void Executa(string sql, Dictionary<string, object> pares)
        {
            Match m = s_use.Match(sql);
            if (m.Success)
            {
                Base b = m_srv.Procura(m.Groups[1].Value);
                if (b == null)
                {
                    Erro(4060, 11, string.Format("Cannot open database \"{0}\". The database does not exist.", m.Groups[1].Value));
                    Done(0x0002, 0, 0);
                    return;
                }
                EnvChange(1, b.Nome, m_base.Nome);
                m_base = b;
                Done(0, 0, 0);
                return;
            }
            m = s_criaBase.Match(sql);
            if (m.Success)
            {
                string erro = m_srv.CriaBase(m.Groups[1].Value);
                if (erro != null)
                {
                    Erro(1801, 16, erro);
                }
                Done(erro == null ? 0 : 0x0002, 0, 0);
                return;
            }
            List<string> instrucoes;
            try
            {
                instrucoes = Traducao.Traduz(sql);
            }
            catch (Exception e)
            {
                Erro(102, 15, e.Message);
                Done(0x0002, 0, 0);
                return;
            }
            Base db = m_base;
            lock (db)
            {
                for (int i = 0; i < instrucoes.Count; i++)
                {
                    int mais = i < instrucoes.Count - 1 ? 0x0001 : 0;
                    Resultado r;
                    Coluna[] cols = null;
                    try
                    {
                        r = db.Corre(instrucoes[i], pares ?? new Dictionary<string, object>());
                        if (r.Nomes != null)
                        {
                            cols = Coluna.Tipifica(r);
                        }
                    }
                    catch (Exception e)
                    {
                        string msg = e.Message.TrimEnd();
                        // Every SQLite error is reported with number 50000 and only the last line
                        // of its message, and it stops the batch at that statement, rather than
                        // giving SQL Server's own error numbers and texts.
                        Erro(50000, 16, msg.Substring(msg.LastIndexOf('\n') + 1));
                        Done(0x0002, 0, 0);
                        return;
                    }
                    if (cols != null)
                    {
                        Linhas(cols, r);
                        Done(0x0010 | mais, 0xC1, r.Linhas.Count);
                        continue;
                    }
                    string verbo = Regex.Match(instrucoes[i], @"^(?:\s|--[^\n]*|/\*.*?\*/)*(\w+)", RegexOptions.Singleline).Groups[1].Value.ToLowerInvariant();
                    int cmd = verbo == "insert" || verbo == "replace" ? 0xC3 : verbo == "delete" ? 0xC4 : verbo == "update" ? 0xC5 : 0;
                    Done((cmd != 0 ? 0x0010 : 0) | mais, cmd, cmd != 0 ? r.Alteradas : 0);
                }
                if (instrucoes.Count == 0)
                {
                    Done(0, 0, 0);
                }
            }
        }

        private void Linhas(Coluna[] cols, Resultado r)
        {
            m_w.Write((byte)0x81);
            m_w.Write((ushort)cols.Length);
            foreach (Coluna c in cols)
            {
                c.EscreveMeta(m_w);
            }
            foreach (object[] l in r.Linhas)
            {
                m_w.Write((byte)0xD1);
                for (int i = 0; i < cols.Length; i++)
                {
                    cols[i].EscreveValor(m_w, l[i]);
                }
            }
        }

        /// <summary>
        /// Transaction Manager request: Begin waits while another session's transaction is open on the
        /// same database, then runs BEGIN; Commit/Rollback end it and wake the waiting sessions.
        /// </summary>
        private void Transaccao(byte[] d)
        {
            int pedido = BitConverter.ToUInt16(d, BitConverter.ToInt32(d, 0));
            if (pedido == 5)
            {
                Base b = m_base;
                if (m_trans != null)
                {
                    Erro(3902, 16, "A transaction is already open on this connection.");
                    Done(0x0002, 0, 0);
                    return;
                }
                lock (b)
                {
                    // Begin waits here up to 60 seconds for another session's transaction on the
                    // same database to end, then fails with 1222; SQL Server begins at once and
                    // blocks only on conflicting locks.
                    DateTime limite = DateTime.Now.AddSeconds(60);
                    while (b.Dono != null)
                    {
                        TimeSpan falta = limite - DateTime.Now;
                        if (falta <= TimeSpan.Zero)
                        {
                            Erro(1222, 16, "Lock request time out period exceeded.");
                            Done(0x0002, 0, 0);
                            return;
                        }
                        Monitor.Wait(b, falta);
                    }
                    b.Corre("BEGIN", null);
                    b.Dono = this;
                    m_trans = b;
                }
                m_descritor = BitConverter.GetBytes(Interlocked.Increment(ref s_transaccoes));
                m_w.Write((byte)0xE3);
                m_w.Write((ushort)11);
                m_w.Write((byte)8);
                m_w.Write((byte)8);
                m_w.Write(m_descritor);
                m_w.Write((byte)0);
            }
            else if (pedido == 7 || pedido == 8)
            {
                string erro = Termina(pedido == 7);
                if (erro != null)
                {
                    Erro(3902, 16, erro);
                }
                m_w.Write((byte)0xE3);
                m_w.Write((ushort)11);
                m_w.Write((byte)(pedido == 7 ? 9 : 10));
                m_w.Write((byte)0);
                m_w.Write((byte)8);
                m_w.Write(m_descritor);
            }
            else
            {
                // Transaction Manager requests other than begin, commit and rollback, such as save
                // points or distributed transactions, are refused here.
                Erro(50000, 16, "Unsupported transaction request " + pedido);
            }
            Done(0, 0, 0);
        }

        /// <summary>Commits or rolls back this session's transaction, if any; the error text or null.</summary>
        private string Termina(bool confirma)
        {
            Base b = m_trans;
            if (b == null)
            {
                return null;
            }
            lock (b)
            {
                try
                {
                    if (!b.Con.AutoCommit)
                    {
                        b.Corre(confirma ? "COMMIT" : "ROLLBACK", null);
                    }
                    return null;
                }
                catch (Exception e)
                {
                    if (!b.Con.AutoCommit)
                    {
                        b.Corre("ROLLBACK", null);
                    }
                    return e.Message;
                }
                finally
                {
                    b.Dono = null;
                    m_trans = null;
                    Monitor.PulseAll(b);
                }
            }
        }

        // ---- tokens ----

        private void Done(int estado, int cmd, long linhas)
        {
            m_w.Write((byte)0xFD);
            m_w.Write((ushort)estado);
            m_w.Write((ushort)cmd);
            m_w.Write(linhas);
        }

        private void Erro(int numero, int classe, string texto)
        {
            string servidor = "SqlServerStandIn";
            m_w.Write((byte)0xAA);
            m_w.Write((ushort)(4 + 1 + 1 + 2 + texto.Length * 2 + 1 + servidor.Length * 2 + 1 + 4));
            m_w.Write(numero);
            // The state is always 1 here and, below, the line number is always 1, whichever
            // statement failed, unlike SQL Server, which reports the line of the failing
            // statement.
            m_w.Write((byte)1);
            m_w.Write((byte)classe);
            m_w.Write((ushort)texto.Length);
            m_w.Write(Encoding.Unicode.GetBytes(texto));
            BVarChar(m_w, servidor);
            m_w.Write((byte)0);
            m_w.Write(1);
        }

        private void EnvChange(byte tipo, string novo, string antigo)
        {
            m_w.Write((byte)0xE3);
            m_w.Write((ushort)(1 + 1 + novo.Length * 2 + 1 + antigo.Length * 2));
            m_w.Write(tipo);
            BVarChar(m_w, novo);
            BVarChar(m_w, antigo);
        }

        public static void BVarChar(BinaryWriter w, string s)
        {
            s = s.Length > 128 ? s.Substring(0, 128) : s;
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static byte[] Hex(string s)
        {
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = Convert.ToByte(s.Substring(2 * i, 2), 16);
            }
            return b;
        }
    }
}
