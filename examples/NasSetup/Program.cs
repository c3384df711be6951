/*
 * Configures a NAS over HIPServ from command-line switches and prints what it reads back
 * afterwards. Main takes the address from --nas or, when that switch is absent, from FindNas,
 * which blocks until the detector raises its first event. It then sets the name, admin account,
 * date and region, and notification email, opens a session with the same credentials, and reports
 * users, drive space and device facts. The exit code is 0 on success, 1 when no NAS is found and 2
 * when the NAS rejects a request; other exceptions are not caught here.
 */
using System;
using System.Threading;
using Gartelix.Common;
using Gartelix.Dashboard.HelperAgentAdapter;
using Gartelix.Dashboard.HipServAdapter;
using Gartelix.Dashboard.NasListener;

namespace NasSetup
{
    /// <summary>
    /// Sets up a new NAS the way the dashboard does:
    /// NasSetup [--nas=ADDRESS] --name=NAME --admin=USER --password=PASS --email=EMAIL
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            ArgumentsParser arguments = new ArgumentsParser(args);
            // The indexer yields null for a switch that was not given, which is what sends the run
            // to detection.
            string nas = arguments["nas"] ?? FindNas();
            if (nas == null)
            {
                return 1;
            }

            SgHipServClient client = new SgHipServClient(nas);
            try
            {
                client.SetNasName(arguments["name"]);
                client.SetAdminAccount(arguments["admin"], arguments["password"]);
                client.SetDateTimeRegion();
                client.SetNotificationsEmail(arguments["email"]);
                // The session uses the admin credentials set three calls earlier, so this call has
                // to come after SetAdminAccount.
                client.RequestSession(arguments["admin"], arguments["password"]);
                Console.WriteLine("Session opened for " + arguments["admin"]);

                foreach (UserData user in client.GetAllUsers())
                {
                    Console.WriteLine("User: {0} (admin: {1})", user.UserName, user.IsAdmin);
                }
                long freeSpace, capacity;
                client.GetDriveSpace(out freeSpace, out capacity);
                // Shifting right by 20 divides by 1,048,576 and drops the remainder, e.g.
                // 5,368,709,120 prints as 5120.
                Console.WriteLine("Drive space: {0} MB free of {1} MB", freeSpace >> 20, capacity >> 20);
                Console.WriteLine("Product key: " + client.GetProductKey());
                Console.WriteLine("Serial number: " + client.GetSerialNumber());
                Console.WriteLine("Subscription: " + (client.GetServerConfiguration() ? "premium" : "standard"));
                Console.WriteLine("Portal server: " + client.GetPortalServer());

                // The name read back from the NAS is stored locally through NasUtilities, which
                // the tests show keeps it in the registry.
                NasUtilities.SetNasName(client.GetNasName());
                Console.WriteLine("NAS name saved: " + NasUtilities.GetNasName());
                return 0;
            }
            catch (HipServException e)
            {
                // HipServException carries a structured error code and message from the NAS, while
                // HipServConfigException below has only a message.
                Console.WriteLine("The NAS refused: {0} ({1})", e.Error.ErrorCode, e.Error.Message);
            }
            catch (HipServConfigException e)
            {
                Console.WriteLine("The NAS refused: " + e.Message);
            }
            return 2;
        }

        /// <summary>
        /// Finds the NAS through the HipServAgent helper, which needs Windows.
        /// </summary>
        static string FindNas()
        {
            string address = null;
            ManualResetEvent done = new ManualResetEvent(false);
            DalvetiaNasDetectorAgent detector = new DalvetiaNasDetectorAgent(new DalvetiaHipServAgentAdapter(@"\\.\pipe\NasSetup"));
            // Only the first entry of the detected list is used. Each of the three handlers sets
            // done, so WaitOne returns on detection, timeout or stop; if none of them fires, the
            // wait does not end.
            detector.NasDetected += (s, e) => { address = e.NasInfo[0].IP; done.Set(); };
            detector.TimedOut += (s, e) => done.Set();
            detector.Stopped += (s, e) => done.Set();
            Console.WriteLine("Looking for a NAS...");
            detector.StartListening(true);
            done.WaitOne();
            if (address == null)
            {
                Console.WriteLine("No NAS found: detection needs Windows and the HipServAgent helper. Give the address with --nas=ADDRESS.");
            }
            // Null here means no detection happened, and Main turns that into exit code 1.
            return address;
        }
    }
}
