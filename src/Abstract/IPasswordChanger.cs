/*
 * Declares one operation that changes a user's password and returns a numeric status.
 */
namespace ZenveLin.Abstract
{
    public interface IPasswordChanger
    {
        uint ChangePassword(string domain, string username, string oldPassword, string newPassword);
    }
}
