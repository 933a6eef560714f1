/*
 * Exchanges the stored refresh token for a new access token over HTTP and writes the results into
 * the shared Globals instance. The client id and secret are read from the registry and sent as
 * Basic credentials, while the refresh token and redirect address come from Globals. The token
 * fields of Globals are cleared before the call, so after any failure the caller sees empty
 * strings and a false return.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;

using Newtonsoft.Json.Linq;

namespace ShaamApi
{
    class GetToken
    {
        string TaxGovClientId;
        string TaxGovClientSecret;

        public bool GetTheToken(Globals glb)
        {
            // Reads the credentials from a different subkey than Globals uses, through the 32-bit
            // registry view; a missing subkey or value makes these calls throw instead of
            // returning false.
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            key = key.OpenSubKey(@"Software\Norvarix\Kalut-Kfula\GetAuthCode", true);
            TaxGovClientId = key.GetValue("UserId").ToString();
            TaxGovClientSecret = key.GetValue("UserSecret").ToString();
            key.Close();

            // Builds the Basic credential as "id:secret" in ASCII and then Base64, e.g. id "a" and
            // secret "b" give "YTpi".
            var plainTextBytes = System.Text.Encoding.ASCII.GetBytes(TaxGovClientId + ":" + TaxGovClientSecret);
            string CredentialsEncoding = Convert.ToBase64String(plainTextBytes);

            HttpClient client = new HttpClient();
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, glb.ShaamTokenEndpoint);
            request.Headers.Add("grant_type", "authorization_code");
            request.Headers.Add("method", "POST");
            request.Headers.Add("Authorization", "Basic " + CredentialsEncoding);
            request.Headers.Add("application", "x-www-form-urlencoded");

            Dictionary<string, string> body = new Dictionary<string, string>
                {
                    { "mode", "cors" },
                    { "cache", "default" },
                    { "grant_type", "refresh_token" },
                    { "method", "post" },
                    { "headers", "tokenheader" },
                    { "refresh_token", glb.RefToken },
                    { "redirect_uri", glb.ShaamRedirectUrl },
                    { "scope", "scope" }
                };
            request.Content = new FormUrlEncodedContent(body);

            // The TLS 1.2 setting applies to the whole process and is set before the request is
            // sent.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string ret = "";
            // These are cleared first so that a failed request, a non-success status or a parse
            // error leaves them empty; Program tests RefToken for emptiness after this call.
            glb.Token = "";
            glb.RefToken = "";
            glb.Expr = "";
            glb.RefExpr = "";
            Task<HttpResponseMessage> response = client.SendAsync(request);
            using
             (response)
            {
                // Result blocks until the response arrives; a non-success status leaves ret empty,
                // so the method returns false.
                if (response.Result.IsSuccessStatusCode)
                {
                    ret = response.Result.Content.ReadAsStringAsync().Result;
                }

            }
            if (ret != "")
            {
                try
                {
                    // A non-JSON body or a missing field throws into the catch and returns false,
                    // and fields assigned before the failing line keep their new values.
                    JObject res = JObject.Parse(ret);

                    glb.Token = (string)res["access_token"];
                    glb.RefToken = (string)res["refresh_token"];
                    // Expiry is stored as a local-time string in the current culture's format,
                    // which Program later parses with Convert.ToDateTime; e.g. expires_in 3600
                    // received at 10:00 gives 11:00.
                    glb.Expr = DateTime.Now.AddSeconds((int)res["expires_in"]).ToString();
                    glb.RefExpr = DateTime.Now.AddSeconds((int)res["refresh_token_expires_in"]).ToString();
                    return true;
                }
                catch { return false; }
            }
            else
                return false;

        }
    }
}
