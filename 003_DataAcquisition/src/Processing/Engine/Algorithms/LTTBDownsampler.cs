/*
 * Reduces a series of samples and their parallel timestamps to fewer points for plotting. The
 * chosen points go into output arrays that the caller supplies, and each method returns how many
 * it wrote. Downsample keeps the first and last samples and picks one sample per bucket between
 * them by the largest-triangle rule. DownsampleMinMax instead keeps each bucket's minimum and
 * maximum. Both copy the input unchanged when it already fits the target, and neither writes past
 * the length of the output arrays.
 */
using System;

namespace DataAcquisition.Processing.Engine.Algorithms
{
    public static class LTTBDownsampler
    {
        /// <summary>
        /// Largest-triangle selection. The first and last samples are kept, and the samples between
        /// them are split into targetPoints - 2 buckets of fractional width. In each bucket the
        /// chosen sample forms the largest triangle with the previous pick and the average of the
        /// next bucket, so each pick depends on the one before it. X coordinates are sample
        /// indices, not timestamps.
        /// </summary>
        public static int Downsample(
            double[] values,
            DateTime[] timestamps,
            int count,
            int targetPoints,
            double[] outValues,
            DateTime[] outTimestamps)
        {
            if (values == null || timestamps == null)
            {
                throw new ArgumentNullException(values == null ? nameof(values) : nameof(timestamps));
            }

            if (count <= 0)
            {
                return 0;
            }

            if (targetPoints <= 0)
            {
                return 0;
            }

            // When the input already fits, it is copied as is and cut to the output length. Only
            // the first count entries are read, so input arrays longer than count are accepted.
            if (count <= targetPoints)
            {
                int copyCount = Math.Min(count, outValues.Length);
                Array.Copy(values, outValues, copyCount);
                Array.Copy(timestamps, outTimestamps, copyCount);
                return copyCount;
            }

            // Only reached when count exceeds targetPoints. Raising the target to 3 makes
            // targetPoints - 2 at least 1 in the bucket width below and leaves one middle bucket.
            if (targetPoints < 3)
            {
                targetPoints = 3;
            }

            int sampledIndex = 0;
            outValues[0] = values[0];
            outTimestamps[0] = timestamps[0];
            sampledIndex = 1;

            int a = 0;
            // Example: count 10 with targetPoints 4 gives a bucket width of (10-2)/(4-2) = 4.
            // Bucket 1 covers indices 1 to 4 and bucket 2 covers 5 to 8. The next range for bucket
            // 2 is clipped to index 9, the last sample.
            double bucketSize = (double)(count - 2) / (double)(targetPoints - 2);

            for (int i = 1; i < targetPoints - 1; i++)
            {
                // The +1 offset skips index 0, which is already written. rangeEnd is exclusive and
                // clamped to count.
                int rangeStart = (int)(((i - 1) * bucketSize)) + 1;
                int rangeEnd = (int)(((i) * bucketSize)) + 1;
                rangeEnd = Math.Min(rangeEnd, count);

                int nextRangeStart = rangeEnd;
                int nextRangeEnd = (int)(((i + 1) * bucketSize)) + 1;
                nextRangeEnd = Math.Min(nextRangeEnd, count);

                double avgX = 0;
                double avgY = 0;
                // If the next range is empty, the average stays at (0, 0).
                int nextRangeLen = nextRangeEnd - nextRangeStart;

                if (nextRangeLen > 0)
                {
                    for (int j = nextRangeStart; j < nextRangeEnd; j++)
                    {
                        avgX += j;
                        avgY += values[j];
                    }
                    avgX /= nextRangeLen;
                    avgY /= nextRangeLen;
                }

                // Starting at -1 lets the first candidate win even when every area is 0, so a flat
                // bucket yields its first sample.
                double maxArea = -1;
                int maxAreaIndex = rangeStart;

                double ax = a;
                double ay = values[a];
                
                for (int j = rangeStart; j < rangeEnd; j++)
                {
                    double bx = j;
                    double by = values[j];

                    // Triangle area from the previous pick a, the candidate j and the next-bucket
                    // average, computed as half the absolute cross product.
                    double area = Math.Abs(
                        (ax - avgX) * (by - ay) -
                        (ax - bx) * (avgY - ay)
                    ) * 0.5;

                    if (area > maxArea)
                    {
                        maxArea = area;
                        maxAreaIndex = j;
                    }
                }

                if (sampledIndex < outValues.Length)
                {
                    outValues[sampledIndex] = values[maxAreaIndex];
                    outTimestamps[sampledIndex] = timestamps[maxAreaIndex];
                    sampledIndex++;
                }

                // The pick becomes the fixed corner of the next bucket's triangle.
                a = maxAreaIndex;
            }
            
            // With enough output room, the result holds exactly targetPoints points: the first
            // sample, one per middle bucket, and this last sample.
            if (sampledIndex < outValues.Length)
            {
                outValues[sampledIndex] = values[count - 1];
                outTimestamps[sampledIndex] = timestamps[count - 1];
                sampledIndex++;
            }

            return sampledIndex;
        }

