// Stands in for the maker's flash programming library: the buffer of user data and options.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CaltaTor.FlashProgrammer.DataType;

namespace CaltaTor.FlashProgrammer.Api
{
    /// <summary>
    /// User data, sparse bytes at 32-bit addresses kept in 4 KB pages, plus the flash options.
    /// Image and secure package files use a plain text format of this stand-in:
    /// a "#ELMEREX-IMAGE" or "#ELMEREX-SECURE-PACKAGE" line, an optional "#PASSWORD sha256-hex" line,
    /// "D address data" lines and "O option-name data" lines, all numbers in hexadecimal.
    /// </summary>
    public sealed class HexBuffer : IDisposable
    {
        private const int PageSize = 0x1000;
        private const string ImageHeader = "#ELMEREX-IMAGE";
        private const string SecurePackageHeader = "#ELMEREX-SECURE-PACKAGE";
        private const string PasswordTag = "#PASSWORD";

        private sealed class Page
        {
            public readonly byte[] Data = new byte[PageSize];
            public readonly bool[] Used = new bool[PageSize];
        }

        private readonly SortedDictionary<uint, Page> pages = new SortedDictionary<uint, Page>();
        private readonly SortedDictionary<OptionDataType, byte[]> options = new SortedDictionary<OptionDataType, byte[]>();
        private AddressRange[]? dataRanges;
        private string? password;
        private (byte[] Key, byte[] Mac)? secureLoaderPassword;

        public bool IsImageFileLoaded { get; private set; }
        public bool IsSecureFileLoaded { get; private set; }

        public void LoadFile(string fileName, uint offset, FileFlags fileFlags)
        {
            var type = RfpFile.GetFileType(fileName);
            var lines = ReadLines(fileName);
            switch (type)
            {
                case FileType.Hex:
                    LoadIntelHex(fileName, lines, offset);
                    break;
                case FileType.Srec:
                    LoadSrec(fileName, lines, offset);
                    break;
                default:
                    LoadImage(fileName, lines, offset, type == FileType.Rsu || type == FileType.Rsue);
                    break;
            }
        }

        public void LoadBinary(string fileName, uint address, FileFlags fileFlags)
        {
            CheckFileExists(fileName);
            Write(address, File.ReadAllBytes(fileName));
        }

        public void SaveFile(string fileName, FileType fileType, SaveFileFlags flags)
        {
            var lines = fileType switch
            {
                FileType.Hex => SaveIntelHex(),
                FileType.Srec => SaveSrec(Path.GetFileName(fileName)),
                FileType.Rpi => SaveImage(),
                _ => throw new RfpException(ApiErrorCode.InvalidParameter, "Unsupported file type: " + fileType),
            };
            try
            {
                if (flags == SaveFileFlags.Append)
                {
                    File.AppendAllLines(fileName, lines);
                }
                else
                {
                    File.WriteAllLines(fileName, lines);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new RfpException(ApiErrorCode.FileError, $"Cannot write file: {fileName} ({e.Message})");
            }
        }

        public void SaveBinary(string fileName, uint address, int size)
        {
            var data = Read(address, size, GetDataFlags.None);
            try
            {
                File.WriteAllBytes(fileName, data);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new RfpException(ApiErrorCode.FileError, $"Cannot write file: {fileName} ({e.Message})");
            }
        }

        /// <summary>The bytes from address on; 0xFF where no data is held.</summary>
        public byte[] Read(uint address, int size, GetDataFlags flags)
        {
            CheckRange(address, size);
            var result = new byte[size];
            var done = 0;
            while (done < size)
            {
                var current = (uint)(address + done);
                var index = (int)(current % PageSize);
                var count = Math.Min(PageSize - index, size - done);
                if (pages.TryGetValue(current / PageSize, out var page))
                {
                    for (var i = 0; i < count; i++)
                    {
                        result[done + i] = page.Used[index + i] ? page.Data[index + i] : (byte)0xFF;
                    }
                }
                else
                {
                    result.AsSpan(done, count).Fill(0xFF);
                }
                done += count;
            }
            return result;
        }

        public void Write(uint address, byte[] data)
        {
            CheckRange(address, data.Length);
            var done = 0;
            while (done < data.Length)
            {
                var current = (uint)(address + done);
                var index = (int)(current % PageSize);
                var count = Math.Min(PageSize - index, data.Length - done);
                if (!pages.TryGetValue(current / PageSize, out var page))
                {
                    page = new Page();
                    pages.Add(current / PageSize, page);
                }
                Array.Copy(data, done, page.Data, index, count);
                page.Used.AsSpan(index, count).Fill(true);
                done += count;
            }
            dataRanges = null;
        }

        public uint ReadUInt(uint address, bool bigEndian)
        {
            var bytes = Read(address, 4, GetDataFlags.None);
            return bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        }

        public void WriteUInt(uint address, uint value, bool bigEndian) => Write(address, value.UIntToByte(bigEndian));

        public void SetOption(OptionDataType type, byte[] data)
        {
            options[type] = data.ToArray();
        }

        public bool HasOption(OptionDataType type) => options.ContainsKey(type);

        /// <summary>A copy of the option's bytes; false and an empty array when it is not held.</summary>
        public bool GetOption(OptionDataType type, out byte[] data)
        {
            if (options.TryGetValue(type, out var value))
            {
                data = value.ToArray();
                return true;
            }
            data = Array.Empty<byte>();
            return false;
        }

        /// <summary>A key file: the key as hexadecimal digits, white space ignored, "0x" optional.</summary>
        public void LoadKey(string fileName, OptionDataType type) => SetOption(type, ReadKeyFile(fileName));

        public void LoadUserKey(string fileName, uint address) => Write(address, ReadKeyFile(fileName));

        public void SetPassword(string password)
        {
            this.password = password;
        }

        public void SetSecureLoaderPassword(int size, byte[] keyPassword, byte[] macPassword)
        {
            if (keyPassword.Length != size || macPassword.Length != size)
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, $"The secure loader passwords must be {size} bytes each");
            }
            secureLoaderPassword = (keyPassword.ToArray(), macPassword.ToArray());
        }

