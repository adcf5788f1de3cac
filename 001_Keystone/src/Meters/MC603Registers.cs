namespace Keystone.Meters
{
    /// <summary>
    /// Register ids specific to the MC603.
    /// </summary>
    public static class MC603Registers
    {
        /// <summary>
        /// The target day of the monthly billing period.
        /// </summary>
        public const ushort TargetDate1Monthly = 1024;
    }
}
