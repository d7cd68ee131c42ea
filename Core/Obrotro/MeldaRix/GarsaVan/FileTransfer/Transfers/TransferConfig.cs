/*
 * Base for per-transfer settings; ConcurrentRequestsCapacity reads and lowers
 * MaxConcurrentRequests.
 */
namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
	abstract class TransferConfig
	{
		public abstract int MaxConcurrentRequests { get; set; }
	}
}
