/*
 * Plain settings holder for threaded chunked uploads; the values are not checked and are zero
 * until set.
 */
namespace Obrotro.MeldaRix.Services
{
    public class ThreadedUploadParameters
    {
        public int NumberOfThreads { get; set; }
        public int InitialChunkSize { get; set; }
        public int MaximumChunkSize { get; set; }
        public int ChunkSizeScaleUpFactor { get; set; }
        public int ChunkRetryCount { get; set; }
    }
}
