/*
 * Supplies an activation key asynchronously, creating one when none exists yet.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Torvilor.Desktop;

public interface IActivationKeyStore
{
    Task<string> GetOrCreateActivationKeyAsync(CancellationToken cancellationToken);
}
