namespace BackupUtilities {
    /// <summary>
    /// An enumeration that contains all possible virtual hard drive attachment state conditions.
    /// </summary>
    public enum VhdAttachStatus : uint {
        /// <summary>
        /// The status is unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Disconnected state.
        /// </summary>
        Disconnected = 0x01,
        /// <summary>
        /// A detached but persistent state.
        /// </summary>
        Detached = 0x02,
        /// <summary>
        /// A attached and persistent state.
        /// </summary>
        Attached = 0x03,
        /// <summary>
        /// An attach or detach is in progress.
        /// </summary>
        Busy = 0x04
    }
}
