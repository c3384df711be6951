/*
 * Turns typed calls into space-separated text commands for the helper process, sends them through
 * GetMessageResponse and converts the text replies into results. Each command except Abort takes
 * the shared mCommandSignal under syncLock, resets it and sets it again in a finally block.
 * Replies to drive and UI commands go through ParseAnswer. It maps the literal replies "empty" and
 * "timeout" to their own codes and otherwise reads the number after the first colon: positive
 * numbers become Win32 errors with system text, negative numbers are cast to the result enum, and
 * zero or unparsable numbers leave SUCCESS. GetMappedDrives and GetBeaconRawBroadcast instead
 * split the reply into '\r'-separated lines and build a dictionary or a filtered list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;

using Gartelix.Common;
using Gartelix.Common.Interop;

namespace Gartelix.Dashboard.HelperAgentAdapter
{
    /// <summary>
    /// ParseAnswer casts any negative reply number straight to this enum, so a negative value the
    /// helper sends that is not listed here still ends up as Code, as an unnamed value.
    /// </summary>
    public enum HelperAgentResultCode
    {
        SERVERERROR = -1,
        INVALIDPARAMETER = -2,
        HOSTUNREACHABLE = -3,
        SERVICENOTAVAILABLE = -4,
        SERVERNOTFOUND = -5,
        PAGENOTFOUND = -6,
        UNKNOWNERROR = -7,
        UNABLETOACCESS = -50,
        TOO_FEW_PARAMETERS = -100,
        WIN_OUT_OF_MEM = -1000,
        SUCCESS = 0,
        /// <summary>
        /// A category rather than a Win32 number: every positive reply number other than 86 or 1326
        /// gets this code, with the actual number kept in CodeNumber.
        /// </summary>
        WIN32_ERROR = 1,
        //win32 error code (http://msdn.microsoft.com/en-us/library/ms681386(VS.85).aspx)
        ERROR_INVALID_PASSWORD = 86,
        ERROR_LOGON_FAILURE = 1326,
        EMPTY = -7777,
        TIMEOUT = -7778,
        OS_NOT_SUPPORTED = -7779
    }

    /// <summary>
    /// A new instance reads as SUCCESS with CodeNumber 0 and a null Message, because SUCCESS is 0
    /// and the fields start at their defaults.
    /// </summary>
    public class HelperAgentResult
    {
        private HelperAgentResultCode mCode;
        private string mMessage;
        /// <summary>
        /// Filled in only for positive reply numbers; for negative numbers the value is carried in
        /// Code alone.
        /// </summary>
        private int mCodeNumber;

        #region Properties
        public HelperAgentResultCode Code
        {
            get
            {
                return mCode;
            }

            set
            {
                mCode = value;
            }
        }

        public string Message
        {
            get
            {
                return mMessage;
            }
            set
            {
                mMessage = value;
            }
        }

        public int CodeNumber
        {
            get
            {
                return mCodeNumber;
            }
            set
            {
                mCodeNumber = value;
            }
        }
        #endregion

        public HelperAgentResult()
        {
        }

        public override string ToString()
        {
            return String.Format("Code={0}, CodeNumber={1}, Msg={2}", mCode, mCodeNumber, mMessage);
        }
    }

    /// <summary>
    /// Every call but Abort is serialized through a signal shared by all agents in the process, so
    /// only one command is in flight at a time; Abort is sent while one is.
    /// </summary>
    public interface IHipServAgentAdapter : IHelperAgent
    {
        HelperAgentResult MapDrives(string ipAddress, string userName, string password);
        HelperAgentResult DisconnectDrives(string ipAddress);
        HelperAgentResult OpenWebUI(string hipservName, string userName, string password);
        HelperAgentResult OpenPreferences(string hipservName, string userName, string password);
        HelperAgentResult BrowseFolders(string hipservName, string userName, string password);
        /// <summary>
        /// Returns only beacons whose distribution contains "dalvetia"; the list is empty when the
        /// helper has nothing to report.
        /// </summary>
        List<NASDetectionInformation> GetBeaconRawBroadcast();
        /// <summary>
        /// Keys come from the second colon-separated field of each reply line, and values come from
        /// the first.
        /// </summary>
        StringDictionary GetMappedDrives();
        void Abort();
    }

    public class DalvetiaHipServAgentAdapter: BaseHelperAgent, IHipServAgentAdapter
    {
        #region Commands
            private const string CMD_MAP_DRIVES = "MapDrives";
            private const string CMD_DISCONNECT_DRIVES = "DisconnectDrives";
            private const string CMD_OPEN_WEB_UI = "OpenWebUI";
            private const string CMD_OPEN_PREFERENCES = "OpenPreferences";
            private const string CMD_BROWSE_FOLDERS = "BrowseFolders";
            private const string CMD_GET_BROADCAST = "GetBeaconRawBroadcast";
            private const string CMD_GET_MAPPED_DRIVES = "GetMappedDrives";
            private const string CMD_ABORT = "Abort";
        #endregion

        /// <summary>
        /// Static, to match the static signal, so the wait-and-reset step is atomic across all
        /// adapter instances.
        /// </summary>
        private static object syncLock = new object();

        #region Constructors
        public DalvetiaHipServAgentAdapter(string pipeName)
            : base(pipeName)
        {            
        }
        #endregion

        /// <summary>
        /// For example, a reply "r:1326" gives ERROR_LOGON_FAILURE with CodeNumber 1326, "r:-3"
        /// gives HOSTUNREACHABLE, and "r:0" gives SUCCESS.
        /// </summary>
        private HelperAgentResult ParseAnswer(string answer)
        {
            HelperAgentResult result = new HelperAgentResult();

            int answerCode = 0;
            try
            {
                // answer can also be empty or contain a timeout message
                if (String.Compare(answer, "empty", true) == 0)
                {
                    DBG.INFO("Empty response.");
                    result.Code = HelperAgentResultCode.EMPTY;
                    return result;
                }

                if (String.Compare(answer, "timeout", true) == 0)
                {
                    DBG.INFO("Operation timed out.");
                    result.Code = HelperAgentResultCode.TIMEOUT;
                    return result;
                }

                // Only the field after the first colon is read. A reply with no colon throws
                // inside the try and is logged, and a non-numeric field leaves answerCode at 0;
                // both cases return SUCCESS.
                string[] resultCodesAndInformation = answer.Split(':');
                int.TryParse(resultCodesAndInformation[1], out answerCode);
            }
            catch (System.Exception e)
            {
                DBG.ERROR("DalvetiaHipServAgentAdapter::ParseAnswer() - " + e.Message + e.StackTrace);
            }

            // Positive numbers are treated as Win32 error codes; the message text is looked up
            // from the system for that number.
            if (answerCode >= 1) //win32 error codes
            {
                DBG.ERROR("DalvetiaHipServAgentAdapter::ParseAnswer() - result_code=" + answerCode);
                result.Code = HelperAgentResultCode.WIN32_ERROR;
                result.CodeNumber = answerCode;
                //get the corresponding system error message
                result.Message = Win32Util.GetSystemErrorMsg(result.CodeNumber);
                DBG.ERROR("DalvetiaHipServAgentAdapter::ParseAnswer() - Error Message=" + result.Message);

                // Only 86 and 1326 get codes of their own; any other positive number stays
                // WIN32_ERROR.
                switch (answerCode)
                {
                    case (int)HelperAgentResultCode.ERROR_INVALID_PASSWORD:
                        result.Code = HelperAgentResultCode.ERROR_INVALID_PASSWORD;
                        break;
                    case (int)HelperAgentResultCode.ERROR_LOGON_FAILURE:
                        result.Code = HelperAgentResultCode.ERROR_LOGON_FAILURE;
                        break;
                    default:
                        break;
                }
            }
            else if (answerCode < 0)
            {
                result.Code = (HelperAgentResultCode)answerCode;
            }

            return result;
        }

        /// <summary>
        /// For example, the reply line "a:b" stores key "b" with value "a", and any fields after
        /// the second colon are ignored. StringDictionary keys are case-insensitive, so a later
        /// line whose second field differs only in case replaces the earlier entry.
        /// </summary>
        private StringDictionary ExtractMappedDrives(string answer)
        {
            StringDictionary mappedDrives = new StringDictionary();

            // A literal "empty" or "timeout" reply, in any case, yields an empty dictionary.
            if (string.Compare(answer.ToLower(), "empty") != 0 &&
                string.Compare(answer.ToLower(), "timeout") != 0)
            {
                string[] drivelines = answer.Split(new char[]{'\r'}, StringSplitOptions.RemoveEmptyEntries);
                foreach (string driveline in drivelines)
                {
                    // A line with no colon makes the index [1] throw here; the exception is not
                    // caught, so it reaches the caller of GetMappedDrives after the finally block
                    // has released the signal.
                    string[] drive = driveline.Split(':');
                    
                    //remove a duplicate entry
                    if (mappedDrives.ContainsKey(drive[1]))
                        mappedDrives.Remove(drive[1]);

                    mappedDrives.Add(drive[1], drive[0]);
                }
            }

            return mappedDrives;
        }

        /// <summary>
        /// Returns false, with a log line, when the distribution is null or empty.
        /// </summary>
        private bool IsDalvetiaNas(NASDetectionInformation nasInfo)
        {

            if (!string.IsNullOrEmpty(nasInfo.Distribution))
            {
                // Matches "dalvetia" anywhere in the distribution string, ignoring case.
                return (nasInfo.Distribution.IndexOf("dalvetia", 0, nasInfo.Distribution.Length, StringComparison.InvariantCultureIgnoreCase) >= 0);
            }
            else
                DBG.ERROR("DalvetiaHipServAgentAdapter::IsDalvetiaNas() - distribution NULL?=" + string.IsNullOrEmpty(nasInfo.Distribution));
            return false;
        }

        public HelperAgentResult MapDrives(string ipAddress, string userName, string password)
        {
            // The lock makes waiting and resetting one step, so two threads cannot both pass the
            // signal. The finally block sets it again on every path out of the method, exceptions
            // included, or all later commands on any agent would block forever.
            lock (syncLock)
            {
                mCommandSignal.WaitOne();
                mCommandSignal.Reset();
            }

            try
            {
                DBG.INFO("MapDrives - " + string.Format("{0} {1} {2} {3}", 
                                    CMD_MAP_DRIVES, 
                                    ipAddress, 
                                    userName,
                                    "****"));

                // Arguments are joined with single spaces and not quoted; only the logged copy has
                // the password replaced with asterisks.
                string answer = GetMessageResponse(string.Format("{0} {1} {2} {3}", 
                                    CMD_MAP_DRIVES, 
                                    ipAddress, 
                                    userName,
                                    password));

                DBG.INFO("DalvetiaHipServAgentAdapter::MapDrives returns respond message " + answer);

                // After a timeout, the answer can be a cached earlier reply to the identical
                // message, and in that case the result reports that earlier outcome instead of
                // TIMEOUT.
                return ParseAnswer(answer);
            }
            finally
            {
                mCommandSignal.Set();
            }
        }

        public HelperAgentResult DisconnectDrives(string ipAddress)
        {
            lock (syncLock)
            {
                mCommandSignal.WaitOne();
                mCommandSignal.Reset();
            }

            try
            {
                DBG.INFO("DisconnectDrives - " + string.Format("{0} {1} ",
                                    CMD_DISCONNECT_DRIVES,
                                    ipAddress));

                // Sends "DisconnectDrives" followed by the address, as a single space-separated
                // message.
                string answer = GetMessageResponse(string.Format("{0} {1}",
                                    CMD_DISCONNECT_DRIVES,
                                    ipAddress));

                DBG.INFO("DalvetiaHipServAgentAdapter::DisconnectDrives returns respond message " + answer);

                return ParseAnswer(answer);
            }
            finally
            {
                mCommandSignal.Set();
            }
        }

        public HelperAgentResult OpenWebUI(string hipservName, string userName, string password)
        {
            lock (syncLock)
            {
                mCommandSignal.WaitOne();
                mCommandSignal.Reset();
            }

            try
            {
                DBG.INFO("OpenWebUI() - " + string.Format("{0} {1} {2} {3}",
                                    CMD_OPEN_WEB_UI,
                                    hipservName,
                                    userName,
                                    "*****"));

                string answer = GetMessageResponse(string.Format("{0} {1} {2} {3}",
                                    CMD_OPEN_WEB_UI,
                                    hipservName,
                                    userName,
                                    password));

                DBG.INFO("DalvetiaHipServAgentAdapter::OpenWebUI returns respond message " + answer);

                return ParseAnswer(answer);
            }
            finally
            {
                mCommandSignal.Set();
            }
        }

        public HelperAgentResult OpenPreferences(string hipservName, string userName, string password)
        {
            lock (syncLock)
            {
                mCommandSignal.WaitOne();
                mCommandSignal.Reset();
            }

            try
            {
                string maskedparams = string.Format("{0} {1} {2} {3}",
                                    CMD_OPEN_PREFERENCES,
                                    hipservName,
                                    userName,
                                    "*****");

                // This command is logged at verbose level, and the password is masked just as in
                // the other commands.
                DBG.VERBOSE("OpenPreferences() - " + maskedparams);

                // The reply goes through the same ParseAnswer mapping as the other drive and UI
                // commands.
                string answer = GetMessageResponse(string.Format("{0} {1} {2} {3}",
                                    CMD_OPEN_PREFERENCES,
                                    hipservName,
                                    userName,
                                    password));

                DBG.INFO("DalvetiaHipServAgentAdapter::OpenPreferences returns respond message " + answer);

                return ParseAnswer(answer);
            }
            finally
            {
                mCommandSignal.Set();
            }
        }

        public HelperAgentResult BrowseFolders(string hipservName, string userName, string password)
        {
            lock (syncLock)
            {
                mCommandSignal.WaitOne();
                mCommandSignal.Reset();
            }

            try
            {
                DBG.INFO("BrowseFolders() - " + string.Format("{0} {1} {2} {3}",
                                    CMD_BROWSE_FOLDERS,
                                    hipservName,
                                    userName,
                                    "****"));

                string answer = GetMessageResponse(string.Format("{0} {1} {2} {3}",
                                    CMD_BROWSE_FOLDERS,
                                    hipservName,
                                    userName,
                                    password));

                DBG.INFO("DalvetiaHipServAgentAdapter::BrowseFolders returns respond message " + answer);

                return ParseAnswer(answer);
            }
            finally
            {
                mCommandSignal.Set();
            }
        }

        /// <summary>
        /// Sends a command to the helper process to request the raw broadcast messages
        /// </summary>
        /// <returns>A list of NAS detection results.</returns>
        public List<NASDetectionInformation> GetBeaconRawBroadcast()
        {
            lock (syncLock)
            {
                mCommandSignal.WaitOne();
                mCommandSignal.Reset();
            }

            try
            {
                DBG.VERBOSE("DalvetiaHipServAgentAdapter::GetBeaconRawBroadcast()");

                // The capacity of 4 only sets the starting size; the list grows as beacons are
                // added.
                List<NASDetectionInformation> nasList = new List<NASDetectionInformation>(4);

                string nasInfo = GetMessageResponse(CMD_GET_BROADCAST);

                // A "timeout" reply is not filtered here, so it goes on to the line parsing below.
                if (string.IsNullOrEmpty(nasInfo) ||
                    string.Compare(nasInfo, "unknown request", true) == 0 ||
                    string.Compare(nasInfo, "empty", true) == 0)
                {
                    DBG.INFO("Null, empty answer or unknown request. Igonoring.");
                
                    return nasList;
                }

                // Each '\r'-separated line is one beacon. Lines whose distribution does not contain
                // "dalvetia" are dropped.
                string[] nasBeaconResults = nasInfo.Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string nasInformation in nasBeaconResults)
                {
                    // Parsing of each beacon line is left to NasUtilities; only the distribution
                    // field of the result is checked here.
                    NASDetectionInformation detectionInfo = NasUtilities.ParseBroadcastMessage(nasInformation);
                
                    if (!IsDalvetiaNas(detectionInfo))
                    {
                        DBG.INFO("Not Dalvetia drive. Ignoring.");
                        continue;
                    }

                    nasList.Add(detectionInfo);
                }

                return nasList;
            }
            finally
            {
                mCommandSignal.Set();
            }
        }

        public StringDictionary GetMappedDrives()
        {
            lock (syncLock)
            {
                mCommandSignal.WaitOne();
                mCommandSignal.Reset();
            }

            try
            {
                DBG.INFO("GetMappedDrives() - " + CMD_GET_MAPPED_DRIVES);

                // Sends the bare command with no arguments; the reply is split into lines rather
                // than passed to ParseAnswer.
                string answer = GetMessageResponse(CMD_GET_MAPPED_DRIVES);

                DBG.INFO("DalvetiaHipServAgentAdapter::GetMappedDrives returns respond message " + answer);

                return ExtractMappedDrives(answer);
            }
            finally
            {
                mCommandSignal.Set();
            }
        }

        /// <summary>
        /// Takes neither syncLock nor the signal, so it can write to the pipe while a running
        /// command's worker thread is still waiting on its read.
        /// </summary>
        public void Abort()
        {
            // Sent at once, without waiting for the signal that a running command holds, and
            // without reading any reply.
            SendMessage(CMD_ABORT);
        }
    }
}
