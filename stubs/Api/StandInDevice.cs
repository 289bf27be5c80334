// Stands in for the maker's flash programming library: the stand-in device models and their stored contents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using CaltaTor.FlashProgrammer.DataType;

namespace CaltaTor.FlashProgrammer.Api
{
    /// <summary>What a stand-in device is: what it reports as DeviceInfo, and its code, clock and speeds.</summary>
    internal sealed class DeviceModel
    {
        public DeviceInfo Info { get; init; } = new DeviceInfo();
        public string DeviceCode { get; init; } = "";
        public string BootFirmware { get; init; } = "";
        public bool ClockSetupRequired { get; init; }
        public bool HasRangeInputClock { get; init; }
        public int MinInputClock { get; init; }
        public int MaxInputClock { get; init; }
        public int[] Speeds { get; init; } = Array.Empty<int>();
        public int DefaultBaudrate { get; init; }
        public bool BaudrateSetupRequired { get; init; } = true;
        /// <summary>The speed of the first contact; 0 when the device has none.</summary>
        public int DefaultInitialBaudrate { get; init; }

        public IReadOnlyList<MemoryAreaInfo> Areas => Info.Memory.Areas;

        public static DeviceModel Get(DeviceType type)
        {
            if (type == DeviceType.Rl78)
            {
                return Rl78("EX78 stand-in", "EX78-0100", OptionDataType.OptionByte, OptionDataType.Id1, OptionDataType.Protect);
            }
            if (type == DeviceType.Rl78S3)
            {
                return Rl78("EX78S3 stand-in", "EX78-0300", OptionDataType.OptionByte, OptionDataType.Id1);
            }
            if (type == DeviceType.Rx)
            {
                return new DeviceModel
                {
                    Info = new DeviceInfo
                    {
                        DeviceName = "EXRX stand-in",
                        Memory = Memory(
                            new MemoryAreaInfo(AreaType.CodeFlash, "Code Flash", new AddressRange(0xFFFC0000, 0xFFFFFFFF), 0x80, 0x2000),
                            new MemoryAreaInfo(AreaType.DataFlash, "Data Flash", new AddressRange(0x00100000, 0x00107FFF), 4, 0x400)),
                        SupportedFlashOptions = new[]
                        {
                            OptionDataType.OptionByte, OptionDataType.OptionByteEx, OptionDataType.Id1,
                            OptionDataType.Protect, OptionDataType.LockBit, OptionDataType.Otp,
                        },
                        SupportsChecksumTypes = new[] { SumTypes.CRC, SumTypes.ADD16 },
                        DefaultChecksumType = SumTypes.CRC,
                        SupportsReadCommand = true,
                        SupportsBlankCheck = true,
                        SupportsRangeBlankCheck = true,
                    },
                    DeviceCode = "EXRX-0200",
                    BootFirmware = "2.10",
                    ClockSetupRequired = true,
                    HasRangeInputClock = true,
                    MinInputClock = 8000000,
                    MaxInputClock = 20000000,
                    Speeds = new[] { 115200, 500000, 1000000, 1500000, 2000000 },
                    DefaultBaudrate = 115200,
                };
            }
            if (type == DeviceType.Ra)
            {
                return new DeviceModel
                {
                    Info = new DeviceInfo
                    {
                        DeviceName = "EXRA stand-in",
                        Memory = Memory(
                            new MemoryAreaInfo(AreaType.CodeFlash, "Code Flash", new AddressRange(0x00000000, 0x0003FFFF), 0x80, 0x2000),
                            new MemoryAreaInfo(AreaType.DataFlash, "Data Flash", new AddressRange(0x08000000, 0x08001FFF), 4, 0x40)),
                        SupportedFlashOptions = new[]
                        {
                            OptionDataType.AccessWindow, OptionDataType.AccessWindowFlags, OptionDataType.Protect, OptionDataType.Id1,
                            OptionDataType.DLM, OptionDataType.Boundary, OptionDataType.SecKey, OptionDataType.NonSecKey,
                            OptionDataType.RmaKey, OptionDataType.AL1Key, OptionDataType.AL2Key, OptionDataType.ReadProtection,
                            OptionDataType.ReadProtectionFlags, OptionDataType.ExtraOption, OptionDataType.ExtraOptionFlags,
                            OptionDataType.OptionLockBit, OptionDataType.ArcConfig, OptionDataType.OemRootKey,
                            OptionDataType.OemRootKeyFlags, OptionDataType.KeyCertificate, OptionDataType.CodeCertificate,
                            OptionDataType.EFuse,
                        },
                        SupportsChecksumTypes = new[] { SumTypes.CRC },
                        DefaultChecksumType = SumTypes.CRC,
                        HasTrustZone = true,
                        SupportsReadCommand = true,
                        SupportsBlankCheck = true,
                        SupportsRangeBlankCheck = true,
                        SupportsUserKey = true,
                    },
                    DeviceCode = "EXRA-0400",
                    BootFirmware = "1.20",
                    Speeds = new[] { 115200, 1000000, 4000000 },
                    DefaultBaudrate = 1000000,
                };
            }
            if (type == DeviceType.Rh850)
            {
                return new DeviceModel
                {
                    Info = new DeviceInfo
                    {
                        DeviceName = "EXRH stand-in",
                        Memory = Memory(
                            new MemoryAreaInfo(AreaType.CodeFlash, "Code Flash", new AddressRange(0x00000000, 0x0003FFFF), 0x100, 0x2000),
                            new MemoryAreaInfo(AreaType.DataFlash, "Data Flash", new AddressRange(0xFF200000, 0xFF207FFF), 4, 0x40)),
                        SupportedFlashOptions = new[]
                        {
                            OptionDataType.OptionByte, OptionDataType.OptionByteEx, OptionDataType.Id1, OptionDataType.Cfpw,
                            OptionDataType.Dfpw, OptionDataType.Protect, OptionDataType.LockBit, OptionDataType.Otp,
                        },
                        SupportsChecksumTypes = new[] { SumTypes.CRC, SumTypes.ADD16 },
                        DefaultChecksumType = SumTypes.CRC,
                        SupportsReadCommand = true,
                        SupportsBlankCheck = true,
                        SupportsRangeBlankCheck = true,
                        HasSwasRecover = true,
                    },
                    DeviceCode = "EXRH-0500",
                    BootFirmware = "1.05",
                    ClockSetupRequired = true,
                    MinInputClock = 16000000,
                    MaxInputClock = 16000000,
                    Speeds = new[] { 1000000, 2000000, 4000000 },
                    DefaultBaudrate = 1000000,
                };
            }
            throw new RfpException(ApiErrorCode.NotSupported, "Device type not supported: " + type.Name);
        }

