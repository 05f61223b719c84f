/*
 * A sink that takes one text message per call.
 */
namespace ConnectBA.NetworkChecker.Interfaces
{
    public interface ILogger
    {
        void Log(string message);
    }
}
