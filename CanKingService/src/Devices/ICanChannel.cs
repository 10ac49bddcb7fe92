using Kvaser.CanKing.Protos.Device;
using System.ComponentModel;

namespace CanKingService.Devices;

/// <summary>
/// A channel whose bus capacity comes from canlib; changes are announced through PropertyChanged.
/// </summary>
public interface ICanChannel : IChannel, INotifyPropertyChanged
{
    /// <summary>
    /// Contains the current configuration from canlib
    /// </summary>
    CanChannelCapacity Capacity { get; set; }
}
