/*
 * Integration tests that drive the built migration executable end to end. Each test seeds a
 * throwaway registry store and folder tree, runs the program one or more times, and then checks
 * its console output and the files left in the backup folder. Run gives every child process the
 * same redirected environment, so the values written through the shell script and the program's
 * own registry reads use one store. Tests build state in order: Installed comes first, then any
 * data files, then Migrate. Each instance gets its own random root, which the constructor creates
 * and Dispose deletes recursively.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Velvefen.Migration.Tests
{
    /// <summary>
    /// Runs the built program under Mono in a child process, with Mono's registry stores and the
    /// profile folders pointed into a fresh temporary folder. The registry is written and read
    /// through Mono's csharp shell in the same environment, as the README shows.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string ProductKey = @"SOFTWARE\Galsavan Technologies\Replay Media Catcher 4";
        /// <summary>
        /// Theories run against both this key and the plain one, so the install folder must be
        /// found under either.
        /// </summary>
        const string RedirectedKey = @"SOFTWARE\Wow6432Node\Galsavan Technologies\Replay Media Catcher 4";
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Velvefen.Migration.exe");
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh random root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string Install => Path.Combine(root, "install");
        string Roaming => Path.Combine(root, "roaming");
        string Local => Path.Combine(root, "local");
        /// <summary>
        /// Roaming and Local are handed to the child as XDG_CONFIG_HOME and XDG_DATA_HOME, so the
        /// program's per-user folders, and this backup folder with them, land inside root.
        /// </summary>
        string Backup => Path.Combine(Roaming, "RMCBackup");

        public ProgramTests() => Directory.CreateDirectory(root);

        public void Dispose() => Directory.Delete(root, true);

        string Run(string file, string argument)
        {
            // The argument is quoted so that paths with spaces pass as a single argument.
            var start = new ProcessStartInfo(file, "\"" + argument + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = Path.Combine(root, "home");
            // Points Mono's registry store into root, so no test touches the machine's real store.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Roaming;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Local;
            // Lets Mono resolve Windows-style backslash paths and differently cased names.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting for exit, because waiting first can
                // deadlock once the child fills the pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        string Migrate() => Run("mono", Exe);

        string Registry(string statement)
        {
            // The same script file is overwritten on each call, so one statement runs per shell
            // invocation.
            string script = Path.Combine(root, "registry.cs");
            File.WriteAllText(script, "using Microsoft.Win32;\n" + statement);
            return Run("csharp", script);
        }

        /// <summary>
        /// Key paths and values go into verbatim literals, so backslashes need no escaping, but no
        /// argument may contain a double quote.
        /// </summary>
        void SetValue(string hive, string key, string name, string value) =>
            Registry($"Registry.{hive}.CreateSubKey(@\"{key}\").SetValue(\"{name}\", @\"{value}\");");

        string GetValue(string hive, string key, string name) =>
            Registry($"Console.Write(Registry.{hive}.OpenSubKey(@\"{key}\").GetValue(\"{name}\") ?? \"(none)\");");

        // A copy of the program's own exe serves as armcp.exe: its FileVersion is 1.0.0.0.
        void Installed(string key = ProductKey)
        {
            Directory.CreateDirectory(Install);
            // File.Copy does not overwrite, so Installed can run only once per test.
            File.Copy(Exe, Path.Combine(Install, "armcp.exe"));
            SetValue("LocalMachine", key, "InstallDir", Install);
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Both cases expect the same messages and a created backup folder.
        /// </summary>
        [Theory]
        [InlineData(ProductKey)]
        [InlineData(RedirectedKey)]
        public void FindsTheInstallFolderAndTheArmcpVersion(string key)
        {
            Installed(key);
            string output = Migrate();
            Assert.Contains($"Install folder is {Install}", output);
            Assert.Contains($"{Path.Combine(Install, "armcp.exe")} version number is 1.0.0.0", output);
            Assert.True(Directory.Exists(Backup));
        }

        /// <summary>
        /// Prerequisites are added one at a time, so each run stops at the next check: first no
        /// key, then no folder, then no armcp.exe. No run creates the backup folder.
        /// </summary>
        [Fact]
        public void StopsWhenTheKeyTheFolderOrArmcpIsMissing()
        {
            Assert.Contains("RMC is not installed - no registry key", Migrate());
            SetValue("LocalMachine", ProductKey, "InstallDir", Install);
            Assert.Contains("Install folder does not exist", Migrate());
            Directory.CreateDirectory(Install);
            Assert.Contains($"{Path.Combine(Install, "armcp.exe")} does not exist", Migrate());
            Assert.False(Directory.Exists(Backup));
        }

        /// <summary>
        /// The nested folder under History shows that subfolders are copied as well as top-level
        /// files.
        /// </summary>
        [Fact]
        public void CopiesHistoryAndScheduleRecursively()
        {
            Installed();
            string data = Path.Combine(Roaming, "Replay Media Catcher 4");
            Write(Path.Combine(data, "History", "h.txt"), "history");
            Write(Path.Combine(data, "History", "2026", "n.txt"), "nested");
            Write(Path.Combine(data, "Schedule", "s.xml"), "schedule");
            Migrate();
            Assert.Equal("history", File.ReadAllText(Path.Combine(Backup, "History", "h.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(Backup, "History", "2026", "n.txt")));
            Assert.Equal("schedule", File.ReadAllText(Path.Combine(Backup, "Schedule", "s.xml")));
        }

        /// <summary>
        /// Only Schedule exists, so the message names the missing History path and the backup has
        /// no History folder.
        /// </summary>
        [Fact]
        public void ReportsAMissingFolderAndStillCopiesTheOther()
        {
            Installed();
            string data = Path.Combine(Roaming, "Replay Media Catcher 4");
            Write(Path.Combine(data, "Schedule", "s.xml"), "schedule");
            Assert.Contains($"{Path.Combine(data, "History")} doesnt exist", Migrate());
            Assert.Equal("schedule", File.ReadAllText(Path.Combine(Backup, "Schedule", "s.xml")));
            Assert.False(Directory.Exists(Path.Combine(Backup, "History")));
        }

        /// <summary>
        /// The licence value may sit under either machine key or under the current user's key. In
        /// every case it must end up in the file and be gone from the registry.
        /// </summary>
        [Theory]
        [InlineData("LocalMachine", ProductKey)]
        [InlineData("LocalMachine", RedirectedKey)]
        [InlineData("CurrentUser", @"SOFTWARE\Replay Media Catcher 4")]
        public void MovesTheLicenceCodeOutOfTheRegistry(string hive, string key)
        {
            Installed();
            SetValue(hive, key, "RegCode", "CODE-1234");
            Migrate();
            Assert.Equal("CODE-1234", File.ReadAllText(Path.Combine(Backup, "galsavan-rmc4.lic")));
            Assert.Equal("(none)", GetValue(hive, key, "RegCode"));
        }

        [Fact]
        public void LeavesTheLicenceCodeWhenTheNewLicenceFileExists()
        {
            // This folder is not redirected into root, so the finally block removes it even when
            // an assertion fails.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galsavan");
            Write(Path.Combine(folder, "Replay Media Catcher 4", "galsavan-rmc4.lic"), "new");
            try
            {
                Installed();
                SetValue("LocalMachine", ProductKey, "RegCode", "CODE-1234");
                Assert.Contains("New license code file exists. No need to backup.", Migrate());
                Assert.False(File.Exists(Path.Combine(Backup, "galsavan-rmc4.lic")));
                Assert.Equal("CODE-1234", GetValue("LocalMachine", ProductKey, "RegCode"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CopiesTheUserConfigOfTheInstalledVersion()
        {
            Installed();
            Write(Path.Combine(Local, "Velvefen_Pty_Ltd", "armcp.exe_Url_abc", "1.0.0.0", "user.config"), "<settings/>");
            Migrate();
            Assert.Equal("<settings/>", File.ReadAllText(Path.Combine(Backup, "user.config")));
        }

        [Fact]
        public void SkipsOtherVersionsAndKeepsTheSecondVendorsMatch()
        {
            Installed();
            Write(Path.Combine(Local, "Velvefen_Pty_Ltd", "armcp.exe_Url_abc", "0.9.0.0", "user.config"), "old");
            Migrate();
            Assert.False(File.Exists(Path.Combine(Backup, "user.config")));
            Write(Path.Combine(Local, "Velvefen_Pty_Ltd", "armcp.exe_Url_abc", "1.0.0.0", "user.config"), "first");
            Write(Path.Combine(Local, "Velvefen_Technologies_Pty_L", "armcp.exe_Url_abc", "1.0.0.0", "user.config"), "second");
            Migrate();
            Assert.Equal("second", File.ReadAllText(Path.Combine(Backup, "user.config")));
        }
    }
}
