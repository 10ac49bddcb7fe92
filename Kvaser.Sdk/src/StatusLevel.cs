namespace Kvaser.Sdk
{
    /// <summary>
    /// Status levels.
    /// </summary>
    public enum StatusLevel
    {
        /// <summary>
        /// No status.
        /// </summary>
        None = 0,
        /// <summary>
        /// Everything is fine.
        /// </summary>
        Ok = 1,
        /// <summary>
        /// Warning.
        /// </summary>
        Warning = 2,
        /// <summary>
        /// Error.
        /// </summary>
        Error = 3
    }
}
