/*
 * Checks Util's blank-client message in mesaj, its TLS setup and its Test answer.
 */
using System.Net;
using System.Net.Security;
using System.Web.Script.Serialization;
using OAuth.Anaf;
using Xunit;

namespace OAuth.Anaf.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ObtineJWT_BlankClientId_ReturnsMessage()
        {
            // A single space counts as a missing ClientID, so blank ids are rejected as well as
            // empty ones.
            Token t = new JavaScriptSerializer().Deserialize<Token>(new Util().ObtineJWT(" ", "secret", ""));
            Assert.Equal("Lipseste ClientID", t.mesaj);
            Assert.Equal("", t.access_token);
            Assert.Equal("", t.refresh_token);
        }

        [Fact]
        public void SetSecProtocol_Tls12AndStrictValidation()
        {
            // SetSecProtocol changes process-wide ServicePointManager settings, which the
            // assertions then read back.
            new Util().SetSecProtocol();
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
            var check = ServicePointManager.ServerCertificateValidationCallback;
            // The callback must accept when there is no policy error and reject a name mismatch,
            // even with a null sender, certificate and chain.
            Assert.True(check(null, null, null, SslPolicyErrors.None));
            Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        }

        [Fact]
        public void Test_AnswersTest()
        {
            Assert.Equal("test", new Util().Test());
        }
    }
}
