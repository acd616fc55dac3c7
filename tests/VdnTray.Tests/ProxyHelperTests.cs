/*
 * Checks ProxyHelper against a Proxy.config: saves go into a copy under the temp folder, opened as
 * a mapped exe config, and the copy is read back section by section to see what reached the file.
 * The shipped file itself is only read, to check that neither section requires a proxy.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace VdnTray.Tests
{
    public class ProxyHelperTests
    {
        /// <summary>
        /// ConfigurationUserLevel.None maps the given file itself, with no per-user layer on top of
        /// it.
        /// </summary>
        private static Configuration Open(string path)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }

        [Fact]
        public void SavedProxySettingsLandInTheirSectionOfProxyConfig()
        {
            // A new GUID per run keeps copies apart, and working on a copy leaves the shipped
            // Proxy.config as it is.
            string copy = Path.Combine(Path.GetTempPath(), "Proxy-" + Guid.NewGuid() + ".config");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Proxy.config"), copy);
            try
            {
                // opened anew for each save: Mono drops a section saved before from a second save of one Configuration
                ProxyHelper.ProxyFile = Open(copy);
                // The two "true" arguments end up as ProxyRequired and AuthicationRequired in the
                // httpsConfig section.
                ProxyHelper.SaveAppProxySettings("httpsConfig", new ProxyData("localhost:3128", "bob", "secret"), "true", "true");
                ProxyHelper.ProxyFile = Open(copy);
                // Sets a single key; the other keys of httpConfig are expected to keep their
                // values, ProxyRequired "false" among them.
                ProxyHelper.SaveAppProxySettingsByName("httpConfig", "UserId", "alice");

                // Opened anew so the values come from the file on disk, not from an object held in
                // memory.
                Configuration saved = Open(copy);
                KeyValueConfigurationCollection https = ((AppSettingsSection)saved.GetSection("httpsConfig")).Settings;
                KeyValueConfigurationCollection http = ((AppSettingsSection)saved.GetSection("httpConfig")).Settings;
                Assert.Equal("true", https["ProxyRequired"].Value);
                Assert.Equal("localhost:3128", https["IP"].Value);
                Assert.Equal("true", https["AuthicationRequired"].Value);
                Assert.Equal("bob", https["UserId"].Value);
                Assert.DoesNotContain("secret", https["Password"].Value);          // the file is shared by every user
                // The password is stored as Base64 of the UTF-8 bytes protected by DPAPI for the
                // current user with no extra entropy, so only the same user can read it back.
                Assert.Equal("secret", Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(https["Password"].Value), null, DataProtectionScope.CurrentUser)));
                Assert.Equal("alice", http["UserId"].Value);
                Assert.Equal("false", http["ProxyRequired"].Value);
            }
            finally
            {
                // Runs even when an assertion fails, so no copy is left behind.
                File.Delete(copy);
            }
        }

        [Fact]
        public void ShippedConfigRequiresNoProxy()
        {
            Assert.False(ProxyHelper.getProxyRequired("httpConfig"));
            Assert.False(ProxyHelper.getProxyRequired("httpsConfig"));
        }
    }
}
