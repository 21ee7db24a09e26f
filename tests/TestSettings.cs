using System;
using System.Configuration;
using System.Reflection;

namespace Cytanor.Com.Tests
{
    /// <summary>
    /// The test host is the entry assembly, so Config would read and write the host's own .config.
    /// Before Config's first use this points the AppDomain at the settings file built from
    /// tests/App.config, and drops the settings ConfigurationManager had already read.
    /// </summary>
    public static class TestSettings
    {
        public static readonly string path = typeof(TestSettings).Assembly.Location + ".config";

        static TestSettings()
        {
            var setup = (AppDomainSetup)typeof(AppDomain)
                .GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(AppDomain.CurrentDomain);
            setup.ConfigurationFile = path;
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            configSystem.SetValue(null, Activator.CreateInstance(configSystem.GetValue(null).GetType(), true));
        }

        public static void Use()
        {
        }
    }
}
