namespace Keystone.Utilities.Registers
{
    /// <summary>
    /// Known register ids; ushort, as register ids are on the wire.
    /// </summary>
    public enum RegisterId : ushort
    {
        None = 0
    }
}
