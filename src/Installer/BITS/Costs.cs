namespace LorveDor.Installer.Installer.BITS
{
    /// <summary>
    /// Network costs on which a BITS job may transfer (the BITS_COST_STATE_* flags).
    /// </summary>
    public enum Costs : uint
    {
        /// <summary>
        /// Every cost state (0x01-0x80) and IGNORE_CONGESTION (0x80000000).
        /// </summary>
        TRANSFER_ALWAYS = 0x800000FF,
    }
}
