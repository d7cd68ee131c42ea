/*
 * The base download config is fixed at one concurrent request and throws on any change. The
 * threaded subclass allows setting it, and Optimistic returns a new instance set to three.
 */
namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
	internal class FileDownloadConfig : TransferConfig
	{
		public override int MaxConcurrentRequests
		{
			get { return 1; }
			set { throw new System.InvalidOperationException(); }
		}

	}
	internal class ThreadedDownloadConfig : FileDownloadConfig
	{
		public override int MaxConcurrentRequests { get; set; }
		public ThreadedDownloadConfig()
		{
			MaxConcurrentRequests = 1;
		}

		public static ThreadedDownloadConfig Optimistic => new ThreadedDownloadConfig { MaxConcurrentRequests = 3 };
	}
}
