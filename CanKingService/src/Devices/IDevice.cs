using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CanKingService.Devices;

/// <summary>
/// Device data
/// </summary>
public interface IDevice : INotifyPropertyChanged
{
    /// <summary>
    /// Device identifier, to be used when communicationg with actual hardware.
    /// </summary>
    int Id { get; }

    /// <summary>
    /// The card type, *probably* not useful
    /// </summary>
    int CardType { get; }

    /// <summary>
    /// The card number, *probably* not useful
    /// </summary>
    int CardNumber { get; }    

    /// <summary>
    /// Product code for the device 73-30130-01377-2
    /// </summary>
    string ProductCode { get; }

    /// <summary>
    /// Serial number of the device, a long random number such as: 14381217
    /// </summary>
    string SerialNumber { get; }

    /// <summary>
    /// A unique name of the device, like: 'USBcan Pro 4xHS v2'
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Specifies if, this is a virtual device
    /// </summary>
    bool IsVirtual { get; }

    /// <summary>
    /// Contains the channel devices
    /// </summary>
    ObservableCollection<IChannel> Channels { get; }

    /// <summary>
    /// Update the information from device
    /// </summary>
    /// <param name="updatedDevice">The updated device</param>
    /// <returns>True if changes been made.</returns>
    bool UpdateFrom(IDevice updatedDevice);
}
