/*
 * Keeps a moving average of recent samples after smoothing them. Each Enqueue pushes the raw value
 * into a nine-sample window and smooths it once that window is full. It then adds the result to a
 * bounded queue with a running total and recomputes Average, all under a lock.
 */
using JalvaRa.Utils;
using System.Collections.Generic;

namespace Obrotro.MeldaRix.GarsaVan.Utils
{
    class FixedSizedQueueWithAverage
    {
        Queue<double> filteredQueue = new Queue<double>();
        Queue<double> sgQueue = new Queue<double>();
        readonly int sgWindowSize = 9;
        readonly object syncObject = new object();
        double Total;

        public int FixedSize { get; set; }
        public double Average { get; set; }

        public FixedSizedQueueWithAverage(int limit, double defaultAverage)
        {
            FixedSize = limit;
            Average = defaultAverage;
        }

        // Perform Savitzky-Golay (non-causal) smoothing before computing average
        public void Enqueue(double obj)
        {
            lock (syncObject)
            {
                sgQueue.Enqueue(obj);
                while (sgQueue.Count > sgWindowSize)
                {
                    sgQueue.Dequeue();
                }

                double avg = obj;
                // Until nine samples have arrived, the raw value passes through unsmoothed.
                if (sgQueue.Count == sgWindowSize)
                {
                    double[] data = sgQueue.ToArray();
                    // These are nine-point quadratic weights that sum to 231, so a constant input
                    // is unchanged: nine 10s give 2310/231 = 10. The result estimates the middle
                    // sample, data[4], rather than the newest one.
                    avg = (1.0 / 231.0) * (-21.0 * data[0] + 14.0 * data[1] + 39.0 * data[2] + 54.0 * data[3] + 59.0 * data[4] + 54.0 * data[5] + 39.0 * data[6] + 14.0 * data[7] + -21.0 * data[8]);
                }

                filteredQueue.Enqueue(avg);
                Total += avg;
                // Each value dropped from the queue is subtracted from Total. With FixedSize 0 the
                // queue ends up empty and Average becomes 0/0, which is NaN.
                while (filteredQueue.Count > FixedSize)
                {
                    Total -= filteredQueue.Dequeue();
                }
                Average = Total / filteredQueue.Count;
            }
        }
    }
}
