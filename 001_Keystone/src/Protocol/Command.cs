/*
 * Gives each command id one byte, so the first application byte of a frame casts straight to a
 * value. Ids are grouped by the classes that send them: general reads and writes from 0x01,
 * production from 0x20, verification from 0x30, adjustment from 0x38 and logger requests from
 * 0x60.
 */
namespace Keystone.Protocol
{
    /// <summary>
    /// The command id (CID) that follows the address in every request and answer.
    /// </summary>
    public enum Command : byte
    {
        /// <summary>
        /// An AplFrame built with the parameterless constructor gets this value, since its Command
        /// is never set.
        /// </summary>
        Unknown = 0x00,
        GetType = 0x01,
        GetSerialNo = 0x02,
        ReadEeprom = 0x03,
        WriteEeprom = 0x04,
        ReadRam = 0x05,
        WriteRam = 0x07,
        Reset = 0x08,
        SetClock = 0x09,
        ReadFlash = 0x0A,
        WriteFlash = 0x0B,
        WriteTestData = 0x0C,
        ReadEepromExtended = 0x0E,
        WriteEepromExtended = 0x0F,
        GetRegister = 0x10,
        PutRegister = 0x11,
        ProductionInit = 0x20,
        AutoIntegrate = 0x21,
        HLCVoltageTest = 0x22,
        AntennaTest = 0x23,
        ClearSWDownloadLogs = 0x30,
        WriteLCDRam = 0x31,
        GetFlowSignalCondition = 0x32,
        ReadAdjustment = 0x38,
        SetAdjustment = 0x39,
        ReadLegalEvent = 0x3A,
        SetLegalEvent = 0x3B,
        GetLogConfiguration = 0x60,
        GetLogIdPastsAbs = 0x61,
        GetLogLastEntryPastAbs = 0x62,
        GetHistogramValues = 0x63,
        GetHistogramLimits = 0x64,
        ClrHistogram = 0x65,
        SetHideLoggers = 0x66
    }
}
