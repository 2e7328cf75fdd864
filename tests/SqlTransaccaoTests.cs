using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>Transactions of the SQL Server stand-in, as DeleteLinhaMovPro and FechaDocCli use them.</summary>
    public class SqlTransaccaoTests
    {
        private readonly SqlEmTeste m_sql = SqlEmTeste.Instancia;

        [Fact]
        public void RollbackDesfazOQueUmaNoLockNoutraLigacaoViu()
        {
            string db = m_sql.NovaBase();
            m_sql.Executa(db, "Create Table TesteTrans (Codigo varchar(10), Valor money)");
            m_sql.Executa(db, "Insert Into TesteTrans (Codigo, Valor) Values (@Codigo, @Valor)", "@Codigo", "A", "@Valor", 1.5m);
            using (SqlConnection c = m_sql.Abre(db))
            {
                SqlTransaction t = c.BeginTransaction();
                SqlCommand cmd = new SqlCommand("Update TesteTrans Set Valor=@Valor Where Codigo=@Codigo", c, t);
                cmd.Parameters.Add("@Valor", SqlDbType.Money).Value = 9m;
                cmd.Parameters.Add("@Codigo", SqlDbType.VarChar, 10).Value = "A";
                Assert.Equal(1, cmd.ExecuteNonQuery());
                Assert.Equal(9m, m_sql.Escalar(db, "Select Valor From TesteTrans With (NoLock) Where Codigo='A'"));
                t.Rollback();
            }
            Assert.Equal(1.5m, m_sql.Escalar(db, "Select Valor From TesteTrans Where Codigo='A'"));
        }

        [Fact]
        public void SegundaTransaccaoEsperaQueAPrimeiraAcabe()
        {
            string db = m_sql.NovaBase();
            m_sql.Executa(db, "Create Table TesteLock (tmp int)");
            m_sql.Executa(db, "Insert Into TesteLock (tmp) Values (0)");
            using (SqlConnection a = m_sql.Abre(db))
            {
                SqlTransaction ta = a.BeginTransaction();
                new SqlCommand("update TesteLock set tmp=1", a, ta).ExecuteNonQuery();
                Task<object> outra = Task.Run(() =>
                {
                    using (SqlConnection b = m_sql.Abre(db))
                    {
                        SqlTransaction tb = b.BeginTransaction();
                        object visto = new SqlCommand("Select tmp From TesteLock", b, tb).ExecuteScalar();
                        tb.Commit();
                        return visto;
                    }
                });
                Thread.Sleep(500);
                Assert.False(outra.IsCompleted);
                new SqlCommand("update TesteLock set tmp=2", a, ta).ExecuteNonQuery();
                ta.Commit();
                Assert.Equal(2, outra.Result);
            }
        }
    }
}
