/*
 * Fans acquired samples out by channel index. Each initialised channel has a circular buffer sized
 * by the constructor's bufferSize, plus a list of subscriber callbacks. DistributeWaveformData
 * copies a waveform's values into a new array and writes each value into the channel buffer. It
 * then runs every subscriber on the thread pool with that array and waits for all of them. Data
 * for a channel that was never initialised is dropped, although subscriptions can be made before
 * initialisation. Polling readers use ReadChannelData on the same buffer.
 */
using DataAcquisition.DataStructures;
using NationalInstruments;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DataAcquisition.Services.DataStructures
{
    /// <summary>
    /// Service de distribution de données entre AcquisitionService, ChartingService et RecordingService
    /// </summary>
    public class DataDistributionService
    {
        /// <summary>
        /// Keyed by channel index; an entry exists only after InitializeChannel and until
        /// RemoveChannel.
        /// </summary>
        private readonly ConcurrentDictionary<int, CircularBuffer<double>> _channelBuffers;
        /// <summary>
        /// Each list is mutated and copied only under a lock on the list itself.
        /// </summary>
        private readonly ConcurrentDictionary<int, List<Action<double[]>>> _channelSubscribers;
        private readonly int _bufferSize;

        public DataDistributionService(int bufferSize = 1000)
        {
            _bufferSize = bufferSize;
            _channelBuffers = new ConcurrentDictionary<int, CircularBuffer<double>>();
            _channelSubscribers = new ConcurrentDictionary<int, List<Action<double[]>>>();
        }

        public void InitializeChannel(int channelIndex)
        {
            // A repeated call keeps the existing buffer and its data; a new buffer is created only
            // for an unknown index.
            _channelBuffers.GetOrAdd(channelIndex, _ => new CircularBuffer<double>(_bufferSize));
        }

        public void RemoveChannel(int channelIndex)
        {
            // Drops the buffer and the subscriber list together, so old handlers are not called if
            // the index is initialised again.
            _channelBuffers.TryRemove(channelIndex, out _);
            _channelSubscribers.TryRemove(channelIndex, out _);
        }

        public async Task DistributeWaveformData(int channelIndex, AnalogWaveform<double> waveform)
        {
            // Without an initialised buffer the samples are neither stored nor sent to
            // subscribers.
            if (!_channelBuffers.TryGetValue(channelIndex, out var buffer))
                return;

            // One array is filled, and the same instance is passed to every subscriber, so a
            // handler that modifies it changes what concurrently running handlers see.
            var samples = new double[waveform.Samples.Count];
            for (int i = 0; i < waveform.Samples.Count; i++)
            {
                samples[i] = waveform.Samples[i].Value;
                buffer.Write(samples[i]);
            }

            await NotifySubscribers(channelIndex, samples);
        }

        private async Task NotifySubscribers(int channelIndex, double[] samples)
        {
            // The list is copied here under the lock used by Subscribe and Unsubscribe.
            if (_channelSubscribers.TryGetValue(channelIndex, out var subscribers) && subscribers.Count > 0)
            {
                Action<double[]>[] handlers;
                lock (subscribers) { handlers = subscribers.ToArray(); }
                // Each handler runs as its own thread-pool task. An exception in one handler is
                // caught and does not stop the others or fault the returned task.
                await Task.WhenAll(handlers.Select(handler =>
                    Task.Run(() =>
                    {
                        try { handler?.Invoke(samples); }
                        catch (Exception) { }
                    })));
            }
        }

        public void SubscribeToChannel(int channelIndex, Action<double[]> dataHandler)
        {
            // GetOrAdd creates the list on first use, so subscribing works even before
            // InitializeChannel.
            var subscribers = _channelSubscribers.GetOrAdd(channelIndex, _ => new List<Action<double[]>>());
            lock (subscribers) { subscribers.Add(dataHandler); }
        }

        public void UnsubscribeFromChannel(int channelIndex, Action<double[]> dataHandler)
        {
            if (_channelSubscribers.TryGetValue(channelIndex, out var subscribers))
            {
                // List.Remove drops only the first matching delegate, so a handler subscribed
                // twice must be unsubscribed twice.
                lock (subscribers) { subscribers.Remove(dataHandler); }
            }
        }

        public double[] ReadChannelData(int channelIndex, int maxSamples = 100)
        {
            // An unknown or removed channel yields an empty array instead of throwing.
            if (!_channelBuffers.TryGetValue(channelIndex, out var buffer))
                return Array.Empty<double>();
            return buffer.ReadLatest(maxSamples);
        }
    }
}
