using Kvaser.CanKing.Protos.Measurement;
using System.ComponentModel;

namespace CanKingService.Devices;

/// <summary>
/// Number is unique across all devices, while NumberOnDevice repeats on each device, so use Number
/// to tell channels apart.
/// </summary>
public interface IChannel : INotifyPropertyChanged
{
    /// <summary>
    /// Channel number used by CanKing, CanKing handles multiple devices and
    /// this represents a globaly unique number for the channel.
    /// </summary>
    int Number { get; set; }

    /// <summary>
    /// Number on the device, corresponds to the actual channel number on the
    /// device (1-4 on a USBcan 4xHS). When using multigeniuses this will not
    /// show all channels on the device.
    /// </summary>
    int NumberOnDevice { get; }

    /// <summary>
    /// Name of the channel
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Is this a virtual channel?
    /// </summary>
    bool IsVirtual { get; }

    /// <summary>
    /// Dataflow node.
    /// </summary>
    CanKingService.DataFlows.IDataFlowNode DataFlowNode { get; set; }

    /// <summary>
    /// The device
    /// </summary>
    IDevice Device { get; }

    /// <summary>
    /// Get the input channel
    /// </summary>
    IInputChannel InputChannel { get; }

    /// <summary>
    /// Get the output channel
    /// </summary>
    IOutputChannel OutputChannel { get; }

    /// <summary>
    /// Configuration data
    /// </summary>
    CanChannelHardwareSettings Settings { get; set; }

    /// <summary>
    /// Is the channel open?
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// Is the bus on?
    /// </summary>
    bool IsBusOn { get; }

    /// <summary>
    /// The source node identifier, for virtual channels.
    /// </summary>
    string SourceNodeIdentifier { get; set; }

    /// <summary>
    /// The source node name, for virtual channels.
    /// </summary>
    string SourceNodeName { get; set; }

    /// <summary>
    /// Update the information from device
    /// </summary>
    /// <param name="updatedChannel">The updated device</param>
    /// <returns>True if changes been made.</returns>
    bool UpdateFrom(IChannel updatedChannel);

    /// <summary>
    /// Open the channel.
    /// </summary>
    /// <returns>True if succeeded</returns>
    bool Open();

    /// <summary>
    /// Close the channel
    /// </summary>
    void Close();

    /// <summary>
    /// Try to bus on on this channel
    /// </summary>
    /// <returns>True if succeeded</returns>
    bool BusOn();

    /// <summary>
    /// Turn off the bus
    /// </summary>
    void BusOff();
}
