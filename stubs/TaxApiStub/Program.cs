// Stand-in for the tax authority's OpenAPI, which can't be reached here: the OAuth token endpoint
// (POST .../token) and the old-invoice endpoint (POST .../oldinvoice) that ShaamApi calls, served on
// 127.0.0.1 with System.Net.HttpListener. Its client, tokens and invoices come from data.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TaxApiStub
{
    public class TaxApiServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly JObject data;
        readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>();
        string refreshToken;

        public TaxApiServer(int port, string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            refreshToken = (string)data["refresh_token"];
            accessTokens[(string)data["access_token"]] = DateTime.MaxValue;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    int status = 404;
                    JObject answer = new JObject { ["error"] = "not_found" };
                    if (ctx.Request.Url.AbsolutePath.EndsWith("/token"))
                        status = Token(ctx.Request.Headers["Authorization"], body, out answer);
                    else if (ctx.Request.Url.AbsolutePath.EndsWith("/oldinvoice"))
                        status = OldInvoice(ctx.Request.Headers["Authorization"], body, out answer);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        int Token(string authorization, string body, out JObject answer)
        {
            string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(data["client_id"] + ":" + data["client_secret"]));
            Dictionary<string, string> form = body.Split('&').Select(p => p.Split('='))
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1]));
            answer = new JObject();
            if (authorization != "Basic " + credentials)
            {
                answer["error"] = "invalid_client";
                return 401;
            }
            if (!form.TryGetValue("grant_type", out string grant) || grant != "refresh_token")
            {
                answer["error"] = "unsupported_grant_type";
                return 400;
            }
            if (!form.TryGetValue("refresh_token", out string used) || used != refreshToken)
            {
                answer["error"] = "invalid_grant";
                return 400;
            }
            string access = Guid.NewGuid().ToString("N");
            refreshToken = Guid.NewGuid().ToString("N");
            accessTokens[access] = DateTime.Now.AddSeconds(3600);
            answer["access_token"] = access;
            answer["refresh_token"] = refreshToken;
            answer["expires_in"] = 3600;
            answer["refresh_token_expires_in"] = 7776000;
            return 200;
        }

        int OldInvoice(string authorization, string body, out JObject answer)
        {
            string token = (authorization ?? "").StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!accessTokens.TryGetValue(token, out DateTime expires) || expires < DateTime.Now)
            {
                answer = new JObject { ["error"] = "invalid_token" };
                return 401;
            }
            JObject query = JObject.Parse(body);
            JObject invoice = data["invoices"].Children<JObject>().FirstOrDefault(i =>
                (string)i["Confirmation_Number"] == (string)query["Confirmation_Number"]
                && (long)i["Customer_VAT_Number"] == (long)query["Customer_VAT_Number"]
                && (long)i["Vat_Number"] == (long)query["Vat_Number"]);
            if (invoice == null)
            {
                answer = new JObject { ["error"] = "invoice_not_found" };
                return 404;
            }
            JObject message = (JObject)invoice.DeepClone();
            message.Remove("Customer_VAT_Number");
            message.Remove("Confirmation_Number");
            answer = new JObject { ["Message"] = message };
            return 200;
        }
    }

    static class Program
    {
        // TaxApiStub.exe PORT [DATA_FILE]: serves until the process is stopped.
        static void Main(string[] args)
        {
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            new TaxApiServer(int.Parse(args[0]), dataFile).Start();
            Console.WriteLine("TaxApiStub listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
