using CanKingService.Data;
using System;
using System.Collections.Generic;

namespace CanKingService.DataAnalysis;

/// <summary>
/// Fixed-capacity ring of frames addressed by a monotonically increasing index. The cache reports
/// a start index that keeps advancing as the oldest frames are evicted. Searches assume the frames
/// are ordered by timestamp.
/// </summary>
internal sealed class AnalysisFrameCache {

    public AnalysisFrameCache(int capacity) {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _buffer = new Frame[capacity];
    }

    public int Capacity => _buffer.Length;
    public int Count => _count;
    public bool IsFull => _count == _buffer.Length;
    public long StartIndex => _startIndex;
    public long EndIndex => _startIndex + _count;
    public bool HasEvicted => _startIndex > 0;
    public Frame? Oldest => _count > 0 ? _buffer[_head] : null;

    /// <summary>Frame at absolute position <paramref name="index"/>; must be inside the cached window.</summary>
    public Frame this[long index] {
        get {
            if (index < _startIndex || index >= EndIndex) {
                throw new ArgumentOutOfRangeException(nameof(index), index,
                        $"Index is outside the cached window [{_startIndex}, {EndIndex}).");
            }

            // Example with capacity 4 after appending 6 frames: head is 2 and start is 2, so index
            // 5 maps to slot (2 + 3) % 4 = 1.
            return _buffer[(int)((_head + (index - _startIndex)) % _buffer.Length)];
        }
    }

    public void Clear() {
        // Dropping the references lets evicted frames be collected. Resetting the start to 0 makes
        // HasEvicted false again.
        Array.Clear(_buffer);
        _head = 0;
        _count = 0;
        _startIndex = 0;
    }

    public void Append(IReadOnlyList<Frame> frames) {
        ArgumentNullException.ThrowIfNull(frames);

        for (int i = 0; i < frames.Count; i++) {
            // Head plus count is summed in long because the int sum can exceed int.MaxValue for
            // very large capacities.
            int slot = (int)(((long)_head + _count) % _buffer.Length);
            _buffer[slot] = frames[i];

            // Once the ring is full, each new frame overwrites the oldest one and advances both
            // head and StartIndex. StartIndex only goes back down through Clear.
            if (_count < _buffer.Length) {
                _count++;
            } else {
                _head = (_head + 1) % _buffer.Length;
                _startIndex++;
            }
        }
    }

    public List<Frame> GetRange(long index, int count) {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        // A count of zero is accepted at any index and returns an empty list.
        if (count > 0 && (index < _startIndex || index + count > EndIndex)) {
            throw new ArgumentOutOfRangeException(nameof(index), index,
                    $"Range [{index}, {index + count}) is not fully inside the cached window [{_startIndex}, {EndIndex}).");
        }

        List<Frame> range = new(count);
        for (int i = 0; i < count; i++) {
            range.Add(this[index + i]);
        }

        return range;
    }

    /// <summary>
    /// First cached absolute index whose frame time is after <paramref name="timestampUs"/>; equals
    /// <see cref="EndIndex"/> when the cached window ends at or before the timestamp.
    /// </summary>
    public long FindFirstIndexAfter(ulong timestampUs) => FindFirstIndex(timestampUs, inclusive: false);

    /// <summary>
    /// First cached absolute index whose frame time is at or after <paramref name="timestampUs"/>.
    /// </summary>
    public long FindFirstIndexAtOrAfter(ulong timestampUs) => FindFirstIndex(timestampUs, inclusive: true);

    /// <summary>
    /// This is a binary search over absolute indices and needs TimeUs ascending. On an empty cache
    /// it returns StartIndex. Example: with times 10, 20, 20, 30 from index 0, at-or-after 20 gives
    /// 1 and after 20 gives 3.
    /// </summary>
    private long FindFirstIndex(ulong timestampUs, bool inclusive) {
        long low = _startIndex;
        long high = EndIndex;

        while (low < high) {
            long mid = low + (high - low) / 2;

            bool beforeBoundary = inclusive
                    ? this[mid].TimeUs < timestampUs
                    : this[mid].TimeUs <= timestampUs;

            if (beforeBoundary) {
                low = mid + 1;
            } else {
                high = mid;
            }
        }

        return low;
    }

    private readonly Frame[] _buffer;
    private int _head;
    private int _count;
    private long _startIndex;
}
