using System.Diagnostics.CodeAnalysis;

namespace CanKingService.Misc;

/// <summary>
/// A buffer that retains up to <see cref="Capacity"/> items. Enqueueing beyond that evicts
/// the oldest item, so memory stays bounded.
///
/// All access is serialized with a lock. Separate calls (for example <see cref="Count"/>
/// followed by <see cref="Last"/>) do not form a single atomic snapshot.
/// </summary>
public class RingBuffer<T>
{
    private readonly T[] _buffer;
    /// <summary>
    /// _head is the oldest item and _tail the next write slot; when the buffer is full, _tail
    /// equals _head.
    /// </summary>
    private int _head;
    private int _tail;
    private int _count;

    private readonly System.Threading.Lock _lock = new();

    public RingBuffer(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentException("Capacity must be greater than zero.");
        }

        _buffer = new T[capacity];
    }

    public int Capacity => _buffer.Length;

    public int Count
    {
        get
        {
            using (_lock.EnterScope())
            {
                return _count;
            }
        }
    }

    /// <summary>
    /// Newest item currently in the buffer, or default when empty.
    /// </summary>
    public T? Last
    {
        get
        {
            using (_lock.EnterScope())
            {
                if (_count == 0)
                {
                    return default;
                }

                // Steps back one slot with wrap-around: capacity 4, _tail 0 gives index 3.
                var index = (_tail - 1 + _buffer.Length) % _buffer.Length;
                return _buffer[index];
            }
        }
    }

    public void Clear()
    {
        using (_lock.EnterScope())
        {
            _head = 0;
            _tail = 0;
            _count = 0;
        }
    }

    public void Enqueue(T item)
    {
        using (_lock.EnterScope())
        {
            EnqueueCore(item);
        }
    }

    public void EnqueueRange(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // The source is enumerated while the lock is held, so a slow enumerable blocks every other
        // caller.
        using (_lock.EnterScope())
        {
            // More items than the buffer holds: only the most recent Capacity of them can
            // possibly survive, so older ones are never worth writing at all.
            foreach (var item in items.TakeLast(Capacity))
            {
                EnqueueCore(item);
            }
        }
    }

    /// <summary>
    /// Removes and returns the oldest item. Returns false, leaving <paramref name="item"/> as
    /// default, when the buffer is empty.
    /// </summary>
    public bool TryDequeue([MaybeNullWhen(false)] out T item)
    {
        using (_lock.EnterScope())
        {
            if (_count == 0)
            {
                item = default;
                return false;
            }

            item = _buffer[_head];
            _head = (_head + 1) % _buffer.Length;
            _count--;
            return true;
        }
    }

    public T[] ToArray()
    {
        using (_lock.EnterScope())
        {
            // Count re-enters the lock this thread already holds; System.Threading.Lock allows
            // recursive entry.
            var count = Count;
            var result = new T[count];
            for (int i = 0; i < count; i++)
            {
                // Copies oldest first: _head 2, capacity 4, count 3 reads slots 2, 3, 0.
                result[i] = _buffer[(_head + i) % _buffer.Length];
            }
            return result;
        }
    }

    private void EnqueueCore(T item)
    {
        _buffer[_tail] = item;
        _tail = (_tail + 1) % _buffer.Length;
        // When full, the write above overwrote the oldest item, so _head moves forward instead of
        // _count growing.
        if (_count < _buffer.Length)
        {
            _count++;
        }
        else
        {
            _head = (_head + 1) % _buffer.Length;
        }
    }
}
