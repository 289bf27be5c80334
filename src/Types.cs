/*
 * Enumerations for command-line settings. Explicit numbers fix the underlying values, and
 * FillTypes is a flags set.
 */
namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    /* Possible values for the sub command data type */
    public enum FlashOptionCommandLineType
    {
        OptionByte = 0,
        OptionByteEx,
        AccessWindow,
        AccessWindowFlags,
        Protect,
        ID,
        Cfpw,
        Dfpw,
        LockBit,
        Otp,
        Dlm,
        Boundary,
        BoundaryFile,
        BlankKey,
        SecKey,
        NonSecKey,
        RmaKey,
        RmaAckKey,
        AL1Key,
        AL2Key,
        Security,
        ReadProtection,
        ReadProtectionFlags,
        ExtraOption,
        ExtraOptionFlags,
        OemRootKey,
        OemRootKeyFlags,
        OptionLockBit,
        ArcConfig,
        KeyCertificate,
        CodeCertificate,
        EFuse,
    }

    public enum IOModeType
    {
        Auto,
        Manual,
    }

    public enum ComPortReset
    {
        None = 0,
        Reset = 1,
        ResetInvert = 2,
    }

    public enum ViewSizeType
    {
        Size1 = 1,
        Size2 = 2,
        /// <summary>
        /// Each value matches the number in its name, so a cast gives 1, 2 or 4.
        /// </summary>
        Size4 = 4,
    }

    public enum EndiannessType
    {
        Little = 0,
        Big = 1,
    }

    [System.Flags]
    public enum FillTypes
    {
        None = 0,
        Code = 1 << 0,
        Data = 1 << 1,
        /// <summary>
        /// All equals 3, the Code bit 1 plus the Data bit 2.
        /// </summary>
        All = Code | Data,
    }

    public enum BlankCheckModeType
    {
        /// <summary>
        /// None is the zero value, so a property of this type that is never set holds None.
        /// </summary>
        None = 0,
        StopWhenBlank = 1,
        StopWhenNotBlank = 2
    }
}
