/*
 * Holds the program's configuration and token state, loaded from one registry subkey in the
 * constructor and passed by reference to GetToken, OldHesh and Program. The fields are public and
 * those callers change them directly. SaveResult writes the outcome of a run back to the same
 * subkey.
 */
using System;
using System.Collections.Generic;

using Microsoft.Win32;

namespace ShaamApi
{
    class Globals
    {
        public string ShaamTokenEndpoint;
        public string TaxOpenAPIUrl;
        public string ShaamRedirectUrl;
        public string TaxGovClientId;
        public string TaxGovClientSecret;
        public string OldInvoiceEndPoing;
        public string Inv_json;
        public Dictionary<string, object> Invoice = new Dictionary<string, object>();
        public string RefToken;
        public string Token;
        /// <summary>
        /// Expr and RefExpr hold expiry times as date text; Program parses Expr with
        /// Convert.ToDateTime, so the stored text must be readable in the current culture.
        /// </summary>
        public string Expr;
        public string RefExpr;
        public string Action;
        public string Customer_VAT_Number;
        public string Confirmation_Number;
        public string VAT_Number;

        public Globals()
        {

            // Each value is read through ToString, so a missing subkey or a missing value throws
            // NullReferenceException and stops construction.
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            key = key.OpenSubKey(@"Software\Norvarix\Kalut-Kfula\ShaamApi", true);
            this.TaxGovClientId = key.GetValue("UserId").ToString();
            TaxGovClientSecret = key.GetValue("UserSecret").ToString();
            this.ShaamTokenEndpoint = key.GetValue("TokenEndPoint").ToString();
            this.TaxOpenAPIUrl = key.GetValue("OpenApiUrl").ToString();
            this.ShaamRedirectUrl = key.GetValue("redirectUrl").ToString();
            this.RefToken = key.GetValue("Refresh_token").ToString();
            this.Token = key.GetValue("Access_token").ToString();
            this.Expr = key.GetValue("Expiered").ToString();
            this.RefExpr = key.GetValue("Ref_Expiered").ToString();
            this.Action = key.GetValue("Action").ToString();
            OldInvoiceEndPoing = key.GetValue("OldInvoiceEndPoing").ToString();
            this.Customer_VAT_Number = key.GetValue("Customer_VAT_Number").ToString();
            this.Confirmation_Number = key.GetValue("Confirmation_Number").ToString();
            this.VAT_Number = key.GetValue("VAT_Number").ToString();
            key.Close();
        }

        /// <summary>
        /// Overwrites three fixed value names on every call. When there is nothing to report,
        /// callers pass empty strings, and these replace whatever an earlier run stored.
        /// </summary>
        public void SaveResult(string code, string ApproveCode, string message)
        {
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey(@"Software\Norvarix\Kalut-Kfula\ShaamApi", true);
            key.SetValue("HeshToken", ApproveCode);
            key.SetValue("Message", message);
            key.SetValue("HeshTokenCode", code);
            key.Close();

        }
    }
}
