namespace CanKingService.Services;

/// <summary>
/// Converts from OS timestamps to nanoseconds precision timestamps counted from when the 
/// gRPC server started.
/// </summary>
public interface ITimestampService
{
    /// <summary>
    /// Gets a native handle in platform specific datatype.
    /// </summary>
    object Handle { get; }

    /// <summary>
    /// Gets the elapsed microseconds.
    /// </summary>
    double ElapsedMicroseconds { get; }

    /// <summary>
    /// Gets the elapsed milliseconds.
    /// </summary>
    double ElapsedMilliseconds { get; }

    /// <summary>
    /// Gets the elapsed seconds.
    /// </summary>
    double ElapsedSeconds { get; }

    /// <summary>
    /// Resets the stop watch back to zero.
    /// </summary>
    void Reset();
}
