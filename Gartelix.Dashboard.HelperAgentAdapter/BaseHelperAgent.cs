/*
 * Starts a helper executable found next to the running assembly and exchanges ASCII text messages
 * with it over a named pipe. Start launches the process and polls for it by name; Connect then
 * keeps retrying the pipe until it opens, wraps the handle in an asynchronous FileStream and
 * requires a "ready" greeting before Connected turns true. GetMessageResponse does one write and
 * one read on a worker thread, bounded by a timeout. It keeps the last good reply for each exact
 * message text and returns that reply when a later identical request times out. The static
 * mCommandSignal is shared by every agent in the process, and the derived adapter uses it to run
 * commands one at a time.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;

using Gartelix.Common;
using Gartelix.Common.Interop;

namespace Gartelix.Dashboard.HelperAgentAdapter
{
    public interface IHelperAgent
    {
        bool Connected { get; }
        string PipeName { get; }

        void Connect();
        void Disconnect();
        bool IsRunning { get; }
        void Start();
    }

    public class BaseHelperAgent : IHelperAgent
    {
        /// <summary>
        /// Serves as both the FileStream buffer size and the most bytes that one ReceiveMessage
        /// reads, so one call returns at most 4096 characters.
        /// </summary>
        const int BUFFER_SIZE = 4096;
        /// <summary>
        /// Milliseconds that the one-argument GetMessageResponse waits for a reply.
        /// </summary>
        const int DEFAULT_TIMEOUT = 11000;
        #region Private Data Fields
        bool mConnected = false;
        string mPipeName;
        FileStream mPipeStream = null;
        SafeFileHandle mPipeHandle = null;
        /// <summary>
        /// Created signalled, so the first command does not block; static, so all instances and
        /// subclasses share one signal.
        /// </summary>
        protected static ManualResetEvent mCommandSignal = new ManualResetEvent(true);
        #endregion

        #region Constructors
        public BaseHelperAgent(string pipeName)
        {
            mPipeName = pipeName;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Matches by process name only, so any running process with that name counts, whether or
        /// not this instance started it.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                Process[] processes = Process.GetProcessesByName("HipServAgent");
                return processes.Length > 0;
            }
        }

        public void Start()
        {
            try 
            {
                string agentpath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "HipServAgent\\HipServAgent.exe");
                // For a pipe name such as \\.\pipe\abc, the helper receives the arguments "
                // /helper abc".
                Process.Start(agentpath, " /helper " + this.PipeName.Replace(@"\\.\pipe\", string.Empty));
                //max. 30 sec
                int maxwaittime = 30000;
                int waittime = 0;
                // Checks every 200 ms and gives up after 150 sleeps (30000 ms) without reporting
                // anything, so Start can return before the helper is running.
                while (!IsRunning)
                {
                    Thread.Sleep(200);
                    waittime += 200;
                    if (waittime >= maxwaittime)
                        break;
                }
            }
            catch (Exception e)
            {
                // Launch failures are only logged; callers find them through IsRunning or a failed
                // Connect.
                DBG.ERROR("BaseHelperAgent::Start() - " + e.Message + e.StackTrace);
            }
        }

        public bool Connected
        {
            get
            {
                return mConnected;
            }
        }

        public string PipeName
        {
            get
            {
                return mPipeName;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Reports failure only through the log and Connected, never by throwing for a missing
        /// pipe.
        /// </summary>
        public void Connect()
        {
            int maxwaittime = 30000;
            int waittime = 0;

            while (true)
            {
                // OPEN_EXISTING fails until the helper has created its end of the pipe, which is
                // why this is retried; the overlapped flag matches the isAsync argument given to
                // FileStream below.
                mPipeHandle = Win32Native.CreateFile(mPipeName,
               Win32Native.GENERIC_READ | Win32Native.GENERIC_WRITE,
               0,
               IntPtr.Zero,
               Win32Native.OPEN_EXISTING,
               Win32Native.FILE_FLAG_OVERLAPPED,
               IntPtr.Zero);
                
                if (!mPipeHandle.IsInvalid)
                    break;

                // The timeout is checked before it is advanced, so there are 151 attempts: the
                // last one runs with waittime at 30000.
                if (waittime >= maxwaittime)
                {
                    DBG.ERROR("Connect() - Connect timeout exceded.");
                    break;
                }

                waittime += 200;
                System.Threading.Thread.Sleep(200);
            }

            // After a timeout, mPipeHandle keeps the last invalid handle, no stream is created and
            // Connected stays false.
            if (mPipeHandle.IsInvalid)
            {
                DBG.ERROR("Connect() - Invalid pipe handle.");
                return;
            }

            mPipeStream = new FileStream(mPipeHandle, System.IO.FileAccess.ReadWrite, BUFFER_SIZE, true);
            if (mPipeStream == null)
            {
                DBG.ERROR("Connect() - Null stream.");
                return;
            }

            // The helper's first message must be exactly "ready". On any other reply Connected
            // stays false, and the stream and handle are closed.
            string txt = ReceiveMessage();
            if (String.Compare(txt, "ready") != 0)
            {
                DBG.ERROR("Connect() - No ready.");
                Disconnect();
                return;
            }

            // Connected
            mConnected = true;
        }

        /// <summary>
        /// Connected is cleared before anything is closed, so it reads false even if closing
        /// throws; a second call finds both fields null and only clears the flag.
        /// </summary>
        public void Disconnect()
        {
            mConnected = false;
            try
            {
                if (mPipeStream != null)
                {
                    mPipeStream.Close();
                    mPipeStream.Dispose();
                    mPipeStream = null;
                }

                if (mPipeHandle != null)
                {
                    mPipeHandle.Close();
                    mPipeHandle.Dispose();
                    mPipeHandle = null;
                }
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Needs the stream that Connect creates. It makes a single Read call; zero bytes, as when
        /// the helper closes its end, gives an empty string.
        /// </summary>
        protected string ReceiveMessage()
        {
            Byte[] bytes = new Byte[BUFFER_SIZE];
            ASCIIEncoding encoding = new ASCIIEncoding();

            int numBytes = 0;
            try 
	        {
                numBytes = mPipeStream.Read(bytes, 0, BUFFER_SIZE);
	        }
	        catch
	        {
		        throw;
	        }

            string txResponse = (numBytes == 0) ? String.Empty : encoding.GetString(bytes, 0, numBytes);
            DBG.VERBOSE(String.Format("BaseHelperAgent::ReceiveMessage() message: {0}",(numBytes == 0) ? "<empty>" : txResponse));
            return txResponse;
        }

        /// <summary>
        /// Keyed by the full message text including its arguments; it is read only when an
        /// identical request times out.
        /// </summary>
        StringDictionary responseCache = new StringDictionary();
        /// <summary>
        /// Writes the ASCII bytes with no terminator or length prefix, and Flush sends them at
        /// once; the log line hides the content.
        /// </summary>
        protected void SendMessage(string message)
        {
            DBG.VERBOSE("BaseHelperAgent::SendMessage(string) - Message=******");
            ASCIIEncoding encoding = new ASCIIEncoding();
                
            byte[] buff = encoding.GetBytes(message);
            mPipeStream.Write(buff, 0, buff.Length);
            mPipeStream.Flush();
        }

        protected string GetMessageResponse(string message)
        {
            return GetMessageResponse(message, DEFAULT_TIMEOUT);
        }

        protected string GetMessageResponse(string message, int timeout)
        {
            // The worker signals this event when its exchange ends, whether it succeeded or threw.
            ManualResetEvent resetEvent = new ManualResetEvent(false);
            string receivedResponse = null;
            Exception caughtException = null;

            Thread thread = new Thread(new ThreadStart(delegate()
            {
                try
                {
                    SendMessage(message);
                    receivedResponse = ReceiveMessage();
                }
                catch (Exception ex)
                {
                    // An abort only comes after the caller has stopped waiting, so it is not
                    // recorded as a failure.
                    if (!(ex is System.Threading.ThreadAbortException))
                        caughtException = ex;
                }

                // Setting the event on failure too lets the caller wake and rethrow at once
                // instead of waiting out the full timeout.
                resetEvent.Set();
            }));

            thread.Name = "GetMessageResponse";
            thread.Start();

            // For example, with the default 11000 ms and no reply within 11 s, the worker is
            // aborted and the call returns the cached reply for the same text if there is one,
            // otherwise the literal "timeout".
            if (resetEvent.WaitOne(timeout) == false)
            {
                thread.Abort();

                DBG.ERROR("##### GetMessageResponse() - thread aborted for command: " + message.Split(' ')[0]);
                DBG.VERBOSE("##### GetMessageResponse() - receivedResponse: " + receivedResponse);

                if (responseCache.ContainsKey(message))
                    return responseCache[message];

                return "timeout";
            }
            else
            {
                // Errors from the worker are rethrown on the calling thread; only a reply that
                // arrived in time is stored in the cache.
                if (caughtException != null)
                    throw caughtException;
                else
                    responseCache[message] = receivedResponse;

                return receivedResponse;
            }

        }

        #endregion
    }
}
