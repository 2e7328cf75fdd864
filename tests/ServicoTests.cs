/*
 * Checks that settings saved by ServiceConfig.SaveConfigura read back through ReadConfig, and that
 * a running service answers ServiceVersion over its endpoint with the same value as a local
 * AlbeTorSrv.
 */
using System.Collections.Generic;
using MelneFen;
using Xunit;

namespace MelneFen.Tests
{
    public class ServicoTests
    {
        [Fact]
        public void DefinicoesGravadasSaoLidas()
        {
            Dictionary<string, UpdateSQLServer> servidores = new Dictionary<string, UpdateSQLServer>();
            // The password is saved encrypted with ChavePasswords and must decrypt to the same
            // text after reading.
            servidores.Add("srv1", new UpdateSQLServer { Server = " SRV1 ", Login = "sa", Pwd = MainMod.EncryptData("segredo", MainMod.ChavePasswords) });
            ServiceConfig.SaveConfigura("127.0.0.1", 8123, "/tmp", "http://127.0.0.1:9/upd", servidores, "3.2.1");

            string dir = "", host = "", path = "", url = "", versao = "";
            int porto = 0;
            Dictionary<string, UpdateSQLServer> lidos = null;
            Assert.True(ServiceConfig.ReadConfig(ref dir, ref host, ref porto, ref path, ref url, ref lidos, ref versao));
            Assert.Equal("127.0.0.1", host);
            Assert.Equal(8123, porto);
            Assert.Equal("/tmp", path);
            // ReadConfig returns the update URL with a trailing slash added.
            Assert.Equal("http://127.0.0.1:9/upd/", url);
            Assert.Equal("3.2.1", versao);
            Assert.Equal("segredo", MainMod.DecryptData(lidos["srv1"].Pwd, MainMod.ChavePasswords));
        }

        [Fact]
        public void EndpointRespondeServiceVersion()
        {
            // Disposing stops the service and deletes its temporary folder.
            using (ServicoEmTeste s = new ServicoEmTeste())
            {
                Assert.Equal(new AlbeTorSrv().ServiceVersion(), s.Cliente.ServiceVersion());
            }
        }
    }
}