        /// <summary>
        /// Min-max reduction. The input is split into targetPoints / 2 equal buckets, and each
        /// bucket contributes its minimum and maximum in time order. Output is at most two points
        /// per bucket, and one when both extremes are the same sample. Null input returns 0 instead
        /// of throwing.
        /// </summary>
        public static int DownsampleMinMax(
            double[] values,
            DateTime[] timestamps,
            int count,
            int targetPoints,
            double[] outValues,
            DateTime[] outTimestamps)
        {
            if (values == null || timestamps == null || count <= 0)
            {
                return 0;
            }

            if (count <= targetPoints)
            {
                int copyCount = Math.Min(count, outValues.Length);
                Array.Copy(values, outValues, copyCount);
                Array.Copy(timestamps, outTimestamps, copyCount);
                return copyCount;
            }

            int bucketCount = targetPoints / 2;
            if (bucketCount < 1) bucketCount = 1;

            // Example: count 3000 with targetPoints 1500 gives 750 buckets of 4.0 samples, with
            // bucket 0 covering indices 0 to 3. The loop also stops once fewer than two output
            // slots remain.
            double pointsPerBucket = (double)count / bucketCount;
            int outIndex = 0;

            for (int bucket = 0; bucket < bucketCount && outIndex + 1 < outValues.Length; bucket++)
            {
                int start = (int)(bucket * pointsPerBucket);
                int end = (int)((bucket + 1) * pointsPerBucket);
                end = Math.Min(end, count);

                // With fractional widths, a bucket can round to zero length. It is skipped.
                if (start >= end) continue;

                double min = double.MaxValue;
                double max = double.MinValue;
                int minIdx = start;
                int maxIdx = start;

                for (int i = start; i < end; i++)
                {
                    // NaN is skipped; a bucket that is all NaN emits a single NaN with the
                    // first timestamp.
                    if (double.IsNaN(values[i])) continue;

                    if (values[i] < min)
                    {
                        min = values[i];
                        minIdx = i;
                    }
                    if (values[i] > max)
                    {
                        max = values[i];
                        maxIdx = i;
                    }
                }

                if (min > max)
                {
                    min = double.NaN;
                    max = double.NaN;
                }

                // Writing the earlier of the two indices first keeps the output in timestamp
                // order.
                if (minIdx <= maxIdx)
                {
                    outValues[outIndex] = min;
                    outTimestamps[outIndex] = timestamps[minIdx];
                    outIndex++;
                    
                    if (maxIdx != minIdx && outIndex < outValues.Length)
                    {
                        outValues[outIndex] = max;
                        outTimestamps[outIndex] = timestamps[maxIdx];
                        outIndex++;
                    }
                }
                else
                {
                    outValues[outIndex] = max;
                    outTimestamps[outIndex] = timestamps[maxIdx];
                    outIndex++;
                    
                    if (minIdx != maxIdx && outIndex < outValues.Length)
                    {
                        outValues[outIndex] = min;
                        outTimestamps[outIndex] = timestamps[minIdx];
                        outIndex++;
                    }
                }
            }

            return outIndex;
        }
    }
}
