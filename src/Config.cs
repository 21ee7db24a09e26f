/*
 * Reads application settings from the executable's config file, converts them to the requested
 * type, and records every key read or written so GetSettings can list them with a default marker.
 * The static constructor opens the configuration and creates the record before loading encoding
 * and timeSpan through Get. Get with a default falls back on a missing or unconvertible value,
 * while Get without one throws. Set writes through the opened Configuration, saves it, and
 * refreshes the appSettings section so later reads through ConfigurationManager see the new value.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Reflection;

namespace Cytanor.Com
{
    public class ConfigItem
    {
        public string key { get; set; }
        public string value { get; set; }
        public string defaultValue { get; set; }
        public bool isDefault
        {
            get
            {
                // False whenever either side is null; e.g. value "utf-8" with default "utf-8"
                // gives true and adds "(default)" to ToString.
                return (value != null && defaultValue != null && value == defaultValue);
            }
        }
        public override string ToString()
        {
            string text = $"[AppSettings] {key} = {value}";
            if(isDefault)
            {
                text += "  (default)";
            }
            return text;
        }
        public ConfigItem(string in_key, string in_value, string in_defaultValue = "")
        {
            key = in_key;
            value = in_value;
            defaultValue = in_defaultValue;
        }
    }

    public class Config
    {
        public static Encoding encoding;
        public static TimeSpan timeSpan;
        static FileVersionInfo m_fileVersionInfo;
        static Configuration m_config;
        static Dictionary<string, ConfigItem> m_configItems;

        /// <summary>
        /// New items get an empty default from the constructor; an existing item keeps whatever
        /// default it already had.
        /// </summary>
        private static void AddOrUpdateConfigItem<T>(string key, T value)
        {
            string sValue = value.ToString();
            if (m_configItems.ContainsKey(key))
            {
                m_configItems[key].value = sValue;
            }
            else
            {
                m_configItems.Add(key, new ConfigItem(key, sValue));
            }
        }

        private static void AddOrUpdateConfigItem<T>(string key, T value, T defaultValue)
        {
            string sValue = value.ToString();
            string sDefaultValue = defaultValue.ToString();
            if (m_configItems.ContainsKey(key))
            {
                m_configItems[key].value = sValue;
                // An empty default string never overwrites an existing default, so
                // Get<string>(key, "") leaves an earlier default in place.
                if (sDefaultValue != "")
                {
                    m_configItems[key].defaultValue = sDefaultValue;
                }
            }
            else
            {
                m_configItems.Add(key, new ConfigItem(key, sValue, sDefaultValue));
            }
        }

        static Config()
        {
            string exePath = Assembly.GetEntryAssembly().Location;
            m_fileVersionInfo = FileVersionInfo.GetVersionInfo(exePath);
            // ConfigurationUserLevel.None opens the executable's own config file rather than a
            // per-user file.
            m_config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Must exist before the Get calls below, because they record items through
            // AddOrUpdateConfigItem.
            m_configItems = new Dictionary<string, ConfigItem>();
            //load
            string _encoding = Get<string>("encoding", "utf-8");
            encoding = Encoding.GetEncoding(_encoding); //request System.Text
            timeSpan = Get<TimeSpan>("timeSpan", new TimeSpan(0));
        }

        //要求 AppSetting 不存在時，自動建立並使用預設值
        public static T Get<T>(string key, T defaultValue)
        {
            try
            {
                // A missing key yields null. For a value type, ChangeType then throws; for string,
                // outValue is null and the ToString call below throws. Either way the catch
                // returns the default. A bad string such as "abc" for int fails the same way.
                string queryValue = System.Configuration.ConfigurationManager.AppSettings.Get(key);
                T outValue = (T)Convert.ChangeType(queryValue, typeof(T));
                // Records the converted form, so "0010" read as int is stored as "10".
                AddOrUpdateConfigItem(key, outValue.ToString(), defaultValue.ToString());
                return outValue;
            }
            catch(Exception)
            {
                // Records the item with value equal to default, so it shows "(default)"; the
                // config file itself is not written.
                AddOrUpdateConfigItem(key, defaultValue.ToString(), defaultValue.ToString()); //建立
                return defaultValue;
            }
        }

        //要求 AppSetting 必須存在
        public static T Get<T>(string key)
        {
            string queryValue = System.Configuration.ConfigurationManager.AppSettings[key];
            T outValue;
            // An empty string counts as missing and throws just like an absent key.
            if (queryValue != null && queryValue != "")
            {
                outValue = (T)Convert.ChangeType(queryValue, typeof(T));
                AddOrUpdateConfigItem(key, outValue.ToString()); //save config item if item's defaultValue is null (for just showing info)
            }
            else
            {
                throw new Exception($"AppSetting \"{key}\" is not found");
            }
            return outValue;
        }

        public static void Set<T>(string key, T value)
        {
            var query = m_config.AppSettings.Settings[key];
            if (query != null)
            {
                query.Value = value.ToString();
            }
            else
            {
                m_config.AppSettings.Settings.Add(key, value.ToString());
            }
            AddOrUpdateConfigItem(key, value.ToString());
            m_config.Save(ConfigurationSaveMode.Modified);
            // Get reads through ConfigurationManager rather than m_config, so without this refresh
            // it would keep returning the cached old value.
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
        }

        public static void ReadAppSetting<T>(string key, ref T value, T defaultValue)
        {
            // The incoming value of the ref argument is ignored and always replaced.
            value = Get(key, defaultValue);
        }

        public static void ReadAppSetting<T>(string key, ref T value)
        {
            value = Get<T>(key);
        }

        public static string GetSettings()
        {
            string text = "";
            foreach (ConfigItem config in m_configItems.Values)
            {
                // Each item ends with "\n", including the last; with no items the result is "".
                text += config.ToString() + "\n";
            }
            return text;
        }

        /// <summary>
        /// Both come from the version resource of the entry executable read in the static
        /// constructor.
        /// </summary>
        public static string version { get { return m_fileVersionInfo.ProductVersion; } }
        public static string title { get { return m_fileVersionInfo.ProductName; } }
    }
}