        /// <summary>The sorted, merged ranges that hold data.</summary>
        internal IEnumerable<AddressRange> DataRanges => dataRanges ??= ComputeDataRanges();

        internal IReadOnlyDictionary<OptionDataType, byte[]> Options => options;

        internal (byte[] Key, byte[] Mac)? SecureLoaderPassword => secureLoaderPassword;

        public void Dispose()
        {
            pages.Clear();
            options.Clear();
            dataRanges = null;
            password = null;
            secureLoaderPassword = null;
            IsImageFileLoaded = false;
            IsSecureFileLoaded = false;
        }

        private AddressRange[] ComputeDataRanges()
        {
            var result = new List<AddressRange>();
            long start = -1;
            long end = -1;
            foreach (var (number, page) in pages)
            {
                for (var i = 0; i < PageSize; i++)
                {
                    if (!page.Used[i])
                    {
                        continue;
                    }
                    var address = (long)number * PageSize + i;
                    if (start >= 0 && address == end + 1)
                    {
                        end = address;
                        continue;
                    }
                    if (start >= 0)
                    {
                        result.Add(new AddressRange((uint)start, (uint)end));
                    }
                    start = end = address;
                }
            }
            if (start >= 0)
            {
                result.Add(new AddressRange((uint)start, (uint)end));
            }
            return result.ToArray();
        }

