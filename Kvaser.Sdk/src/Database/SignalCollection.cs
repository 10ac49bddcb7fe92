using System.Collections.ObjectModel;

namespace Kvaser.Sdk.Database;

/// <summary>
/// The signals of a message.
/// </summary>
public sealed class SignalCollection : Collection<Signal>
{
}
