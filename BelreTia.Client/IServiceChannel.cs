using System.Threading;
using System.Threading.Tasks;
using BelreTia.Core;

namespace BelreTia.Client
{
    /// <summary>
    /// One request in, one response out. The pipe is the whole interface between the two
    /// processes, and naming it here lets tests stand in for it.
    /// </summary>
    public interface IServiceChannel
    {
        /// <summary>
        /// Each call carries one request and awaits the single response that answers it.
        /// </summary>
        Task<PipeResponse> SendAsync(PipeRequest request, CancellationToken ct = default);
    }
}