        private static DeviceModel Rl78(string name, string code, params OptionDataType[] options) => new DeviceModel
        {
            Info = new DeviceInfo
            {
                DeviceName = name,
                Memory = Memory(
                    new MemoryAreaInfo(AreaType.CodeFlash, "Code Flash", new AddressRange(0x00000000, 0x0000FFFF), 4, 0x400),
                    new MemoryAreaInfo(AreaType.DataFlash, "Data Flash", new AddressRange(0x000F1000, 0x000F1FFF), 1, 0x100)),
                SupportedFlashOptions = options,
                SupportsChecksumTypes = new[] { SumTypes.ADD16 },
                DefaultChecksumType = SumTypes.ADD16,
                SupportsReadCommand = true,
                SupportsBlankCheck = true,
            },
            DeviceCode = code,
            BootFirmware = "3.02",
            Speeds = new[] { 115200, 250000, 500000, 1000000 },
            DefaultBaudrate = 115200,
            DefaultInitialBaudrate = 115200,
        };

        private static MemoryInfo Memory(params MemoryAreaInfo[] areas) => new MemoryInfo(areas);
    }

    /// <summary>
    /// The contents of a stand-in device: its flash memory, flash options and DLM state, kept in
    /// "&lt;device type&gt;.json" in the folder named by ELMEREX_DEVICE_DIR (or a temp folder).
    /// </summary>
    internal sealed class StandInDevice
    {
        private const string FolderVariable = "ELMEREX_DEVICE_DIR";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        private readonly DeviceModel model;
        private readonly byte[][] memory;

        private StandInDevice(DeviceModel model, string fileName)
        {
            this.model = model;
            FileName = fileName;
            memory = model.Areas.Select(s => Enumerable.Repeat((byte)0xFF, (int)s.Range.Size).ToArray()).ToArray();
        }

        public string FileName { get; }
        public Dictionary<OptionDataType, byte[]> Options { get; } = new Dictionary<OptionDataType, byte[]>();
        public DlmStateType DlmState { get; set; } = DlmStateType.CM;

