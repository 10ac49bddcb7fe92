namespace Kvaser.Sdk;

/// <summary>
/// Base of the channel kinds: the channel's identity, its device and its bus status.
/// </summary>
internal abstract class Channel : IChannel
{
    protected Channel(int number, int numberOnDevice, string name, IDevice device)
    {
        Number = number;
        NumberOnDevice = numberOnDevice;
        Name = name;
        Device = device;
        // Bus status is keyed by the global channel number, not the number on the device.
        BusStatus = new BusStatusData(number);
    }

    /// <summary>
    /// HashCode.Combine is seeded per process, so this Id differs between runs. It must not be
    /// stored, and two channels can collide.
    /// </summary>
    public int Id => HashCode.Combine(Device.Id, NumberOnDevice);
    public int Number { get; }
    public int NumberOnDevice { get; }
    public string Name { get; }
    public virtual bool IsVirtual => Device.IsVirtual;
    public abstract Protocols Protocols { get; }
    public IDevice Device { get; }
    public abstract bool IsOpen { get; }
    public abstract bool IsBusOn { get; }
    public BusStatusData BusStatus { get; }

    public event EventHandler? BusStatusChanged;

    public void ClearStatus() => BusStatus.Clear();

    /// <summary>
    /// Internal, so only this assembly raises the event. With no subscribers, nothing happens.
    /// </summary>
    internal void RaiseStatusChanged() => BusStatusChanged?.Invoke(this, EventArgs.Empty);
}
