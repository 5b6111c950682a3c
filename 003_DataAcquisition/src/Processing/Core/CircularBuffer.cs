/*
 * Fixed-capacity ring buffer that overwrites its oldest element once full; the indexer reads in
 * insertion order, index 0 being the oldest element still held.
 */
using System;

namespace DataAcquisition.Processing.Core
{
    public class CircularBuffer<T>
    {
        private readonly T[] _buffer;
        private int _writeIndex;
        private int _count;

        public int Count => _count;
        public int Capacity => _buffer.Length;

        public CircularBuffer(int capacity)
        {
            _buffer = new T[capacity];
        }

        public void Add(T item)
        {
            _buffer[_writeIndex] = item;
            // Wraps to slot 0 after the last one; capacity must be positive, or this modulo
            // divides by zero.
            _writeIndex = (_writeIndex + 1) % _buffer.Length;

            if (_count < _buffer.Length)
                _count++;
        }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= _count)
                    throw new IndexOutOfRangeException();

                // Slot of the oldest element: capacity 4, count 4, write index 1 gives (1 - 4 + 4)
                // % 4 = 1.
                int readIndex = (_writeIndex - _count + _buffer.Length) % _buffer.Length;
                return _buffer[(readIndex + index) % _buffer.Length];
            }
        }

        public void Clear()
        {
            // Old values stay in the array but cannot be reached, because the indexer checks
            // against the reset count.
            _writeIndex = 0;
            _count = 0;
        }
    }
}
