using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using OAuth.Anaf;
using Xunit;

namespace OAuth.Anaf.Tests
{
    // Needs the ANAF stand-in and the certificates that stubs/anaf/start.sh sets up.
    public class StubTests
    {
        static Token Jwt(string clId, string clSc, string cBk)
        {
            // ObtineJWT returns JSON text, and deserializing it into Token lets each test check
            // access_token, refresh_token and mesaj separately.
            return new JavaScriptSerializer().Deserialize<Token>(new Util().ObtineJWT(clId, clSc, cBk));
        }

        [Fact]
        public void ObtineJWT_RegisteredClient_ReturnsJwt()
        {
            Token t = Jwt("test-client", "test-secret", "");
            // A JWT is a header, a payload and a signature joined by dots, so it splits into three
            // parts.
            Assert.Equal(3, t.access_token.Split('.').Length);
            Assert.NotEqual("", t.refresh_token);
            Assert.Equal("", t.mesaj);
        }

        [Fact]
        public void ObtineJWT_WrongSecret_KeepsResponseInMesaj()
        {
            Token t = Jwt("test-client", "wrong", "https://localhost/callback");
            Assert.Equal("", t.access_token);
            Assert.Equal("", t.refresh_token);
            Assert.StartsWith("Tokenul NU a fost preluat.", t.mesaj);
        }

        [Fact]
        public void ObtineCod_RegisteredAndUnknownClient()
        {
            // For a registered client, the result must be non-empty text that ends in a single '#'
            // with no '#' before it.
            Assert.Matches("^[^#]+#$", new Util().ObtineCod("test-client", ""));
            Assert.Equal("#semnatura nu are drept de acces SPV!", new Util().ObtineCod("unknown", ""));
        }

        [Fact]
        public void GetCertificat_PicksCaIssuedCertificate()
        {
            Assert.Contains("Test CERTSIGN CA", Util.GetCertificat().Issuer);
        }

        [Fact]
        public void ObtineCod_NoCertificate_ReportsSemnaturaNegasita()
        {
            X509Certificate2 cert = Util.GetCertificat();
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
            try
            {
                Assert.Equal("#Eroare: semnatura negasita", new Util().ObtineCod("test-client", ""));
            }
            finally
            {
                store.Add(cert);
                store.Close();
            }
        }
    }
}
