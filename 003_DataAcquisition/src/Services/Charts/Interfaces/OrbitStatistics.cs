/*
 * Carries summary figures for a set of orbit points: amplitude and peak-to-peak per axis, radius,
 * center and ellipticity. No member computes or checks these values; each holds whatever its
 * setter was given.
 */
namespace DataAcquisition.Services.Charts.Interfaces
{
    /// <summary>
    /// Orbit statistics calculated from a rolling window of orbit data.
    /// </summary>
    public class OrbitStatistics
    {
        public double MaxAmplitudeX { get; set; }
        public double MaxAmplitudeY { get; set; }
        public double PeakToPeakX { get; set; }
        public double PeakToPeakY { get; set; }
        public double MaxRadius { get; set; }
        public double AverageRadius { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public int PointCount { get; set; }
        public double Ellipticity { get; set; }
    }
}
