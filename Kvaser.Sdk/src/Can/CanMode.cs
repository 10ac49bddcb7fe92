namespace Kvaser.Sdk.Can
{
    /// <summary>
    /// CAN modes.
    /// </summary>
    public enum CanMode
    {
        /// <summary>
        /// Regular CAN.
        /// </summary>
        Can = 1,
        /// <summary>
        /// CAN FD with ISO 11898-1:2015 compliant controller.
        /// </summary>
        CanFd = 2,
        /// <summary>
        /// CAN FD with non-ISO (old protocol, 11898-1:2011-compliant) controller.
        /// </summary>
        CanFdNoniso = 3,
        /// <summary>
        /// CAN XL in a CAN FD coexisting system (regular and XL messages can be sent and received).
        /// </summary>
        CanXl = 4,
        /// <summary>
        /// CAN XL only (regular CAN and CAN FD messages cannot be sent nor received).
        /// </summary>
        CanXlOnly = 5
    }
}
