/*
 * Collects put items into one of two fixed-size arrays, and get hands the filled array back as a
 * batch, then sends the following puts to the other array. When more items arrive than the array
 * holds, the oldest are overwritten in place, and get copies them out oldest first into a fresh
 * array. A single mutex guards put, get and Clear.
 */
using System;

namespace DataAcquisition.DataStructures
{
    public class DoubleBufferedQueue<T>
    {
        /// <summary>
        /// The array now receiving puts; it always refers to either buffer0 or buffer1.
        /// </summary>
        private T[] buffer;
        private T[] buffer0;
        private T[] buffer1;
        private int bufferLen;
        /// <summary>
        /// Index of the oldest item once the array has filled and wrapped. It stays 0 until then,
        /// and get uses that to tell the two cases apart.
        /// </summary>
        private int bufferHead;
        private readonly object mutex = new object();
        
        public int Count => bufferLen;

        public DoubleBufferedQueue(int bufferSize)
        {
            if (bufferSize <= 0)
                throw new ArgumentException("Buffer size must be positive", nameof(bufferSize));
                
            buffer0 = buffer = new T[bufferSize];
            buffer1 = new T[bufferSize];
            bufferLen = 0;
            bufferHead = 0;
        }
        
        public DoubleBufferedQueue() : this(2000)
        {
        }

        public void put(T datum)
        {
            lock (mutex)
            {
                if (bufferLen < buffer.Length)
                {
                    buffer[bufferLen] = datum;
                    bufferLen++;
                }
                else
                {
                    // When the array is full, this overwrites the oldest item and moves head
                    // forward: with size 4 and puts a, b, c, d, e, the array holds e, b, c, d with
                    // head 1.
                    buffer[bufferHead] = datum;
                    bufferHead = (bufferHead + 1) % buffer.Length;
                }
            }
        }

        public ArraySegment<T> get()
        {
            lock (mutex)
            {
                if (bufferLen == 0)
                    return new ArraySegment<T>(Array.Empty<T>());

                if (bufferHead == 0)
                {
                    T[] oldBuffer = buffer;
                    int length = bufferLen;
                    
                    // Swap buffers
                    buffer = (buffer == buffer0) ? buffer1 : buffer0;
                    bufferLen = 0;
                    
                    return new ArraySegment<T>(oldBuffer, 0, length);
                }
                else
                {
                    // Case where buffer has wrapped around
                    T[] result = new T[bufferLen];
                    
                    // Copy in order, starting from current head and wrapping around
                    for (int i = 0; i < bufferLen; i++)
                    {
                        // Reading from head and wrapping modulo the length returns items oldest
                        // first, so for the example above, head 1 gives b, c, d, e.
                        result[i] = buffer[(bufferHead + i) % buffer.Length];
                    }
                    
                    // Reset buffer
                    buffer = (buffer == buffer0) ? buffer1 : buffer0;
                    bufferLen = 0;
                    bufferHead = 0;
                    
                    return new ArraySegment<T>(result, 0, result.Length);
                }
            }
        }

        public void Clear()
        {
            lock (mutex)
            {
                bufferLen = 0;
                bufferHead = 0;
                Array.Clear(buffer, 0, buffer.Length);
            }
        }
    }
}
