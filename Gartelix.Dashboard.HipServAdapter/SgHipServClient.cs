/*
 * Talks to a NAS device's HIP Server REST API over plain HTTP, building each URL from the stored
 * IP address and exchanging small XML documents. Each NAS operation follows the same path: build
 * the URL and, for writes, an XML preferences, session or user body, with names, passwords and
 * email addresses passed through SecurityElement.Escape, then send it with the verbs inherited
 * from RestClient and branch on the status code. A 200 body goes to a private Parse method that
 * loads it into an XmlDocument and reads matching nodes by XPath. A 400 body is decoded by
 * ParseErrorResponse into a HipServException, and 401 or 403 become a HipServConfigException.
 * Getters throw a plain Exception on any other status, while setters return normally on it.
 * AddUser needs the session string produced by RequestSession, so that call must come first.
 */
namespace Gartelix.Dashboard.HipServAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using System.Security;
    using System.Xml;

    using Gartelix.Common;

    /// <summary>
    /// This class contains all the HIP Server REST API operations.
    /// </summary>
    public class SgHipServClient : RestClient, IHipServService
    {
        /// <summary>
        /// Empty product key.
        /// </summary>
        private const string EMPTY_PRODUCT_KEY = "0000-0000-0000-0000";

        /// <summary>
        /// Maximum number of retries for http calls.
        /// </summary>
        private const int MAX_RETRY_COUNT = 2;

        /// <summary>
        /// Default timeout in milli secs.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 10000;

        /// <summary>
        /// Backing store for the NAS IP address.
        /// </summary>
        private string mNasIpAdress;

        /// <summary>
        /// Gets or sets the NAS IP address.
        /// </summary>
        public string NasIpAdress
        {
            get { return mNasIpAdress; }
            // Each method formats this value into its URL when it runs, so changing it sends every
            // later request to the new host.
            set { mNasIpAdress = value; }
        }

        /// <summary>
        /// Initializes a new instance of the SgHipServClient class.
        /// </summary>
        /// <param name="ipAddress">NAS device IP address.</param>
        public SgHipServClient(string ipAddress)
        {
            mNasIpAdress = ipAddress;
        }

        /// <summary>
        /// Gets the current product key.
        /// </summary>
        /// <returns>Product Key or null.</returns>
        public string GetProductKey()
        {
            // Reads the Setup preferences and reduces a 200 body to its product_key value through
            // ParseProductKey, which returns EMPTY_PRODUCT_KEY rather than an empty string when
            // the key is missing or blank.
            DBG.INFO("SgHipServClient::GetProductKey()");

            string result = string.Empty;
            string url = string.Format(@"http://{0}/api/2.0/rest/server/config/prefs/Setup", mNasIpAdress);
            HipServRequestResponse response = HttpGet(url);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                result = ParseProductKey(response.Response);
                DBG.INFO(string.Format("Product Key: {0}", result));
                return result;
            }
            else if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                // The 400 body must be an errors document; ParseErrorResponse loads it as XML, so
                // a non-XML body surfaces as an XmlException instead of a HipServException.
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                // 401 and 403 share one exception type and one fixed message; the server's body is
                // not read here.
                throw new HipServConfigException("The NAS is already configured.");
            }
            else
            {
                // Every status other than 200, 400, 401 and 403 ends here, and the message carries
                // only the number, for example "The server returned HttpStatus: 500".
                throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
            }
        }

        /// <summary>
        /// Sets default language.
        /// </summary>
        /// <param name="LCID">Language code id,</param>
        public void SetDefaultLanguage(int LCID)
        {
            DBG.INFO(string.Format("SgHipServClient::SetDefaultLanguage(int) LCID: {0}", LCID));

            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/Setup", this.mNasIpAdress);
            // The culture name is turned into an underscore form: LCID 1033 gives "en-US", sent as
            // value="en_US". An LCID with no matching culture makes the CultureInfo constructor
            // throw before any request is made.
            string xmlContent = string.Format("<preferences><preference name=\"locale\" value=\"{0}\" /></preferences>", new CultureInfo(LCID).Name.Replace('-', '_'));
            HipServRequestResponse response = HttpPut(url, xmlContent);

            // Only 400, 401 and 403 are treated as failures; any other status, successful or not,
            // lets the method return normally.
            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
        }

        /// <summary>
        /// Sets new NAS drive name.
        /// </summary>
        /// <param name="driveName">Name to set on NAS.</param>
        public void SetNasName(string driveName)
        {
            DBG.INFO(string.Format("SgHipServClient::SetNasName(string) driveName: {0}", driveName));

            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/Registration", mNasIpAdress);
            // The name is escaped so XML special characters survive, for example "A&B" is sent as
            // "A&amp;B"; the same body also sets the noCS preference to False.
            string xmlContent = string.Format("<preferences><preference name=\"hipserv_name\" value=\"{0}\" /><preference name=\"noCS\" value=\"False\" /></preferences>", SecurityElement.Escape(driveName));
            HipServRequestResponse response = HttpPut(url, xmlContent);

            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
        }

        /// <summary>
        /// Sets new product key.
        /// </summary>
        /// <param name="productKey">Product key value.</param>
        public void SetProductKey(string productKey)
        {
            DBG.INFO(string.Format("SgHipServClient::SetProductKey(string) productKey: {0}", productKey));

            // Writes to the same Setup preferences resource that GetProductKey reads, changing
            // only the product_key preference.
            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/Setup", mNasIpAdress);            
            string xmlContent = string.Format("<preferences><preference name=\"product_key\" value=\"{0}\" /></preferences>", productKey);
            HipServRequestResponse response = HttpPut(url, xmlContent);

            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
        }

        /// <summary>
        /// Set the NAS date time & region to that of the machine.
        /// </summary>
        public void SetDateTimeRegion()
        {

            DBG.INFO("SgHipServClient::SetDateTimeRegion");

            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/DateTime", mNasIpAdress);
            // One DateTime.Now value feeds the date, the time and the offset, so all three
            // describe the same instant.
            DateTime now = DateTime.Now;
            string curTimeString = now.ToString("HH:mm:ss");
            string curDateString = now.ToString("yyyy-MM-dd");
            // Only the Hours part of the offset is used, minus one hour while daylight saving is
            // active. Example: a machine at UTC+2 during daylight saving gives 2 - 1 = 1; a +5:30
            // zone gives 5.
            int utcOffsetHours = TimeZone.CurrentTimeZone.GetUtcOffset(now).Hours - (TimeZone.CurrentTimeZone.IsDaylightSavingTime(now) ? 1 : 0);
            // The sign is flipped because Etc/GMT zone names use the inverted POSIX sign: UTC-5
            // must be written Etc/GMT+5.
            utcOffsetHours *= -1;

            // A "+" is added only for zero or positive values, since a negative number already
            // prints its minus sign. Traces: offset -5 becomes 5 and "Etc/GMT+5"; offset 1 becomes
            // -1 and "Etc/GMT-1"; offset 0 gives "Etc/GMT+0".
            string curRegion = String.Format("Etc/GMT{0}{1}", utcOffsetHours >= 0 ? "+" : string.Empty, utcOffsetHours);

            // The explicit date and time are sent in the same body as ntp=False and the computed
            // zone name in location_city.
            string xmlContent = string.Format(
                "<preferences>" +
                    "<preference name=\"date\" value=\"{0}\" />" +
                    "<preference name=\"time\" value=\"{1}\" />" +
                    "<preference name=\"ntp\" value=\"False\" />" +
                    "<preference name=\"location_city\" value=\"{2}\" />" +
                "</preferences>",
                curDateString,
                curTimeString,
                curRegion);
            HipServRequestResponse response = HttpPut(url, xmlContent);
            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
        }

        /// <summary>
        /// Sets new admin account.
        /// </summary>
        /// <param name="userName">Account user name.</param>
        /// <param name="pass">Account password.</param>
        public void SetAdminAccount(string userName, string pass)
        {
            DBG.INFO(string.Format("SgHipServClient::SetAdminAccount(string, string) userName: {0} pass: {1}", userName, "**************"));

            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/Setup", mNasIpAdress);

            // This escaped body is the one sent to the server; the second body built below is only
            // for the log.
            string xmlContent = string.Format(
                "<preferences>" +
                    "<preference name=\"admin_username\" value=\"{0}\" />" +
                    "<preference name=\"admin_password\" value=\"{1}\" />" +
                "</preferences>",
                SecurityElement.Escape(userName),
                SecurityElement.Escape(pass));

            // Logging copy of the request with the password replaced by "***"; the user name is
            // left unescaped because it only goes to the log.
            string xmlContentLogging = string.Format(
                "<preferences>" +
                    "<preference name=\"admin_username\" value=\"{0}\" />" +
                    "<preference name=\"admin_password\" value=\"{1}\" />" +
                "</preferences>",
                userName,
                "***");

            // This method logs only the masked copy, so the password in xmlContent is not written
            // by this log line.
            DBG.VERBOSE(string.Format("RestClient::HttpPut(string, string) URL: {0} xmlContent: {1}", url, xmlContentLogging));
            HipServRequestResponse response = HttpPut(url, xmlContent);
            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
        }

        /// <summary>
        /// Sets new email for notification.
        /// </summary>
        /// <param name="email">New notification email.</param>
        public void SetNotificationsEmail(string email)
        {
            DBG.INFO(string.Format("SgHipServClient::SetNotificationsEmail(string) email: {0}", email));

            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/Notifications", mNasIpAdress);
            // The notifications preference receives the escaped email address as its value.
            string xmlContent = string.Format("<preferences><preference name=\"notifications\" value=\"{0}\" /></preferences>", SecurityElement.Escape(email));
            HipServRequestResponse response = HttpPut(url, xmlContent);
            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
        }

        /// <summary>
        /// Gets all NAS users.
        /// </summary>
        /// <returns>List of all NAS users.</returns>
        public List<UserData> GetAllUsers()
        {
            DBG.INFO("SgHipServClient::GetAllUsers()");

            string url = string.Format("http://{0}/api/2.0/rest/accounts/users", mNasIpAdress);
            HipServRequestResponse response = HttpGet(url);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                // ParseUsers returns an empty list for an empty body, and every UserData it builds
                // has an empty password because the server list carries none.
                return ParseUsers(response.Response);
            }
            else if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
            else
            {
                throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
            }
        }

        /// <summary>
        /// Gets the NAS serial number.
        /// </summary>
        /// <returns>Serial Number.</returns>
        public string GetSerialNumber()
        {
            DBG.INFO("SgHipServClient::GetSerialNumber()");

            // The serial number lives in the Dalvetia preferences resource, read with the same
            // preference-by-name pattern as the product key.
            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/Dalvetia", mNasIpAdress);
            HipServRequestResponse response = HttpGet(url);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                // ParseSerialNumber returns string.Empty for an empty body but EMPTY_PRODUCT_KEY
                // when the body lacks a dalvetia_serial_number preference, so callers can receive
                // either.
                return ParseSerialNumber(response.Response);
            }
            else if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
            else
            {
                throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
            }
        }

        /// <summary>
        /// Gets space available/capacity for the NAS drive.
        /// </summary>
        /// <param name="freeSpace">Available space.</param>
        /// <param name="capacitySpace">Maximum space.</param>
        public void GetDriveSpace(out long freeSpace, out long capacitySpace)
        {
            DBG.INFO("SgHipServClient::GetDriveSpace()");

            // Space figures come from the USB devices listing; only the first device in it is
            // read.
            string url = string.Format("http://{0}/api/2.0/rest/usb/devices", mNasIpAdress);
            // Each try either assigns the response and breaks, or fails; the last failure is
            // rethrown, so the loop always leaves with a server reply.
            HipServRequestResponse response = new HipServRequestResponse();

            // With MAX_RETRY_COUNT at 2 the loop makes at most two attempts, one original and one
            // retry. Only a WebException triggers the retry; any other exception leaves the method
            // at once, and the second WebException is rethrown by throw; with its original stack.
            for (int retryCount = 1; retryCount <= MAX_RETRY_COUNT; ++retryCount)
            {                
                try
                {
                    // Uses the RestClient overload that takes a timeout, passing DEFAULT_TIMEOUT,
                    // 10000; GetServerConfiguration is the only other method here that passes it.
                    response = HttpGet(url, DEFAULT_TIMEOUT);
                    break;
                }
                catch (WebException wex)
                {
                    DBG.ERROR(string.Format("SgHipServClient::GetDriveSpace() - RETRY #{0} because: {1} {2}", retryCount.ToString(), wex.Message, wex.StackTrace));
                    if (retryCount == MAX_RETRY_COUNT)
                        throw;
                }
            }

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                ParseDriveSpace(response.Response, out freeSpace, out capacitySpace);

                // The parser reports megabytes: a negative figure is clamped to 0, otherwise it is
                // multiplied by 1024 * 1024, so 2048 becomes 2147483648 bytes. Capacity below gets
                // the same treatment.
                if (freeSpace < 0)
                {
                    freeSpace = 0;
                }
                else
                {
                    // Convert Megabytes free space to bytes
                    freeSpace = freeSpace * 1024 * 1024;
                }

                if (capacitySpace < 0)
                {
                    capacitySpace = 0;
                }
                else
                {
                    // Convert Megabytes capacity to bytes
                    capacitySpace = capacitySpace * 1024 * 1024;
                }
            }
            else
            {
                // Both outputs are zeroed before the status is examined; every branch below then
                // throws.
                freeSpace = 0;
                capacitySpace = 0;

                if (response.HttpStatusCode == HttpStatusCode.BadRequest)
                {
                    HipServRequestError error = ParseErrorResponse(response.Response);
                    throw new HipServException(error);
                }
                else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
                {
                    // Unlike the setup methods, the read-only getters report 401 and 403 with
                    // "Unauthorized access." instead of the already-configured message.
                    throw new HipServConfigException("Unauthorized access.");
                }
                else
                {
                    throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
                }
            }
        }

        /// <summary>
        /// Gets configured NAS drive name.
        /// </summary>
        /// <returns>NAS drive name.</returns>
        public string GetNasName()
        {
            // Public but not part of IHipServService, so it is only reachable through a
            // SgHipServClient reference.
            DBG.INFO("SgHipServClient::GetNasName()");

            string url = string.Format("http://{0}/api/2.0/rest/server/config/prefs/Registration", mNasIpAdress);
            HipServRequestResponse response = HttpGet(url);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                // ParseDriveName returns an empty string both for an empty body and for a body
                // without a hipserv_name preference.
                return ParseDriveName(response.Response);
            }
            else if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("Unauthorized access.");
            }
            else
            {
                throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
            }
        }

        /// <summary>
        /// Gets configured NAS portal server or an empty string if not configured.
        /// </summary>
        /// <returns>NAS portal server.</returns>
        public string GetPortalServer()
        {
            DBG.INFO("SgHipServClient::GetPortalServer()");

            // The portal server is read from the branding resource rather than the preferences,
            // and an unset value comes back as an empty string.
            string url = string.Format("http://{0}/api/2.0/rest/server/config/branding", mNasIpAdress);
            HipServRequestResponse response = HttpGet(url);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                return ParsePortalServer(response.Response);
            }
            else if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("Unauthorized access.");
            }
            else
            {
                throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
            }
        }

        /// <summary>
        /// Gets server configuration.
        /// </summary>
        /// <returns>True if the NAS is premium, otherwise false.</returns>
        public bool GetServerConfiguration()
        {
            // Only the 200 branch assigns result; the other branches throw, so the false default
            // is returned only when parsing finds no premium subscription.
            bool result = false;

            DBG.INFO("SgHipServClient::GetServerConfiguration()");

            string url = string.Format("http://{0}/api/2.0/rest/server/config", mNasIpAdress);
            HipServRequestResponse response = HttpGet(url, DEFAULT_TIMEOUT);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                result = ParseServerConfiguration(response.Response);
            }
            else if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("Unauthorized access.");
            }
            else
            {
                throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
            }

            return result;
        }

        /// <summary>
        /// Gets NAS session id.
        /// </summary>
        /// <param name="admin">NAS admin user name.</param>
        /// <param name="password">NAS admin password.</param>
        /// <returns>Session id.</returns>
        public string RequestSession(string admin, string password)
        {
            DBG.INFO("SgHipServClient::RequestSession(string, string)");

            string url = string.Format("http://{0}/api/2.0/rest/sessions", mNasIpAdress);            
            // Credentials travel as attributes of a single session element, escaped so quotes or
            // ampersands in the password cannot break the XML.
            string xmlContent = string.Format("<session user=\"{0}\" password=\"{1}\"/>", SecurityElement.Escape(admin), SecurityElement.Escape(password));
            HipServRequestResponse response = HttpPost(url, xmlContent);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                // The bare id is prefixed with "HOMEBASEID=", and this combined string is what
                // AddUser expects as its sessionID argument. Example: an href ending in
                // /sessions/abc yields "HOMEBASEID=abc". An empty body yields just "HOMEBASEID=".
                return "HOMEBASEID=" + ParseSessionID(response.Response);
            }
            else if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
            else
            {
                throw new Exception("The server returned HttpStatus: " + (int)response.HttpStatusCode);
            }
        }

        /// <summary>
        /// Adds new NAS user.
        /// </summary>
        /// <param name="user">User data.</param>
        /// <param name="sessionID">NAS session id.</param>
        public void AddUser(UserData user, string sessionID)
        {
            DBG.INFO("SgHipServClient::AddUser(UserData, string) ");

            string url = string.Format("http://{0}/api/2.0/rest/accounts/users", mNasIpAdress);

            // Booleans are sent as 1 or 0 here, while ParseUsers expects the server to return them
            // as text that bool.Parse accepts, such as "true" or "false".
            string xmlContent = string.Format(
                "<user username=\"{0}\" displayName=\"{1}\" isAdmin=\"{2}\" isFamilyMember=\"{3}\" password=\"{4}\" />",
                SecurityElement.Escape(user.UserName),
                SecurityElement.Escape(user.DisplayName),
                user.IsAdmin ? 1 : 0,
                user.IsFamilly ? 1 : 0,
                SecurityElement.Escape(user.Password));

            // Masked logging copy: names unescaped and the password replaced by "***".
            string xmlContentLogging = string.Format(
                "<user username=\"{0}\" displayName=\"{1}\" isAdmin=\"{2}\" isFamilyMember=\"{3}\" password=\"{4}\" />",
                user.UserName,
                user.DisplayName,
                user.IsAdmin ? 1 : 0,
                user.IsFamilly ? 1 : 0,
                "***");

            DBG.VERBOSE(string.Format("RestClient::HttpPost(string, string, string) URL: {0} xmlContent: {1}", url, xmlContentLogging));
            // The session string from RequestSession goes into the three-argument HttpPost; like
            // the setters, only 400, 401 and 403 raise an exception here.
            HipServRequestResponse response = HttpPost(url, xmlContent, sessionID);
            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                HipServRequestError error = ParseErrorResponse(response.Response);
                throw new HipServException(error);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("The NAS is already configured.");
            }
        }

        /// <summary>
        /// Registers the dalvetia product.
        /// </summary>
        /// <param name="parameters">Paremters collection.</param>
        public void RegisterDalvetiaProduct(Dictionary<string, string> parameters)
        {
            // The only request in this class that goes to a fixed external host instead of
            // mNasIpAdress, posted as key/value form data from the dictionary.
            string url = @"http://www.register.example/nas/register.cgi/";

            DBG.INFO(string.Format("SgHipServClient::RegisterDalvetiaProduct(Dictionary<string, string> parameters) - {0}", url));

            HipServRequestResponse response = HttpPost(url, parameters);
            if (response.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                // A 400 from this host is not parsed as HIP error XML; the raw response text
                // becomes the exception message.
                throw new HipServConfigException(response.Response);
            }
            else if (response.HttpStatusCode == HttpStatusCode.Forbidden || response.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HipServConfigException("Registration forbidden.");
            }
        }

        /// <summary>
        /// Parses NAS session id.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>Session id if avaiable, otherwise an empty string.</returns>
        private string ParseSessionID(string xmlResponse)
        {
            // An empty or null body yields an empty id without loading any XML.
            if (string.IsNullOrEmpty(xmlResponse))
            {
                return string.Empty;
            }

            string result = string.Empty;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlElement rootElement = xmlDoc.DocumentElement;
            // The XPath // searches the whole document, and only the first session element found
            // is used.
            XmlNodeList nodeList = rootElement.SelectNodes("//session");
            if (nodeList.Count > 0)
            {
                // Every occurrence of the sessions path is removed from the href, which leaves the
                // trailing id; a session element without an href attribute throws a
                // NullReferenceException here.
                result = nodeList[0].Attributes["href"].InnerText.Replace("/api/2.0/rest/sessions/", string.Empty);
            }
            
            // Both the response and the id are masked in the log because the response contains the
            // session id.
            DBG.INFO(string.Format("SgHipServClient::ParseSessionID(string) xmlResponse: {0} returns {1}", "***", "***"));
            return result;
        }

        /// <summary>
        /// Parses NAS serial number.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>NAS serial number if avaiable, otherwise an empty product key.</returns>
        private string ParseSerialNumber(string xmlResponse)
        {
            // The empty-body case returns string.Empty, while the no-match case below returns
            // EMPTY_PRODUCT_KEY.
            if (string.IsNullOrEmpty(xmlResponse))
            {
                return string.Empty;
            }

            string result = EMPTY_PRODUCT_KEY;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlElement rootElement = xmlDoc.DocumentElement;
            XmlNodeList nodeList = rootElement.SelectNodes("//preferences/preference[@name='dalvetia_serial_number']");
            if (nodeList.Count > 0)
            {
                // The value is returned as is, without trimming.
                result = nodeList[0].Attributes["value"].InnerText;
            }

            DBG.INFO(string.Format("SgHipServClient::ParseSerialNumber(string) xmlResponse: {0} returns {1}", xmlResponse, result));
            return result;
        }
        
        /// <summary>
        /// Parses the nas drive name.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>Drive name if available, otherwise empty string</returns>
        private string ParseDriveName(string xmlResponse)
        {
            if (string.IsNullOrEmpty(xmlResponse))
            {
                return string.Empty;
            }

            string result = string.Empty;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlElement rootElement = xmlDoc.DocumentElement;
            // Selects the same hipserv_name preference that SetNasName writes.
            XmlNodeList nodeList = rootElement.SelectNodes("//preferences/preference[@name='hipserv_name']");
            if (nodeList.Count > 0)
            {
                result = nodeList[0].Attributes["value"].InnerText;
            }

            DBG.INFO(string.Format("SgHipServClient::ParseDriveName(string) xmlResponse: {0} returns {1}", xmlResponse, result));
            return result;
        }

        /// <summary>
        /// Parses the nas portal server.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>NAS portal server if avaiable, otherwise an empty string.</returns>
        private string ParsePortalServer(string xmlResponse)
        {
            if (string.IsNullOrEmpty(xmlResponse))
            {
                return string.Empty;
            }

            string result = string.Empty;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlElement rootElement = xmlDoc.DocumentElement;
            // Branding entries are matched by their key attribute rather than name; only the first
            // PortalServer property is read.
            XmlNodeList nodeList = rootElement.SelectNodes("//branding/property[@key='PortalServer']");
            if (nodeList.Count > 0)
            {
                result = nodeList[0].Attributes["value"].InnerText;
            }

            DBG.INFO(string.Format("SgHipServClient::ParsePortalServer(string) xmlResponse: {0} returns {1}", xmlResponse, result));
            return result;
        }

        /// <summary>
        /// Parses the subscription from config xml.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>True if the NAS is premium, otherwise false.</returns>
        private bool ParseServerConfiguration(string xmlResponse)
        {
            if (string.IsNullOrEmpty(xmlResponse))
            {
                return false;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlElement rootElement = xmlDoc.DocumentElement;
            // The predicate keeps only configuration elements that carry a subscription attribute,
            // so the attribute read below cannot be missing.
            XmlNodeList nodeList = rootElement.SelectNodes("//configuration[@subscription]");
            if (nodeList.Count > 0)
            {
                string account = nodeList[0].Attributes["subscription"].InnerText;
                DBG.INFO(string.Format("SgHipServClient::ParseServerConfiguration(string) xmlResponse: {0} account: {1}", xmlResponse, account));
                // The comparison trims and lowercases first, so " Premium " counts as premium; any
                // other value, such as "basic", gives false.
                if (account.Trim().ToLower() == "premium")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Paeses a NAS drive space response.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <param name="freeSpace">Available space.</param>
        /// <param name="capacity">Maximum space.</param>
        private void ParseDriveSpace(string xmlResponse, out long freeSpace, out long capacity)
        {
            // Both outputs start at 0, so every early return, an empty body or no usb_device
            // element, reports 0 and 0.
            freeSpace = 0;
            capacity = 0;

            if (string.IsNullOrEmpty(xmlResponse))
            {
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlElement rootElement = xmlDoc.DocumentElement;

            XmlNodeList nodeList = rootElement.SelectNodes("//usb_devices/usb_device");
            if (nodeList.Count > 0)
            {
                // Both child elements must exist; a usb_device without freespace or capacity makes
                // SelectSingleNode return null and InnerText throw.
                string freeSpaceText = nodeList[0].SelectSingleNode("freespace").InnerText.Trim();
                string capacityText = nodeList[0].SelectSingleNode("capacity").InnerText.Trim();

                // A failed free-space parse returns before capacity is read, leaving capacity at 0
                // as well; a failed capacity parse keeps the free space already parsed.
                if (!long.TryParse(freeSpaceText, out freeSpace))
                {
                    freeSpace = 0;
                    DBG.ERROR(string.Format("SgHipServClient::ParseDriveSpace() Error parsing freeSpaceText: {0}, xmlResponse: {1}", freeSpaceText, xmlResponse));
                    return;
                }
                
                if (!long.TryParse(capacityText, out capacity))
                {
                    capacity = 0;
                    DBG.ERROR(string.Format("SgHipServClient::ParseDriveSpace() Error parsing capacityText: {0}, xmlResponse: {1}", capacityText, xmlResponse));
                    return;
                }
            }

            DBG.INFO(string.Format("SgHipServClient::ParseDriveSpace() xmlResponse: {0} freeSpace: {1} capacity: {2}", xmlResponse, freeSpace, capacity));
        }

        /// <summary>
        /// Parses NAS users from the REST API response.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>List of user data.</returns>
        private List<UserData> ParseUsers(string xmlResponse)
        {
            // The list is created before the empty check, so an empty body returns an empty list
            // rather than null.
            List<UserData> result = new List<UserData>();

            if (string.IsNullOrEmpty(xmlResponse))
            {
                return result;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);
            XmlElement rootElement = xmlDoc.DocumentElement;

            XmlNodeList nodeList = rootElement.SelectNodes("//users/user");
            foreach (XmlNode node in nodeList)
            {
                // Each user element must have all four attributes; a missing one throws a
                // NullReferenceException, and a flag such as "1" that bool.Parse rejects throws a
                // FormatException, aborting the whole list.
                result.Add(new UserData(
                    node.Attributes["username"].InnerText.Trim(),
                    node.Attributes["displayName"].InnerText.Trim(),
                    bool.Parse(node.Attributes["isAdmin"].InnerText.Trim()),
                    bool.Parse(node.Attributes["isFamilyMember"].InnerText.Trim()),
                    string.Empty));
            }

            DBG.INFO(string.Format("SgHipServClient::ParseUsers(string) xmlResponse: {0}", xmlResponse));
            return result;
        }

        /// <summary>
        /// Parses NAS product key from the REST API response.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>Product key if available, otherwise an empty product key</returns>
        private string ParseProductKey(string xmlResponse)
        {
            // Every path out of this parser ends in either the key text or EMPTY_PRODUCT_KEY,
            // never an empty string.
            if (string.IsNullOrEmpty(xmlResponse))
            {
                return EMPTY_PRODUCT_KEY;
            }

            string result = EMPTY_PRODUCT_KEY;
            
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResponse);

            XmlElement rootElement = xmlDoc.DocumentElement;
            XmlNodeList nodeList = rootElement.SelectNodes("//preferences/preference[@name='product_key']");
            if (nodeList.Count > 0)
            {
                result = nodeList[0].Attributes["value"].InnerText;
            }

            // A key made only of whitespace is also replaced by EMPTY_PRODUCT_KEY, while a
            // non-blank key is returned untrimmed.
            if (string.IsNullOrEmpty(result.Trim()))
            {
                result = EMPTY_PRODUCT_KEY;
            }

            DBG.INFO(string.Format("SgHipServClient::ParseProductKey(string) xmlResponse: {0} returns {1}", xmlResponse, result));
            return result;            
        }

        /// <summary>
        /// Parses HIP server error and returns HipServRequestError struct.
        /// </summary>
        /// <param name="xmlResponse">das REST API response.</param>
        /// <returns>HIP server error response.</returns>
        private HipServRequestError ParseErrorResponse(string xmlResponse)
        {
            // The struct starts with a null Message and ErrorCode 0, which is not a named
            // RequestError member; that is what callers get when the body has no error element.
            HipServRequestError result = new HipServRequestError();
            XmlDocument xmlDoc = new XmlDocument();
            // Unlike the other parsers there is no empty-body check, so an empty 400 body makes
            // LoadXml throw an XmlException.
            xmlDoc.LoadXml(xmlResponse);

            XmlElement rootElement = xmlDoc.DocumentElement;
            XmlNodeList nodeList = rootElement.SelectNodes("//errors/error");
            if (nodeList.Count > 0)
            {
                // The numeric code is cast to RequestError without checking that it is a defined
                // member, so an unlisted code passes through as its raw number; a non-numeric code
                // throws a FormatException from Int32.Parse.
                result.ErrorCode = (RequestError)Int32.Parse(nodeList[0].Attributes["code"].InnerText.Trim());
                result.Message = nodeList[0].Attributes["msg"].InnerText;
            }

            DBG.INFO(string.Format("SgHipServClient::ParseErrorResponse(string) xmlResponse: {0}", xmlResponse));
            return result;
        }
    }

    /// <summary>
    /// HIP server error.
    /// </summary>
    public struct HipServRequestError
    {
        /// <summary>Gets or sets error message.</summary>
        public string Message;

        /// <summary>Gets or sets RequestError.</summary>
        public RequestError ErrorCode;
    }
}
