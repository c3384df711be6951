using System;
using System.Diagnostics;//for browser launch and friends
using Microsoft.Win32;

namespace Gartelix.Common
{
    public class InternetBrowser
    {
        /// <summary>
        /// LaunchBrowser - Launch the default browser to a specific page - see also GetDefaultBrowser
        /// </summary>
        /// <param name="url">URL to navigate to</param>
        /// <returns>The process ID of the newly started browser</returns>
        public static int LaunchBrowser(string url)
        {
            DBG.INFO("Attempting to launch update web page...");
            try
            {
                // Any exception from GetDefaultBrowser is caught below, so the shell fallback is
                // tried instead.
                string browser = GetDefaultBrowser();
                // If we couldn't get it, then hard code to Internet Explorer
                if (browser.Equals(string.Empty))
                {
                    DBG.INFO("Unable to retrieve default web browser. Defaulting to 'iexplore.exe'.");
                    browser = "iexplore.exe";
                }
                else
                {
                    DBG.INFO("Default web browser reported as:" + browser);
                }
                Process proc = new Process();
                proc.StartInfo.FileName = browser;
                // With shell execute on, a bare name such as iexplore.exe can be found by the
                // shell and not only through PATH.
                proc.StartInfo.UseShellExecute = true;
                proc.StartInfo.Arguments = url;
                proc.Start();
                return proc.Id;
            }
            catch (Exception ex)
            {
                DBG.ERROR("There was a problem while launching the browser: " + ex.ToString());
                //last resort
                try
                {
                    DBG.INFO("Trying to launch via Process.Start...");
                    // Passing the URL itself lets the shell open whatever handler is registered
                    // for its scheme.
                    Process.Start(url);
                    DBG.INFO("Launch seems to be ok.");
                }
                catch (Exception exx)
                {
                    DBG.ERROR("Fail also:" + exx.ToString());
                }
            }
            // Reached only after an exception, so -1 is returned even if the fallback opened the
            // page.
            return -1;
        }

        /// <summary>
        /// GetDefaultBrowser - Determine what web brower is the registered default
        /// </summary>
        /// <returns>Filename of the default browser</returns>
        public static string GetDefaultBrowser()
        {
            string browser = string.Empty;
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey("HTTP\\shell\\open\\command", false))
            {
                //trim off quotes
                browser = key.GetValue(null).ToString().ToLower().Replace("\"", "");
                // The value is lowercased so the ".exe" search matches any case. Example:
                // "c:\x\b.exe" -- "%1" becomes c:\x\b.exe -- %1, then is cut after the last ".exe"
                // to c:\x\b.exe.
                if (!browser.EndsWith("exe") && browser.Contains(".exe"))
                {
                    //get rid of everything after the ".exe"
                    browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
                }
            }
            return browser;
        }

    }
}
