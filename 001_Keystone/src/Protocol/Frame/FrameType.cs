namespace Keystone.Protocol.Frame
{
    public enum FrameType
    {
        Sync,
        Async
    }
}
