/*
 * Checks Config against the settings file that TestSettings.Use points it at. It covers typed
 * reads with and without defaults, a missing required key, writing a key back to the file, and the
 * list of keys read. It also checks the version and title taken from the entry assembly.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class ConfigTests
    {
        public ConfigTests()
        {
            TestSettings.Use();
        }

        [Fact]
        public void ReadsWithADefaultOrAsRequiredWritesBackAndListsWhatWasRead()
        {
            Assert.Equal("127.0.0.1", Config.Get<string>("serverAddress"));
            // The stored 1000 wins over the default 5; the default is used only when the key is
            // missing or, as the next test shows, does not convert.
            Assert.Equal(1000, Config.Get("socketConnectionTimeout", 5));
            Assert.Equal(42, Config.Get("config.test.missing", 42));
            int port = 0;
            Config.ReadAppSetting("serverPort", ref port);
            Assert.Equal(9, port);
            Assert.Equal("AppSetting \"config.test.required\" is not found",
                Assert.Throws<Exception>(() => Config.Get<int>("config.test.required")).Message);

            // A fresh GUID each run, so a value left in the file by an earlier run cannot make the
            // check pass.
            string stamp = Guid.NewGuid().ToString();
            Config.Set("config.test.stamp", stamp);
            var written = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Assert.Equal(TestSettings.path, written.FilePath);
            Assert.Equal(stamp, written.AppSettings.Settings["config.test.stamp"].Value);

            string settings = Config.GetSettings();
            Assert.Contains("[AppSettings] serverAddress = 127.0.0.1", settings);
            // Keys that fell back to their default are marked "(default)".
            Assert.Contains("[AppSettings] config.test.missing = 42  (default)\n", settings);
            Assert.Contains("[AppSettings] config.test.stamp = " + stamp + "\n", settings);

            var host = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            Assert.Equal((host.ProductVersion, host.ProductName), (Config.version, Config.title));
        }

        [Fact]
        public void AValueThatDoesNotConvertFallsBackToTheDefault()
        {
            // serverAddress holds no number.
            Assert.Equal(7, Config.Get("serverAddress", 7));
            Assert.Throws<FormatException>(() => Config.Get<int>("serverAddress"));
        }
    }
}
