namespace BackupUtilities {
    /// <summary>
    /// An enumeration that contains all possible connection state conditions.
    /// </summary>
    public enum ConnectStatus : uint {
        /// <summary>
        /// The 0x01 bit means present and the 0x10 bit means changed, so JustConnected is Connected
        /// with the change bit set.
        /// </summary>
        NotConnected = 0,
        JustRemoved = 0x10,
        Connected = 0x01,
        JustConnected = 0x11
    }
}
