/*
 * Obtains an OAuth2 JWT in two steps. ObtineCod sends an authorization request authenticated with
 * a client certificate from the current user's store, and takes the authorization code from the
 * final redirected URI. ObtineJWT then exchanges that code for tokens at the token endpoint. The
 * two steps pass data through a single "code#error" string, and ObtineJWT reports every outcome,
 * failures included, as a JSON-serialized Token. SetSecProtocol changes process-wide TLS settings
 * at the start of ObtineCod, so the later token post runs under them too.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace OAuth.Anaf
{
    /// <summary>
    /// Shape of the token endpoint's JSON reply; the property names match its keys so
    /// JavaScriptSerializer can fill them, while mesaj carries this code's own status or error
    /// text.
    /// </summary>
    public class Token
    {
        public string access_token { get; set; } = "";
        public string refresh_token { get; set; } = "";
        public string mesaj { get; set; } = "";
    }
    public class Util
    {
        /// <summary>
        /// Runs ObtineCod, then posts the code to the token endpoint, and always returns a
        /// serialized Token, with mesaj holding the error when no token was obtained.
        /// </summary>
        public string ObtineJWT(string clId, string clSc, string cBk)
        {
            string[] rez = ObtineCod(clId, cBk).Split('#');
            Token t = new Token();
            // A '#' inside the code or the error text yields more than two parts, and the method
            // then returns an empty Token.
            if (rez.Length == 2)
            {
                t.mesaj = rez[1];
                // The exchange runs only when the first step reported no error and produced a
                // code.
                if (t.mesaj == "" && !string.IsNullOrEmpty(rez[0]))
                {
                    try
                    {
                        using (var httpClient = new HttpClient())
                        {
                            // redirect_uri goes through the same FixEmptyUri fallback as in
                            // ObtineCod, because OAuth2 requires it to match the value sent with
                            // the authorization request.
                            using (var rez1 = httpClient.PostAsync("https://logincert.anaf.ro/anaf-oauth2/v1/token",
                                new StringContent($"grant_type=authorization_code" +
                                $"&code=" + rez[0] +
                                $"&client_id=" + clId +
                                $"&client_secret=" + clSc +
                                $"&redirect_uri=" + HttpUtility.UrlEncode(FixEmptyUri(cBk)) +
                                $"&token_content_type=jwt"
                                , System.Text.Encoding.UTF8, "application/x-www-form-urlencoded"))
                                .GetAwaiter().GetResult())
                            {
                                string rezStr = rez1.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                // Success is judged by the body containing access_token, not by
                                // status code; the deserialized Token replaces t, so mesaj then
                                // comes from the reply or stays empty.
                                if (rezStr.Contains("access_token"))
                                {
                                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                                    t = serializer.Deserialize<Token>(rezStr);
                                }
                                else
                                {
                                    t.mesaj = "Tokenul NU a fost preluat. " + rezStr;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        t.mesaj = "Eroare " + ex.Message;
                    }

                }
            }
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(t);
        }
        /// <summary>
        /// Returns "code#error", with exactly one side normally filled, e.g. "abc#" on success or
        /// "#Eroare: ..." on failure.
        /// </summary>
        public string ObtineCod(string clId, string cBk)
        {
            string err, rez; // rezultatul returnat
            rez = "";                 // rezultat metoda    
            err = "";                 // eroare if request      
            try
            {
                // Must run before the request so the TLS 1.2 setting and server certificate check
                // apply to it.
                SetSecProtocol();
                clId = clId.Trim();
                cBk = cBk.Trim();
                // An empty client id skips the request and returns "#Lipseste ClientID".
                if (String.IsNullOrEmpty(clId)) { err = "Lipseste ClientID"; }
                if (err == "")
                {
                    // se adauga certificatul la request
                    using (WebRequestHandler hndl = new WebRequestHandler())
                    {
                        hndl.ClientCertificateOptions = ClientCertificateOption.Manual;
                        X509Certificate2 cert = GetCertificat();

                        // adauga certificatul la configuratie (se poate trimite in functie ca parametru)
                        hndl.ClientCertificates.Add(cert);
                        hndl.UseProxy = false;

                        using (HttpClient htClient = new HttpClient(hndl))
                        {
                            using (HttpResponseMessage rez1 = htClient.GetAsync("https://logincert.anaf.ro/anaf-oauth2/v1/authorize?" +
                                    $"response_type=code" +
                                    $"&client_id=" + clId +
                                    $"&redirect_uri=" + HttpUtility.UrlEncode(FixEmptyUri(cBk)) +
                                    $"&token_content_type=jwt"
                                             ).GetAwaiter().GetResult())
                            {
                                if (rez1 != null && err == "")
                                {
                                    // RequestUri here is the URI after redirects were followed, so
                                    // a redirect to the callback that carries the code lands here;
                                    // e.g. query "?code=abc" gives "abc".
                                    if (rez1.RequestMessage.RequestUri.Query.Contains("code="))
                                    {
                                        rez = rez1.RequestMessage.RequestUri.Query.Replace("?code=", "");
                                    }
                                    else
                                    {
                                        err = "Raspunsul nu contine codul:" + rez1.RequestMessage.RequestUri.Query;
                                        if (err.ToLower().Contains("access_denied"))
                                        {
                                            err = "semnatura nu are drept de acces SPV!";
                                        }
                                    }
                                }
                                else { err = "eroare"; }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var Er = ex.Message;
                // Matches the message of a null argument named value, as when GetCertificat finds
                // no certificate and null is added to the handler, and replaces it with a fixed
                // text.
                if (Er.Contains("Value cannot be null.") && Er.Contains("Parameter name: value"))
                {
                    Er = "semnatura negasita";
                }
                err = "Eroare: " + Er;
            }
            return rez + "#" + err;
        }
        public string Test()
        {
            return "test";
        }
        /// <summary>
        /// Supplies a default redirect URI when none is given, so both requests send the same
        /// non-empty value.
        /// </summary>
        private string FixEmptyUri(string u)
        {
            if (!String.IsNullOrEmpty(u))
            {
                return u;
            }
            else { return "https://www.anaf.ro"; }
        }

        /// <summary>
        /// Searches the current user's personal store for currently valid certificates from the
        /// listed issuers, or from any issuer when toate is true. It returns the single match, lets
        /// the user choose when there are several, and returns null when there is none.
        /// </summary>
        public static X509Certificate2 GetCertificat(bool toate = false)
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection fcollection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            X509Certificate2Collection scollection = new X509Certificate2Collection();
            string DenCert = "";
            foreach (X509Certificate2 x509 in fcollection)
            {
                // Issuer names are compared in upper case against these substrings.
                if (toate || x509.IssuerName.Name.ToUpper().Contains("CERTSIGN") || x509.IssuerName.Name.ToUpper().Contains("DIGISIGN") || x509.IssuerName.Name.ToUpper().Contains("TRAN") || x509.IssuerName.Name.ToUpper().Contains("ALFASIGN") || x509.IssuerName.Name.ToUpper().Contains("CERT DIGI") || x509.IssuerName.Name.ToUpper().Contains("CERTDIGITAL") || x509.IssuerName.Name.ToUpper().Contains("DE CALCUL"))
                {
                    if (String.IsNullOrEmpty(DenCert) || x509.SerialNumber == DenCert)
                    {
                        scollection.Add(x509);
                    }
                }
            }
            // Selecteaza certificat din lista
            if (scollection.Count > 1)
            {
                // With several candidates the user picks one in a dialog; the store is closed
                // before each return.
                X509Certificate2Collection selcollection = X509Certificate2UI.SelectFromCollection(scollection, "Alege certificatul",
                        "Select a certificate from the following list to get information on that certificate",
                        X509SelectionFlag.SingleSelection);
                store.Close();
                return selcollection[0];
            }
            else if (scollection.Count == 1)
            {
                store.Close();
                return scollection[0];
            }
            else
            {
                store.Close();
                return null;
            }
        }
        /// <summary>
        /// Sets process-wide options: TLS 1.2 only, and server certificates are accepted only when
        /// validation reports no policy errors.
        /// </summary>
        public void SetSecProtocol()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certification, chain, sslPolicyErrors) => { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
        }
    }
}
