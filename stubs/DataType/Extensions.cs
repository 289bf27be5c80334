// Stands in for the maker's flash programming library: helpers over its data types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaltaTor.FlashProgrammer.DataType
{
    public static class DataTypeExtensions
    {
        public static string DisplayName(this CommType type) => type switch
        {
            CommType.Uart => "COM port",
            CommType.E1 => "E1 emulator",
            CommType.E20 => "E20 emulator",
            CommType.E2 => "E2 emulator",
            CommType.E2L => "E2 emulator Lite",
            CommType.Jlink => "J-Link",
            CommType.Usb => "USB direct",
            _ => type.ToString(),
        };

        public static string DisplayName(this InterfaceType type) => type switch
        {
            InterfaceType.Uart1 => "1 wire UART",
            InterfaceType.Uart2 => "2 wire UART",
            InterfaceType.Cu => "FINE",
            InterfaceType.Csi => "CSI",
            InterfaceType.Usb => "USB",
            InterfaceType.Swd => "SWD",
            _ => "On-chip debugger",
        };

        public static string DisplayName(this OptionDataType type) => type switch
        {
            OptionDataType.OptionByte => "Option bytes",
            OptionDataType.OptionByteEx => "Extended option bytes",
            OptionDataType.AccessWindow => "Access window",
            OptionDataType.AccessWindowFlags => "Access window flags",
            OptionDataType.Protect => "Protection flags",
            OptionDataType.Id1 => "ID code",
            OptionDataType.Cfpw => "Code flash password",
            OptionDataType.Dfpw => "Data flash password",
            OptionDataType.LockBit => "Lock bits",
            OptionDataType.Otp => "OTP",
            OptionDataType.DLM => "DLM state",
            OptionDataType.Boundary => "TrustZone boundary",
            OptionDataType.SecKey => "Secure debug key",
            OptionDataType.NonSecKey => "Non-secure debug key",
            OptionDataType.RmaKey => "RMA key",
            OptionDataType.AL1Key => "Authentication level 1 key",
            OptionDataType.AL2Key => "Authentication level 2 key",
            OptionDataType.ReadProtection => "Read protection",
            OptionDataType.ReadProtectionFlags => "Read protection flags",
            OptionDataType.ExtraOption => "Extra option",
            OptionDataType.ExtraOptionFlags => "Extra option flags",
            OptionDataType.OptionLockBit => "Option lock bits",
            OptionDataType.ArcConfig => "ARC configuration",
            OptionDataType.OemRootKey => "OEM root key",
            OptionDataType.OemRootKeyFlags => "OEM root key flags",
            OptionDataType.KeyCertificate => "Key certificate",
            OptionDataType.CodeCertificate => "Code certificate",
            OptionDataType.EFuse => "eFuse",
            _ => type.ToString(),
        };

        public static string DisplayName(this EventProcessType type) => type switch
        {
            EventProcessType.BlankCheck => "Blank check",
            EventProcessType.Erase => "Erasing",
            EventProcessType.Write => "Writing",
            EventProcessType.Verify => "Verifying",
            EventProcessType.Read => "Reading",
            EventProcessType.Checksum => "Checksum",
            _ => type.ToString(),
        };

        public static byte[] UIntToByte(this uint value, bool bigEndian = false) => new[] { value }.UIntToByte(bigEndian);

        public static byte[] UIntToByte(this IEnumerable<uint> values, bool bigEndian = false)
        {
            return values.SelectMany(value =>
            {
                var bytes = BitConverter.GetBytes(value);
                if (BitConverter.IsLittleEndian == bigEndian)
                {
                    Array.Reverse(bytes);
                }
                return bytes;
            }).ToArray();
        }

        public static IEnumerable<uint> ToUIntList(this AddressRange range) => new[] { range.Start, range.End };

        public static IEnumerable<uint> ToUIntList(this IEnumerable<AddressRange> ranges) => ranges.SelectMany(s => s.ToUIntList());

        /// <summary>Image and secure files carry a whole project and are loaded alone.</summary>
        public static bool IsSingleUseOnlyFileType(this FileType type) => type.IsImageFileType() || type == FileType.Rsu || type == FileType.Rsue;

        public static bool IsImageFileType(this FileType type) => type == FileType.Rpi || type == FileType.Rpe;

        /// <summary>A CRC is computed per range; a 16-bit sum is one sum over all the ranges.</summary>
        public static bool SupportsRangeCheckSum(this SumTypes type) => type == SumTypes.CRC;

        #region Address ranges

        public static IEnumerable<AddressRange> ToAddressRange(this IEnumerable<MemoryAreaInfo> areas) => areas.Select(s => s.Range);

        /// <summary>The parts of the ranges that lie inside the filter; an empty filter keeps everything.</summary>
        public static IEnumerable<AddressRange> FilterAddress(this IEnumerable<AddressRange> ranges, IEnumerable<AddressRange> filter)
        {
            var filters = filter.SortAndMerge().ToArray();
            if (filters.Length == 0)
            {
                return ranges.ToArray();
            }
            return ranges.SelectMany(r => filters
                .Where(f => f.Start <= r.End && r.Start <= f.End)
                .Select(f => new AddressRange(Math.Max(r.Start, f.Start), Math.Min(r.End, f.End))))
                .ToArray();
        }

        /// <summary>The parts of the ranges that lie outside every excluded range.</summary>
        public static IEnumerable<AddressRange> RemoveAddress(this IEnumerable<AddressRange> ranges, IEnumerable<AddressRange> excluded)
        {
            var result = ranges.ToList();
            foreach (var x in excluded)
            {
                result = result.SelectMany(r =>
                {
                    if (x.End < r.Start || r.End < x.Start)
                    {
                        return new[] { r };
                    }
                    var parts = new List<AddressRange>();
                    if (r.Start < x.Start)
                    {
                        parts.Add(new AddressRange(r.Start, x.Start - 1));
                    }
                    if (x.End < r.End)
                    {
                        parts.Add(new AddressRange(x.End + 1, r.End));
                    }
                    return parts.ToArray();
                }).ToList();
            }
            return result;
        }

        /// <summary>Cuts the ranges at the area borders and drops what lies in no area.</summary>
        public static IEnumerable<AddressRange> SplitByArea(this IEnumerable<AddressRange> ranges, MemoryInfo memory)
        {
            return ranges.SortAndMerge().SelectMany(r => memory.Areas.Select(a => a.Range).OrderBy(a => a.Start)
                .Where(a => a.Start <= r.End && r.Start <= a.End)
                .Select(a => new AddressRange(Math.Max(r.Start, a.Start), Math.Min(r.End, a.End))))
                .ToArray();
        }

        /// <summary>Sorts the ranges and joins those that overlap or touch.</summary>
        public static IEnumerable<AddressRange> SortAndMerge(this IEnumerable<AddressRange> ranges)
        {
            var result = new List<AddressRange>();
            foreach (var r in ranges.OrderBy(s => s.Start))
            {
                if (result.Count > 0 && (long)result[^1].End + 1 >= r.Start)
                {
                    result[^1] = new AddressRange(result[^1].Start, Math.Max(result[^1].End, r.End));
                }
                else
                {
                    result.Add(r);
                }
            }
            return result;
        }

        public static IEnumerable<AddressRange> AlignWriteUnit(this IEnumerable<AddressRange> ranges, DeviceInfo device) =>
            Align(ranges, device, s => s.WriteUnit);

        public static IEnumerable<AddressRange> AlignEraseUnit(this IEnumerable<AddressRange> ranges, DeviceInfo device) =>
            Align(ranges, device, s => s.EraseUnit);

        /// <summary>Widens each range to the unit borders of the area it lies in, then merges them.</summary>
        private static IEnumerable<AddressRange> Align(IEnumerable<AddressRange> ranges, DeviceInfo device, Func<MemoryAreaInfo, uint> unit)
        {
            return ranges.SplitByArea(device.Memory).Select(r =>
            {
                var area = device.Memory.Areas.First(a => a.Range.Contains(r.Start));
                var size = unit(area);
                var start = area.Range.Start + (r.Start - area.Range.Start) / size * size;
                var end = area.Range.Start + ((long)r.End - area.Range.Start) / size * size + size - 1;
                return new AddressRange(start, (uint)Math.Min(end, area.Range.End));
            }).SortAndMerge().ToArray();
        }

        #endregion Address ranges
    }
}
