namespace Keystone.Utilities.Registers
{
    public enum RegisterType
    {
        Unknown,
        Decimal,
        DateTime,
        String
    }
}
