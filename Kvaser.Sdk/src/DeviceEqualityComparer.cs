using System.Diagnostics.CodeAnalysis;
using Kvaser.Sdk.Can;
using Kvaser.Sdk.Lin;

namespace Kvaser.Sdk;

/// <summary>
/// Two devices are equal when their identity, name and channels match; channels are compared in
/// order with the CAN and LIN channel comparers.
/// </summary>
public sealed class DeviceEqualityComparer : IEqualityComparer<IDevice>
{
    private static readonly CanChannelEqualityComparer CanChannelComparer = new();
    private static readonly LinChannelEqualityComparer LinChannelComparer = new();

    public bool Equals(IDevice? x, IDevice? y)
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        // The counts are compared first because Zip stops at the shorter list, so extra channels
        // on one side would otherwise go unnoticed.
        return x.Id == y.Id &&
               x.CardType == y.CardType &&
               x.CardNumber == y.CardNumber &&
               x.ProductCode == y.ProductCode &&
               x.SerialNumber == y.SerialNumber &&
               x.Name == y.Name &&
               x.Channels.Count == y.Channels.Count &&
               x.Channels.Zip(y.Channels).All(pair => ChannelEquals(pair.First, pair.Second));
    }

    /// <summary>
    /// Hashing Id alone is consistent with Equals, which requires equal Ids.
    /// </summary>
    public int GetHashCode([DisallowNull] IDevice obj) => obj.Id;

    private static bool ChannelEquals(IChannel x, IChannel y)
    {
        // Exact type equality means y implements the same interfaces as x, so the casts cannot
        // fail. A channel implementing both interfaces is checked by both comparers.
        return x.GetType() == y.GetType() &&
               (x is not ICanChannel can || CanChannelComparer.Equals(can, (ICanChannel)y)) &&
               (x is not ILinChannel lin || LinChannelComparer.Equals(lin, (ILinChannel)y));
    }
}
