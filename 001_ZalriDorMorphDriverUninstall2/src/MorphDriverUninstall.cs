using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Microsoft.Win32;

namespace ZalriDor.MorphDriverUninstall2
{
    [RunInstaller(true)]
    public class MorphDriverUninstall : System.Configuration.Install.Installer
    {
        #region Private variables

        private static string _sbKey = @"SOFTWARE\ZalriDor";
        private static string _installInfoKey = @"InstallInfo";
        private static string _installFileKey = @"InstallFile";

        private Container components;
        private string _appLink = @"MorphVOXPro.lnk";
        private string _appLinkJr = @"MorphVOXJr.lnk";
        private string _jrStateFile = "MorphJRDriverInstallClass.InstallState";
        private string _fullStateFile = "MorphDriverInstallClass.InstallState";
        #endregion Private Variables

        #region Constructor and Destructor
        public MorphDriverUninstall()
        {
            // This call is required by the Designer.
            InitializeComponent();
        }
        #endregion

        #region Designer defines
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        #endregion
        public override void Uninstall(IDictionary savedState)
        {
            // set up a SB Install event log for uninstall tracing, and add an event logger for it
            EventLog log = new EventLog("SB Install");
            log.Source = "ZalriDor";
            EventLogTraceListener listener = new EventLogTraceListener(log);
            // Debug and Trace share one listener collection in .NET Framework, so the
            // Trace.WriteLine below also goes to this event log.
            Debug.Listeners.Add(listener);

            // The base uninstall runs before any cleanup, so the state files and the driver are
            // still present while it executes.
            base.Uninstall(savedState);

            // get the app folder path
            string assemblypath = Context.Parameters["assemblypath"];
            // This throws if "assemblypath" is missing or contains no backslash. A path such as
            // "\x.dll" gives an empty folder, which falls back to the running assembly's folder.
            string folderPath = assemblypath.Substring(0, assemblypath.LastIndexOf(@"\"));
            if (folderPath.Length == 0)
            {
                folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            // erase account StateFile

            string installStatePath = Path.Combine(folderPath, _jrStateFile);
            if (File.Exists(installStatePath))
            {
                File.Delete(installStatePath);
            }
            installStatePath = Path.Combine(folderPath, _fullStateFile);
            if (File.Exists(installStatePath))
            {
                File.Delete(installStatePath);
            }

            // unregister the autorun app
            string appLink;
            // The parameter must be exactly "1" to choose the Jr shortcut. Any other value or a
            // missing one gives the Pro shortcut.
            if ("1" == Context.Parameters["IsJr"])
            {
                appLink = _appLinkJr;
            }
            else
            {
                appLink = _appLink;
            }
            string shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            shortcutPath = Path.Combine(shortcutPath, appLink);
            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }

            // This call also changes the driver ref count in the registry, so it must be evaluated
            // only once.
            if (CheckAllowDriverDelete())
            {
                // remove the ZalriDor audio driver
                try
                {
                    string driverPath = Path.Combine(folderPath, "Drivers");
                    driverPath = Path.Combine(driverPath, @"SBDriverInstaller.exe");

                    ProcessStartInfo psi = new ProcessStartInfo(driverPath);
                    psi.UseShellExecute = true;
                    // The "runas" verb asks for elevation, and it requires UseShellExecute to be
                    // true. If the prompt is declined, Start throws and the catch below skips the
                    // device reset.
                    psi.Verb = "runas";
                    psi.Arguments = "u";
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.CreateNoWindow = true;

                    Process procInstaller = Process.Start(psi);
                    // The wait is required because RemoveDefaultDevice must run only after the
                    // driver uninstaller has finished. The exit code does not affect the flow.
                    procInstaller.WaitForExit();

                    // reset the Default recording device if it was our driver
                    RemoveDefaultDevice();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Exception = " + e.ToString());
                }
            }

            if (CheckAllowUninstallPage())
            {
                // launch the ZalriDor web site for uninstall survey
                try
                {
                    string sURI = "http://www.zalridor.com/store/UninstallLanding.aspx";
                    int progID;
                    // The ProgID is passed on to the page only when it parses as an integer.
                    if (Int32.TryParse(Context.Parameters["ProgID"], out progID))
                    {
                        sURI = sURI + "?I=" + progID.ToString();
                    }

                    Process browserProc = new Process();

                    string launchPath = GetDefaultBrowserPath();
                    // When no HTTP handler is registered, the URL itself is passed to the shell so
                    // the system default association opens it.
                    if (launchPath.Length > 0)
                    {
                        browserProc.StartInfo.FileName = launchPath;
                        browserProc.StartInfo.Arguments = sURI;
                    }
                    else
                    {
                        browserProc.StartInfo.FileName = sURI;
                        browserProc.StartInfo.Arguments = string.Empty;
                    }
                    browserProc.StartInfo.UseShellExecute = true;
                    browserProc.StartInfo.RedirectStandardOutput = false;

                    browserProc.Start();
                }
                catch
                {
                    // forget it
                }
            }

            Debug.Listeners.Remove(listener);
            listener.Close();
        }
        private string GetDefaultBrowserPath()
        {
            //strip quotes off and anything like " %1" from the end of the string
            string browserPath = string.Empty;
            RegistryKey key = null;

            try
            {

                key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                if (key != null)
                {
                    object command = key.GetValue(null);
                    if (command != null)
                    {
                        //trim off any quotes
                        browserPath = command.ToString().ToLower().Replace("\"", "");
                        // The command usually looks like "...exe" %1. After the quotes are
                        // removed, everything past the last ".exe" is cut off. If ".exe" is not
                        // present at all, the path is empty and the URL goes to the shell.
                        if (!browserPath.EndsWith("exe"))
                        {
                            //get rid of everything after the ".exe"
                            int exeEnd = browserPath.LastIndexOf(".exe");
                            browserPath = exeEnd < 0 ? string.Empty : browserPath.Substring(0, exeEnd + 4);
                        }
                    }
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }

            return browserPath;
        }

        private bool IsDefaultDeviceSB()
        {
            bool isDefault = false;

            try
            {
                // get our default driver path
                RegistryKey subKey;

                RegistryKey key = Registry.CurrentUser;
                if (key != null)
                {
                    subKey = key.OpenSubKey(@"Software\Microsoft\Multimedia\Sound Mapper", true);
                    if (subKey != null)
                    {
                        object value = subKey.GetValue("Record");
                        if (value != null)
                        {
                            // The cast throws for a non-string value, and the catch turns that
                            // into false.
                            isDefault = ((string)value == @"ZalriDor Audio Driver");
                        }
                    }
                }
            }
            catch
            {
            }

            return isDefault;
        }

        private void RemoveDefaultDevice()
        {
            RegistryKey subKey;

            RegistryKey key = Registry.CurrentUser;
            if (key != null)
            {
                // check to see if the default device is our driver
                subKey = key.OpenSubKey(@"Software\Microsoft\Multimedia\Sound Mapper", true);
                // IsDefaultDeviceSB opens the key a second time. The delete happens only when the
                // current "Record" value names our driver, so another user-chosen device is left
                // alone.
                if (subKey != null && IsDefaultDeviceSB())
                {
                    subKey.DeleteValue("Record");
                    // DeleteValue throws if this value is missing. The caller's catch absorbs
                    // that, and "Record" has already been removed by then.
                    subKey.DeleteValue("ConsoleVoiceComRecord");
                }
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
        }
        #region Reregister functions
        /// <summary>
        /// Maps a ProgID to the install-file name prefix. Unknown IDs give an empty string.
        /// </summary>
        private static string InstallExeName(int progID)
        {
            string installExe;

            switch (progID)
            {
                case 0x1001:
                    installExe = "MorphVOX";
                    break;
                case 0x1002:
                    installExe = "MorphVOXClassic";
                    break;
                case 0x1003:
                    installExe = "MorphVOXPro";
                    break;
                case 0x1004:
                    installExe = "MorphVOXPro4";
                    break;
                case 0x1301:
                    installExe = "MorphVOXJunior";
                    break;
                case 0x1101:
                    installExe = "ProgramSleuth";
                    break;
                case 0x1201:
                    installExe = "PictureToGo";
                    break;
                case 0x1501:
                    installExe = "ScriptVOXStudio";
                    break;
                default:
                    installExe = string.Empty;
                    break;
            }

            return installExe;
        }

        /// <summary>
        /// appName may be empty for an unmapped ProgID. In that case StartsWith accepts any file
        /// title, and only a title whose first '_' segment is empty can match.
        /// </summary>
        private static string GetInstallFile(RegistryKey topKey, string appName)
        {
            string installFileName = string.Empty;

            RegistryKey subKey = topKey.OpenSubKey(_installInfoKey);
            if (subKey != null)
            {
                // find all the keys that are the install file names.  We need to store a key/value 
                // for each install file because the registry doesn't support ordered subkeys
                string[] valueNames = subKey.GetValueNames();

                // When several InstallFile* values match, the last one enumerated wins.
                foreach (string valueName in valueNames)
                {
                    if (valueName.StartsWith(_installFileKey))
                    {
                        // handle backward compatibility.  For a while we were storing the filename,
                        // but this breaks when users rename their main folder to something else.
                        // 
                        // Therefore, we've chage the behavior to store the full path.
                        string fileName = (string)subKey.GetValue(valueName);
                        // Taking only the file name means both stored formats work here, whether a
                        // bare file name or a full path.
                        string fileTitle = System.IO.Path.GetFileName(fileName);
                        // The prefix test alone would also accept a longer name that starts with
                        // appName, such as "MorphVOXPro4" for "MorphVOXPro". The split on '_' then
                        // demands an exact match of the first segment. For example,
                        // "MorphVOXPro_x.exe" matches "MorphVOXPro", but "MorphVOXPro4_x.exe" does
                        // not.
                        if (fileTitle.StartsWith(appName))
                        {
                            string[] titleParts = fileTitle.Split(new char[] { '_' });
                            if (titleParts.Length > 0 && titleParts[0] == appName)
                            {
                                installFileName = fileName;
                            }
                        }
                    }
                }
                subKey.Close();
            }
            return installFileName;
        }

        /// <summary>
        /// The machine-wide registry is searched before the per-user one. Registry errors are
        /// swallowed, and an empty string means nothing was found, including for a ProgID that
        /// InstallExeName does not map.
        /// </summary>
        private string GetInstallFileName(int progID)
        {
            string installFileName = string.Empty;

            // get what the user expects his install file to be named
            string installExe = InstallExeName(progID);

            try
            {
                // look in the local machine registry first
                RegistryKey topKey = Registry.LocalMachine.OpenSubKey(_sbKey);
                if (topKey != null)
                {
                    installFileName = GetInstallFile(topKey, installExe);
                    topKey.Close();
                }
            }
            catch
            {

            }

            if (installFileName.Length == 0)
            {
                try
                {
                    // it's not there, look in user profile
                    RegistryKey topKey = Registry.CurrentUser.OpenSubKey(_sbKey);
                    if (topKey != null)
                    {
                        installFileName = GetInstallFile(topKey, installExe);
                        topKey.Close();
                    }
                }
                catch
                {
                }
            }

            return installFileName;
        }
        #endregion Reregister functions


        /// <summary>
        /// The page is shown by default. It is hidden only when a parseable ProgID maps to a
        /// recorded install file.
        /// </summary>
        private bool CheckAllowUninstallPage()
        {
            bool allowPage = true;
            int progID;

            // Hide the page if we are re-installing a specific version and this isn't it.
            if (Int32.TryParse(Context.Parameters["ProgID"], out progID))
            {
                string installFileName = GetInstallFileName(progID);
                // A non-empty result means the registry still records an install file for this
                // ProgID. That is taken as a reinstall of the same product, so the survey page is
                // suppressed.
                if (installFileName.Length > 0)
                {
                    allowPage = false;
                }
            }
            return allowPage;
        }


        /// <summary>
        /// Returns true only when no listed upgrade code is registered and the stored driver ref
        /// count is 1 or less, or absent. As a side effect it lowers or deletes that count, so it
        /// has to be called exactly once for each uninstall.
        /// </summary>
        private bool CheckAllowDriverDelete()
        {
            bool allowDeleteDriver = true;

            //--- check to see if other ZalriDor apps installed ---//

            // MV4 provides a UpgradeCode, MV5 doesn't because it is not an MSI
            string[] upgradeCodes = {
                                        "036808B1A8D4B284D9E1FE45F2E725EE", // MV5 AutoPitch
                                        "B9C5AD61D6B2E7B4C90C4D77E0DD2A62"  // MV5 FlashUp
                                    };
            RegistryKey key = Registry.LocalMachine;
            if (key != null)
            {
                foreach (string upgradeCode in upgradeCodes)
                {
                    // check to see if another app has includes our upgrade code in their upgrade codes folder.
                    RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", true);
                    if (subKey != null)
                    {
                        RegistryKey otherApp = subKey.OpenSubKey(upgradeCode);
                        subKey.Close();
                        if (otherApp != null)
                        {
                            otherApp.Close();
                            // Another SB app is installed, do not uninstall driver
                            allowDeleteDriver = false;
                            break;
                        }
                    }
                }

                // MV 6 also maintains a count of how many installer are using the driver
                RegistryKey sbKey = key.OpenSubKey(@"SOFTWARE\ZalriDor\InstallInfo", true);
                if (sbKey != null)
                {
                    object refCntValue = sbKey.GetValue("AudioDriverRefCnt");
                    if (refCntValue != null)
                    {
                        // The cast assumes the value was stored as a DWORD; any other registry
                        // type throws, and nothing in this method catches it, so the exception
                        // leaves Uninstall before the driver step.
                        int cnt = (int)refCntValue;
                        if (cnt > 1)
                        {
                            // another installed client maintains a ref
                            allowDeleteDriver = false;
                        }
                        // Only a count of 1 or less ends up here, because a count above 1 has
                        // already cleared allowDeleteDriver, so the value is removed outright when
                        // this uninstall is its last user.
                        if (cnt <= 1 || allowDeleteDriver)
                        {
                            sbKey.DeleteValue("AudioDriverRefCnt");
                        }
                        else
                        {
                            // decrement the ref count
                            cnt--;
                            sbKey.SetValue("AudioDriverRefCnt", cnt);
                        }
                    }
                    sbKey.Close();
                }
            }

            return allowDeleteDriver;
        }

    }
}
