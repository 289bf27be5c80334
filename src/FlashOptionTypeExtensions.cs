/*
 * Translates each -flashoption kind accepted on the command line into the library's
 * OptionDataType, so that option values parsed from the arguments can be handed to the library
 * under its own type. The mapping matches names one to one with two exceptions: ID becomes Id1,
 * and both Boundary and BoundaryFile become Boundary.
 */
using CaltaTor.FlashProgrammer.DataType;
using System;

namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    /// <summary>
    /// The switch has no fallback arm except the throw. A FlashOptionCommandLineType member without
    /// an arm, including one added later or an integer cast to the enum, raises
    /// ArgumentOutOfRangeException naming the type parameter and carrying the value. Boundary and
    /// BoundaryFile give the same result. Code that needs to know whether a boundary file was named
    /// has to check the command-line type itself, before converting.
    /// </summary>
    internal static class FlashOptionTypeExtensions
    {
        /// <summary>
        /// The library's option type of a -flashoption type.
        /// </summary>
        public static OptionDataType ConvertToOptionType(this FlashOptionCommandLineType type) => type switch
        {
            FlashOptionCommandLineType.OptionByte => OptionDataType.OptionByte,
            FlashOptionCommandLineType.OptionByteEx => OptionDataType.OptionByteEx,
            FlashOptionCommandLineType.AccessWindow => OptionDataType.AccessWindow,
            FlashOptionCommandLineType.AccessWindowFlags => OptionDataType.AccessWindowFlags,
            FlashOptionCommandLineType.Protect => OptionDataType.Protect,
            FlashOptionCommandLineType.ID => OptionDataType.Id1,
            FlashOptionCommandLineType.Cfpw => OptionDataType.Cfpw,
            FlashOptionCommandLineType.Dfpw => OptionDataType.Dfpw,
            FlashOptionCommandLineType.LockBit => OptionDataType.LockBit,
            FlashOptionCommandLineType.Otp => OptionDataType.Otp,
            FlashOptionCommandLineType.Dlm => OptionDataType.DLM,
            FlashOptionCommandLineType.Boundary => OptionDataType.Boundary,
            FlashOptionCommandLineType.BoundaryFile => OptionDataType.Boundary,
            FlashOptionCommandLineType.SecKey => OptionDataType.SecKey,
            FlashOptionCommandLineType.NonSecKey => OptionDataType.NonSecKey,
            FlashOptionCommandLineType.RmaKey => OptionDataType.RmaKey,
            FlashOptionCommandLineType.AL1Key => OptionDataType.AL1Key,
            FlashOptionCommandLineType.AL2Key => OptionDataType.AL2Key,
            FlashOptionCommandLineType.ReadProtection => OptionDataType.ReadProtection,
            FlashOptionCommandLineType.ReadProtectionFlags => OptionDataType.ReadProtectionFlags,
            FlashOptionCommandLineType.ExtraOption => OptionDataType.ExtraOption,
            FlashOptionCommandLineType.ExtraOptionFlags => OptionDataType.ExtraOptionFlags,
            FlashOptionCommandLineType.OemRootKey => OptionDataType.OemRootKey,
            FlashOptionCommandLineType.OemRootKeyFlags => OptionDataType.OemRootKeyFlags,
            FlashOptionCommandLineType.OptionLockBit => OptionDataType.OptionLockBit,
            FlashOptionCommandLineType.ArcConfig => OptionDataType.ArcConfig,
            FlashOptionCommandLineType.KeyCertificate => OptionDataType.KeyCertificate,
            FlashOptionCommandLineType.CodeCertificate => OptionDataType.CodeCertificate,
            FlashOptionCommandLineType.EFuse => OptionDataType.EFuse,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };
    }
}
