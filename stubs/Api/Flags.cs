// Stands in for the maker's flash programming library: the flags of its calls.
using System;

namespace CaltaTor.FlashProgrammer.Api
{
    [Flags]
    public enum OpenFlags
    {
        None = 0,
        ExtraParam_Dtr_Reset = 1 << 0,
        ExtraParam_Dtr_Reset_I = 1 << 1,
        ExtraParam_Rts_Reset = 1 << 2,
        ExtraParam_Rts_Reset_I = 1 << 3,
    }

    public enum CloseType
    {
        NormalClose,
        RunUser,
    }

    [Flags]
    public enum ConnectFlags
    {
        None = 0,
        High_Voltage_Mode = 1 << 0,
        Data_Big_Endian = 1 << 1,
        Data_Little_Endian = 1 << 2,
        SVR_Overwrite = 1 << 3,
        SVR_Disable = 1 << 4,
        RL78LPDF = 1 << 5,
        HOTP = 1 << 6,
        RHOTP = 1 << 7,
    }

    [Flags]
    public enum AutoProcedureActions
    {
        None = 0,
        UserCodeFlashErase = 1 << 0,
        UserCodeFlashWrite = 1 << 1,
        UserCodeFlashVerify = 1 << 2,
        FlashOptionsWrite = 1 << 3,
        FlashOptionsVerify = 1 << 4,
        UserCodeFlashChecksumCalculate = 1 << 5,
        UserCodeFlashInputChecksumCheck = 1 << 6,
    }

    [Flags]
    public enum AutoProcedureFlags
    {
        None = 0,
        DisableErase = 1 << 0,
        EmptyAreaInCodeFlashFillToZero = 1 << 1,
        EmptyAreaInDataFlashFillToZero = 1 << 2,
        VerifyByTransfer = 1 << 3,
        DisableIDVerify = 1 << 4,
        UnifyChecksumReferenceDestinations = 1 << 5,
    }

    [Flags]
    public enum FlashFlags
    {
        None = 0,
        EmptyAreaInCodeFlashFillToZero = 1 << 0,
        EmptyAreaInDataFlashFillToZero = 1 << 1,
        ForceWriteEnable = 1 << 2,
    }

    [Flags]
    public enum ReadFlags
    {
        None = 0,
        IgnoreBlankArea = 1 << 0,
    }

    [Flags]
    public enum WriteDeviceOptionFlags
    {
        None = 0,
        CheckOnly = 1 << 0,
    }

    public enum SaveFileFlags
    {
        Append,
        ForceOverwrited,
    }

    [Flags]
    public enum GetDataFlags
    {
        None = 0,
        AsRawData = 1 << 0,
    }

    [Flags]
    public enum FileFlags
    {
        None = 0,
        DataOnly = 1 << 0,
    }
}
