/*
 * Thread and chunk parameters for chunked uploads in two presets; MaxConcurrentRequests reads and
 * writes the thread count in UploaderParameters.
 */
using Obrotro.MeldaRix.Services;

namespace Obrotro.MeldaRix.GarsaVan.FileTransfer.Transfers
{
    internal class ThreadedUploadConfig : FileUploadConfig
    {
        private const int KB = 1024;
        private const int MB = KB * KB;

        public ThreadedUploadParameters UploaderParameters { get; set; }

        public override int MaxConcurrentRequests {
            get { return UploaderParameters.NumberOfThreads; }
            set { UploaderParameters.NumberOfThreads = value; }
        }

        /// <summary>
        /// Each read builds a new instance, so changing one config's thread count never affects
        /// another; this preset uses 4 threads and 2 MB initial chunks up to 16 MB.
        /// </summary>
        public static ThreadedUploadConfig Optimistic
        {
            get
            {
                return new ThreadedUploadConfig
                {
                    UploaderParameters = new ThreadedUploadParameters
                    {
                        NumberOfThreads = 4,
                        InitialChunkSize = 2 * MB,
                        MaximumChunkSize = 16 * MB,
                        ChunkSizeScaleUpFactor = 32,
                        ChunkRetryCount = 1
                    }
                };
            }
        }

        /// <summary>
        /// A single thread with 160 KB initial chunks up to 8 MB; with one thread, TelemetryType in
        /// FileUpload reports the transfer as Normal.
        /// </summary>
        public static ThreadedUploadConfig Pessimistic
        {
            get
            {
                return new ThreadedUploadConfig
                {
                    UploaderParameters = new ThreadedUploadParameters
                    {
                        NumberOfThreads = 1,
                        InitialChunkSize = 160 * KB,
                        MaximumChunkSize = 8 * MB,
                        ChunkSizeScaleUpFactor = 8,
                        ChunkRetryCount = 1
                    }
                };
            }
        }
    }
}