        /// <summary>Loads the device's file; a device with no file yet is blank.</summary>
        public static StandInDevice Load(DeviceType type, DeviceModel model)
        {
            var folder = Environment.GetEnvironmentVariable(FolderVariable);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "elmerex-device");
            }
            var device = new StandInDevice(model, Path.Combine(folder, type.Name + ".json"));
            if (!File.Exists(device.FileName))
            {
                return device;
            }
            try
            {
                var stored = JsonSerializer.Deserialize<StoredDevice>(File.ReadAllText(device.FileName)) ?? new StoredDevice();
                device.DlmState = Enum.Parse<DlmStateType>(stored.DlmState, true);
                foreach (var option in stored.Options)
                {
                    device.Options[Enum.Parse<OptionDataType>(option.Key, true)] = Convert.FromHexString(option.Value);
                }
                foreach (var segment in stored.Memory)
                {
                    var start = Convert.ToUInt32(segment.Start, 16);
                    var data = Convert.FromHexString(segment.Data);
                    for (long i = 0; i < data.Length; i++)
                    {
                        if (device.TryLocate((uint)(start + i), out var area, out var offset))
                        {
                            device.memory[area][offset] = data[i];
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                throw new RfpException(ApiErrorCode.FileError, $"Cannot read the device file {device.FileName}: {ex.Message}");
            }
            return device;
        }

        /// <summary>Writes the device's contents to its file; memory is kept as runs of non-blank erase blocks.</summary>
        public void Save()
        {
            var stored = new StoredDevice
            {
                DlmState = CanonicalName(DlmState),
                Options = Options.OrderBy(s => s.Key).ToDictionary(s => CanonicalName(s.Key), s => Convert.ToHexString(s.Value)),
            };
            for (var i = 0; i < model.Areas.Count; i++)
            {
                var area = model.Areas[i];
                var bytes = memory[i];
                var unit = (int)area.EraseUnit;
                var runStart = -1;
                for (var block = 0; block <= bytes.Length; block += unit)
                {
                    var blank = block == bytes.Length || bytes.AsSpan(block, Math.Min(unit, bytes.Length - block)).IndexOfAnyExcept((byte)0xFF) < 0;
                    if (!blank && runStart < 0)
                    {
                        runStart = block;
                    }
                    else if (blank && runStart >= 0)
                    {
                        stored.Memory.Add(new StoredSegment
                        {
                            Start = $"0x{area.Range.Start + (uint)runStart:X8}",
                            Data = Convert.ToHexString(bytes, runStart, block - runStart),
                        });
                        runStart = -1;
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
            File.WriteAllText(FileName, JsonSerializer.Serialize(stored, JsonOptions));
        }

        /// <summary>The bytes of a range that lies inside one memory area.</summary>
        public byte[] Read(AddressRange range)
        {
            var (area, offset) = Locate(range);
            return memory[area].AsSpan(offset, (int)range.Size).ToArray();
        }

        /// <summary>Programs the bytes; flash cells only go from 1 to 0.</summary>
        public void Program(uint address, byte[] data)
        {
            var (area, offset) = Locate(new AddressRange(address, (uint)(address + data.Length - 1)));
            for (var i = 0; i < data.Length; i++)
            {
                memory[area][offset + i] &= data[i];
            }
        }

        public void Erase(AddressRange range)
        {
            var (area, offset) = Locate(range);
            memory[area].AsSpan(offset, (int)range.Size).Fill(0xFF);
        }

        /// <summary>The name an enum value was first declared with (the enums have alias names).</summary>
        public static string CanonicalName<T>(T value)
            where T : struct, Enum
        {
            return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(s => EqualityComparer<T>.Default.Equals((T)s.GetValue(null)!, value))?.Name ?? value.ToString();
        }

        private (int Area, int Offset) Locate(AddressRange range)
        {
            if (!TryLocate(range.Start, out var area, out var offset) || !model.Areas[area].Range.Contains(range.End))
            {
                throw new RfpException(ApiErrorCode.InvalidAddress, $"Address outside the device memory: {range}");
            }
            return (area, offset);
        }

        private bool TryLocate(uint address, out int area, out int offset)
        {
            for (area = 0; area < model.Areas.Count; area++)
            {
                if (model.Areas[area].Range.Contains(address))
                {
                    offset = (int)(address - model.Areas[area].Range.Start);
                    return true;
                }
            }
            offset = 0;
            return false;
        }

        private sealed class StoredDevice
        {
            public string DlmState { get; set; } = "CM";
            public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>();
            public List<StoredSegment> Memory { get; set; } = new List<StoredSegment>();
        }

        private sealed class StoredSegment
        {
            public string Start { get; set; } = "";
            public string Data { get; set; } = "";
        }
    }
}
