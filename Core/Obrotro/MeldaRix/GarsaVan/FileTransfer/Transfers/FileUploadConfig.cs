/*
 * Single-request upload config: concurrency is fixed at one and assigning it throws.
 */
using System;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    internal class FileUploadConfig : TransferConfig
    {
        public override int MaxConcurrentRequests {
            get { return 1; }
            set { throw new InvalidOperationException(); }
        }
    }
}
