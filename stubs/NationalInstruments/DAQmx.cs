// Stand-in for the NI-DAQmx .NET driver (NationalInstruments.DAQmx); not the real driver. A device
// driver is not rebuilt: this is a plain simulated system that lets the program run. It holds one
// simulated device, "Dev1", and the tasks that are saved into it while the process runs; self-test
// and reset succeed. A started task's analog inputs produce samples in real time at the task's
// sample clock: AI channel k (0-based, in task order) gives a sine of 10·(k+1) Hz whose amplitude
// is a quarter of the channel's range.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.DAQmx
{
    public enum AIMeasurementType
    {
        Voltage, PressureBridge, ForceBridge, TorqueBridge, StrainGage, TemperatureBuiltInSensor, Current,
        AccelerationCharge, Accelerometer, ForceIepeSensor, VelocityIepeSensor, Resistance, FrequencyVoltage,
        PositionLvdt, PositionRvdt, PositionEddyCurrentProximityProbe, Charge, Thermocouple,
    }

    public enum TaskAction { Verify }
    public enum AITerminalConfiguration { Differential }
    public enum AIVoltageUnits { Volts }
    public enum AIThermocoupleType { K }
    public enum AITemperatureUnits { DegreesC }
    public enum AICurrentUnits { Amps }
    public enum ChannelLineGrouping { OneChannelForEachLine }
    public enum CIFrequencyStartingEdge { Rising }
    public enum CIFrequencyMeasurementMethod { LowFrequencyOneCounter }
    public enum CIFrequencyUnits { Hertz }
    public enum CICountEdgesActiveEdge { Rising }
    public enum CICountEdgesCountDirection { Up }
    public enum SampleClockActiveEdge { Rising }
    public enum SampleQuantityMode { ContinuousSamples }

    public class DaqException : Exception
    {
        public DaqException(string message, int error) : base(message) { Error = error; }
        public int Error { get; }
    }

    public sealed class DaqSystem
    {
        private readonly Dictionary<string, Task> _savedTasks = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);
        private readonly Device[] _devices = { new Device("Dev1", "PCIe-6361", 0x01A2B3C4, 8, 2, 8, 4) };

        public static DaqSystem Local { get; } = new DaqSystem();

        public string[] Devices => _devices.Select(d => d.Name).ToArray();

        public string[] Tasks { get { lock (_savedTasks) return _savedTasks.Keys.ToArray(); } }

        public Device LoadDevice(string name)
            => _devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
               ?? throw new DaqException($"Device '{name}' not found", -200220);

        public Task LoadTask(string name)
        {
            lock (_savedTasks)
            {
                if (name == null || !_savedTasks.TryGetValue(name, out var saved))
                    throw new DaqException($"Task '{name}' not found", -200089);
                return saved.Copy();
            }
        }

        public void DeleteTask(string name)
        {
            lock (_savedTasks)
            {
                if (!_savedTasks.Remove(name ?? ""))
                    throw new DaqException($"Task '{name}' not found", -200089);
            }
        }

        /// <summary>
        /// Always throws, so no custom scale is ever found; NI-DAQmx loads the scales saved in the
        /// driver's configuration.
        /// </summary>
        public Scale LoadScale(string name) => throw new DaqException($"Scale '{name}' not found", -200087);

        internal void Save(string name, Task task)
        {
            lock (_savedTasks) _savedTasks[name] = task.Copy(name);
        }

        /// <summary>
        /// Matches one whole channel name only, so a range such as "Dev1/ai0:3" or a
        /// comma-separated list fails verification here, though NI-DAQmx accepts both.
        /// </summary>
        internal bool PhysicalChannelExists(string physicalName)
            => _devices.Any(d => d.AllPhysicalChannels.Contains(physicalName, StringComparer.OrdinalIgnoreCase));
    }

    public sealed class Scale
    {
        public string ScaledUnits { get; internal set; }
    }

    public sealed class Device
    {
        internal Device(string name, string productType, long serial, int ai, int ao, int lines, int counters)
        {
            Name = name;
            ProductType = productType;
            SerialNumber = serial;
            AIPhysicalChannels = Enumerable.Range(0, ai).Select(i => $"{name}/ai{i}").ToArray();
            AOPhysicalChannels = Enumerable.Range(0, ao).Select(i => $"{name}/ao{i}").ToArray();
            DILines = Enumerable.Range(0, lines).Select(i => $"{name}/port0/line{i}").ToArray();
            DOLines = DILines;
            CIPhysicalChannels = Enumerable.Range(0, counters).Select(i => $"{name}/ctr{i}").ToArray();
            COPhysicalChannels = CIPhysicalChannels;
        }

        internal string Name { get; }
        public string ProductType { get; }
        public long SerialNumber { get; }
        public bool IsSimulated => true;
        public string[] AIPhysicalChannels { get; }
        public string[] AOPhysicalChannels { get; }
        public string[] DILines { get; }
        public string[] DOLines { get; }
        public string[] CIPhysicalChannels { get; }
        public string[] COPhysicalChannels { get; }
        internal IEnumerable<string> AllPhysicalChannels => AIPhysicalChannels.Concat(AOPhysicalChannels).Concat(DILines).Concat(CIPhysicalChannels);
        public void SelfTest() { }
        public void Reset() { }
    }

    public class Channel
    {
        public string PhysicalName { get; internal set; }
        public string VirtualName { get; internal set; }
        internal virtual Channel Clone() => (Channel)MemberwiseClone();
    }

    public class AIChannel : Channel
    {
        public AIMeasurementType MeasurementType { get; internal set; }
        public string CustomScaleName { get; internal set; } = "";
        internal double Minimum { get; set; }
        internal double Maximum { get; set; }
        public AIVoltageUnits VoltageUnits { get; internal set; }
        public AICurrentUnits CurrentUnits { get; internal set; }
        public AITemperatureUnits TemperatureUnits { get; internal set; }
        /// <summary>
        /// These units are fixed strings whatever the channel; in NI-DAQmx they are enumeration
        /// values that follow how the channel was configured.
        /// </summary>
        public string PressureUnits => "Pascals";
        public string ForceUnits => "Newtons";
        public string TorqueUnits => "NewtonMeters";
        public string StrainUnits => "Strain";
        public string AccelerationChargeSensitivityUnits => "PicoCoulombsPerG";
        public string AccelerationUnits => "G";
        public string ForceIepeSensorSensitivityUnits => "MillivoltsPerNewton";
        public string VelocityUnits => "MetersPerSecond";
        public string ResistanceUnits => "Ohms";
        public string FrequencyUnits => "Hertz";
        public string LvdtUnits => "Meters";
        public string RvdtUnits => "Degrees";
        public string EddyCurrentProximityProbeUnits => "Meters";
        public string ChargeUnits => "Coulombs";
    }

    public class AOChannel : Channel { }
    public class DIChannel : Channel { }
    public class DOChannel : Channel { }
    public class CIChannel : Channel { }
    public class COChannel : Channel { }

    public class ChannelCollection<T> : IEnumerable<T> where T : Channel
    {
        internal readonly List<T> Items = new List<T>();
        public int Count => Items.Count;
        public T this[int index] => Items[index];
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal TC Add<TC>(TC channel, string physical, string name) where TC : T
        {
            channel.PhysicalName = physical;
            channel.VirtualName = string.IsNullOrEmpty(name) ? physical : name;
            Items.Add(channel);
            return channel;
        }
    }

    public sealed class AIChannelCollection : ChannelCollection<AIChannel>
    {
        /// <summary>
        /// The terminal configuration is ignored here and in CreateCurrentChannel; NI-DAQmx applies
        /// it to the channel.
        /// </summary>
        public AIChannel CreateVoltageChannel(string physical, string name, AITerminalConfiguration terminal, double min, double max, AIVoltageUnits units)
            => Add(new AIChannel { MeasurementType = AIMeasurementType.Voltage, Minimum = min, Maximum = max, VoltageUnits = units }, physical, name);

        public AIChannel CreateThermocoupleChannel(string physical, string name, double min, double max, AIThermocoupleType type, AITemperatureUnits units, double cjcValue)
            => Add(new AIChannel { MeasurementType = AIMeasurementType.Thermocouple, Minimum = min, Maximum = max, TemperatureUnits = units }, physical, name);

        public AIChannel CreateCurrentChannel(string physical, string name, AITerminalConfiguration terminal, double min, double max, AICurrentUnits units)
            => Add(new AIChannel { MeasurementType = AIMeasurementType.Current, Minimum = min, Maximum = max, CurrentUnits = units }, physical, name);
    }

    public sealed class AOChannelCollection : ChannelCollection<AOChannel> { }
    public sealed class DOChannelCollection : ChannelCollection<DOChannel> { }
    public sealed class COChannelCollection : ChannelCollection<COChannel> { }

    public sealed class DIChannelCollection : ChannelCollection<DIChannel>
    {
        public DIChannel CreateChannel(string lines, string name, ChannelLineGrouping grouping) => Add(new DIChannel(), lines, name);
    }

    public sealed class CIChannelCollection : ChannelCollection<CIChannel>
    {
        /// <summary>
        /// Only the counter and name are kept; the range, edge, method, measurement time, divisor
        /// and units that NI-DAQmx configures are ignored.
        /// </summary>
        public CIChannel CreateFrequencyChannel(string counter, string name, double min, double max, CIFrequencyStartingEdge edge,
            CIFrequencyMeasurementMethod method, double measurementTime, int divisor, CIFrequencyUnits units) => Add(new CIChannel(), counter, name);

        public CIChannel CreateCountEdgesChannel(string counter, string name, CICountEdgesActiveEdge edge, int initialCount,
            CICountEdgesCountDirection direction) => Add(new CIChannel(), counter, name);
    }

    public sealed class DaqBuffer
    {
        /// <summary>
        /// Has no effect on reads here; NI-DAQmx sizes the task's input buffer from it.
        /// </summary>
        public int InputBufferSize { get; set; }
    }

    public sealed class DaqStream
    {
        internal DaqStream(Task owner) { Owner = owner; }
        internal Task Owner { get; }
        public DaqBuffer Buffer { get; } = new DaqBuffer();
    }

    /// <summary>Reads the simulated analog inputs of a started task, waiting until the samples exist.</summary>
    public sealed class AnalogMultiChannelReader
    {
        private readonly Task _task;

        public AnalogMultiChannelReader(DaqStream stream) { _task = stream.Owner; }

        public AnalogWaveform<double>[] ReadWaveform(int samplesPerChannel)
        {
            if (!_task.IsRunning) throw new DaqException("The task is not running", -200983);
            double rate = _task.Timing.SampleClockRate;
            long first = _task.SamplesRead;
            TimeSpan due = TimeSpan.FromSeconds((first + samplesPerChannel) / rate) - _task.Clock.Elapsed;
            // Waits as long as needed, with no timeout, whereas NI-DAQmx stops with an error after
            // the stream's read timeout. For example, at 1000 Hz, asking for 500 samples 0.2 s
            // after Start, with none read yet, sleeps for 0.3 s.
            if (due > TimeSpan.Zero) System.Threading.Thread.Sleep(due);

            var channels = _task.AIChannels.Items;
            var waveforms = new AnalogWaveform<double>[channels.Count];
            for (int k = 0; k < channels.Count; k++)
            {
                double amplitude = (channels[k].Maximum - channels[k].Minimum) / 4, hz = 10.0 * (k + 1);
                var samples = new double[samplesPerChannel];
                for (int i = 0; i < samplesPerChannel; i++)
                    samples[i] = amplitude * Math.Sin(2 * Math.PI * hz * (first + i) / rate);
                waveforms[k] = AnalogWaveform<double>.FromArray1D(samples);
                waveforms[k].ChannelName = channels[k].VirtualName;
                waveforms[k].PrecisionTiming = PrecisionWaveformTiming.CreateWithRegularInterval(
                    new PrecisionTimeSpan(TimeSpan.FromSeconds(1 / rate)),
                    new PrecisionDateTime(_task.StartTime.AddTicks((long)Math.Round(first / rate * TimeSpan.TicksPerSecond))));
            }
            _task.SamplesRead = first + samplesPerChannel;
            return waveforms;
        }
    }

    public sealed class Timing
    {
        public double SampleClockRate { get; private set; } = 1000;

        public void ConfigureSampleClock(string source, double rate, SampleClockActiveEdge edge, SampleQuantityMode mode, int samplesPerChannel)
        {
            // Only the rate is kept; the source, active edge, sample mode and samples per channel
            // are ignored, though NI-DAQmx configures all of them.
            if (rate <= 0) throw new DaqException("Sample rate must be greater than zero", -200077);
            SampleClockRate = rate;
        }
    }

    public class Task : IDisposable
    {
        public Task() : this("") { }
        public Task(string name) { Name = name ?? ""; Stream = new DaqStream(this); }

        internal string Name { get; private set; }
        public AIChannelCollection AIChannels { get; private set; } = new AIChannelCollection();
        public AOChannelCollection AOChannels { get; private set; } = new AOChannelCollection();
        public DIChannelCollection DIChannels { get; private set; } = new DIChannelCollection();
        public DOChannelCollection DOChannels { get; private set; } = new DOChannelCollection();
        public CIChannelCollection CIChannels { get; private set; } = new CIChannelCollection();
        public COChannelCollection COChannels { get; private set; } = new COChannelCollection();
        public DaqStream Stream { get; }
        public Timing Timing { get; } = new Timing();
        internal bool IsRunning { get; private set; }
        internal DateTime StartTime { get; private set; }
        internal System.Diagnostics.Stopwatch Clock { get; } = new System.Diagnostics.Stopwatch();
        internal long SamplesRead { get; set; }

        public void Start()
        {
            Control(TaskAction.Verify);
            (IsRunning, StartTime, SamplesRead) = (true, DateTime.Now, 0);
            Clock.Restart();
        }

        public void Stop()
        {
            IsRunning = false;
            Clock.Stop();
        }

        internal IEnumerable<Channel> AllChannels => AIChannels.Cast<Channel>().Concat(AOChannels).Concat(DIChannels).Concat(DOChannels).Concat(CIChannels).Concat(COChannels);

        /// <summary>Verify fails when the task has no channel or names a physical channel that no device has.</summary>
        public void Control(TaskAction action)
        {
            if (!AllChannels.Any()) throw new DaqException($"Task '{Name}' contains no channels", -200478);
            var missing = AllChannels.FirstOrDefault(c => !DaqSystem.Local.PhysicalChannelExists(c.PhysicalName));
            if (missing != null) throw new DaqException($"Physical channel '{missing.PhysicalName}' does not exist", -200170);
        }

        /// <summary>Saves the task into the simulated system under <paramref name="name"/>.</summary>
        public void SaveTask(string name, string author, uint options) => DaqSystem.Local.Save(name, this);

        internal Task Copy(string name = null)
        {
            var copy = new Task(name ?? Name);
            copy.AIChannels.Items.AddRange(AIChannels.Select(c => (AIChannel)c.Clone()));
            copy.AOChannels.Items.AddRange(AOChannels.Select(c => (AOChannel)c.Clone()));
            copy.DIChannels.Items.AddRange(DIChannels.Select(c => (DIChannel)c.Clone()));
            copy.DOChannels.Items.AddRange(DOChannels.Select(c => (DOChannel)c.Clone()));
            copy.CIChannels.Items.AddRange(CIChannels.Select(c => (CIChannel)c.Clone()));
            copy.COChannels.Items.AddRange(COChannels.Select(c => (COChannel)c.Clone()));
            return copy;
        }

        public virtual void Dispose() => Stop();
    }
}
