/*
 * Reads image file names and a provider name from the executable's own config file. When a key is
 * missing, it adds the given default and saves the file, so later runs find the key there. Image
 * names are resolved against the executable's folder.
 */
using System;
using System.Reflection;
using System.Configuration;
using System.Windows.Media.Imaging;

namespace VdnTray
{
    // Image Helper 
    public static class Imagehelper
    {
        public static BitmapImage getImage(string keyname, string keyvalue)
        {
            BitmapImage bitmap = new BitmapImage();
            try
            {
                bitmap.BeginInit();

                if (ProxyHelper.configFile.AppSettings.Settings[keyname] == null)
                {
                    ProxyHelper.configFile.AppSettings.Settings.Add(keyname, keyvalue);
                    ProxyHelper.configFile.Save(ConfigurationSaveMode.Modified);
                }
                // Cuts the assembly name plus .exe off the executable's path to get its folder
                // with a trailing separator; C:\App\Tray.exe with name Tray gives C:\App\, and the
                // configured file name is appended. OnLoad reads the file fully at EndInit, so the
                // file is not kept open.
                bitmap.UriSource = new Uri(Assembly.GetExecutingAssembly().Location.Substring(0, Assembly.GetExecutingAssembly().Location.Length - (Assembly.GetExecutingAssembly().GetName().Name + ".exe").Length) + ProxyHelper.configFile.AppSettings.Settings[keyname].Value);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
            }
            catch
            {
                bitmap = null;                  // not initialised: the caller's slot stays empty
            }
            return bitmap;
        }
  
        /// <summary>
        /// Returns an empty string if reading or saving the config throws.
        /// </summary>
        public static string getProviderName(string keyname, string keyvalue)
        {
            string strProviderData = String.Empty;
            try
            {
                if (ProxyHelper.configFile.AppSettings.Settings[keyname] == null)
                {
                    ProxyHelper.configFile.AppSettings.Settings.Add(keyname, keyvalue);
                    ProxyHelper.configFile.Save(ConfigurationSaveMode.Modified);
                }
                strProviderData = ProxyHelper.configFile.AppSettings.Settings[keyname].Value;
            }
            catch
            {

            }
            return strProviderData;
        }
    }
}
