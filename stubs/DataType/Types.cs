// Stands in for the maker's flash programming library: its data types, written from the program's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaltaTor.FlashProgrammer.DataType
{
    /// <summary>An inclusive address range.</summary>
    public readonly record struct AddressRange(uint Start, uint End)
    {
        public long Size => (long)End - Start + 1;

        public bool Contains(uint address) => Start <= address && address <= End;

        public override string ToString() => $"0x{Start:X8} - 0x{End:X8}";
    }

    /// <summary>The device families that Devices.xml names; each has its own stand-in device.</summary>
    public sealed class DeviceType
    {
        public static readonly DeviceType Rl78 = new DeviceType("Rl78");
        public static readonly DeviceType Rl78S3 = new DeviceType("Rl78S3");
        public static readonly DeviceType Rx = new DeviceType("Rx");
        public static readonly DeviceType Ra = new DeviceType("Ra");
        public static readonly DeviceType Rh850 = new DeviceType("Rh850");

        private static readonly DeviceType[] All = { Rl78, Rl78S3, Rx, Ra, Rh850 };

        private DeviceType(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static DeviceType FromName(string name) =>
            All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Unknown device type: " + name);

        public override string ToString() => Name;
    }

    public enum CommType
    {
        Uart,
        SerialProgramming = Uart,
        E1,
        E20,
        E2,
        E2L,
        Jlink,
        Usb,
    }

    public enum InterfaceType
    {
        InterfaceOCD,
        Uart1,
        Uart2,
        Cu,
        FINE = Cu,
        Csi,
        Usb,
        Swd,
    }

    public enum FileType
    {
        Hex,
        Srec,
        Rpi,
        Image = Rpi,
        Rpe,
        Rsu,
        Rsue,
    }

    public enum SecurityType
    {
        Id1,
        Cfpw,
        Dfpw,
        IDBlock,
        ChainIDA,
        ChainIDB,
        ChainIDC,
        ChipID,
        SifID,
        DebugFlashID,
        SecKey,
        NonSecKey,
        RmaKey,
        AL1Key,
        AL2Key,
        HOTP,
        RHOTP,
    }

    /// <summary>
    /// Flash option types. The first names are the option types of the command line; the names
    /// after them are the same values under the names of the read-back display.
    /// </summary>
    public enum OptionDataType
    {
        OptionByte,
        OptionByteEx,
        AccessWindow,
        AccessWindowFlags,
        Protect,
        Id1,
        Cfpw,
        Dfpw,
        LockBit,
        Otp,
        DLM,
        Boundary,
        SecKey,
        NonSecKey,
        RmaKey,
        AL1Key,
        AL2Key,
        ReadProtection,
        ReadProtectionFlags,
        ExtraOption,
        ExtraOptionFlags,
        OptionLockBit,
        ArcConfig,
        OemRootKey,
        OemRootKeyFlags,
        KeyCertificate,
        CodeCertificate,
        EFuse,

        Option1 = OptionByte,
        Option3 = OptionByteEx,
        Option4 = LockBit,
        RPE = Otp,
        MmpuBytes = ReadProtection,
        ReadProtectionBytes = ReadProtectionFlags,
        ChipAttribute = ExtraOption,
        Option2 = ExtraOptionFlags,
        Id2 = ArcConfig,
        FunctionSelect = EFuse,
        UniqueSecuretyId = Boundary,
        LifecycleStateHot = Cfpw,
        LifecycleStateApp = Dfpw,
        EncryptionKey = SecKey,
        Mac = NonSecKey,
        EnMac = RmaKey,
        FirstBytes_LastNBytes = AL1Key,
        VbbyMirror = AL2Key,
        SecureMemoryPointerLow = OptionLockBit,
        SecureMemoryPointerHigh = OemRootKey,
        VbbyMapMirror = OemRootKeyFlags,
        PrIFbS = AccessWindowFlags,
        PrERMbS = KeyCertificate,
        PrDTbS = CodeCertificate,
    }

    /// <summary>Lifecycle (DLM) states, one bit each; a device moves only to a later bit.</summary>
    [Flags]
    public enum DlmStateType : uint
    {
        IllegalResetState = 0,
        BLANK = 1u << 0,
        CM = 1u << 1,
        CM_SSD = 1u << 2,
        CM_NSECSD = 1u << 3,
        DPL = 1u << 4,
        LCK_DBG = 1u << 5,
        LCK_BOOT = 1u << 6,
        RMA_REQ = 1u << 7,
        RMA_ACK = 1u << 8,
        OEM_PL0 = 1u << 9,
        OEM_PL1 = 1u << 10,
        OEM_PL2 = 1u << 11,
        UserC = 1u << 12,
        Normal = CM,
        Secure = CM_SSD,
    }

    /// <summary>How the device enters its programming mode; Manual sets the tool's user IO pins.</summary>
    public enum ModeEntryType
    {
        Default,
        Manual,
        P32p33 = Manual,
    }

    public enum PortLevel
    {
        X,
        L,
        H,
        Z,
    }

    public sealed class Port
    {
        public Port(PortLevel level)
        {
            Level = level;
        }

        public PortLevel Level { get; }
    }

    /// <summary>The six mode pins of the tool's user IO.</summary>
    public sealed class UserPort
    {
        public UserPort(PortLevel io0, PortLevel io1, PortLevel io2, PortLevel io3, PortLevel io4, PortLevel io5)
        {
            IO0 = new Port(io0);
            IO1 = new Port(io1);
            IO2 = new Port(io2);
            IO3 = new Port(io3);
            IO4 = new Port(io4);
            IO5 = new Port(io5);
        }

        public Port IO0 { get; set; }
        public Port IO1 { get; set; }
        public Port IO2 { get; set; }
        public Port IO3 { get; set; }
        public Port IO4 { get; set; }
        public Port IO5 { get; set; }

        public override string ToString() => string.Join(",", new[] { IO0, IO1, IO2, IO3, IO4, IO5 }.Select(s => s.Level));
    }

    public enum AreaType
    {
        All,
        CodeFlash,
        DataFlash,
        UserOption,
    }

    public enum SumTypes
    {
        CRC,
        ADD16,
    }

    public enum EventProcessType
    {
        BlankCheck,
        Erase,
        Write,
        Verify,
        Read,
        Checksum,
    }

    [Flags]
    public enum AccessWindowFlags : uint
    {
        None = 0,
        AwPFlag = 1u << 0,
        AwMFlag = 1u << 1,
    }

    [Flags]
    public enum ProtectFlags : uint
    {
        None = 0,
        Id = 1u << 0,
        E = 1u << 1,
        P = 1u << 2,
        R = 1u << 3,
        B = 1u << 4,
        Timeout = 1u << 5,
        Ce = 1u << 6,
        Con = 1u << 7,
        IcuS = 1u << 8,
        Lockbit = 1u << 9,
        AL1 = 1u << 10,
        AL2 = 1u << 11,
    }

    [Flags]
    public enum ReadProtectionFlags : uint
    {
        None = 0,
        RpPFlag = 1u << 0,
    }

    [Flags]
    public enum ExtraOptionFlags : uint
    {
        None = 0,
        ExPFlags = 1u << 0,
    }

    [Flags]
    public enum OemRootKeyFlags : uint
    {
        None = 0,
        OemRootKeyPFlag = 1u << 0,
    }

    /// <summary>One area of the device's memory map.</summary>
    public sealed class MemoryAreaInfo
    {
        public MemoryAreaInfo(AreaType type, string name, AddressRange range, uint writeUnit, uint eraseUnit)
        {
            Type = type;
            Name = name;
            Range = range;
            WriteUnit = writeUnit;
            EraseUnit = eraseUnit;
        }

        public AreaType Type { get; }
        public string Name { get; }
        public AddressRange Range { get; }
        public uint WriteUnit { get; }
        public uint EraseUnit { get; }
        public bool SupportsWrite => true;
        public bool SupportsBlankCheck => true;
    }

    /// <summary>The device's memory map.</summary>
    public sealed class MemoryInfo
    {
        public MemoryInfo(IEnumerable<MemoryAreaInfo> areas)
        {
            Areas = areas.ToArray();
        }

        public IReadOnlyList<MemoryAreaInfo> Areas { get; }

        /// <summary>The types of the areas that any of the ranges touches, in map order.</summary>
        public IEnumerable<AreaType> GetAreaTypes(IEnumerable<AddressRange> ranges) =>
            Areas.Where(a => ranges.Any(r => r.Start <= a.Range.End && a.Range.Start <= r.End)).Select(a => a.Type).Distinct();
    }

    /// <summary>What the connected device is and supports.</summary>
    public sealed class DeviceInfo
    {
        public string DeviceName { get; init; } = "";
        public MemoryInfo Memory { get; init; } = new MemoryInfo(Array.Empty<MemoryAreaInfo>());
        public IEnumerable<OptionDataType> SupportedFlashOptions { get; init; } = Array.Empty<OptionDataType>();
        public SumTypes DefaultChecksumType { get; init; }
        public IEnumerable<SumTypes> SupportsChecksumTypes { get; init; } = Array.Empty<SumTypes>();
        public bool HasTrustZone { get; init; }
        public bool HasTrustZoneType1 { get; init; }
        public bool SupportsReadCommand { get; init; }
        public bool SupportsBlankCheck { get; init; }
        public bool SupportsRangeBlankCheck { get; init; }
        public bool HasChecksum => SupportsChecksumTypes.Any();
        public bool HasFlashOption => SupportedFlashOptions.Any();
        public bool SupportsUserKey { get; init; }
        public bool HasSwasRecover { get; init; }
    }
}
