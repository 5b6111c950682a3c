using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.DataStructures
{
    /// <summary>
    /// Buffer circulaire thread-safe pour stocker des samples de signal
    /// </summary>
    public class CircularBuffer<T>
    {
        /// <summary>
        /// Fixed-size ring. Once it is full, each new write overwrites the oldest value.
        /// </summary>
        private readonly T[] _buffer;
        private readonly int _capacity;
        /// <summary>
        /// Index of the next slot to write. The newest value sits just before it, wrapping to the
        /// end.
        /// </summary>
        private int _writePosition;
        /// <summary>
        /// Number of valid values, never more than _capacity.
        /// </summary>
        private int _count;
        private readonly object _lock = new object();
        
        public int Capacity => _capacity;
        public int Count 
        { 
            get { lock (_lock) { return _count; } }
        }
        public bool IsFull 
        { 
            get { lock (_lock) { return _count == _capacity; } }
        }
        public bool IsEmpty 
        { 
            get { lock (_lock) { return _count == 0; } }
        }
        
        public CircularBuffer(int capacity)
        {
            if (capacity <= 0)
                throw new ArgumentException("Capacity must be greater than 0", nameof(capacity));
            
            _capacity = capacity;
            _buffer = new T[capacity];
            _writePosition = 0;
            _count = 0;
        }
        
        /// <summary>
        /// Écrit une valeur dans le buffer (thread-safe)
        /// </summary>
        public void Write(T item)
        {
            // The store, the advance and the count update share one lock, so readers never see
            // them half done.
            lock (_lock)
            {
                _buffer[_writePosition] = item;
                _writePosition = (_writePosition + 1) % _capacity;
                
                // Once full, the count stays at capacity while the oldest slots keep being
                // overwritten.
                if (_count < _capacity)
                    _count++;
            }
        }

        /// <summary>
        /// Écrit plusieurs valeurs dans le buffer (thread-safe)
        /// </summary>
        public void WriteRange(T[] items)
        {
            // A null or empty array is ignored without error.
            if (items == null || items.Length == 0) return;
            
            lock (_lock)
            {
                // A batch longer than the capacity leaves only its last _capacity items.
                foreach (var item in items)
                {
                    _buffer[_writePosition] = item;
                    _writePosition = (_writePosition + 1) % _capacity;
                    
                    if (_count < _capacity)
                        _count++;
                }
            }
        }

        /// <summary>
        /// Écrit une collection de valeurs dans le buffer (thread-safe)
        /// </summary>
        public void WriteRange(IEnumerable<T> items)
        {
            if (items == null) return;
            
            // The sequence is enumerated while the lock is held, so a slow or blocking enumerator
            // holds up every other caller.
            lock (_lock)
            {
                foreach (var item in items)
                {
                    _buffer[_writePosition] = item;
                    _writePosition = (_writePosition + 1) % _capacity;
                    
                    if (_count < _capacity)
                        _count++;
                }
            }
        }
        
        /// <summary>
        /// Lit toutes les valeurs disponibles dans le buffer
        /// </summary>
        public T[] Read()
        {
            return ReadAll();
        }

        /// <summary>
        /// Lit les count dernières valeurs dans le buffer
        /// </summary>
        public T[] Read(int count)
        {
            return ReadLatest(count);
        }
        
        /// <summary>
        /// Lit les count dernières valeurs dans le buffer (thread-safe)
        /// </summary>
        public T[] ReadLatest(int count)
        {
            lock (_lock)
            {
                if (_count == 0)
                    return Array.Empty<T>();
                
                // A request larger than the contents is clamped. For example, Read(10) on 4 values
                // returns 4.
                int actualCount = Math.Min(count, _count);
                var result = new T[actualCount];
                
                // Calculer la position de départ
                int readPosition = (_writePosition - actualCount + _capacity) % _capacity;
                
                for (int i = 0; i < actualCount; i++)
                {
                    int bufferIndex = (readPosition + i) % _capacity;
                    result[i] = _buffer[bufferIndex];
                }
                
                return result;
            }
        }

        /// <summary>
        /// Lit toutes les valeurs disponibles dans le buffer (thread-safe)
        /// </summary>
        public T[] ReadAll()
                {
            lock (_lock)
            {
                // The lock is re-entrant, so the nested lock in ReadLatest on the same thread does
                // not block.
                return ReadLatest(_count);
            }
        }

        /// <summary>
        /// Lit la dernière valeur dans le buffer (thread-safe)
        /// </summary>
        public T ReadLast()
        {
            lock (_lock)
            {
                if (_count == 0)
                    throw new InvalidOperationException("Buffer is empty");
                
                // This is the slot just before the write position. With write position 0 it wraps
                // to _capacity - 1.
                int lastIndex = (_writePosition - 1 + _capacity) % _capacity;
                return _buffer[lastIndex];
            }
        }

        /// <summary>
        /// Lit la dernière valeur dans le buffer (thread-safe)
        /// </summary>
        public bool TryReadLast(out T item)
        {
            lock (_lock)
            {
                if (_count == 0)
                {
                    item = default(T);
                    return false;
                }

                int lastIndex = (_writePosition - 1 + _capacity) % _capacity;
                item = _buffer[lastIndex];
                return true;
            }
        }

        /// <summary>
        /// Lit la valeur à l'index spécifié
        /// </summary>
        public T ReadAt(int index)
        {
            // Index 0 is the oldest value still held, and Count - 1 is the newest.
            lock (_lock)
            {
                if (index < 0 || index >= _count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                
                int startIndex = (_writePosition - _count + _capacity) % _capacity;
                int actualIndex = (startIndex + index) % _capacity;
                
                return _buffer[actualIndex];
            }
        }
        
        /// <summary>
        /// Copie les données vers un tableau de destination (thread-safe)
        /// </summary>
        /// <param name="destinationArray">Tableau de destination</param>
        /// <param name="destinationIndex">Index de départ dans le tableau de destination</param>
        /// <param name="count">Nombre d'éléments à copier</param>
        public void CopyTo(T[] destinationArray, int destinationIndex, int count)
        {
            if (destinationArray == null)
                throw new ArgumentNullException(nameof(destinationArray));
            
            if (destinationIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(destinationIndex), "Index cannot be negative");
                
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative");

            lock (_lock)
            {
                // Copies the newest actualCount values, oldest first, into the destination
                // starting at destinationIndex.
                int actualCount = Math.Min(count, _count);
                if (actualCount == 0) return;

                // The size check runs after clamping, so only the values actually available need
                // room.
                if (destinationArray.Length - destinationIndex < actualCount)
                    throw new ArgumentException($"Destination array is not large enough. " +
                        $"Required: {actualCount}, Available: {destinationArray.Length - destinationIndex}");

                int readPosition = (_writePosition - actualCount + _capacity) % _capacity;
                
                for (int i = 0; i < actualCount; i++)
                {
                    int bufferIndex = (readPosition + i) % _capacity;
                    destinationArray[destinationIndex + i] = _buffer[bufferIndex];
                }
            }
        }

        /// <summary>
        /// Copie toutes les données disponibles vers un tableau de destination (thread-safe)
        /// </summary>
        public void CopyTo(T[] destinationArray, int destinationIndex)
                    {
            // Copies every value held, with the same bounds checks as the three-argument overload.
            lock (_lock)
            {
                CopyTo(destinationArray, destinationIndex, _count);
            }
        }

        /// <summary>
        /// Vide le buffer (thread-safe)
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Zeroing the slots drops references held by the array, and the ring restarts at
                // slot 0.
                Array.Clear(_buffer, 0, _capacity);
                _writePosition = 0;
                _count = 0;
            }
        }

        /// <summary>
        /// Convertit le contenu du buffer en liste
        /// </summary>
        public List<T> ToList()
        {
            lock (_lock)
            {
                return ReadAll().ToList();
            }
        }

        /// <summary>
        /// Convertit le contenu du buffer en tableau
        /// </summary>
        public T[] ToArray()
        {
            return ReadAll();
        }

        /// <summary>
        /// Retourne des statistiques sur le buffer
        /// </summary>
        public string GetStats()
        {
            lock (_lock)
            {
                // For example, 250 values in a capacity of 1000 reads "CircularBuffer: 250/1000
                // (25.0%)".
                double usagePercent = (double)_count / _capacity * 100;
                return $"CircularBuffer: {_count}/{_capacity} ({usagePercent:F1}%)";
            }
        }
    }
}
