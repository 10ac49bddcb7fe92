using Kvaser.CanKing.ServiceExtensionsHost;

namespace CanKingService.Extensions;

/// <summary>
/// Manages binding lifetime for a single SignalValue struct.
/// </summary>
internal sealed class SignalValueContainer
{
    /// <summary>
    /// This holds no unmanaged resources, so it has no Dispose; SignalValue is a plain value copied
    /// into the pinned array.
    /// </summary>
    public SignalValueContainer(int signalHandle, ulong timeUs, double value)
    {
        SignalValue = new() { time_us = timeUs, value = value, signal_handle = signalHandle, _reserved = 0 };
    }

    public SignalValue SignalValue { get; }
}
