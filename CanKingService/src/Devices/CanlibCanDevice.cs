using Kvaser.CanLib;
using Microsoft.Extensions.Logging;
using CanKingService.Devices;
using CanKingService.Misc;
using System.Collections.ObjectModel;

namespace CanKingService.Devices;

/// <summary>
/// Represents CANlib CAN device.
/// </summary>
public sealed class CanlibCanDevice : PropertyChangedNotifier, IDevice
{
    private readonly ILogger<CanlibCanDevice> _logger;
    private string _name;

    /// <summary>
    /// Creates a new instance of <see cref="CanlibCanDevice"/> object.
    /// </summary>
    /// <param name="logger">The logger object.</param>
    /// <param name="cardType">The card type.</param>
    /// <param name="cardNumber">The card number.</param>
    /// <param name="productCode">The product code.</param>
    /// <param name="serialNumber">The Serial number.</param>
    /// <param name="name">The name of the device.</param>
    /// <param name="channels">An optional list of channels.</param>
    public CanlibCanDevice(ILogger<CanlibCanDevice> logger, 
        int cardType, 
        int cardNumber, 
        string productCode, 
        string serialNumber, 
        string name, 
        IEnumerable<IChannel>? channels = null)
    {
        _logger = logger;
        CardType = cardType;
        CardNumber = cardNumber;
        ProductCode = productCode;
        SerialNumber = serialNumber;
        _name = name;
        Channels = channels != null ? new ObservableCollection<IChannel>(channels) : new ObservableCollection<IChannel>();
    }

    /// <inheritdoc/>
    public int Id => HashCode.Combine(CardType, CardNumber, ProductCode, SerialNumber);

    /// <inheritdoc/>
    public int CardType { get; }

    /// <inheritdoc/>
    public int CardNumber { get; }

    /// <inheritdoc/>
    public string ProductCode { get; }

    /// <inheritdoc/>
    public string SerialNumber { get; }

    /// <inheritdoc/>
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    /// <inheritdoc/>
    public bool IsVirtual => CardType == Canlib.canHWTYPE_VIRTUAL;

    /// <inheritdoc/>
    public ObservableCollection<IChannel> Channels { get; }

    /// <inheritdoc/>
    public bool UpdateFrom(IDevice updatedDevice)
    {
        bool anyUpdates = false;
        if (this.Name != updatedDevice.Name)
        {
            this.Name = updatedDevice.Name;
            anyUpdates = true;
        }

        var updatedChannels = updatedDevice.Channels.ToArray();
        int[] channelNumbers = updatedChannels.Select(ch => ch.NumberOnDevice).ToArray();
        // Search for removed channels (ICanChannel)
        int[] currChannelNumbers = Channels.Select(ch => ch.NumberOnDevice).ToArray();
        // All ICanChannel instances not in updatedDevice.Channels
        var removedCanChannels = Channels.Where(ch => false == channelNumbers.Contains(ch.NumberOnDevice)).ToArray();
        // A list of channels that exists but was not on the device channel list
        var newChannels = updatedChannels.Where(ch => false == currChannelNumbers.Contains(ch.NumberOnDevice)).ToArray();
        // Channels are matched by NumberOnDevice, not by virtual Number, so a renumbered channel
        // is updated in place rather than removed and added again.
        var existingChannels = Channels.Where(ch => channelNumbers.Contains(ch.NumberOnDevice)
            && currChannelNumbers.Contains(ch.NumberOnDevice)).ToArray();

        // Remove channels that no longer exists
        foreach (var removedChannel in removedCanChannels)
        {
            // Remove channel from the channel list
            Channels.Remove(removedChannel);
            // Removals run first so the insert position search below only sees channels that still
            // exist.
            anyUpdates = true;
        }

        // Update existing channels
        foreach (var updatedChannel in existingChannels)
        {
            var existingChannel = updatedChannels.FirstOrDefault(ch => ch.NumberOnDevice == updatedChannel.NumberOnDevice);
            if (existingChannel != null)
            {
                // The current channel object is updated in place so existing references to it,
                // such as open handles and data flow nodes, stay valid.
                if (updatedChannel.UpdateFrom(existingChannel))
                {
                    anyUpdates = true;
                }
            }
        }

        // Add channels that are new
        foreach (var newChannel in newChannels)
        {
            // Computed again for every new channel because earlier inserts in this loop change the
            // collection.
            int lastChannelNo = Channels.Count > 0 ? Channels.Max(ch => ch.Number) : -1;
            int nextChannelNo = newChannel.Number + 1;
            // Looks for the nearest current channel with a higher virtual number, up to the
            // current maximum, so the new channel is inserted before it and the list stays ordered
            // by Number.
            IChannel nextChannelOnCurrentDevice = Channels.FirstOrDefault(ch => ch.Number == nextChannelNo)!;
            while (nextChannelOnCurrentDevice == null && nextChannelNo < lastChannelNo)
            {
                nextChannelNo++;
                nextChannelOnCurrentDevice = Channels.FirstOrDefault(ch => ch.Number == nextChannelNo)!;
            }
            if (nextChannelOnCurrentDevice != null)
            {
                int indexOfNextChannelOnCurrentDevice = Channels.IndexOf(nextChannelOnCurrentDevice);
                if (indexOfNextChannelOnCurrentDevice != -1)
                {
                    Channels.Insert(indexOfNextChannelOnCurrentDevice, newChannel);
                }
                else
                {
                    Channels.Add(newChannel);
                }
            }
            else
            {
                // When no higher-numbered channel exists, including when the list is empty, the
                // new channel goes at the end.
                Channels.Add(newChannel);
            }
            anyUpdates = true;
        }
        if (anyUpdates)
        {
            _logger.LogDebug("Properties have been updated");
        }
        return anyUpdates;
    }
}
