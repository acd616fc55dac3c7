/*
 * Opens two configuration files once, when the class is first used: a shared proxy file under the
 * machine-wide application data folder, and the executable's own config file. Proxy settings are
 * read from the executable's config but written to the shared proxy file. Writes only update keys
 * already present in a section and never add new ones.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VdnTray
{
    public static class ProxyHelper
    {
       /// <summary>
        /// Path for proxy config file created during installation
        /// </summary>
        private static string strPath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\DVN" + "\\Proxy.config";
        /// <summary>
        /// Static initializers run in textual order, so strPath is already set when this file is
        /// opened.
        /// </summary>
        public static Configuration ProxyFile = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = strPath }, ConfigurationUserLevel.None);

        /// <summary>
        /// Location is the executable's full path, so appending .config names the standard config
        /// file beside it.
        /// </summary>
        private static string strConfigPath = Assembly.GetExecutingAssembly().Location + ".config";
        public static Configuration configFile = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = strConfigPath }, ConfigurationUserLevel.None);

        /// <summary>
        /// Get  Proxy required setting from the application config file
        /// </summary>
        public static bool getProxyRequired(string SectionName)
        {
            // Returns false when the section has no ProxyRequired key. Otherwise Boolean.Parse
            // accepts True or False in any letter case and throws on any other text.
            var settings = configFile.GetSection(SectionName) as AppSettingsSection;
            var sectionSettings = settings.Settings;
            var dataProxyVal =
             (from key in sectionSettings.AllKeys
              where key == "ProxyRequired"
              select sectionSettings[key].Value).ToList();

            if (dataProxyVal.FirstOrDefault() == null)
                return false;
            else
                return Boolean.Parse(dataProxyVal.FirstOrDefault());
        }

        /// <summary>
        /// Save Proxy settings to config file
        /// </summary>
        public static void SaveAppProxySettingsByName(string SectionName, string KeyName, string value)
        {
            // Updates the key only if the section already has it; a missing key stays absent, and
            // the file is saved either way.
            var settings = ProxyFile.GetSection(SectionName) as AppSettingsSection;
            foreach (var key in settings.Settings.AllKeys)
            {
                if (key == KeyName)
                {
                    settings.Settings[key].Value = value;
                }
            }
            ProxyHelper.ProxyFile.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>
        /// Save Proxy settings to config file; the file is shared by every user, so the password
        /// is kept encrypted for the current user only (DPAPI, base64)
        /// </summary>
        public static void SaveAppProxySettings(string SectionName, ProxyData proxydata, string httpstatus, string authStatus)
        {
            // Only the five keys named in the switch change, and only those already present in the
            // section. Reading the stored password back needs ProtectedData.Unprotect run under
            // the same Windows user.
            var settings = ProxyFile.GetSection(SectionName) as AppSettingsSection;
            foreach (var key in settings.Settings.AllKeys)
            {
                switch (key)
                {
                    case "ProxyRequired": settings.Settings[key].Value = httpstatus; break;
                    case "IP": settings.Settings[key].Value = proxydata.mIp; break;
                    case "AuthicationRequired": settings.Settings[key].Value = authStatus; break;
                    case "UserId": settings.Settings[key].Value = proxydata.mUser; break;
                    case "Password": settings.Settings[key].Value = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(proxydata.mPassword), null, DataProtectionScope.CurrentUser)); break;
                }
            }
            
            ProxyHelper.ProxyFile.Save(ConfigurationSaveMode.Modified);
        }

        public static bool forceDisable = false;

    }
}
