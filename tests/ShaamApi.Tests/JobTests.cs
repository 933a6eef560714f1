using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TaxApiStub;
using Xunit;

namespace ShaamApi.Tests
{
    /// <summary>
    /// Each test does what the calling program does: writes the registry keys, starts ShaamApi.exe
    /// under Mono against the tax authority's stand-in (stubs/TaxApiStub), and reads back the exit
    /// code and the values written. The tests share one key, so they stay in this one class.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The trailing backslash lets Key + name form the subkey path directly.
        /// </summary>
        const string Key = @"Software\Norvarix\Kalut-Kfula\";
        /// <summary>
        /// Written to Expiered to make the stored access token count as expired.
        /// </summary>
        const string Past = "2000-01-01 00:00:00";
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly JObject data = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "data.json")));
        readonly TaxApiServer server;
        readonly string url;

        public JobTests()
        {
            // Binding to port 0 makes the OS pick a free port. The probe is stopped so the server
            // can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port + "/";
            server = new TaxApiServer(port, Path.Combine(Dir, "data.json"));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        static RegistryKey Open(string name)
        {
            // CreateSubKey opens the key or creates it, so Read works even when the program never
            // wrote the key.
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).CreateSubKey(Key + name);
        }

        static string Read(string name)
        {
            // GetValue returns null for a value that is absent. The test that expects no TokenOk
            // relies on this.
            using (RegistryKey key = Open("ShaamApi"))
                return (string)key.GetValue(name);
        }

        /// <summary>
        /// Writes both keys afresh (a valid token, the stand-in's first invoice, stale results), with
        /// the given changes over them, then runs the program and returns its exit code.
        /// </summary>
        int Run(params (string Name, string Value)[] changes)
        {
            using (RegistryKey parent = Open(""))
            {
                // Passing false means a missing key raises no error, so the first run starts
                // cleanly. Removing both trees means no value from an earlier test survives.
                parent.DeleteSubKeyTree("ShaamApi", false);
                parent.DeleteSubKeyTree("GetAuthCode", false);
            }
            JToken invoice = data["invoices"][0];
            using (RegistryKey key = Open("GetAuthCode"))
            {
                key.SetValue("UserId", (string)data["client_id"]);
                key.SetValue("UserSecret", (string)data["client_secret"]);
            }
            using (RegistryKey key = Open("ShaamApi"))
            {
                key.SetValue("UserId", (string)data["client_id"]);
                key.SetValue("UserSecret", (string)data["client_secret"]);
                key.SetValue("TokenEndPoint", url + "token");
                key.SetValue("OpenApiUrl", url);
                key.SetValue("redirectUrl", url + "callback");
                key.SetValue("OldInvoiceEndPoing", url + "oldinvoice");
                key.SetValue("Refresh_token", (string)data["refresh_token"]);
                key.SetValue("Access_token", (string)data["access_token"]);
                // These dates are written with the current culture's ToString. They lie in the
                // future, so the token is valid unless a change overrides it.
                key.SetValue("Expiered", DateTime.Now.AddHours(1).ToString());
                key.SetValue("Ref_Expiered", DateTime.Now.AddDays(1).ToString());
                key.SetValue("Action", "OldHesh");
                key.SetValue("Customer_VAT_Number", (string)invoice["Customer_VAT_Number"]);
                key.SetValue("Confirmation_Number", (string)invoice["Confirmation_Number"]);
                key.SetValue("VAT_Number", (string)invoice["Vat_Number"]);
                // Each result starts as "stale", so a check shows whether the program overwrote
                // it.
                key.SetValue("HeshTokenCode", "stale");
                key.SetValue("HeshToken", "stale");
                key.SetValue("Message", "stale");
                // Changes are applied last, so they replace the defaults of the same name, for
                // example ("Expiered", Past).
                foreach (var change in changes)
                    key.SetValue(change.Name, change.Value);
            }
            return Start();
        }

        static int Start()
        {
            // The path is quoted in case Dir has spaces. UseShellExecute is false so mono itself
            // is started.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "ShaamApi.exe") + "\"") { UseShellExecute = false };
            using (Process program = Process.Start(start))
            {
                // The test fails if the program has not exited within 60000 ms.
                Assert.True(program.WaitForExit(60000));
                return program.ExitCode;
            }
        }

        [Fact]
        public void ExpiredTokenIsRefreshedThenOldInvoiceIsWrittenBack()
        {
            Assert.Equal(99, Run(("Expiered", Past)));
            Assert.Equal("9", Read("TokenOk"));
            Assert.NotEqual((string)data["access_token"], Read("Access_token"));
            Assert.NotEqual((string)data["refresh_token"], Read("Refresh_token"));
            Assert.True(Convert.ToDateTime(Read("Expiered")) > DateTime.Now);
            Assert.Equal("OK", Read("Message"));
            Assert.Equal("", Read("HeshToken"));
            foreach (string field in new[] { "Vat_Number", "Invoice_Reference_Number", "Invoice_Date", "Invoice_Issuance_Date", "Amount_Before_Discount", "Discount", "Payment_Amount", "VAT_Amount", "Payment_Amount_Including_VAT" })
                Assert.Equal((string)data["invoices"][0][field], Read(field));

            // The refresh token written back is the one the stand-in now holds: the next refresh works.
            using (RegistryKey key = Open("ShaamApi"))
                key.SetValue("Expiered", Past);
            Assert.Equal(99, Start());
            Assert.Equal("OK", Read("Message"));
        }

        [Fact]
        public void RefusedRefreshSaves999AndExitsMinusOne()
        {
            Assert.Equal(255, Run(("Expiered", Past), ("Refresh_token", "unknown-refresh-token")));
            Assert.Equal("999", Read("HeshTokenCode"));
            Assert.Equal("Can't get token, check auth code", Read("Message"));
        }

        [Fact]
        public void ValidTokenIsKeptAndUnknownInvoiceIsABadRequest()
        {
            Assert.Equal(99, Run(("Confirmation_Number", "999999999999")));
            Assert.Equal((string)data["refresh_token"], Read("Refresh_token"));
            Assert.Null(Read("TokenOk"));
            Assert.Equal("Bad request", Read("Message"));
            Assert.StartsWith("StatusCode: 404", Read("HeshTokenCode"));
        }

        [Fact]
        public void OtherActionSavesEmptyResults()
        {
            // An Action other than OldHesh still exits with 99 but blanks all three result values.
            Assert.Equal(99, Run(("Action", "NoSuchAction")));
            Assert.Equal("", Read("HeshTokenCode"));
            Assert.Equal("", Read("HeshToken"));
            Assert.Equal("", Read("Message"));
        }
    }
}
