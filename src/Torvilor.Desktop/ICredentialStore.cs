/*
 * Reads and writes a string token asynchronously; both operations accept a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Torvilor.Desktop;

public interface ICredentialStore
{
    Task<string> ReadAsync(CancellationToken cancellationToken);

    Task WriteAsync(string token, CancellationToken cancellationToken);
}
