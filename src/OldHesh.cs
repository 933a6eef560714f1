/*
 * Posts the customer VAT number, confirmation number and VAT number from Globals as JSON,
 * authenticated with the access token as a Bearer credential. It then copies selected fields of
 * the reply's Message object into the registry. Results come back three ways: the response's
 * string form as the return value, an approval code, and a message that stays "Bad request" unless
 * the reply succeeds and is stored. User is the shape of the request body, and Resp lists the
 * reply fields with numeric amount types.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShaamApi
{
    class OldHesh
    {
        public string GetOldHesh(Globals glb, string EndPoint, out string ApproveCode, out string message)
        {
            HttpClient client = new HttpClient();


            // Adds an Json Reqest
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, EndPoint);
            // Depends on Program having refreshed glb.Token first whenever it was within a minute
            // of expiry.
            request.Headers.Add("Authorization", "Bearer " + glb.Token);
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("method", "POST");
            // Convert.ToInt32 throws on non-numeric or too-large registry text before any request
            // is sent, e.g. a value above 2147483647.
            User us = new User { Customer_VAT_Number = Convert.ToInt32(glb.Customer_VAT_Number), Confirmation_Number = glb.Confirmation_Number, Vat_Number = Convert.ToInt32(glb.VAT_Number) };
            string JsonUser = JsonConvert.SerializeObject(us);
            request.Content = new StringContent(JsonUser, null, "application/json");
            // ApproveCode keeps this empty value on every path that follows.
            ApproveCode = "";
            message = "Bad request";

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Task<HttpResponseMessage> response = client.SendAsync(request);
            string ret = "";
            using
             (response)
            {
                if (response.Result.IsSuccessStatusCode)
                {
                    ret = response.Result.Content.ReadAsStringAsync().Result;
                    // If parsing or any registry write fails, the message becomes the raw response
                    // body instead of "OK".
                    try
                    {
                        JObject json = JObject.Parse(ret);
                        // Each field is read by a JSON path under "Message"; a missing field
                        // yields null, and SetValue then throws into the catch, while values
                        // already written stay in the registry.
                        RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey(@"Software\Norvarix\Kalut-Kfula\ShaamApi", true);
                        {
                            key.SetValue("Vat_Number", (string)json.SelectToken("Message.Vat_Number"));
                            key.SetValue("Invoice_Reference_Number", (string)json.SelectToken("Message.Invoice_Reference_Number"));
                            key.SetValue("Invoice_Date", (string)json.SelectToken("Message.Invoice_Date"));
                            key.SetValue("Invoice_Issuance_Date", (string)json.SelectToken("Message.Invoice_Issuance_Date"));
                            key.SetValue("Amount_Before_Discount", (string)json.SelectToken("Message.Amount_Before_Discount"));
                            key.SetValue("Discount", (string)json.SelectToken("Message.Discount"));
                            key.SetValue("Payment_Amount", (string)json.SelectToken("Message.Payment_Amount"));
                            key.SetValue("VAT_Amount", (string)json.SelectToken("Message.VAT_Amount"));
                            key.SetValue("Payment_Amount_Including_VAT", (string)json.SelectToken("Message.Payment_Amount_Including_VAT"));
                        }
                        key.Close();
                        message = "OK";
                    }
                    catch { message = response.Result.Content.ReadAsStringAsync().Result; }
                }
            }

            // HttpResponseMessage.ToString gives the status and headers, not the body; Program
            // saves this text as the result code.
            return response.Result.ToString();
        }
    }
    /// <summary>
    /// Json.NET serializes these properties under their own names, e.g.
    /// {"Customer_VAT_Number":1,"Confirmation_Number":"x","Vat_Number":2}.
    /// </summary>
    class User
    {
        public int Customer_VAT_Number { get; set; }
        public string Confirmation_Number { get; set; }
        public int Vat_Number { get; set; }
    }

    class Resp
    {
        public int Vat_Number { get; set; }
        public string Invoice_Reference_Number { get; set; }
        public string Name_Customer { get; set; }
        public string Invoice_Date { get; set; }
        public string Invoice_Issuance_Date { get; set; }
        public decimal Amount_Before_Discount { get; set; }
        public decimal Discount { get; set; }
        public decimal Payment_Amount { get; set; }
        public decimal VAT_Amount { get; set; }
        public decimal Payment_Amount_Including_VAT { get; set; }
    }
}
