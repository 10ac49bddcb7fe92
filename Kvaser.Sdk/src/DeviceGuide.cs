using Kvaser.CanLib;
using Kvaser.Sdk.Can;
using static Kvaser.CanLib.Canlib;

namespace Kvaser.Sdk;

/// <summary>
/// Finds the interface devices.
/// </summary>
public static class DeviceGuide
{
    /// <summary>
    /// The devices and their channels as the CAN library reports them now. A channel with LIN
    /// capability becomes a <see cref="HybridChannel"/>, every other one a <see cref="CanChannel"/>.
    /// </summary>
    public static IList<IDevice> Devices()
    {
        var devices = new List<Device>();
        if (canGetNumberOfChannels(out var count) != canStatus.canOK)
        {
            return [];
        }

        for (var number = 0; number < count; number++)
        {
            object? Data(int item) => canGetChannelData(number, item, out var value) == canStatus.canOK ? value : null;

            // A channel whose data cannot be read (e.g. removed meanwhile) is left out.
            if (Data(canCHANNELDATA_CARD_TYPE) is not uint cardType || Data(canCHANNELDATA_CARD_NUMBER) is not uint cardNumber ||
                Data(canCHANNELDATA_CARD_SERIAL_NO) is not ulong serialNumber || Data(canCHANNELDATA_PRODUCT_CODE) is not string productCode ||
                Data(canCHANNELDATA_DEVDESCR_ASCII) is not string deviceName || Data(canCHANNELDATA_CHANNEL_NAME) is not string name ||
                Data(canCHANNELDATA_CHAN_NO_ON_CARD) is not uint numberOnDevice || Data(canCHANNELDATA_CHANNEL_CAP) is not uint caps ||
                Data(canCHANNELDATA_CHANNEL_CAP_EX) is not ulong[] capsEx || Data(canCHANNELDATA_MAX_BITRATE) is not uint maxBitRate ||
                Data(canCHANNELDATA_CLOCK_INFO) is not int[] clock)
            {
                continue;
            }

            var limits = Data(canCHANNELDATA_BUS_PARAM_LIMITS) as kvBusParamLimits?;
            var device = devices.FirstOrDefault(d => d.CardType == cardType && d.CardNumber == cardNumber && d.ProductCode == productCode && d.SerialNumber == serialNumber.ToString());
            if (device is null)
            {
                device = new Device((int)cardType, (int)cardNumber, productCode, serialNumber.ToString(), deviceName);
                devices.Add(device);
            }

            device.Channels.Add(((CanChannelCapabilities)caps).HasFlag(CanChannelCapabilities.LinHybrid)
                ? new HybridChannel(number, (int)numberOnDevice, name, device, (int)maxBitRate, clock[1], clock[0], limits, caps, capsEx)
                : new CanChannel(number, (int)numberOnDevice, name, device, (int)maxBitRate, clock[1], clock[0], limits, caps, capsEx));
        }

        return [.. devices];
    }
}
