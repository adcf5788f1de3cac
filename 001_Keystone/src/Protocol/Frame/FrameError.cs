namespace Keystone.Protocol.Frame
{
    /// <summary>
    /// What went wrong with an exchange, in more detail than its Status.
    /// </summary>
    public enum FrameError
    {
        None,
        NoAnswer,
        Refused,
        CrcMismatch,
        WrongStartByte,
        WrongAddress,
        TooShort
    }
}
