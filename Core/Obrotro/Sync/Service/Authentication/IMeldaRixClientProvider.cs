using System.Threading.Tasks;
using MeldaRix.Api.Client;

namespace Obrotro.Sync.Service.Authentication
{
  /// <summary>
  /// TryGet returns without waiting, while GetMeldaRixClient waits for a client to become
  /// available.
  /// </summary>
  public interface IMeldaRixClientProvider
  {
    Task<IInternalMeldaRixClient> GetMeldaRixClient();
    bool TryGet(out IInternalMeldaRixClient sfClient);
  }
}
