/*
 * Runs SgHipServClient against the Python HIPServ server script under the repository's stubs
 * folder, with one fresh server process for each test. The constructor finds the repository root,
 * picks a free loopback port, starts the script with a fixed serial, portal and subscription, and
 * collects its output lines. It then waits until the port accepts connections before building the
 * client. Dispose kills the process, so no server state carries from one test to the next. Page
 * reads raw preference pages to check what the setters stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Gartelix.Dashboard.HipServAdapter;
using Xunit;

namespace Gartelix.Tests
{
    /// <summary>
    /// SgHipServClient against the stand-in HIPServ server in stubs/hipserv, started on a free
    /// loopback port for each test.
    /// </summary>
    public class HipServClientTests : IDisposable
    {
        readonly Process server;
        readonly string address;
        readonly SgHipServClient client;
        readonly List<string> output = new List<string>();

        public HipServClientTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it reaches a folder that contains
            // stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the script can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            ProcessStartInfo start = new ProcessStartInfo("python3", string.Format(
                "\"{0}\" --port {1} --serial SN42 --portal portal.localhost --subscription premium",
                Path.Combine(root, "stubs", "hipserv", "hipserv.py"), port));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            // Output lines arrive on another thread, hence the lock; e.Data is null at end of
            // stream and is skipped.
            server.OutputDataReceived += (s, e) => { lock (output) { if (e.Data != null) output.Add(e.Data); } };
            server.BeginOutputReadLine();
            // Tries at most 100 times at 50 ms each and breaks on the first connection that
            // succeeds; if none succeeds, setup proceeds anyway.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) { break; }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            address = "127.0.0.1:" + port;
            client = new SgHipServClient(address);
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }

        string Page(string page)
        {
            // Fetches the HTML of a preference page so tests can check the form values the server
            // stored.
            return client.HttpGet("http://" + address + "/api/2.0/rest/server/config/prefs/" + page).Response;
        }

        [Fact]
        public void ProductKeyIsSetThenRead()
        {
            // The key reads as all zeros until one is set.
            Assert.Equal("0000-0000-0000-0000", client.GetProductKey());
            client.SetProductKey("ABCD-EFGH-IJKL-MNOP");
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", client.GetProductKey());
        }

        [Fact]
        public void NasNameIsSetThenRead()
        {
            client.SetNasName("garage");
            Assert.Equal("garage", client.GetNasName());

            // A rejected name raises HipServException with a structured code and message, and the
            // earlier name stays in place.
            HipServException error = Assert.Throws<HipServException>(() => client.SetNasName("bad name!"));
            Assert.Equal(RequestError.DrvNameInvalid, error.Error.ErrorCode);
            Assert.Equal("Invalid drive name", error.Error.Message);
            Assert.Equal("garage", client.GetNasName());
        }

        [Fact]
        public void AdminOpensASessionAndAddsUsers()
        {
            client.SetAdminAccount("admin", "s3cret");
            // A wrong password is rejected with InvalidLoginCombination rather than a plain
            // failure.
            HipServException login = Assert.Throws<HipServException>(() => client.RequestSession("admin", "wrong"));
            Assert.Equal(RequestError.InvalidLoginCombination, login.Error.ErrorCode);

            string session = client.RequestSession("admin", "s3cret");
            // The session string is the cookie form HOMEBASEID= followed by 32 lower-case hex
            // digits.
            Assert.Matches("^HOMEBASEID=[0-9a-f]{32}$", session);
            // The flags passed third and fourth read back as IsAdmin and IsFamilly, as the checks
            // below show.
            client.AddUser(new UserData("jane", "Jane", true, false, "pw"), session);
            client.AddUser(new UserData("kid", "Kid", false, true, "pw"), session);

            // Users come back in the order they were added.
            List<UserData> users = client.GetAllUsers();
            Assert.Equal(2, users.Count);
            Assert.Equal("jane", users[0].UserName);
            Assert.Equal("Jane", users[0].DisplayName);
            Assert.True(users[0].IsAdmin);
            Assert.False(users[0].IsFamilly);
            Assert.True(users[1].IsFamilly);

            Assert.Equal(RequestError.AccountExists, Assert.Throws<HipServException>(
                () => client.AddUser(new UserData("jane", "", false, false, "pw"), session)).Error.ErrorCode);
            Assert.Equal(RequestError.InvalidUsername, Assert.Throws<HipServException>(
                () => client.AddUser(new UserData("", "", false, false, "pw"), session)).Error.ErrorCode);
            // An invalid session and a second admin account raise HipServConfigException, which
            // carries no error code, not HipServException.
            Assert.Throws<HipServConfigException>(() => client.AddUser(new UserData("tom", "", false, false, "pw"), "HOMEBASEID=expired"));
            Assert.Throws<HipServConfigException>(() => client.SetAdminAccount("other", "pw"));
        }

        [Fact]
        public void LanguageDateAndNotificationsAreStored()
        {
            // LCID 1036 is stored as the locale fr_FR.
            client.SetDefaultLanguage(1036);
            Assert.Contains("name=\"locale\" value=\"fr_FR\"", Page("Setup"));
            client.SetDateTimeRegion();
            // SetDateTimeRegion stores today's local date as yyyy-MM-dd and an Etc/GMT time zone.
            Assert.Contains("value=\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"", Page("DateTime"));
            Assert.Contains("name=\"location_city\" value=\"Etc/GMT", Page("DateTime"));
            client.SetNotificationsEmail("me@example.com");
            Assert.Contains("value=\"me@example.com\"", Page("Notifications"));
        }

        [Fact]
        public void DeviceFactsAreRead()
        {
            // These values echo the --serial, --portal and --subscription options given to the
            // server; premium reads as true.
            Assert.Equal("SN42", client.GetSerialNumber());
            Assert.Equal("portal.localhost", client.GetPortalServer());
            Assert.True(client.GetServerConfiguration());

            long free, capacity;
            client.GetDriveSpace(out free, out capacity);
            Assert.True(capacity > 0);
            Assert.InRange(free, 0, capacity);
            // Capacity is a whole number of mebibytes.
            Assert.Equal(0, capacity % (1024 * 1024));
        }

        [Fact]
        public void ProductIsRegisteredThroughTheProxy()
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // DefaultWebProxy is process-wide, so pointing it at the local server captures the
            // registration request. The finally block restores it even when an assertion fails.
            WebRequest.DefaultWebProxy = new WebProxy("http://" + address);
            try
            {
                client.RegisterDalvetiaProduct(new Dictionary<string, string> { { "serial", "SN42" }, { "email", "me@example.com" }, { "name", "Jane & Joe=1+1 50%" } });
                HipServConfigException error = Assert.Throws<HipServConfigException>(
                    () => client.RegisterDalvetiaProduct(new Dictionary<string, string> { { "serial", "SN42" }, { "email", "" } }));
                // An empty email is refused with a plain message naming the missing field.
                Assert.Equal("Missing value: email", error.Message);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
            // Output is read asynchronously, so the test waits briefly before checking it.
            Thread.Sleep(200);
            lock (output)
            {
                // The server prints the fields sorted by key. The name with &, =, + and % comes
                // back intact, which holds only if the client form-encodes the values.
                Assert.Contains("registered: email=me@example.com&name=Jane & Joe=1+1 50%&serial=SN42", output);
            }
        }

        [Fact]
        public void AnotherStatusIsAnException()
        {
            // An extra path on the base address makes the server answer 404, which the client
            // reports as a plain Exception with the status in its message.
            SgHipServClient elsewhere = new SgHipServClient(address + "/elsewhere");
            Exception error = Assert.Throws<Exception>(() => elsewhere.GetSerialNumber());
            Assert.Equal("The server returned HttpStatus: 404", error.Message);
        }
    }
}
