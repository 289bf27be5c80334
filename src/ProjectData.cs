/*
 * Holds every setting produced from the command line as a mutable object. Its properties start at
 * their defaults, and its collections are get-only lists and dictionaries filled in place. Nested
 * readonly structs describe addressed input files and data, read requests, 32-bit writes and
 * bit-field writes; the last three derive an inclusive AddressRange. The computed Has...
 * properties group the flags into list, sequence, single, read and read-modify-write actions.
 * Program.Run and RunFlashActions use these groups to choose a path, and the argument consistency
 * check uses the data groups to refuse requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaltaTor.Common;
using CaltaTor.FlashProgrammer.CommandLine;
using CaltaTor.FlashProgrammer.DataType;
using static CaltaTor.FlashProgrammer.RFP.CLI.Messages;

namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    internal class ProjectData
    {
        public ProjectData() { }

        #region Input options

        /* -lpdev */
        public bool ListDevices { get; set; }

        /* -ltool */
        public bool ListTools { get; set; }

        /* -lport */
        public bool ListPorts { get; set; } = false;

        /* -linterface */
        public bool ListInterfaces { get; set; }

        /* -lspeed */
        public bool ListSpeeds { get; set; }

        /* -lfo */
        public bool ListFlashOptions { get; set; }

        /* -q, -products */
        public IEnumerable<string> SupportedDeviceNames { get; internal set; } = new List<string>();

        /* -t, -tools */
        public IEnumerable<CommType> SupportedTools { get; internal set; } = new List<CommType>();

        /* -interface */
        public IEnumerable<InterfaceType> SupportedInterfaces { get; internal set; } = new List<InterfaceType>();

        /* -p, -pwr_target, -pwr_tool */
        public double Voltage { get; set; } = 0.0; // unit V

        /* -if */
        public InterfaceType Interface { get; set; } = InterfaceType.InterfaceOCD;

        /* -d */
        public DeviceType Device { get; set; } = null!;

        /* -t */
        public CommType Tool { get; set; } = CommType.SerialProgramming;

        public bool ToolSpecified { get; set; }

        /* -a */
        public string ToolName { get; set; } = "";

        /* -rdroff */
        public bool RunAfterDisconnect { get; set; } = false;

        /* -b */
        public int Speed { get; set; } = 0;

        /* -wide_voltage */
        public bool WideVoltage { get; set; } = false;

        /* -rl78lpdf */
        public bool IsRL78LPDF { get; set; } = false;

        // Password
        /* -aspw */
        public byte[] KeyPassword { get; set; } = Array.Empty<byte>();

        /* -amac */
        public byte[] MacPassword { get; set; } = Array.Empty<byte>();

        /* -file_pw */
        public string FilePassword { get; set; } = "";

        /* -dtr, -rts */
        public ComPortReset DtrReset { get; set; } = ComPortReset.None;

        public ComPortReset RtsReset { get; set; } = ComPortReset.None;

        /* -inclk */
        public int InputClock { get; set; } = 0; // unit MHz

        /// <summary>
        /// No initializer, so it starts as EndiannessType.Little, the zero value.
        /// </summary>
        public EndiannessType Endianness { get; set; }

        /* -mode */
        public ModeEntryType ModeEntry { get; set; } = ModeEntryType.Default;

        /* -modepin */
        public UserPort ModeEntryPort { get; } = new UserPort(PortLevel.X, PortLevel.X, PortLevel.X, PortLevel.X, PortLevel.X, PortLevel.X);

        /* -auth */
        public Dictionary<SecurityType, byte[]> Authentication { get; } = new Dictionary<SecurityType, byte[]>();

        #endregion

        /// <summary>
        /// Pairs an input file name with a start address; immutable once built.
        /// </summary>
        public readonly struct AddressedFile
        {
            public AddressedFile(uint address, string fileName)
            {
                Address = address;
                FileName = fileName;
            }

            public uint Address { get; }
            public string FileName { get; }
        }

        /// <summary>
        /// Pairs raw bytes with a start address. The array reference is stored as given, so later
        /// changes to the caller's array show through.
        /// </summary>
        public readonly struct AddressedData
        {
            public AddressedData(uint address, byte[] data)
            {
                Address = address;
                Data = data;
            }

            public uint Address { get; }
            public byte[] Data { get; }
        }

        #region Sub command : flash

        /* Memory initialization */
        public bool FillCodeFlash { get; set; } = false;

        /// <summary>
        /// Either fill flag makes a secure package load fail the consistency check.
        /// </summary>
        public bool FillDataFlash { get; set; } = false;

        /* -erase */
        public bool Erase { get; set; } = false;

        /* -erase_chip */
        public bool EraseChip { get; set; } = false;

        /* -program */
        public bool Program { get; set; } = false;

        /* -verify */
        public bool Verify { get; set; } = false;

        /* -signature */
        public bool Signature { get; set; } = false;

        /* -blankcheck */
        public bool BlankCheck { get; set; } = false;

        /* -checksum */
        public bool CheckSum { get; set; } = false;

        /* -checksum_file */
        public bool CheckSumFile { get; set; } = false;

        /* -rpi */
        public bool WriteToImageFile => !OutputImageFileName.IsNullOrWhiteSpace();

        /// <summary>
        /// Any non-blank name turns on WriteToImageFile, which counts both as a sequence action and
        /// as an action that needs input data.
        /// </summary>
        public string OutputImageFileName { get; set; } = "";

        /* -blankcheck_mode */
        public BlankCheckModeType BlankCheckMode { get; set; }

        /* -verify_by_transfer */
        public bool VerifyByTransfer { get; set; } = false;

        /* -crc */
        public bool UseCrc { get; set; } = false;

        /* -16bit_sum */
        public bool Use16BitAdditive { get; set; } = false;

        /* -skip_erase */
        public bool SkipErase { get; set; } = false;

        /* -skip_check */
        public bool SkipVerifyID { get; set; } = false;

        /* -skip_fo */
        public bool SkipVerifyFlashOption { get; set; } = false;

        /* -nocheck_range */
        public bool NoErrorCheckRange { get; set; } = false;

        /* -dlm */
        public bool TransitionState { get; set; } = false;

        /* -dlm_state */
        public DlmStateType DlmState { get; set; } = DlmStateType.IllegalResetState;

        /* -uid */
        public bool UseUniqueID { get; set; } = false;

        /* -svr_enable */
        public bool SvrOverwrite { get; set; } = false;

        /* -svr_disable */
        public bool SvrDisable { get; set; } = false;

        /* -swasRecover */
        public bool SwasRecover { get; set; } = false;

        #endregion

        #region Sub command : read

        /* -fo */
        public bool ReadFlashOptions { get; set; } = false;

        /* -skip_bccheck */
        public bool SkipBlankRead { get; set; } = false;

        /* -output */
        public string ReadFileName { get; set; } = "";

        /* -binary */
        public List<ReadInfo> ReadBinary { get; } = new List<ReadInfo>();

        /// <summary>
        /// Describes a read of Size bytes from Address, optionally tied to an output file name,
        /// which defaults to empty.
        /// </summary>
        public readonly struct ReadInfo
        {
            public ReadInfo(uint address, int size, string fileName = "")
            {
                Address = address;
                Size = size;
                FileName = fileName;
            }

            public uint Address { get; }
            public int Size { get; }
            public string FileName { get; }

            /// <summary>
            /// The end is inclusive: Address 0x1000 with Size 0x100 gives the range 0x1000 to
            /// 0x10FF.
            /// </summary>
            public AddressRange AddressRange => new AddressRange(Address, (uint)(Address + Size - 1));
        }

        /* -view */
        public FileType Format { get; set; } = FileType.Hex;

        public ViewSizeType ViewSize { get; set; } = ViewSizeType.Size1;

        /// <summary>
        /// A non-empty ReadView, like ReadBinary or a non-blank ReadFileName, makes
        /// HasAnyMemoryReadAction true.
        /// </summary>
        public List<ReadInfo> ReadView { get; } = new List<ReadInfo>();

        #endregion

        #region Sub command modify

        /* -write32 */
        public List<Write32Info> Write32 { get; } = new List<Write32Info>();

        public readonly struct Write32Info
        {
            public Write32Info(uint address, uint[] data)
            {
                Address = address;
                Data = data;
            }

            public uint Address { get; }
            public uint[] Data { get; }

            /// <summary>
            /// Each uint element is one 4-byte word, so three elements at 0x2000 give Size 12 and
            /// EndAddress 0x200B.
            /// </summary>
            public int Size => Data.Length * 4;

            /// <summary>
            /// A uint plus an int is a long in C#, so the end address is computed without 32-bit
            /// wrap before AddressRange casts it back.
            /// </summary>
            public long EndAddress => Address + Size - 1;

            public AddressRange AddressRange => new AddressRange(Address, (uint)EndAddress);
        }

        /* -writebit */
        public List<WriteBitInfo> WriteBit { get; } = new List<WriteBitInfo>();

        public readonly struct WriteBitInfo
        {
            /// <summary>
            /// bitPos is the highest bit of the field and the string length is its width, so the
            /// field covers bits startPos through bitPos. For bitPos 7 and "101", the width is 3,
            /// startPos is 5, BitMask is 0xE0 and BitData is 0xA0.
            /// </summary>
            public WriteBitInfo(uint address, int bitPos, string bitDataString)
            {
                Address = address;

                BitPos = bitPos;
                BitSize = bitDataString.Length;

                var startPos = BitPos + 1 - BitSize;

                // Width is checked first, then position, and startPos must not fall below bit 0.
                // For example, bitPos 1 with "101" gives startPos -1 and is rejected.
                if (!BitSize.IsInRange(1, 32))
                {
                    throw new ArgumentException(Cli.InvalidValue(bitDataString));
                }
                if (!bitPos.IsInRange(0, 31))
                {
                    throw new ArgumentException(Cli.InvalidSize(bitPos.ToString()));
                }
                if (!startPos.IsInRange(0, 31))
                {
                    throw new ArgumentException(Cli.InvalidValue(bitDataString));
                }

                try
                {
                    // Shifting a long avoids overflow for a full 32-bit field, since (1L << 32) -
                    // 1 is 0xFFFFFFFF. Convert.ToUInt32 with base 2 rejects characters other than
                    // 0 and 1, and that failure is reported as an invalid value.
                    BitMask = (uint)((1L << BitSize) - 1) << startPos;
                    BitData = Convert.ToUInt32(bitDataString, 2) << startPos;
                }
                catch
                {
                    throw new ArgumentException(Cli.InvalidValue(bitDataString));
                }
            }

            public uint Address { get; }
            public int BitPos { get; }
            public uint BitData { get; }
            public uint BitMask { get; }
            public int BitSize { get; }
            /// <summary>
            /// A bit write always works on one 32-bit word, so its range is the four bytes starting
            /// at Address.
            /// </summary>
            public static int Size => 4;

            public long EndAddress => Address + Size - 1;

            public AddressRange AddressRange => new AddressRange(Address, (uint)EndAddress);

            public uint ApplyBit(uint data)
            {
                // Clears the masked field and inserts the new bits, leaving the other bits
                // unchanged; with mask 0xE0 and data 0xA0, 0xFF becomes 0xBF.
                return (data & ~BitMask) | (BitData & BitMask);
            }
        }

        /// <summary>
        /// The device, tool, port and interface lists return from Run earlier, so when Run reads
        /// this property only the speed and flash-option lists remain as list actions.
        /// </summary>
        public bool HasAnyAction =>
            HasAnyListAction ||
            HasAnyFlashAction ||
            HasAnyReadAction;

        public bool HasAnyListAction =>
            ListDevices ||
            ListTools ||
            ListPorts ||
            ListInterfaces ||
            ListSpeeds ||
            ListFlashOptions;

        public bool HasAnyFlashAction =>
            HasAnySequenceFlashAction ||
            HasAnySingleFlashAction;

        public bool HasAnySequenceFlashAction =>
            HasAnyAutoProcedureAction
            || Signature
            || BlankCheck
            || WriteToImageFile;

        public bool HasAnyAutoProcedureAction =>
            Erase
            || Program
            || Verify
            || CheckSum
            || CheckSumFile;

        /// <summary>
        /// Reads count as single actions here. A request can be both single and sequence, and
        /// RunFlashActions then runs only the single branch.
        /// </summary>
        public bool HasAnySingleFlashAction =>
            EraseChip
            || TransitionState
            || SwasRecover
            || HasAnyReadAction
            || HasAnyReadModifyWriteAction;

        public bool HasAnyReadModifyWriteAction =>
            Write32.Any() ||
            WriteBit.Any();

        public bool HasAnyReadAction =>
            ReadFlashOptions ||
            HasAnyMemoryReadAction;

        public bool HasAnyMemoryReadAction =>
            !ReadFileName.IsNullOrWhiteSpace() ||
            ReadBinary.Any() ||
            ReadView.Any();

        /// <summary>
        /// Includes Write32 and WriteBit, so the consistency check refuses them on devices without
        /// read support.
        /// </summary>
        public bool HasActionWithDeviceMemoryRead =>
            HasAnyMemoryReadAction ||
            HasAnyReadModifyWriteAction;

        public bool HasActionWithDeviceErase =>
            Erase ||
            EraseChip ||
            HasAnyReadModifyWriteAction;

        public bool HasActionWithDeviceWrite =>
            Program ||
            HasAnyReadModifyWriteAction;

        public bool HasActionWithDeviceVerify =>
            Verify ||
            HasAnyReadModifyWriteAction;

        /// <summary>
        /// Used to demand input data and, when false, to warn that given data goes unused; CheckSum
        /// alone is not part of it.
        /// </summary>
        public bool HasAnyDataRequiredAction =>
            Program ||
            Verify ||
            CheckSumFile ||
            WriteToImageFile;

        /* Address ranges */
        public List<AddressRange> RangeInclude { get; } = new List<AddressRange>();

        /// <summary>
        /// Either range list being non-empty counts as a range request, which image and secure
        /// files refuse.
        /// </summary>
        public List<AddressRange> RangeExclude { get; } = new List<AddressRange>();

        /* Setup user data file */
        public List<AddressedFile> HexFiles { get; } = new List<AddressedFile>();

        public List<AddressedFile> BinaryFiles { get; } = new List<AddressedFile>();

        public List<AddressedData> BinaryData { get; } = new List<AddressedData>();

        /// <summary>
        /// User key files count here, so they alone satisfy the need for input data.
        /// </summary>
        public bool SpecifiedUserHex =>
            HexFiles.Any() ||
            BinaryFiles.Any() ||
            BinaryData.Any() ||
            UserKeyFiles.Any();

        public List<AddressedFile> UserKeyFiles { get; } = new List<AddressedFile>();

        /* Options for fields other than ROM or RAM */
        public Dictionary<OptionDataType, byte[]> FlashOptions { get; } = new Dictionary<OptionDataType, byte[]>();

        public bool SpecifiedFlashOptions => FlashOptions.Any();

        /// <summary>
        /// Flash option values also count, so this can be true with no file given.
        /// </summary>
        public bool SpecifiedAnyUserData => SpecifiedUserHex || SpecifiedFlashOptions;

        /* SecureLoader password */
        public readonly int SecureLoaderPasswordSize = 16; // byte size: 128bit

        /* HEX file export */
        public (FileType FileType, string FileName) OutputFile { get; set; } = (FileType.Hex, "");

        #endregion

        #region CLI options

        /* -no_query, -silent */
        public bool NoQuery { get; set; } = false;

        /* -no_progress */
        public bool NoProgress { get; set; } = false;

        /* -time */
        public bool ShowTime { get; set; } = false;

        /* -silent */
        public bool NoColor { get; set; } = false;

        /* -log */
        public string Log { get; set; } = "";

        /* -tracelog */
        public string TraceLog { get; set; } = "";

        /* -showtrace */
        public bool ShowTrace { get; set; } = false;

        /* -nocheck_overmemory */
        public bool SkipCheckAreaOver { get; set; } = false;

        /* -debug */
        public bool DebugMode { get; set; } = false;

        #endregion
    }
}
