namespace Keystone.Protocol.Dll
{
    /// <summary>
    /// The revision byte carried in an extended address frame.
    /// </summary>
    public enum ExtendedRevision : byte
    {
        Revision1 = 0x01,
        Revision2 = 0x02
    }
}
