using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using Xunit;

namespace MelneFen.Tests
{
    /// <summary>T-SQL the stand-in must translate, run through SqlClient against the stand-in.</summary>
    public class SqlTraducaoTests
    {
        private static readonly string s_base = NovaBaseComLinhas();

        private static string NovaBaseComLinhas()
        {
            SqlEmTeste s = SqlEmTeste.Instancia;
            string db = s.NovaBase();
            foreach (string p in new[] { "A1", "A2", "B1", "B2" })
            {
                s.Executa(db, "Insert Into HistoricoCopa (Produto, Cliente, Quantidade) Values (@Produto, @Cliente, @Quantidade)",
                    "@Produto", p, "@Cliente", p == "A1" ? "12" : p.Substring(0, 1), "@Quantidade", 2.5m);
            }
            return db;
        }

        // '+' joins strings and adds numbers; a string meeting a number is read as a number.
        [Theory]
        [InlineData("Select Produto + '£' + Cliente from HistoricoCopa Where Produto='A1'", "A1£12")]
        [InlineData("Select Quantidade + Quantidade from HistoricoCopa Where Produto='A1'", "5")]
        [InlineData("Select Cliente + Quantidade from HistoricoCopa Where Produto='A1'", "14.5")]
        [InlineData("Select 'N' + Convert(varchar(15), NumRegisto) + ';' from HistoricoCopa Where Produto='A1'", "N1;")]
        public void MaisJuntaTextoESomaNumeros(string sql, string esperado)
        {
            object v = SqlEmTeste.Instancia.Escalar(s_base, sql);
            Assert.Equal(esperado, v is string ? (string)v : Convert.ToDecimal(v).ToString("0.####", CultureInfo.InvariantCulture));
        }

        // Each branch of the Union keeps its own Top 1 (FechaDocCli's check of VAT changes does this).
        [Fact]
        public void TopEmCadaRamoDaUnion()
        {
            List<string> linhas = new List<string>();
            using (SqlConnection c = SqlEmTeste.Instancia.Abre(s_base))
            using (SqlDataReader dr = new SqlCommand("Select Top 1 Produto from HistoricoCopa With (NoLock) Where Cliente='A'\r\n"
                + "Union\r\nSelect Top 1 Produto from HistoricoCopa With (NoLock) Where Cliente='B'", c).ExecuteReader())
            {
                while (dr.Read())
                {
                    linhas.Add(dr["Produto"].ToString());
                }
            }
            Assert.Equal(new[] { "A2", "B1" }, linhas);
        }
    }
}
