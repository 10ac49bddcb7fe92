using System;
using System.Collections.Generic;

namespace Kvaser.Sdk.Lin;

/// <summary>
/// Provides a comparer for LIN channel equality based on channel characteristics.
/// </summary>
/// <remarks>This comparer determines equality using the Number, NumberOnDevice, and Name properties of the <see
/// cref="ILinChannel"/>. It can be used with collections that require custom equality semantics, such as dictionaries or
/// hash sets, to identify channels consistently across different instances.</remarks>
public sealed class LinChannelEqualityComparer : IEqualityComparer<ILinChannel>
{
    /// <summary>
    /// Two nulls are equal, and a null is never equal to a non-null channel.
    /// </summary>
    public bool Equals(ILinChannel? x, ILinChannel? y)
    {
        if (ReferenceEquals(x, y))
            return true;

        if (x is null || y is null)
            return false;

        return x.Number == y.Number &&
               x.NumberOnDevice == y.NumberOnDevice &&
               x.Name == y.Name;
    }

    /// <summary>
    /// Uses the same three fields as Equals, so equal channels always hash the same.
    /// </summary>
    public int GetHashCode(ILinChannel obj)
    {
        return HashCode.Combine(obj.Number, obj.NumberOnDevice, obj.Name);
    }
}