        private static void CheckRange(uint address, int size)
        {
            if (size < 0 || (long)address + size > 0x1_0000_0000L)
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, $"Invalid address range: 0x{address:X8}, size {size}");
            }
        }

        private static void CheckFileExists(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new RfpException(ApiErrorCode.FileError, "File not found: " + fileName);
            }
        }

        private static string[] ReadLines(string fileName)
        {
            CheckFileExists(fileName);
            try
            {
                return File.ReadAllLines(fileName);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new RfpException(ApiErrorCode.FileError, $"Cannot read file: {fileName} ({e.Message})");
            }
        }

        private static RfpException InvalidRecord(string fileName, int lineIndex) =>
            new RfpException(ApiErrorCode.FileError, $"{fileName}({lineIndex + 1}): invalid record");

        private static byte[]? ParseHex(string text)
        {
            try
            {
                return Convert.FromHexString(text);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static byte[] ReadKeyFile(string fileName)
        {
            var text = string.Concat(ReadLines(fileName).SelectMany(s => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .Select(s => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : s));
            var key = text.Length > 0 ? ParseHex(text) : null;
            return key ?? throw new RfpException(ApiErrorCode.FileError, "Invalid key file: " + fileName);
        }

        private static string HashPassword(string password) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

        #region Intel HEX

        private void LoadIntelHex(string fileName, string[] lines, uint offset)
        {
            uint baseAddress = 0;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                var record = line[0] == ':' ? ParseHex(line.Substring(1)) : null;
                if (record == null || record.Length < 5 || record[0] != record.Length - 5 || record.Sum(s => s) % 256 != 0)
                {
                    throw InvalidRecord(fileName, i);
                }
                var address = (uint)(record[1] << 8 | record[2]);
                var data = record.AsSpan(4, record[0]).ToArray();
                switch (record[3])
                {
                    case 0x00:
                        Write(LoadAddress(fileName, i, baseAddress + address, offset, data.Length), data);
                        break;
                    case 0x01:
                        return;
                    case 0x02 when data.Length == 2:
                        baseAddress = (uint)(data[0] << 8 | data[1]) << 4;
                        break;
                    case 0x04 when data.Length == 2:
                        baseAddress = (uint)(data[0] << 8 | data[1]) << 16;
                        break;
                    case 0x03 when data.Length == 4:
                    case 0x05 when data.Length == 4:
                        break;
                    default:
                        throw InvalidRecord(fileName, i);
                }
            }
        }

        /// <summary>The address plus the offset; a record that would run past 0xFFFFFFFF is invalid.</summary>
        private static uint LoadAddress(string fileName, int lineIndex, long address, uint offset, int size)
        {
            var result = address + offset;
            if (result + size > 0x1_0000_0000L)
            {
                throw InvalidRecord(fileName, lineIndex);
            }
            return (uint)result;
        }

        private static string HexRecord(byte type, uint address, ReadOnlySpan<byte> data)
        {
            var record = new byte[data.Length + 5];
            record[0] = (byte)data.Length;
            record[1] = (byte)(address >> 8);
            record[2] = (byte)address;
            record[3] = type;
            data.CopyTo(record.AsSpan(4));
            record[^1] = (byte)-record.Sum(s => s);
            return ":" + Convert.ToHexString(record);
        }

        private List<string> SaveIntelHex()
        {
            var lines = new List<string>();
            uint upper = 0;
            foreach (var (address, data) in Records(16))
            {
                if (address >> 16 != upper)
                {
                    upper = address >> 16;
                    lines.Add(HexRecord(0x04, 0, new[] { (byte)(upper >> 8), (byte)upper }));
                }
                lines.Add(HexRecord(0x00, address, data));
            }
            lines.Add(HexRecord(0x01, 0, Array.Empty<byte>()));
            return lines;
        }

        /// <summary>
        /// The held data as records of at most recordSize bytes, cut at recordSize-aligned addresses
        /// (so never across a 64 KB border); contiguous data gives consecutive records.
        /// </summary>
        private IEnumerable<(uint Address, byte[] Data)> Records(int recordSize)
        {
            foreach (var range in DataRanges)
            {
                var address = (long)range.Start;
                while (address <= range.End)
                {
                    var end = Math.Min(range.End, (address / recordSize + 1) * recordSize - 1);
                    yield return ((uint)address, Read((uint)address, (int)(end - address + 1), GetDataFlags.None));
                    address = end + 1;
                }
            }
        }

        #endregion Intel HEX

        #region Motorola S-record

        private void LoadSrec(string fileName, string[] lines, uint offset)
        {
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                var type = line.Length >= 2 && line[0] == 'S' ? line[1] - '0' : -1;
                var addressSize = type switch
                {
                    0 or 1 or 5 or 9 => 2,
                    2 or 6 or 8 => 3,
                    3 or 7 => 4,
                    _ => 0,
                };
                var record = addressSize > 0 ? ParseHex(line.Substring(2)) : null;
                if (record == null || record.Length < addressSize + 2 || record[0] != record.Length - 1 || record.Sum(s => s) % 256 != 0xFF)
                {
                    throw InvalidRecord(fileName, i);
                }
                if (type >= 7)
                {
                    return;
                }
                if (type >= 1 && type <= 3)
                {
                    uint address = 0;
                    for (var n = 1; n <= addressSize; n++)
                    {
                        address = address << 8 | record[n];
                    }
                    var data = record.AsSpan(1 + addressSize, record.Length - addressSize - 2).ToArray();
                    Write(LoadAddress(fileName, i, address, offset, data.Length), data);
                }
            }
        }

        private static string SrecRecord(int type, int addressSize, uint address, ReadOnlySpan<byte> data)
        {
            var record = new byte[data.Length + addressSize + 2];
            record[0] = (byte)(record.Length - 1);
            for (var n = 0; n < addressSize; n++)
            {
                record[addressSize - n] = (byte)(address >> (8 * n));
            }
            data.CopyTo(record.AsSpan(1 + addressSize));
            record[^1] = (byte)~record.Sum(s => s);
            return "S" + type + Convert.ToHexString(record);
        }

        private List<string> SaveSrec(string header)
        {
            var last = DataRanges.Select(s => s.End).DefaultIfEmpty(0u).Max();
            var (dataType, endType, addressSize) = last <= 0xFFFF ? (1, 9, 2) : last <= 0xFFFFFF ? (2, 8, 3) : (3, 7, 4);
            var lines = new List<string> { SrecRecord(0, 2, 0, Encoding.ASCII.GetBytes(header).Take(64).ToArray()) };
            lines.AddRange(Records(16).Select(s => SrecRecord(dataType, addressSize, s.Address, s.Data)));
            lines.Add(SrecRecord(endType, addressSize, 0, Array.Empty<byte>()));
            return lines;
        }

        #endregion Motorola S-record

        #region Image and secure package

        private void LoadImage(string fileName, string[] lines, uint offset, bool securePackage)
        {
            if (lines.Length == 0 || lines[0].Trim() != (securePackage ? SecurePackageHeader : ImageHeader))
            {
                throw new RfpException(ApiErrorCode.FileError, "Invalid file format: " + fileName);
            }
            string? passwordHash = null;
            var data = new List<(uint Address, byte[] Data)>();
            var fileOptions = new List<(OptionDataType Type, byte[] Data)>();
            for (var i = 1; i < lines.Length; i++)
            {
                var parts = lines[i].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                var value = parts.Length == 3 ? ParseHex(parts[2]) : parts.Length == 2 ? Array.Empty<byte>() : null;
                if (parts[0] == PasswordTag && parts.Length == 2)
                {
                    passwordHash = parts[1].ToLowerInvariant();
                }
                else if (parts[0] == "D" && value != null && value.Length > 0 &&
                    uint.TryParse(parts[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var address))
                {
                    data.Add((LoadAddress(fileName, i, address, offset, value.Length), value));
                }
                else if (parts[0] == "O" && value != null && char.IsLetter(parts[1][0]) && parts[1].All(char.IsLetterOrDigit) && Enum.TryParse<OptionDataType>(parts[1], out var type))
                {
                    fileOptions.Add((type, value));
                }
                else
                {
                    throw InvalidRecord(fileName, i);
                }
            }
            if (passwordHash != null && (password == null || HashPassword(password) != passwordHash))
            {
                throw new RfpException(ApiErrorCode.PasswordError, "Invalid file password: " + fileName);
            }
            foreach (var (address, bytes) in data)
            {
                Write(address, bytes);
            }
            foreach (var (type, bytes) in fileOptions)
            {
                options[type] = bytes;
            }
            if (securePackage)
            {
                IsSecureFileLoaded = true;
            }
            else
            {
                IsImageFileLoaded = true;
            }
        }

        private List<string> SaveImage()
        {
            var lines = new List<string> { ImageHeader };
            if (password != null)
            {
                lines.Add($"{PasswordTag} {HashPassword(password)}");
            }
            lines.AddRange(Records(32).Select(s => $"D {s.Address:X8} {Convert.ToHexString(s.Data)}"));
            lines.AddRange(options.Select(s => $"O {s.Key} {Convert.ToHexString(s.Value)}".TrimEnd()));
            return lines;
        }

        #endregion Image and secure package
    }

    public static class HexBufferExtensions
    {
        /// <summary>The option's bytes as little-endian 32-bit words, a last partial word padded with zeros.</summary>
        public static bool GetOption(this HexBuffer buffer, OptionDataType type, out uint[] values)
        {
            var found = buffer.GetOption(type, out byte[] data);
            var padded = new byte[(data.Length + 3) / 4 * 4];
            data.CopyTo(padded, 0);
            values = Enumerable.Range(0, padded.Length / 4).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(padded.AsSpan(i * 4))).ToArray();
            return found;
        }

        /// <summary>The option's first little-endian 32-bit word; 0 when it is not held.</summary>
        public static bool GetOption(this HexBuffer buffer, OptionDataType type, out uint value)
        {
            var found = buffer.GetOption(type, out uint[] values);
            value = values.FirstOrDefault();
            return found;
        }
    }

    public sealed class RfpFileInfo
    {
        public long Size { get; init; }
        public uint Crc { get; init; }
    }

    public static class RfpFile
    {
        public static FileType GetFileType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".hex" or ".ihex" => FileType.Hex,
            ".mot" or ".srec" or ".s19" or ".s28" or ".s37" => FileType.Srec,
            ".rpi" => FileType.Rpi,
            ".rpe" => FileType.Rpe,
            ".rsu" => FileType.Rsu,
            ".rsue" => FileType.Rsue,
            _ => throw new RfpException(ApiErrorCode.FileError, "Unsupported file type: " + fileName),
        };

        /// <summary>The file's size and the CRC-32 of its bytes.</summary>
        public static RfpFileInfo GetFileInfo(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new RfpException(ApiErrorCode.FileError, "File not found: " + fileName);
            }
            var bytes = File.ReadAllBytes(fileName);
            return new RfpFileInfo { Size = bytes.Length, Crc = Crc32.HashToUInt32(bytes) };
        }
    }
}
