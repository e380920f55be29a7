/*
 * Checks that settings written by one SettingsHelper are read back by a new instance after
 * LoadSettings, and that loading with no file yields empty values, with each test running in its
 * own working directory.
 */
using System;
using System.IO;
using Xunit;

namespace StoreLiveQuickInstaller.Tests
{
    // SettingsHelper's file path is a fixed Windows path; on Linux it is a file
    // name relative to the working directory, so each test runs in a fresh one.
    public class SettingsHelperTests
    {
        /// <summary>
        /// Runs the test inside a new random temp folder and always puts back the old working
        /// directory and deletes the folder, even when the test throws.
        /// </summary>
        static void InFreshDirectory(Action test)
        {
            string old = Directory.GetCurrentDirectory();
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            try { test(); }
            finally
            {
                // The old directory is restored first so the process is no longer inside the
                // folder being deleted.
                Directory.SetCurrentDirectory(old);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SetSettingIsReadBackByANewHelper()
        {
            InFreshDirectory(() =>
            {
                var writer = new SettingsHelper();
                writer.SetSetting("Version", "1.2.3");
                writer.SetSetting("Server", "127.0.0.1");

                // A second instance is used so the assertions check what LoadSettings reads back.
                var reader = new SettingsHelper();
                reader.LoadSettings();
                Assert.Equal("1.2.3", reader.GetSetting("Version"));
                Assert.Equal("127.0.0.1", reader.GetSetting("Server"));
            });
        }

        [Fact]
        public void MissingFileLeavesSettingsEmpty()
        {
            InFreshDirectory(() =>
            {
                var helper = new SettingsHelper();
                helper.LoadSettings();
                // Expects an empty string, not null or an exception, for a key that was never
                // loaded.
                Assert.Equal("", helper.GetSetting("Version"));
            });
        }
    }
}
