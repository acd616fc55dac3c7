/*
 * Holds the provider name, read once from config with DVN as the default.
 */
namespace VdnTray
{
    public static class OpenIDConfiguration
    {
          public static string ProviderName = Imagehelper.getProviderName("ProviderName", "DVN");
       
    }
}
