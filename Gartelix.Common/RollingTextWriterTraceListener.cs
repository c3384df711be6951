/*
 * Writes trace output to a per-day log file derived from a base name. Before each WriteLine, the
 * listener compares today's date with the date of its open file. When the day has changed, it
 * deletes .log files older than fourteen days, closes the writer and opens the new day's file in
 * append mode. Only the WriteLine overloads perform this check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Text;

namespace Gartelix.Common
{
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]

    public class RollingTextWriterTraceListener : TextWriterTraceListener
    {
        private string mBaseName;

        private string mCurrentName;

        private DateTime mCurrentDate;

        public RollingTextWriterTraceListener()
            : base()
        {
        }

        /// <summary>
        /// The base constructor opens a writer on the bare filename. RotateLog then closes it and
        /// opens the dated file in its place.
        /// </summary>
        public RollingTextWriterTraceListener(string filename)
            : base(filename)
        {
            mBaseName = filename;
            RotateLog();
        }

        /// <summary>
        /// For a base name "app", month 3 and day 5 give "app-&lt;year&gt;-3-5.log". Month and day
        /// are not zero-padded.
        /// </summary>
        public static string CurrentLogFileName(string baseName, DateTime date)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}-{1}-{2}-{3}.log",
                    baseName, date.Year, date.Month, date.Day);
            return sb.ToString();
        }

        /// <summary>
        /// This deletes every .log file in the folder, not only this listener's files, once its
        /// last write time is at least fourteen days old.
        /// </summary>
        private void CleanLogs()
        {
            // Clean up the old log files; a base name without a folder means the current one.
            string[] fileList = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(mBaseName)), "*.log");

            foreach (string logFileName in fileList)
            {
                DateTime modified = File.GetLastWriteTime(logFileName);
                DateTime deleteTime = modified.Add(TimeSpan.FromDays(14));
                // CompareTo returns a negative value or zero when deleteTime is not later than
                // now, so a file written fourteen days ago to the second is already deleted.
                if (deleteTime.CompareTo(DateTime.Now) < 1)
                {
                    try
                    {
                        File.Delete(logFileName);
                        // The deletion notice goes to whichever writer is still open, because
                        // Close has not yet run.
                        base.WriteLine(DateTime.Now.ToString() + " - Log file deleted: " + logFileName);
                    }
                    catch
                    {
                        // Just catch, and continue.
                    }
                }
            }
        }

        private void RotateLog()
        {
            CleanLogs();

            Close();

            // The date is recorded before the file is opened, so a failed open is not tried again
            // until the date changes.
            mCurrentDate = DateTime.Today;
            mCurrentName = CurrentLogFileName(mBaseName, mCurrentDate);

            try
            {
                Writer = new StreamWriter(mCurrentName, true);
                FileInfo file = new FileInfo(mCurrentName);
                // Adding the System attribute usually hides the log file from ordinary folder
                // listings.
                file.Attributes = file.Attributes | FileAttributes.System;
            }
            catch (Exception)
            {

            }
        }

        private void RotateIfNecessary()
        {
            DateTime today = DateTime.Today;

            // Note that DateTime defines the < and > operators!
            if (today > mCurrentDate)
            {
                // Our log file is out of date.
                RotateLog();
            }
        }

        public override void WriteLine(object o)
        {
            RotateIfNecessary();
            base.WriteLine(o);
        }

        public override void WriteLine(object o, string category)
        {
            RotateIfNecessary();
            base.WriteLine(o, category);
        }

        public override void WriteLine(string message)
        {
            RotateIfNecessary();
            base.WriteLine(message);
        }

        public override void WriteLine(string message, string category)
        {
            RotateIfNecessary();
            base.WriteLine(message, category);
        }
    }
}
