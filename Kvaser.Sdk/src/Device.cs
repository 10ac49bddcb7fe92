using Kvaser.CanLib;

namespace Kvaser.Sdk;

/// <summary>
/// An interface device and its channels.
/// </summary>
internal sealed class Device : IDevice
{
    public Device(int cardType, int cardNumber, string productCode, string serialNumber, string name)
    {
        CardType = cardType;
        CardNumber = cardNumber;
        ProductCode = productCode;
        SerialNumber = serialNumber;
        Name = name;
        // Id combines the identity fields but not Name. HashCode.Combine is seeded per process, so
        // Id differs between runs and must not be stored or compared across runs.
        Id = HashCode.Combine(CardType, CardNumber, ProductCode, SerialNumber);
    }

    public int Id { get; }
    public int CardType { get; }
    public int CardNumber { get; }
    public string ProductCode { get; }
    public string SerialNumber { get; }
    public string Name { get; }
    public bool IsVirtual => CardType == Canlib.canHWTYPE_VIRTUAL;
    /// <summary>
    /// This is recomputed from the channels on every read. A device with no channels reports
    /// Protocols.None.
    /// </summary>
    public Protocols Protocols => Channels.Aggregate(Protocols.None, (protocols, channel) => protocols | channel.Protocols);
    public List<IChannel> Channels { get; } = [];
}
