/*
 * Holds one channel's downsampled display series: paired timestamp and value arrays, a Y range and
 * a sample rate, all fixed at construction. The point count and the first and last timestamps are
 * derived from the timestamp array alone, and Empty is a shared instance with no points.
 */
using System;

namespace DataAcquisition.Processing.Engine
{
    public sealed class ChannelProcessedData
    {
        public double[] CtimestampsDownsampled { get; }
        public double[] ValuesDownsampled { get; }
        public double YMin { get; }
        public double YMax { get; }
        public double SampleRate { get; }

        /// <summary>
        /// Counts only the timestamp array, so whoever builds an instance must keep the value array
        /// the same length.
        /// </summary>
        public int PointCount => CtimestampsDownsampled?.Length ?? 0;
        public bool HasData => PointCount > 0;

        public double FirstCtime => PointCount > 0 ? CtimestampsDownsampled[0] : 0.0;
        public double LastCtime => PointCount > 0 ? CtimestampsDownsampled[PointCount - 1] : 0.0;

        public ChannelProcessedData(
            double[] ctimestampsDownsampled,
            double[] valuesDownsampled,
            double yMin,
            double yMax,
            double sampleRate)
        {
            CtimestampsDownsampled = ctimestampsDownsampled ?? throw new ArgumentNullException(nameof(ctimestampsDownsampled));
            ValuesDownsampled = valuesDownsampled ?? throw new ArgumentNullException(nameof(valuesDownsampled));
            YMin = yMin;
            YMax = yMax;
            SampleRate = sampleRate;
        }

        /// <summary>
        /// FirstCtime and LastCtime return 0.0 for this instance, and its Y range spans -1 to 1
        /// rather than collapsing to a single value.
        /// </summary>
        public static readonly ChannelProcessedData Empty = new ChannelProcessedData(
            ctimestampsDownsampled: Array.Empty<double>(),
            valuesDownsampled: Array.Empty<double>(),
            yMin: -1.0,
            yMax: 1.0,
            sampleRate: 0.0);
    }
}
