/*
 * Lets callers run a named command with string arguments without getting a result back.
 */
namespace ZenveLin.Abstract
{
    public interface IClientUtilityInvoker
    {
        void InvokeDisconnectedAsync(string command, params string[] args);
    }
}
