/*
 * Drives the uninstall through Program.Main with /key=value arguments. It then checks the effects
 * on files in a per-test folder, on registry values, and on records that the copied helper
 * executables write beside themselves. Each constructor lays out a fresh install folder with the
 * driver installer and the browser, empty state and shortcut files. It also resets the registry to
 * an HTTP open command and two Sound Mapper values. Effects of started processes come later, so
 * Recorded polls for their files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZalriDor.MorphDriverUninstall2.Example;

namespace ZalriDor.Tests
{
    /// <summary>
    /// Runs the uninstall as the example hosts it, with the install folder, the Startup folder (the
    /// current one on Mono), the registry and the event log in a temporary folder. Mono reads the
    /// registry and event log folders once a process, so the tests share them and reset the keys.
    /// </summary>
    public class UninstallTests
    {
        const string Survey = "http://www.zalridor.com/store/UninstallLanding.aspx";
        /// <summary>
        /// The random name keeps separate test runs in separate folders.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "zd" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before any test touches Registry or EventLog, so both folders lie under Root from
        /// the first read on.
        /// </summary>
        static UninstallTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "reg"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "log"));
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own install folder
        /// under Root.
        /// </summary>
        readonly string _folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        readonly string _driver;
        readonly string _browser;

        // Opened anew for each use: on Mono, closing a writable key, as the uninstall does, ends every
        // other open handle to that key in the process.
        static RegistryKey SoundMapper => Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Multimedia\Sound Mapper");
        static RegistryKey InstallInfo => Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ZalriDor\InstallInfo");

        public UninstallTests()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            _driver = Path.Combine(_folder, "Drivers", "SBDriverInstaller.exe");
            _browser = Path.Combine(_folder, "browser.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(_driver));
            File.Copy(Path.Combine(bin, "SBDriverInstaller.exe"), _driver);
            File.Copy(Path.Combine(bin, "browser.exe"), _browser);
            foreach (string file in new[] { "MorphJRDriverInstallClass.InstallState", "MorphDriverInstallClass.InstallState", "MorphVOXJr.lnk", "MorphVOXPro.lnk" })
            {
                File.WriteAllText(Path.Combine(_folder, file), "");
            }
            Environment.CurrentDirectory = _folder;

            // Passing false lets the deletes succeed when the trees don't exist yet, so no ref
            // count, install file or upgrade code carries over from an earlier test.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
            // The default value of this key sends the page's URL to the copied browser.exe, which
            // records it.
            Registry.ClassesRoot.CreateSubKey(@"HTTP\shell\open\command").SetValue(null, "\"" + _browser + "\" %1");
            SoundMapper.SetValue("Record", "ZalriDor Audio Driver");
            SoundMapper.SetValue("ConsoleVoiceComRecord", "ZalriDor Audio Driver");
        }

        void Uninstall(string isJr = "1", string progID = "4099")
        {
            // The assembly path joins the folder and the dll name with a backslash; the last test
            // shows that a path without one throws.
            Program.Main(new[] { "/assemblypath=" + _folder + @"\MorphDriverUninstall2.dll", "/IsJr=" + isJr, "/ProgID=" + progID });
        }

        static string Recorded(string file)
        {
            // Polls up to 200 times at 100 ms, about 20 seconds. If the file never appears,
            // ReadAllText throws and the test fails.
            for (int wait = 0; wait < 200 && !File.Exists(file); wait++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(file).Trim();
        }

        [Fact]
        public void StateFilesAreDeleted()
        {
            Uninstall();
            Assert.False(File.Exists(Path.Combine(_folder, "MorphJRDriverInstallClass.InstallState")));
            Assert.False(File.Exists(Path.Combine(_folder, "MorphDriverInstallClass.InstallState")));
        }

        [Theory]
        [InlineData("1", "MorphVOXJr.lnk", "MorphVOXPro.lnk")]
        [InlineData("true", "MorphVOXPro.lnk", "MorphVOXJr.lnk")]
        public void OnlyTheShortcutChosenByIsJrIsDeleted(string isJr, string deleted, string kept)
        {
            // Only "1" selects the Jr shortcut; "true" is taken like any other value and selects
            // Pro.
            Uninstall(isJr);
            Assert.False(File.Exists(Path.Combine(_folder, deleted)));
            Assert.True(File.Exists(Path.Combine(_folder, kept)));
        }

        [Fact]
        public void LastUserRemovesTheDriverAndItsRecordingDevice()
        {
            // A count of 1 makes this the last user: the driver installer runs with u, both Sound
            // Mapper values go and the count itself is deleted.
            InstallInfo.SetValue("AudioDriverRefCnt", 1);
            Uninstall();
            Assert.Equal("u", Recorded(_driver + ".args"));
            Assert.Empty(SoundMapper.GetValueNames());
            Assert.Null(InstallInfo.GetValue("AudioDriverRefCnt"));
        }

        #region The driver stays, or its removal fails
        [Fact]
        public void RefCountAboveOneIsLoweredAndKeepsTheDriver()
        {
            // A count of 3 becomes 2, and neither the driver installer nor the Sound Mapper values
            // are touched.
            InstallInfo.SetValue("AudioDriverRefCnt", 3);
            Uninstall();
            Assert.Equal(2, InstallInfo.GetValue("AudioDriverRefCnt"));
            Assert.False(File.Exists(_driver + ".args"));
            Assert.Equal(2, SoundMapper.GetValueNames().Length);
        }

        [Fact]
        public void ListedUpgradeCodeKeepsTheDriver()
        {
            // This key alone, with no ref count, is enough to keep the driver.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\B9C5AD61D6B2E7B4C90C4D77E0DD2A62");
            Uninstall();
            Assert.False(File.Exists(_driver + ".args"));
        }

        [Fact]
        public void AnotherRecordingDeviceIsLeftAlone()
        {
            // The driver installer still runs, but both values stay, even ConsoleVoiceComRecord,
            // which still names the driver.
            SoundMapper.SetValue("Record", "Microphone");
            Uninstall();
            Assert.Equal("u", Recorded(_driver + ".args"));
            Assert.Equal("Microphone", SoundMapper.GetValue("Record"));
            Assert.NotNull(SoundMapper.GetValue("ConsoleVoiceComRecord"));
        }

        [Fact]
        public void DriverFailureIsWrittenToTheEventLog()
        {
            // With the installer gone, the failure is logged to the "SB Install" log, Uninstall
            // returns normally and the Sound Mapper values stay.
            File.Delete(_driver);
            Uninstall();
            Assert.Contains(new EventLog("SB Install").Entries.Cast<EventLogEntry>(), entry => entry.Message.StartsWith("Exception = "));
            Assert.Equal(2, SoundMapper.GetValueNames().Length);
        }
        #endregion

        [Theory]
        [InlineData("4099", Survey + "?I=4099")]
        [InlineData("Pro", Survey)]
        public void SurveyPageOpensWithTheProgID(string progID, string url)
        {
            Uninstall("1", progID);
            Assert.Equal(url, Recorded(_browser + ".url"));
        }

        [Theory]
        [InlineData("MorphVOXPro_5.0.exe", false)]
        [InlineData("MorphVOXPro4_5.0.exe", true)]
        public void InstallFileOfTheSameProductHidesThePage(string installFile, bool page)
        {
            // The value is a full path, and only its file name decides here: MorphVOXPro_5.0.exe
            // hides the page, MorphVOXPro4_5.0.exe does not.
            InstallInfo.SetValue("InstallFile1", "/opt/zd/" + installFile);
            Uninstall();
            // No file can be awaited when no page should open, so a fixed three-second wait gives
            // the browser time to record a URL.
            Thread.Sleep(3000);
            Assert.Equal(page, File.Exists(_browser + ".url"));
        }

        [Fact]
        public void AssemblyPathWithoutBackslashThrows()
        {
            // Main catches nothing, so the exception from the uninstall reaches the caller.
            Assert.Throws<ArgumentOutOfRangeException>(() => Program.Main(new[] { "/assemblypath=/opt/zd/MorphDriverUninstall2.dll" }));
        }
    }
}
