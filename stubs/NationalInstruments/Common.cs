// Stand-in for NationalInstruments.Common (waveforms and precise times); not the real library.
// A waveform holds real samples and its timing: a start time and a regular sample interval.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments
{
    public struct ComplexDouble
    {
        public ComplexDouble(double real, double imaginary) { Real = real; Imaginary = imaginary; }
        public double Real { get; }
        public double Imaginary { get; }
        public double Magnitude => Math.Sqrt(Real * Real + Imaginary * Imaginary);
    }

    public struct PrecisionDateTime
    {
        /// <summary>
        /// Holds a plain DateTime, so times resolve only to 100-nanosecond ticks, while NI's
        /// PrecisionDateTime keeps a much finer resolution.
        /// </summary>
        private readonly DateTime _value;
        public PrecisionDateTime(DateTime value) { _value = value; }
        public DateTime ToDateTime() => _value;
    }

    public struct PrecisionTimeSpan
    {
        public PrecisionTimeSpan(TimeSpan value) { Value = value; }
        internal TimeSpan Value { get; }
    }

    public sealed class PrecisionWaveformTiming
    {
        private PrecisionWaveformTiming(PrecisionDateTime timeStamp, TimeSpan sampleInterval)
        {
            TimeStamp = timeStamp;
            SampleInterval = sampleInterval;
        }

        public PrecisionDateTime TimeStamp { get; }
        public TimeSpan SampleInterval { get; }

        public static PrecisionWaveformTiming CreateWithRegularInterval(PrecisionTimeSpan interval, PrecisionDateTime timeStamp)
            => new PrecisionWaveformTiming(timeStamp, interval.Value);
    }

    public sealed class AnalogWaveformSample<T>
    {
        internal AnalogWaveformSample(T value) { Value = value; }
        public T Value { get; }
    }

    public sealed class AnalogWaveformSampleCollection<T> : IEnumerable<AnalogWaveformSample<T>>
    {
        private readonly T[] _values;
        internal AnalogWaveformSampleCollection(T[] values) { _values = values; }
        public int Count => _values.Length;
        public AnalogWaveformSample<T> this[int index] => new AnalogWaveformSample<T>(_values[index]);
        public IEnumerator<AnalogWaveformSample<T>> GetEnumerator() => _values.Select(v => new AnalogWaveformSample<T>(v)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class AnalogWaveform<T>
    {
        private readonly T[] _values;
        private AnalogWaveform(T[] values) { _values = values; }

        public static AnalogWaveform<T> FromArray1D(T[] values) => new AnalogWaveform<T>((T[])values.Clone());

        public AnalogWaveformSampleCollection<T> Samples => new AnalogWaveformSampleCollection<T>(_values);
        public int SampleCount => _values.Length;
        public PrecisionWaveformTiming PrecisionTiming { get; set; }
        public string ChannelName { get; set; }
        internal T[] GetRawData() => _values;
    }
}
