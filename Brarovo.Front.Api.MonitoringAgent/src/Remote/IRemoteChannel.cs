/*
 * Contract for a channel to a remote viewer: whether a viewer is connected, a cancellation token,
 * JSON, binary and error sending, and logging.
 */
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MonitoringAgent.Core.Remote
{
    internal interface IRemoteChannel
    {
        bool ViewerConnected { get; }

        System.Threading.CancellationToken Token { get; }

        Task SendJsonAsync(object payload);

        Task SendBinaryAsync(byte[] data);

        Task SendBinaryAsync(byte[] data, int count);

        Task SendErrorAsync(string rid, string error);

        void Log(string message, string level = "info");
    }
}
