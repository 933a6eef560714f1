/*
 * Runs a single pass: it loads Globals, refreshes the token if it expires within a minute, and
 * then performs the action named in the registry. The result is saved before the process exits
 * with -1 when no refresh token is available or with 99 after a completed run.
 */
using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ShaamApi
{
    static class Program
    {
        
        [STAThread]
        static void Main()
        {
            Globals glb = new Globals();
            string Appres = "";
            string message = String.Empty;
            string code = "";
            // A refresh happens when less than one minute remains or the token has already
            // expired, e.g. an Expr 30 seconds ahead gives 0.5; an empty or unreadable Expr makes
            // Convert.ToDateTime throw.
            if ((Convert.ToDateTime(glb.Expr) - DateTime.Now).TotalMinutes < 1)
            {
                if (new GetToken().GetTheToken(glb))
                {
                    // New tokens are saved only after a successful refresh, and "TokenOk" is set
                    // to "9" each time.
                    RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey(@"Software\Norvarix\Kalut-Kfula\ShaamApi", true);
                    {
                        key.SetValue("TokenOk", "9");
                        key.SetValue("Refresh_token", glb.RefToken);
                        key.SetValue("Access_token", glb.Token);
                        key.SetValue("Expiered", glb.Expr);
                        key.SetValue("Ref_Expiered", glb.RefExpr);
                    }
                    key.Close();
                }
            }
            // A failed refresh has blanked RefToken, so the run stops here; when no refresh was
            // needed, RefToken still holds the value loaded from the registry.
            if (string.IsNullOrEmpty(glb.RefToken)) {
                glb.SaveResult("999", "", "Can't get token, check auth code"); 
                System.Environment.Exit(-1);
            }
           // Any action other than OldHesh leaves code, Appres and message empty, and those empty
           // values are still saved.
           switch (glb.Action)
            {
                case "OldHesh":
                    {
                        code = new OldHesh().GetOldHesh(glb, glb.OldInvoiceEndPoing, out Appres, out message);
                        break;
                    }
            }

            glb.SaveResult(code, Appres, message);

            System.Environment.Exit(99);
        }
    }
}
