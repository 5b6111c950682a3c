// Stand-in for NationalInstruments.Tdms; not the real library. A small working replacement: a
// TdmsFile holds groups of typed channels (double or DateTime values, and the timing of the analog
// waveforms appended to them) and writes them to its file, then reads them back. Its file layout is
// its own simple binary one, not the real TDMS format: files it writes open only with this
// stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.Tdms
{
    /// <summary>
    /// Each channel keeps its values in two lists, one of doubles and one of DateTime ticks, and
    /// every read or write of them locks the channel's segment list. A timed waveform appended
    /// through a group adds one segment before its values. GetData for waveforms rebuilds one timed
    /// waveform per segment, or a single untimed one when no segment exists. Open loads an existing
    /// file or, unless access is Read, starts empty. Save does nothing under Read access; otherwise
    /// it writes a .tmp file beside the target and moves it over the target. Close saves only when
    /// the file is open and AutoSave is set.
    /// </summary>
    public enum TdmsFileAccess { Read, ReadWrite }
    public enum TdmsFileFormat { Version20 }
    public enum TdmsDataType { Double, DateTime }
    public enum TdmsWaveformLayout { SeparateColumns }

    public class TdmsFileOptions
    {
        public TdmsFileAccess Access { get; set; }
        public TdmsFileFormat FileFormat { get; set; }
        public bool BufferingDisabled { get; set; }
    }

    public interface ITdmsContainerObject
    {
        string Name { get; }
    }

    public class TdmsObjectCollection<T> : IEnumerable<ITdmsContainerObject> where T : ITdmsContainerObject
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public void Add(T item) { lock (Items) Items.Add(item); }
        public IEnumerator<ITdmsContainerObject> GetEnumerator() { lock (Items) return Items.Cast<ITdmsContainerObject>().ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class TdmsChannel : ITdmsContainerObject
    {
        private readonly List<double> _doubles = new List<double>();
        private readonly List<long> _ticks = new List<long>();
        // Waveform segments: first value index, sample count, start time and interval (ticks).
        internal readonly List<(int Start, int Count, long T0, long Dt)> Segments = new List<(int, int, long, long)>();

        public TdmsChannel(string name, TdmsDataType dataType) { Name = name; DataType = dataType; }

        public string Name { get; }
        public TdmsDataType DataType { get; }

        public void AppendData<T>(T[] data)
        {
            lock (Segments)
            {
                foreach (var value in data)
                {
                    if (value is double d && DataType == TdmsDataType.Double) _doubles.Add(d);
                    else if (value is DateTime t && DataType == TdmsDataType.DateTime) _ticks.Add(t.Ticks);
                    else throw new InvalidCastException($"Channel '{Name}' holds {DataType} values");
                }
            }
        }

        internal void AppendWaveform(AnalogWaveform<double> waveform)
        {
            lock (Segments)
            {
                var timing = waveform.PrecisionTiming;
                if (timing != null)
                    Segments.Add((_doubles.Count, waveform.SampleCount, timing.TimeStamp.ToDateTime().Ticks, timing.SampleInterval.Ticks));
                AppendData(waveform.GetRawData());
            }
        }

        public T[] GetData<T>()
        {
            lock (Segments)
            {
                if (typeof(T) == typeof(double) && DataType == TdmsDataType.Double)
                    return (T[])(object)_doubles.ToArray();
                if (typeof(T) == typeof(DateTime) && DataType == TdmsDataType.DateTime)
                    return (T[])(object)_ticks.Select(t => new DateTime(t)).ToArray();
                if (typeof(T) == typeof(AnalogWaveform<double>) && DataType == TdmsDataType.Double)
                {
                    if (Segments.Count == 0)
                        return (T[])(object)new[] { AnalogWaveform<double>.FromArray1D(_doubles.ToArray()) };
                    return (T[])(object)Segments.Select(s =>
                    {
                        var wf = AnalogWaveform<double>.FromArray1D(_doubles.GetRange(s.Start, s.Count).ToArray());
                        wf.PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(
                            new PrecisionTimeSpan(new TimeSpan(s.Dt)), new PrecisionDateTime(new DateTime(s.T0)));
                        return wf;
                    }).ToArray();
                }
                throw new InvalidCastException($"Channel '{Name}' holds {DataType} values, not {typeof(T).Name}");
            }
        }

        internal void Write(BinaryWriter w)
        {
            lock (Segments)
            {
                w.Write(Name); w.Write((int)DataType);
                w.Write(_doubles.Count); _doubles.ForEach(w.Write);
                w.Write(_ticks.Count); _ticks.ForEach(w.Write);
                w.Write(Segments.Count);
                foreach (var s in Segments) { w.Write(s.Start); w.Write(s.Count); w.Write(s.T0); w.Write(s.Dt); }
            }
        }

        internal static TdmsChannel Read(BinaryReader r)
        {
            var channel = new TdmsChannel(r.ReadString(), (TdmsDataType)r.ReadInt32());
            for (int n = r.ReadInt32(); n > 0; n--) channel._doubles.Add(r.ReadDouble());
            for (int n = r.ReadInt32(); n > 0; n--) channel._ticks.Add(r.ReadInt64());
            for (int n = r.ReadInt32(); n > 0; n--) channel.Segments.Add((r.ReadInt32(), r.ReadInt32(), r.ReadInt64(), r.ReadInt64()));
            return channel;
        }
    }

    public sealed class TdmsChannelGroup : ITdmsContainerObject
    {
        private readonly TdmsObjectCollection<TdmsChannel> _channels = new TdmsObjectCollection<TdmsChannel>();

        public TdmsChannelGroup(string name) { Name = name; }

        public string Name { get; }
        public TdmsWaveformLayout WaveformLayout { get; set; }
        public TdmsObjectCollection<TdmsChannel> GetChannels() => _channels;

        public void AppendAnalogWaveforms(TdmsChannel[] channels, AnalogWaveform<double>[] waveforms)
        {
            for (int i = 0; i < channels.Length && i < waveforms.Length; i++)
            {
                if (channels[i] != null && waveforms[i] != null) channels[i].AppendWaveform(waveforms[i]);
            }
        }
    }

    public sealed class TdmsFile : IDisposable
    {
        private const string Magic = "TDMS-STAND-IN-1";
        private readonly string _path;
        private readonly TdmsFileOptions _options;
        private readonly TdmsObjectCollection<TdmsChannelGroup> _groups = new TdmsObjectCollection<TdmsChannelGroup>();

        public TdmsFile(string path, TdmsFileOptions options) { _path = path; _options = options ?? new TdmsFileOptions(); }

        public string Author { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public bool AutoSave { get; set; }
        public bool IsOpen { get; private set; }

        public TdmsObjectCollection<TdmsChannelGroup> GetChannelGroups() => _groups;

        /// <summary>Reads the file when it exists; a file opened for reading must exist.</summary>
        public void Open()
        {
            if (File.Exists(_path))
            {
                using var r = new BinaryReader(File.OpenRead(_path));
                if (r.ReadString() != Magic) throw new IOException($"'{_path}' is not a file of this TDMS stand-in");
                Author = r.ReadString(); Description = r.ReadString(); Title = r.ReadString();
                for (int g = r.ReadInt32(); g > 0; g--)
                {
                    var group = new TdmsChannelGroup(r.ReadString());
                    for (int c = r.ReadInt32(); c > 0; c--) group.GetChannels().Add(TdmsChannel.Read(r));
                    _groups.Add(group);
                }
            }
            else if (_options.Access == TdmsFileAccess.Read)
            {
                throw new FileNotFoundException("TDMS file not found", _path);
            }
            IsOpen = true;
        }

        public void Save()
        {
            if (_options.Access == TdmsFileAccess.Read) return;
            string temp = _path + ".tmp";
            using (var w = new BinaryWriter(File.Create(temp)))
            {
                w.Write(Magic); w.Write(Author ?? ""); w.Write(Description ?? ""); w.Write(Title ?? "");
                List<TdmsChannelGroup> groups;
                lock (_groups.Items) groups = _groups.Items.ToList();
                w.Write(groups.Count);
                foreach (var group in groups)
                {
                    w.Write(group.Name);
                    List<TdmsChannel> channels;
                    lock (group.GetChannels().Items) channels = group.GetChannels().Items.ToList();
                    w.Write(channels.Count);
                    channels.ForEach(c => c.Write(w));
                }
            }
            File.Move(temp, _path, overwrite: true);
        }

        public void Close()
        {
            if (IsOpen && AutoSave) Save();
            IsOpen = false;
        }

        public void Dispose() => Close();
    }
}
