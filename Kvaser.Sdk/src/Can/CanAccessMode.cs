namespace Kvaser.Sdk.Can
{
    /// <summary>
    /// CAN channel access modes.
    /// </summary>
    /// <remarks>In most cases the access mode defaults to ExclusiveAccess.</remarks>
    public enum CanAccessMode
    {
        /// <summary>
        /// Open the channel with initial access.
        /// </summary>
        InitAccess = 0x0001,
        /// <summary>
        /// Open the channel without initial access.
        /// </summary>
        /// <remarks>
        /// Requires that another process has already successfully initialized the circuit.
        /// </remarks>
        NoInitAccess = 0x0002,
        /// <summary>
        /// Potentially exlusively having initial access, or at least shared access.
        /// </summary>
        ExclusiveAccess = 0x0003
    }
}
