/*
 * Groups an address, a user name and a password as a value type with public, writable fields.
 */
namespace VdnTray
{
    public struct ProxyData
    {
        public ProxyData(string sIp, string sUser, string sPassword)
        {
            mIp = sIp; mUser = sUser; mPassword = sPassword;
        }

        public string mIp;
        public string mUser;
        public string mPassword;

    }
}
