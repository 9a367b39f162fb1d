/*
 * Passes the four arguments straight to NetUserChangePassword and returns its status code
 * unchanged, with 0 meaning success.
 */
using ZenveLin.Abstract;
using GarsaviaSharedCode.PInvoke.NetApi32;

namespace ZenveLin.Concrete
{
    public class PasswordChanger : IPasswordChanger
    {
        public uint ChangePassword(string domain, string username, string oldPassword, string newPassword)
        {
            return NetApi32Externals.NetUserChangePassword(domain, username, oldPassword, newPassword);
        }
    }
}
