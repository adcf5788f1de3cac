namespace Keystone.Protocol
{
    /// <summary>
    /// The outcome of one exchange with a meter; only Ack means the meter answered as asked.
    /// </summary>
    public enum Status
    {
        Ack,
        Nack,
        Timeout,
        CrcError,
        InvalidFrame
    }
}
