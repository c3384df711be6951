/*
 * Decides whether this process is the only running instance by creating or opening a named mutex
 * scoped to the current user. The mutex is built with an access rule that denies the user
 * Synchronize and Modify, so a later instance cannot open it and reports that it is not the single
 * instance. Callers read IsSingleInstance after construction and may then raise or kill other
 * processes with the same name. Dispose releases and closes the mutex.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;

namespace Gartelix.Common
{
    public class SingleInstance : IDisposable
    {
        #region Fields

        private const int SW_RESTORE = 9;

        private Mutex _processSync;

        private bool _owned = false;

        private string _name;


        #endregion Fields

        #region Imports

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        #endregion Imports

        #region Methods

        private bool FindOrCreateSafeMutex()
        {
            // The "Global\" prefix makes the name visible across all sessions, and the appended
            // user name gives each user a separate mutex.
            string mutexName = "Global\\" + _name + "_" + Environment.UserName;
            bool createAMutex = false;

            _owned = false;

            /*
             * Look for the mutex with name {0}. If it already exists,
             * we don't own it, so we don't worry about the
             * value created with new Mutex.
             */
            try
            {
                // If this open succeeds, another instance already created the mutex, and _owned
                // stays false. OpenExisting asks for Synchronize and Modify, so against a mutex
                // carrying the deny rule below it throws UnauthorizedAccessException instead. That
                // path also leaves _owned false.
                _processSync = Mutex.OpenExisting(mutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Trace.Write("Mutex does not exist.");
                createAMutex = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Trace.Write("Unauthorized access: " + ex.Message);
            }

            if (createAMutex)
            {
                string user = Environment.UserDomainName + "\\" + Environment.UserName;
                MutexSecurity ms = new MutexSecurity();
                MutexAccessRule accessRule;

                // Deny the current user Modify and Synchronize
                accessRule = new MutexAccessRule(
                    user,
                    MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Deny);
                // This deny rule is what turns a second instance's OpenExisting into an access
                // error.
                ms.AddAccessRule(accessRule);

                // Allow the current user to read and change permissions
                accessRule = new MutexAccessRule(
                    user,
                    MutexRights.ReadPermissions | MutexRights.ChangePermissions,
                    AccessControlType.Allow);
                ms.AddAccessRule(accessRule);

                // _owned becomes true only if this call created the mutex, and the mutex is then
                // held by the constructing thread. If another process created it after the failed
                // open, _owned is false.
                _processSync = new Mutex(true, mutexName, out _owned, ms);

                if (_owned)
                {
                    Trace.Write("Created the mutex.");
                }
                else
                {
                    Trace.Write("Unable to create the mutex.");
                }
            }

            return _owned;
        }

        #endregion Methods

        #region Constructors

        public SingleInstance()
        {
            // GetExecutingAssembly returns the assembly containing this class, not the program
            // using it. Every program that uses this constructor therefore shares one mutex name
            // per user.
            _name = Assembly.GetExecutingAssembly().GetName().Name;

            FindOrCreateSafeMutex();
        }

        public SingleInstance(string identifier)
        {
            _name = identifier;
            FindOrCreateSafeMutex();
        }

        ~SingleInstance()
        {
            // The finalizer thread never owns the mutex, so it only closes the handle; the system
            // releases a mutex whose owning thread has ended.
            if (_processSync != null)
                _processSync.Close();
        }

        #endregion Constructors

        #region Properties

        public bool IsSingleInstance
        {
            get
            {
                return _owned;
            }
        }

        #endregion Properties

        #region Methods for Instancing Requirements

        /// <summary>
        /// This acts only on the first other process found with the same name. If it has no main
        /// window, the method returns without doing anything else.
        /// </summary>
        public void RaiseOtherProcess()
        {
            try
            {
                Process current = Process.GetCurrentProcess();

                foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (current.Id != process.Id)
                    {
                        IntPtr hWnd = process.MainWindowHandle;

                        if (hWnd != IntPtr.Zero)
                        {
                            if (IsIconic(hWnd))
                            {
                                // A minimized window is restored first, so that bringing it to the
                                // foreground actually shows it.
                                ShowWindowAsync(hWnd, SW_RESTORE);
                            }

                            SetForegroundWindow(hWnd);
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures such as access errors while reading process details are logged and not
                // rethrown.
                DBG.ERROR(ex.ToString());
            }
        }

        /// <summary>
        /// This kills every other process with the same name, including ones started by other users
        /// if access allows. The first exception stops the loop, and any remaining processes are
        /// left running.
        /// </summary>
        public void KillOtherProcess()
        {
            try
            {
                Process current = Process.GetCurrentProcess();

                foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (current.Id != process.Id)
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                DBG.ERROR(ex.ToString());
            }
        }

        private void Release()
        {
            if (_owned)
            {
                // ReleaseMutex must run on the thread that acquired the mutex, so Dispose has to
                // be called on the thread that constructed this instance while _owned is true.
                _processSync.ReleaseMutex();
                _owned = false;
            }
        }

        #endregion Methods for Instancing Requirements

        #region IDisposable Members

        /// <summary>
        /// After Dispose, IsSingleInstance returns false and the mutex name becomes free for
        /// another instance.
        /// </summary>
        public void Dispose()
        {
            Release();
            if (_processSync != null)
                _processSync.Close();
            // Prevents the finalizer from closing the handle again.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable Members
    }
}
