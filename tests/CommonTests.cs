/*
 * Checks the Common helpers against live process state: the registry, the user preference file,
 * the global Trace listeners and the classes root. The assembly attribute runs tests one at a
 * time, which matters because they share registry keys and the ConfigManager singleton. xUnit
 * disposes each test's instance, so Dispose clears the RegistryBase trees after every test. The
 * nested Panel and Child classes give CustomSortedList minimal parent and child controls.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Gartelix.Common;
using Gartelix.Common.CustomControls;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gartelix.Tests
{
    public class CommonTests : IDisposable
    {
        /// <summary>
        /// Both registry paths come from the test app's configuration, so the tests and the code
        /// under test use the same keys.
        /// </summary>
        static readonly string RegistryBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase"];
        static readonly string LoginBase = ConfigurationManager.AppSettings["Gartelix.RegistryBase.Login"];

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RegistryBase, false);
            // The product key is kept under HKEY_USERS\.DEFAULT, as
            // AccountStateIsKeptInTheRegistry shows, so that copy is cleared too. Passing false
            // means a missing key is not an error.
            Registry.Users.DeleteSubKeyTree(@".DEFAULT\" + RegistryBase, false);
        }

        [Fact]
        public void ArgumentsParserReadsEveryForm()
        {
            // The inputs cover a value after a space, a slash switch with a colon and quoted
            // value, the --name=value form, a bare flag, a value that itself holds a colon and a
            // URL holding ? and =. Lookup ignores case, so "B" finds /b.
            ArgumentsParser args = new ArgumentsParser(new[] { "-a", "v", "/b:\"x y\"", "--c=d", "--flag", "-drive", @"C:\data", "-url", "http://host/?x=1" });
            Assert.Equal("v", args["a"]);
            Assert.Equal("x y", args["B"]);
            Assert.Equal("d", args["c"]);
            Assert.Equal("true", args["flag"]);
            Assert.Equal(@"C:\data", args["drive"]);
            Assert.Equal("http://host/?x=1", args["url"]);
            // A switch that was not given reads as null, which Program's ?? relies on.
            Assert.Null(args["missing"]);

            // Parse maps switch names to CommandSwitch values regardless of case; a switch
            // followed by a value gives that string, and a bare switch gives the boolean true.
            var parsed = ArgumentsParser.Parse(new[] { "--job", "x", "--SILENT" });
            Assert.Equal("x", parsed[CommandSwitch.Job]);
            Assert.Equal(true, parsed[CommandSwitch.Silent]);
        }

        [Fact]
        public void DriveLettersIgnoreBitsPastZ()
        {
            string letters;
            // The expected letters imply bits 0, 2, 3 and 25 map to A, C, D and Z, while the set
            // bits 26 to 31 add nothing.
            PogoPlugUtilities.GetPogoPlugDriveLettersString(0xFE00000Du, out letters);
            Assert.Equal("ACDZ", letters);
        }

        [Fact]
        public void BroadcastMessageIsParsed()
        {
            // The message is "NAS", an address, a seconds count, then four bracketed fields; the
            // seconds become a UTC DateTime, and a bracketed field may contain spaces.
            NASDetectionInformation info = NasUtilities.ParseBroadcastMessage("NAS 10.1.2.3 1700000000 <mynas><armv5><Dalvetia HipServ><7>");
            Assert.Equal("10.1.2.3", info.IP);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), info.Time);
            Assert.Equal("mynas", info.HostName);
            Assert.Equal("armv5", info.CPUType);
            Assert.Equal("Dalvetia HipServ", info.Distribution);
            Assert.Equal(7, info.Status);
        }

        [Fact]
        public void NasStateIsKeptInTheRegistry()
        {
            NasUtilities.SetNasName("garage");
            Assert.Equal("garage", NasUtilities.GetNasName());

            UserData user;
            // Both start false because Dispose removed the login key after any earlier test.
            Assert.False(NasUtilities.IsWizardComplete());
            Assert.False(NasUtilities.GetLoginUser(out user));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LoginBase))
            {
                key.SetValue("WizardComplete", "True");
                key.SetValue("UserName", "jane");
                key.SetValue("Password", "secret");
                key.SetValue("IsAdmin", "True");
            }
            Assert.True(NasUtilities.IsWizardComplete());
            // The four values written so far are not enough to load a user: without IsFamily the
            // call fails and UserName comes back empty, not null.
            Assert.False(NasUtilities.GetLoginUser(out user));
            Assert.Equal("", user.UserName);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LoginBase))
            {
                key.SetValue("IsFamily", "False");
            }
            // All values are stored as strings, and "True" and "False" are read as booleans.
            Assert.True(NasUtilities.GetLoginUser(out user));
            Assert.Equal("jane", user.UserName);
            Assert.Equal("secret", user.Password);
            Assert.True(user.IsAdmin);
            Assert.False(user.IsFamilly);
        }

        [Fact]
        public void PreferencesAreSavedToUserPrefsXml()
        {
            // ConfigManager.Instance is one shared object, so anything it keeps in memory survives
            // from test to test.
            ConfigManager config = ConfigManager.Instance;
            config.SaveSettingStr(ConfigManager.ConfigFile.UserPrefsXML, "General", "Theme", "dark");
            config.SaveSettingInt(ConfigManager.ConfigFile.UserPrefsXML, "General", "Count", 3);
            config.SaveSettingStr(ConfigManager.ConfigFile.UserPrefsXML, "General", "Gone", "x");
            config.DeleteKey(ConfigManager.ConfigFile.UserPrefsXML, "General", "Gone");
            Assert.Equal("dark", config.GetSettingStr(ConfigManager.ConfigFile.UserPrefsXML, "General", "Theme", ""));

            // The saved values are checked through the Settings that GetSettings returns for the
            // file's full path under UserDataDir.
            Settings reread = config.GetSettings(Path.Combine(config.UserDataDir, "UserPrefs.xml"));
            Assert.Equal("dark", reread.GetSettingStr("General", "Theme", ""));
            Assert.Equal(3, reread.GetSettingInt("General", "Count", 0));
            Assert.Equal("none", reread.GetSettingStr("General", "Gone", "none"));
            Assert.Equal(9, reread.GetSettingInt("Other", "Count", 9));
            // Theme holds "dark", which does not parse, so the default 5 comes back.
            Assert.Equal(5, reread.GetSettingInt("General", "Theme", 5));
            string[,] all = reread.GetSettingAll("General");
            // Gone was added and then deleted, so only Theme and Count remain, in the order they
            // were added.
            Assert.Equal(new string[,] { { "Theme", "dark" }, { "Count", "3" } }, all);
            Assert.Equal(0, reread.GetSettingAll("Other").GetLength(0));
        }

        [Fact]
        public void AccountStateIsKeptInTheRegistry()
        {
            ConfigManager config = ConfigManager.Instance;
            config.StartAutomatically = false;
            Assert.False(config.StartAutomatically);
            config.PrimaryEmail = "jane@example.com";
            // GDocsUserName follows PrimaryEmail as the part before the @, and it changes when
            // PrimaryEmail changes.
            Assert.Equal("jane", config.GDocsUserName);
            config.FirstTimeRun = false;
            Assert.False(config.FirstTimeRun);
            DateTime toast = new DateTime(2026, 3, 4, 5, 6, 7);
            config.ToastTime = toast;
            Assert.Equal(toast, config.ToastTime);
            config.EmailList = "a@example.com;b@example.com";
            Assert.Equal("a@example.com;b@example.com", config.EmailList);

            string clientId = config.ClientID;
            // ClientID is a GUID string, and the same value is found stored under RegistryBase.
            Assert.True(Guid.TryParse(clientId, out _));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryBase))
            {
                Assert.Equal("jane@example.com", key.GetValue("PrimaryEmail"));
                Assert.Equal(clientId, key.GetValue("ClientID"));
            }

            config.ProductKey = "AAAA-BBBB";
            // Without a .DEFAULT copy of RegistryBase, the product key is not kept and reads as
            // empty; once that key exists, the same write sticks.
            Assert.Equal("", config.ProductKey);
            Registry.Users.CreateSubKey(@".DEFAULT\" + RegistryBase).Close();
            config.ProductKey = "AAAA-BBBB";
            Assert.Equal("AAAA-BBBB", config.ProductKey);

            // The instance id is upper-cased and used for both the folder and the file name, e.g.
            // ab12 gives AB12 and AB12.xml.
            Assert.EndsWith(Path.Combine("AB12", "AB12.xml"), config.PathToInstanceSettings("ab12"));
            // InstanceDir contains a folder named after the current primary email, under the test
            // dashboard folder.
            Assert.Contains(@"GartelixTests\Test Dashboard\jane@example.com\instances", config.InstanceDir);
            config.PrimaryEmail = "john@example.com";
            Assert.Equal("john", config.GDocsUserName);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryBase))
            {
                // PrivateShare is read from the string "True" written directly here, and setting
                // it false reads back as false.
                key.SetValue("PrivateShare", "True");
            }
            Assert.True(config.PrivateShare);
            config.PrivateShare = false;
            Assert.False(config.PrivateShare);
            config.PrimaryEmail = "";
        }

        [Fact]
        public void ServerStatusKeepsOneSuffix()
        {
            ConfigManager config = ConfigManager.Instance;
            config.SetAppServerStatus(ConfigManager.ServerStatus.Delayed);
            Assert.Equal(" - Delayed", config.App_Server_Status);
            Assert.False(config.IsOnline());
            config.SetAppServerStatus(ConfigManager.ServerStatus.Resuming);
            Assert.Equal(" - Resuming", config.App_Server_Status);
            config.SetAppServerStatus(ConfigManager.ServerStatus.Delayed);
            Assert.Equal(" - Delayed", config.App_Server_Status);
            config.SetAppServerStatus(ConfigManager.ServerStatus.Connected);
            Assert.True(config.IsOnline());
        }

        [Fact]
        public void DbgLinesLandInTodaysRollingLog()
        {
            // A fresh folder per run keeps stale logs from earlier runs out of the age checks.
            string folder = Path.Combine(Path.GetTempPath(), "gartelix-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string old = Path.Combine(folder, "old.log");
            string recent = Path.Combine(folder, "recent.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // The listener is expected to remove the log last written 15 days ago and to keep the
            // one from 13 days ago, so its age cutoff lies between the two.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));

            string baseName = Path.Combine(folder, "dashboard");
            RollingTextWriterTraceListener listener = new RollingTextWriterTraceListener(baseName);
            // Trace routes DBG output to every listener added here, so this listener receives all
            // three lines.
            Trace.Listeners.Add(listener);
            try
            {
                DBG.INFO("hello");
                DBG.ERROR("broken");
                DBG.VERBOSE("detail");
                // Flush pushes buffered text to disk before the file is read.
                listener.Flush();
            }
            finally
            {
                // Removing and closing in finally keeps a failed assertion from leaving the
                // listener attached to the global Trace for later tests.
                Trace.Listeners.Remove(listener);
                listener.Close();
            }

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            // Trace.WriteLine(message, category) writes "category: message", which gives lines
            // such as "INFO: hello" in the file that CurrentLogFileName names for today.
            string text = File.ReadAllText(RollingTextWriterTraceListener.CurrentLogFileName(baseName, DateTime.Today));
            Assert.Contains("INFO: hello", text);
            Assert.Contains("ERROR: broken", text);
            Assert.Contains("VERBOSE: detail", text);
            Directory.Delete(folder, true);

            string plain = "gartelix-log-" + Guid.NewGuid().ToString("N");
            // A base name with no folder resolves against the current directory. File.Delete does
            // not throw for a missing file, so both deletes are harmless cleanup.
            new RollingTextWriterTraceListener(plain).Close();
            string plainLog = RollingTextWriterTraceListener.CurrentLogFileName(plain, DateTime.Today);
            Assert.True(File.Exists(plainLog));
            File.Delete(plainLog);
            File.Delete(plain);
        }

        [Fact]
        public void DefaultBrowserIsLaunchedOnTheUrl()
        {
            string folder = Path.Combine(Path.GetTempPath(), "gartelix-browser-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string browser = Path.Combine(folder, "browser.exe");
            string record = Path.Combine(folder, "url.txt");
            // The fake browser is a shell script that writes its first argument to url.txt; chmod
            // makes it runnable.
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > \"" + record + "\"\n");
            Process.Start("chmod", "+x " + browser).WaitForExit();
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"HTTP\shell\open\command"))
            {
                // The registered command quotes the path and puts "--" before %1.
                key.SetValue(null, "\"" + browser + "\" -- \"%1\"");
            }
            try
            {
                // GetDefaultBrowser returns just the lower-cased executable path, without quotes
                // or arguments.
                Assert.Equal(browser.ToLower(), InternetBrowser.GetDefaultBrowser());
                // The script records only its first argument, so the check below passes only if
                // LaunchBrowser passes the URL as that first argument rather than expanding the
                // registered command with its "--".
                int pid = InternetBrowser.LaunchBrowser("http://localhost/update");
                Assert.True(pid > 0);
                // The process runs on its own, so the test polls up to 100 times at 50 ms, five
                // seconds in all, for the record file.
                for (int i = 0; i < 100 && !File.Exists(record); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.Equal("http://localhost/update", File.ReadAllText(record).Trim());
            }
            finally
            {
                // The HTTP tree under the classes root is removed even when an assertion fails.
                Registry.ClassesRoot.DeleteSubKeyTree("HTTP", false);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OSVersionRejectsANonWindowsPlatform()
        {
            // On a platform other than Windows, both support checks are false and the version is
            // Unknown.
            Assert.False(OSVersion.IsSupportedOS());
            Assert.False(OSVersion.IsSupportedWOW64OS());
            Assert.Equal(OSVersion.OSType.Unknown, OSVersion.GetOSVersion());
        }

        [Fact]
        public void SortedListRaisesItemEvents()
        {
            Panel parent = new Panel();
            // Ordinal comparison makes the key order plain character order.
            CustomSortedList<string, ICustomUserControl> list = new CustomSortedList<string, ICustomUserControl>(StringComparer.Ordinal);
            ItemOperationEventArgs added = null, removed = null;
            list.ItemAdded += (s, e) => added = e;
            list.ItemRemoved += (s, e) => removed = e;

            list.Add("c", new Child(parent));
            list.Add("a", new Child(parent));
            Child b = new Child(parent);
            list.Add("b", b);
            // Keys c, a and b are added in that order and sorted as a, b, c, so b lands at index
            // 1.
            Assert.Equal(1, added.Index);
            // ParentControl comes from the child's ParentUserControl.
            Assert.Same(parent, added.ParentControl);
            Assert.False(added.Removed);
            Assert.Equal("a", list.GetKey(0));
            Assert.Equal("c", list.GetKey(2));

            // A Panel is a parent but not a child control, so its event has no ParentControl.
            list.Add("d", new Panel());
            Assert.Null(added.ParentControl);

            // The clone is taken before the removal, so it keeps four items and the very same b
            // instance.
            CustomSortedList<string, ICustomUserControl> clone = (CustomSortedList<string, ICustomUserControl>)list.Clone();
            list.Remove("b");
            Assert.Equal(1, removed.Index);
            Assert.True(removed.Removed);
            Assert.Same(parent, removed.ParentControl);
            Assert.Equal(3, list.Count);
            Assert.Equal(4, clone.Count);
            Assert.Same(b, clone["b"]);
        }

        [Fact]
        public void LocalizedTextsComeFromTheResources()
        {
            // GetField with the enum member's name gives its FieldInfo. The DescriptionAttribute
            // found there is a LocalizableDescriptionAttribute, whose Description looks its key up
            // in the resources.
            DescriptionAttribute description = (DescriptionAttribute)Attribute.GetCustomAttribute(
                typeof(DiskPowerState).GetField(DiskPowerState.OneHour.ToString()), typeof(DescriptionAttribute));
            Assert.Equal("1 hour", description.Description);

            // The exception's message is the resource text for the given key, looked up in the
            // resources of the given type.
            BugReportSubmitException exception = new BugReportSubmitException(typeof(LocalizableDescriptionAttribute), "ReminderEnumNeverText");
            Assert.Equal("Never", exception.Message);
        }

        /// <summary>
        /// Items returns null and the selection and hover methods do nothing, because the list
        /// under test touches only the parent reference.
        /// </summary>
        class Panel : IParentUserControl
        {
            public CustomSortedList<IExtendedPanelKey, IChildUserControl> Items { get { return null; } }
            public void SetSelection() { }
            public void RemoveSelection() { }
            public void SetHover() { }
            public void RemoveHover() { }
        }

        /// <summary>
        /// Child derives from Panel, so a child control is also a parent control, and its parent is
        /// set once in the constructor.
        /// </summary>
        class Child : Panel, IChildUserControl
        {
            public Child(IParentUserControl parent) { ParentUserControl = parent; }
            public IParentUserControl ParentUserControl { get; set; }
        }
    }
}
