/*
 * Turns the program's command-line arguments into one ProjectData object that describes the
 * connection, the data sources and the actions for a flash programming run. InitializeParser
 * registers every option, with its parameters, mutual exclusions and short aliases, on a parser.
 * Analyze then loads the device list file and reads the parsed options into ProjectData in a fixed
 * order. Some list options return early, before later options are read. A device-specific step
 * clears some actions, and a final consistency check rejects action and flash-option combinations
 * that cannot run together. The Names tables map user-typed words to the enum values the rest of
 * the program uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CaltaTor.FlashProgrammer.Api;
using CaltaTor.FlashProgrammer.CommandLine;
using CaltaTor.FlashProgrammer.DataType;
using CaltaTor.FlashProgrammer.FileFormat;
using static CaltaTor.FlashProgrammer.CommandLine.ParameterConverter;
namespace CaltaTor.FlashProgrammer.RFP.CLI;

internal static class CommandLine
{
	#region Names

	/// <summary>
	/// Holds the long option names and the lookup tables that translate option parameters into enum
	/// values; the same constants are used both to register options and to query them, so a renamed
	/// option only needs changing here.
	/// </summary>
	internal static class Names
	{
		#region Common options

		public const string ListDevices = "list-devices";
		public const string ListTools = "list-tools";
		public const string ListPorts = "list-ports";
		public const string ListInterfaces = "list-interfaces";
		public const string ListSpeeds = "list-speeds";
		public const string ListFlashOptions = "list-flashoptions";
		public const string Device = "device";
		public const string Tool = "tool";
		public const string Port = "port";
		public const string Interface = "interface";
		public const string Speed = "speed";
		public const string Voltage = "voltage";
		public const string WideVoltage = "widevoltage";
		public const string IOMode = "iomode";
		public const string IO0 = "io0";
		public const string IO1 = "io1";
		public const string IO2 = "io2";
		public const string IO3 = "io3";
		public const string IO4 = "io4";
		public const string IO5 = "io5";
		public const string Run = "run";
		public const string Reset = "reset";
		public const string Dtr = "dtr";
		public const string DtrInv = "dtr-inv";
		public const string Rts = "rts";
		public const string RtsInv = "rts-inv";
		public const string Osc = "osc";
		public const string Auth = "auth";
		public const string Endian = "endian";
		public const string SvrOverride = "svr-override";
		public const string SvrDisable = "svr-disable";
		public const string Range = "range";
		public const string RangeExclude = "range-exclude";
		public const string Fill = "fill";
		public const string WriteToImageFile = "write-rpi";
		public const string File = "file";
		public const string FileOffset = "file-offset";
		public const string Binary = "bin";
		public const string Data = "data";
		public const string RpePassword = "rpe-password";
		public const string UserKey = "userkey";
		public const string FlashOption = "flashoption";
		public const string OutputFile = "output-file";

		#endregion Common options

		#region Action

		public const string Auto = "auto";
		public const string EPV = "epv";
		public const string PV = "pv";
		public const string Erase = "erase";
		public const string Program = "program";
		public const string Verify = "verify";
		public const string Signature = "sig";
		public const string BlankCheck = "blankcheck";
		public const string CheckSum = "checksum";
		public const string CheckSumFile = "checksum-file";
		public const string CheckSumType = "checksum-type";
		public const string BlankCheckMode = "blankcheck-mode";
		public const string VerifyByTransfer = "verifybytransfer";
		#endregion Action

		#region ActionOption

		public const string Crc = "crc";
		public const string NoErase = "noerase";
		public const string NoVerifyID = "noverify-id";
		public const string NoVerifyFlashOption = "noverify-fo";
		public const string NoCheckRange = "nocheck-range";
		public const string NoCheckRangeForce = "nocheck-range-force";
		public const string ReadFlashOptions = "read-flashoptions";
		public const string ReadFile = "read";
		public const string ReadBinary = "read-bin";
		public const string ReadView = "read-view";
		public const string Format = "format";
		public const string ViewSize = "view-size";
		public const string SkipBlankRead = "skip-blankread";
		#endregion ActionOption

		#region Combined functions

		public const string EraseChip = "erase-chip";
		public const string TransitionDlm = "dlm";
		public const string UseUniqueID = "use-uid";
		public const string SwasRecover = "swas-recover";
		public const string KeyPassword = "key-password";
		public const string MacPassword = "mac-password";
		#endregion Combined functions

		#region RW functions

		public const string Write32 = "write32";
		public const string WriteBit = "writebit";
		#endregion RW functions

		#region Other functions

		public const string NoQuery = "noquery";
		public const string Log = "log";
		public const string TraceLog = "tracelog";
		public const string ShowTrace = "showtrace";
		public const string NoLogo = "nologo";
		public const string NoProgress = "noprogress";
		public const string Time = "time";
		public const string NoColor = "nocolor";
		public const string DebugEnable = "debug-enable";
		#endregion Other functions

		#region ShortNames

		/// <summary>
		/// Maps each short alias to a long option name; InitializeParser walks this table after all
		/// options exist and calls SetAliasName, so every value here must be a name that was added
		/// to the main category.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> ShortNames = new Dictionary<string, string>
		{
			{ "a", Auto },
			{ "c", CheckSum },
			{ "cf", CheckSumFile },
			{ "d", Device },
			{ "e", Erase },
			{ "fo", FlashOption },
			{ "if", Interface },
			{ "ld", ListDevices },
			{ "lfo", ListFlashOptions },
			{ "li", ListInterfaces },
			{ "lp", ListPorts },
			{ "ls", ListSpeeds },
			{ "lt", ListTools },
			{ "p", Program },
			{ "r", ReadFile },
			{ "rb", ReadBinary },
			{ "rfo", ReadFlashOptions },
			{ "rv", ReadView },
			{ "s", Speed },
			{ "t", Tool },
			{ "v", Verify },
			{ "vo", Voltage },
			{ "wv", WideVoltage },
		};

		#endregion ShortNames

		#region Parameter names

		/// <summary>
		/// Keys are the first parameter of -flashoption; CreateFlashOptionInfo switches on the
		/// resulting FlashOptionCommandLineType to decide how the second parameter is parsed.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, FlashOptionCommandLineType> FlashOptionNames
			= new Dictionary<string, FlashOptionCommandLineType>
			{
				{ "opbt", FlashOptionCommandLineType.OptionByte },
				{ "opbtex", FlashOptionCommandLineType.OptionByteEx },
				{ "aw", FlashOptionCommandLineType.AccessWindow },
				{ "aw-flags", FlashOptionCommandLineType.AccessWindowFlags },
				{ "flags", FlashOptionCommandLineType.Protect },
				{ "id", FlashOptionCommandLineType.ID },
				{ "cfpw", FlashOptionCommandLineType.Cfpw },
				{ "dfpw", FlashOptionCommandLineType.Dfpw },
				{ "lb", FlashOptionCommandLineType.LockBit },
				{ "otp", FlashOptionCommandLineType.Otp },
				{ "state", FlashOptionCommandLineType.Dlm },
				{ "boundary", FlashOptionCommandLineType.Boundary },
				{ "boundary-file", FlashOptionCommandLineType.BoundaryFile },
				{ "seckey", FlashOptionCommandLineType.SecKey },
				{ "nonseckey", FlashOptionCommandLineType.NonSecKey },
				{ "rmakey", FlashOptionCommandLineType.RmaKey },
				{ "al1key", FlashOptionCommandLineType.AL1Key },
				{ "al2key", FlashOptionCommandLineType.AL2Key },
				{ "rp", FlashOptionCommandLineType.ReadProtection },
				{ "rp-flags", FlashOptionCommandLineType.ReadProtectionFlags },
				{ "ex", FlashOptionCommandLineType.ExtraOption },
				{ "ex-flags", FlashOptionCommandLineType.ExtraOptionFlags },
				{ "optlb", FlashOptionCommandLineType.OptionLockBit },
				{ "arcc", FlashOptionCommandLineType.ArcConfig },
				{ "oemrootkey", FlashOptionCommandLineType.OemRootKey },
				{ "oemrootkey-flags", FlashOptionCommandLineType.OemRootKeyFlags },
				{ "cert-key", FlashOptionCommandLineType.KeyCertificate },
				{ "cert-code", FlashOptionCommandLineType.CodeCertificate },
				{ "efuse", FlashOptionCommandLineType.EFuse },
			};

		/// <summary>
		/// Translates the tool part of -tool &lt;type&gt;[:&lt;serial&gt;]; the -port option
		/// bypasses this table and selects CommType.Uart directly.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, CommType> ToolParameters
			=new Dictionary<string, CommType>
			{
				{ "com", CommType.Uart },
				{ "e1", CommType.E1 },
				{ "e20", CommType.E20 },
				{ "e2", CommType.E2 },
				{ "e2l", CommType.E2L },
				{ "jlink", CommType.Jlink },
				{ "usb", CommType.Usb },
			};

		/// <summary>
		/// Both "uart" and "uart2" give InterfaceType.Uart2, so the shorter spelling is an alias
		/// rather than a separate interface.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, InterfaceType> InterfaceParameters
			= new Dictionary<string, InterfaceType>
			{
				{ "uart1", InterfaceType.Uart1 },
				{ "uart", InterfaceType.Uart2 },
				{ "fine", InterfaceType.Cu },
				{ "csi", InterfaceType.Csi },
				{ "usb", InterfaceType.Usb },
				{ "swd", InterfaceType.Swd },
				{ "uart2", InterfaceType.Uart2 },
			};

		public static readonly IReadOnlyDictionary<string, IOModeType> IOModeParameters
			= new Dictionary<string, IOModeType>
			{
				{ "auto", IOModeType.Auto },
				{ "manual", IOModeType.Manual },
			};

		/// <summary>
		/// Used for io0 to io5; InternalAnalyze falls back to PortLevel.Z when a pin option is
		/// absent.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, PortLevel> IOParameters
			= new Dictionary<string, PortLevel>
			{
				{ "low", PortLevel.L },
				{ "high", PortLevel.H },
				{ "hiz", PortLevel.Z },
			};

		/// <summary>
		/// Keys are the first parameter of -auth. "cid" and "cida" both map to ChainIDA, so either
		/// spelling sets the same authentication entry.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, SecurityType> AuthParameters
			= new Dictionary<string, SecurityType>
			{
				{ "id", SecurityType.Id1 },
				{ "cfpw", SecurityType.Cfpw },
				{ "dfpw", SecurityType.Dfpw },
				{ "oid", SecurityType.IDBlock },
				{ "cid", SecurityType.ChainIDA },
				{ "cida", SecurityType.ChainIDA },
				{ "cidb", SecurityType.ChainIDB },
				{ "cidc", SecurityType.ChainIDC },
				{ "ctid", SecurityType.ChipID },
				{ "sifid", SecurityType.SifID },
				{ "dfid", SecurityType.DebugFlashID },
				{ "seckey", SecurityType.SecKey },
				{ "nonseckey", SecurityType.NonSecKey },
				{ "rmakey", SecurityType.RmaKey },
				{ "al1key", SecurityType.AL1Key },
				{ "al2key", SecurityType.AL2Key },
			};

		public static readonly IReadOnlyDictionary<string, EndiannessType> EndianParameters
			= new Dictionary<string, EndiannessType>
			{
				{ "little", EndiannessType.Little },
				{ "big", EndiannessType.Big },
			};

		/// <summary>
		/// Read by InternalAnalyze through HasFlag checks for Code and Data, so "all" turns on both
		/// fill settings exactly when FillTypes.All carries both of those bits.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, FillTypes> FillParameters
			= new Dictionary<string, FillTypes>
			{
				{ "all", FillTypes.All },
				{ "code", FillTypes.Code },
				{ "data", FillTypes.Data },
			};

		/// <summary>
		/// "blank" stops when the device is not blank and "notblank" stops when it is blank; the
		/// key names what is expected rather than what triggers the stop.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, BlankCheckModeType> BlankCheckModeParameters
			= new Dictionary<string, BlankCheckModeType>
			{
				{ "none", BlankCheckModeType.None },
				{ "blank", BlankCheckModeType.StopWhenNotBlank },
				{ "notblank", BlankCheckModeType.StopWhenBlank },
			};

		/// <summary>
		/// Formats allowed for -format, which sets the save format of -read; the -output-file table
		/// below also accepts rpi.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, FileType> FormatParameters
			= new Dictionary<string, FileType>
			{
				{ "srec", FileType.Srec },
				{ "hex", FileType.Hex },
			};

		public static readonly IReadOnlyDictionary<string, FileType> OutputFileFormatParameters
			= new Dictionary<string, FileType>
			{
				{ "srec", FileType.Srec },
				{ "hex", FileType.Hex },
				{ "rpi", FileType.Rpi },
			};

		/// <summary>
		/// The integer value of the chosen ViewSizeType is used as a divisor when -read-view sizes
		/// are checked, so the enum values must stay non-zero.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, ViewSizeType> ViewSizeParameters
			= new Dictionary<string, ViewSizeType>
			{
				{ "1", ViewSizeType.Size1 },
				{ "2", ViewSizeType.Size2 },
				{ "4", ViewSizeType.Size4 },
			};

		/// <summary>
		/// Accepted states for -dlm. When -dlm is absent, InternalAnalyze uses CM_SSD as the
		/// default value.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, DlmStateType> DlmStateParameters
			= new Dictionary<string, DlmStateType>
			{
				{ "blank", DlmStateType.BLANK },
				{ "cm", DlmStateType.CM },
				{ "ssd", DlmStateType.CM_SSD },
				{ "nsecsd", DlmStateType.CM_NSECSD },
				{ "dpl", DlmStateType.DPL },
				{ "lck_dbg", DlmStateType.LCK_DBG },
				{ "lck_boot", DlmStateType.LCK_BOOT },
				{ "rma_req", DlmStateType.RMA_REQ },
				{ "rma_ack", DlmStateType.RMA_ACK },
				{ "oem_pl0", DlmStateType.OEM_PL0 },
				{ "oem_pl1", DlmStateType.OEM_PL1 },
				{ "oem_pl2", DlmStateType.OEM_PL2 },
			};

		/// <summary>
		/// A subset of the -dlm table used for the "state" flash option. Blank, cm and the rma
		/// states are missing, so those names are rejected there.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, DlmStateType> FlashOptionDlmStateParameters
			= new Dictionary<string, DlmStateType>
			{
				{ "ssd", DlmStateType.CM_SSD },
				{ "nsecsd", DlmStateType.CM_NSECSD },
				{ "dpl", DlmStateType.DPL },
				{ "lck_dbg", DlmStateType.LCK_DBG },
				{ "lck_boot", DlmStateType.LCK_BOOT },
				{ "oem_pl0", DlmStateType.OEM_PL0 },
				{ "oem_pl1", DlmStateType.OEM_PL1 },
				{ "oem_pl2", DlmStateType.OEM_PL2 },
			};

		/// <summary>
		/// Flag words for aw-flags. CreateFlashOptionInfo ORs together every comma-separated word,
		/// so the words combine rather than replace each other.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, AccessWindowFlags> AccessWindowFlagParameters
			= new Dictionary<string, AccessWindowFlags>
			{
				{ "protect", AccessWindowFlags.AwPFlag },
				{ "inside", AccessWindowFlags.AwMFlag },
			};

		/// <summary>
		/// The rp, ex and oemrootkey flag tables each accept only "protect", and they are parsed
		/// the same comma-and-OR way as the other flag options.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, ReadProtectionFlags> ReadProtectionFlagParameters
			= new Dictionary<string, ReadProtectionFlags>
			{
				{ "protect", ReadProtectionFlags.RpPFlag },
			};

		public static readonly IReadOnlyDictionary<string, ExtraOptionFlags> ExtraOptionFlagParameters
			= new Dictionary<string, ExtraOptionFlags>
			{
				{ "protect", ExtraOptionFlags.ExPFlags },
			};

		public static readonly IReadOnlyDictionary<string, OemRootKeyFlags> OemRootKeyFlagParameters
			= new Dictionary<string, OemRootKeyFlags>
			{
				{ "protect", OemRootKeyFlags.OemRootKeyPFlag },
			};

		/// <summary>
		/// Words for the "flags" flash option, which are ORed together; for example "id,e" yields
		/// ProtectFlags.Id | ProtectFlags.E.
		/// </summary>
		public static readonly IReadOnlyDictionary<string, ProtectFlags> ProtectFlagParameters
			= new Dictionary<string, ProtectFlags>
			{
				{ "id", ProtectFlags.Id },
				{ "e", ProtectFlags.E },
				{ "p", ProtectFlags.P },
				{ "r", ProtectFlags.R },
				{ "b", ProtectFlags.B },
				{ "t", ProtectFlags.Timeout },
				{ "ce", ProtectFlags.Ce },
				{ "con", ProtectFlags.Con },
				{ "icus", ProtectFlags.IcuS },
				{ "lckb", ProtectFlags.Lockbit },
				{ "al1", ProtectFlags.AL1 },
				{ "al2", ProtectFlags.AL2 },
			};

		#endregion Parameter names
	}

	#endregion Names

	/// <summary>
	/// Builds the parser that main parsing runs through. Each Add registers a long name and help
	/// text, Param adds one positional parameter per call, Multiple allows the option to be
	/// repeated and Exclusive forbids naming two options together.
	/// </summary>
	internal static CommandLineParser InitializeParser()
	{
		var parser = new CommandLineParser
		{
			Title = "Elmerex Flash Programmer CLI",
			Version = "V1.07",
		};

		// Help, version and the global nologo option are registered apart from the main category,
		// so they are not read by InternalAnalyze.
		parser.AddHelpOptions("?", "h", "help");
		parser.AddVersionOptions("ver", "version");
		parser.AddGlobalOptions("nologo");

		// All options below go into the main category; aliases are attached to this same category
		// at the end.
		var setter = parser.MainCategory;

		#region Others

		setter.Add(Names.ListDevices, "Show supported devices");
		setter.Add(Names.ListTools, "Show connected tools");
		setter.Add(Names.ListPorts, "Show serial ports");
		setter.Add(Names.ListInterfaces, "Show communication interfaces");
		setter.Add(Names.ListSpeeds, "Show supported communication speeds");
		setter.Add(Names.ListFlashOptions, "Show supported flash options");

		#endregion Others

		#region Connection Options

		setter.Add(Names.Device, "Select device type")
			.Param("<type>");
		setter.Add(Names.Tool, "Select tool")
			.Param("<type>[:<serial>]");
		setter.Add(Names.Port, "Select serial port")
			.Param("<name>");
		setter.Add(Names.Interface, "Select communication type")
			.Param("<type>");
		setter.Add(Names.Speed, "Specify baud rate or communication speed (default: auto)")
			.Param("<speed>[K|M]");
		setter.Add(Names.Voltage, "Enable power supply (default: 0)")
			.Param("<voltage>");
		setter.Add(Names.WideVoltage, "Enable wide voltage mode of RL78 device");
		setter.Add(Names.IOMode, "Select tool mode pin setting on device connection (default: auto)")
			.Param("<mode>");

		// The io0 entry carries the help label "io<n>" and a description covering n=0-5, so one
		// help line stands for all six pin options.
		setter.Add(Names.IO0, "Set io mode pin (n=0-5)", "io<n>")
			.Param("<signal>");
		setter.Add(Names.IO1, "")
			.Param("<signal>");
		setter.Add(Names.IO2, "")
			.Param("<signal>");
		setter.Add(Names.IO3, "")
			.Param("<signal>");
		setter.Add(Names.IO4, "")
			.Param("<signal>");
		setter.Add(Names.IO5, "")
			.Param("<signal>");

		// Each reset pair (run/reset, dtr/dtr-inv, rts/rts-inv) is exclusive in both directions,
		// so the parser rejects a pair before InternalAnalyze sees it and the later-wins
		// assignments there never meet a conflict.
		setter.Add(Names.Run, "Release the reset signal and run the target device after disconnection")
			.Exclusive(Names.Reset);
		setter.Add(Names.Reset, "Reset target device after disconnection (Default)")
			.Exclusive(Names.Run);
		setter.Add(Names.Dtr, "Use DTR as reset signal")
			.Exclusive(Names.DtrInv);
		setter.Add(Names.DtrInv, "Use DTR as reset signal (Invert reset signal)")
			.Exclusive(Names.Dtr);
		setter.Add(Names.Rts, "Use RTS as reset signal")
			.Exclusive(Names.RtsInv);
		setter.Add(Names.RtsInv, "Use RTS as reset signal (Invert reset signal)")
			.Exclusive(Names.Rts);

		setter.Add(Names.Osc, "Specify main clock frequency")
			.Param("<freq>");
		// Two parameters per use and repeatable, so each occurrence produces one (type, code) pair
		// read by index in InternalAnalyze.
		setter.Add(Names.Auth, "Specify authentication codes")
			.Param("<type>")
			.Param("<code>")
			.Multiple();
		setter.Add(Names.Endian, "Select endianness of bi-endian device (default: little)")
			.Param("<endian>");
		setter.Add(Names.SvrOverride, "")
			.Exclusive(Names.SvrDisable);
		setter.Add(Names.SvrDisable, "")
			.Exclusive(Names.SvrOverride);

		#endregion Connection Options

		#region Memory Operation Options

		// The start and end address form one parameter joined by a comma; InternalAnalyze reads
		// only index 0 and lets ToAddressRange split it.
		setter.Add(Names.Range, "Specify the target address range")
			.Param("<start address>,<end address>")
			.Multiple();
		setter.Add(Names.RangeExclude, "Specify the non-target address range")
			.Param("<start address>,<end address>")
			.Multiple();
		setter.Add(Names.Fill, "Fill empty space with 0xFF")
			.Param("<area>");

		setter.Add(Names.File, "Use specified hex file")
			.Alias("")
			.Param("<hex file>")
			.Multiple();
		// The offset comes before the file name here, and InternalAnalyze reads the parameters in
		// that order.
		setter.Add(Names.FileOffset, "Use specified hex file with offset")
			.Param("<offset>")
			.Param("<hex file>")
			.Multiple();
		setter.Add(Names.Binary, "Use specified binary file")
			.Param("<address>")
			.Param("<file>")
			.Multiple();
		setter.Add(Names.Data, "Use specified data")
			.Param("<address>")
			.Param("<data>")
			.Multiple();
		setter.Add(Names.RpePassword, "Specify file password to open RPE file")
			.Param("<password>");
		setter.Add(Names.UserKey, "Use specified user key file")
			.Param("<address>")
			.Param("<file>")
			.Multiple();
		setter.Add(Names.FlashOption, "Use specified device flash options")
			.Param("<type>")
			.Param("<data>")
			.Multiple();
		setter.Add(Names.OutputFile, "Save hex data to file")
			.Param("<type>")
			.Param("<file>");

		#endregion Memory Operation Options

		#region Action Options

		// auto and the hidden epv option both expand to erase, program and verify; pv expands to
		// program and verify only.
		setter.Add(Names.Auto, "Same as -e -p -v");
		setter.Add(Names.EPV, "");
		setter.Add(Names.PV, "");
		setter.Add(Names.Erase, "Erase all blocks");
		setter.Add(Names.EraseChip, "Erase all blocks and clear flash options");
		setter.Add(Names.Program, "Write data to device");
		setter.Add(Names.Verify, "Verify data in device");
		setter.Add(Names.Signature, "Show device signature");
		setter.Add(Names.BlankCheck, "Perform blank check on device");
		setter.Add(Names.CheckSum, "Show flash memory checksum of device");
		setter.Add(Names.CheckSumFile, "Show flash memory checksum of file");
		// The named algorithm is validated in InternalAnalyze against auto, crc and add16; -crc is
		// a shortcut that the parser keeps exclusive with this option.
		setter.Add(Names.CheckSumType, "Use specified checksum algorithm if possible (default: auto)")
			.Param("<type>")
			.Exclusive(Names.Crc);
		setter.Add(Names.Crc, "Same as -checksum-type crc")
			.Exclusive(Names.CheckSumType);
		setter.Add(Names.WriteToImageFile, "Write data to the RFP image file")
			.Param("<file>");
		setter.Add(Names.BlankCheckMode, "Stop before process according to the results of the blank check (default: none)")
			.Param("<mode>");
		setter.Add(Names.VerifyByTransfer, "Use retransfer verification method if possible");

		#endregion Action Options

		#region Sub Operation Options

		setter.Add(Names.NoErase, "Skip device erasure before programming");
		setter.Add(Names.NoVerifyID, "Skip device ID code verification");
		setter.Add(Names.NoVerifyFlashOption, "Skip device flash options verification");
		setter.Add(Names.NoCheckRange, "Ignore file out-of-memory area errors");
		setter.Add(Names.NoCheckRangeForce, "");
		setter.Add(Names.ReadFlashOptions, "Read flash options from device");
		// Only one -read file is taken, but -read-bin and -read-view below take address and size
		// parameters that InternalAnalyze checks.
		setter.Add(Names.ReadFile, "Read device flash memory to hex file")
			.Param("<file>");
		setter.Add(Names.ReadBinary, "Read device flash memory to binary file")
			.Param("<address>")
			.Param("<size>")
			.Param("<file>");
		setter.Add(Names.ReadView, "Show device flash memory")
			.Param("<address>")
			.Param("<size>");
		setter.Add(Names.Format, "Select save file format of -read option (default: srec)")
			.Param("<type>");
		setter.Add(Names.ViewSize, "Select view size of -read-view option (default: 1)")
			.Param("<size>");
		setter.Add(Names.SkipBlankRead, "Skip blank area when reading");
		setter.Add(Names.TransitionDlm, "Transition DLM state")
			.Param("<state name>");
		setter.Add(Names.UseUniqueID, "Use unique ID when transitioning DLM state");
		setter.Add(Names.SwasRecover, "");
		setter.Add(Names.KeyPassword, "")
			.Param("<password>");
		setter.Add(Names.MacPassword, "")
			.Param("<password>");

		#endregion Sub Operation Options

		#region RW Function Options

		// The data parameter can hold a comma-separated list; InternalAnalyze converts it with
		// ToUIntArray and rejects writes whose end address passes 0xFFFFFFFF.
		setter.Add(Names.Write32, "Write specified 32bit data to device")
			.Param("<address>")
			.Param("<data>[,<data>...]")
			.Multiple();
		setter.Add(Names.WriteBit, "Write specified bit-data to device")
			.Param("<address>")
			.Param("<bit pos>")
			.Param("<bit>")
			.Multiple();

		#endregion RW Function Options

		#region Other Functions

		setter.Add(Names.NoQuery, "Suppress any console prompt and treat as cancel");
		setter.Add(Names.Log, "Save log to file")
			.Param("<file>");
		setter.Add(Names.NoProgress, "Suppress progress bar");
		setter.Add(Names.TraceLog, "")
			.Param("<file>");
		setter.Add(Names.Time, "");
		setter.Add(Names.NoColor, "");
		setter.Add(Names.ShowTrace, "");
		setter.Add(Names.DebugEnable, "");

		#endregion Other Functions

		#region Short name

		// Runs after every option is added, because an alias can only be attached to a long name
		// that already exists in the category.
		foreach ((var shortName, var longName) in Names.ShortNames)
		{
			setter.SetAliasName(longName, shortName);
		}

		#endregion Short name

		return parser;
	}

	/// <summary>
	/// Entry point for turning parsed arguments into ProjectData. A device list that fails to load
	/// becomes an RfpCliException naming the path, before any option is read.
	/// </summary>
	public static ProjectData Analyze(CommandLineParser parser, string deviceListFilePath)
	{
		var deviceList = new DeviceListFile();
		if (deviceList.LoadFile(deviceListFilePath) == false)
		{
			throw new RfpCliException(Messages.LoadFileError(deviceListFilePath));
		}

		// The order matters: device-specific changes run before the consistency check, so actions
		// cleared for a device are not counted as conflicting.
		var projectData = InternalAnalyze(parser, deviceList);
		ChangeProjectDataForDevice(projectData);

		CheckProjectDataConsistency(projectData);

		return projectData;
	}

	/// <summary>
	/// Reads options in a fixed order and fills ProjectData, throwing ArgumentException on any bad
	/// value. Early returns for list options mean later options are neither read nor validated when
	/// a list is requested.
	/// </summary>
	private static ProjectData InternalAnalyze(CommandLineParser parser, DeviceListFile deviceList)
	{
		// These settings are read before any early return, so logging, progress and color choices
		// also apply to list runs such as -list-devices.
		var result = new ProjectData
		{
			NoQuery = parser.SpecifiedOption(Names.NoQuery),
			Log = parser.ReadSingleOptionParameterOrDefault(Names.Log, "").ToFilePath(),
			TraceLog = parser.ReadSingleOptionParameterOrDefault(Names.TraceLog, "").ToFilePath(),
			NoProgress = parser.SpecifiedOption(Names.NoProgress),
			ShowTime = parser.SpecifiedOption(Names.Time),
			NoColor = parser.SpecifiedOption(Names.NoColor),
			ShowTrace = parser.SpecifiedOption(Names.ShowTrace),
			SkipCheckAreaOver = parser.SpecifiedOption(Names.NoCheckRangeForce),
			DebugMode = parser.SpecifiedOption(Names.DebugEnable),
			SupportedDeviceNames = deviceList.GetDeviceList(true).Select(s => s.deviceName),
		};

		// -list-devices returns before the device is looked up, so it works without -device.
		if (parser.SpecifiedOption(Names.ListDevices))
		{
			result.ListDevices = true;
			return result;
		}

		// Everything past this point depends on the device, so an unknown name is rejected here
		// with the user's spelling in the message.
		var deviceName = parser.ReadSingleOptionParameter(Names.Device);
		var deviceCode = deviceList.FindDevice(deviceName);
		if (deviceCode.IsNullOrWhiteSpace())
		{
			throw new ArgumentException(Messages.Cli.InvalidValue(deviceName));
		}
		result.Device = deviceList.GetDeviceType(deviceCode);
		// The supported tools come from the device list's tool keys cast to CommType, so the
		// device file and the enum must agree on numbering.
		result.SupportedTools = deviceList.GetToolList(deviceCode).Select(s => (CommType)s.Key);

		if (parser.SpecifiedOption(Names.ListTools))
		{
			result.ListTools = true;
			return result;
		}

		if (parser.SpecifiedOption(Names.ListPorts))
		{
			result.ListPorts = true;
			return result;
		}

		// -port takes precedence over -tool: when both are given, the port is used with
		// CommType.Uart, and the tool option is never read.
		if (parser.SpecifiedOption(Names.Port))
		{
			result.Tool = CommType.Uart;
			result.ToolName = parser.ReadSingleOptionParameter(Names.Port);
			result.ToolSpecified = true;
		}
		else if (parser.SpecifiedOption(Names.Tool))
		{
			// Splits "<type>[:<serial>]" at the colon; for "e2l:ABC" the type "e2l" maps to
			// CommType.E2L and "ABC" becomes ToolName.
			var (toolName, serialNumber) = parser.ReadSingleOptionParameter(Names.Tool).ForceSplit(':');
			result.Tool = toolName.ToEnum<CommType>(Names.ToolParameters);
			result.ToolName = serialNumber;
			result.ToolSpecified = true;
		}
		// Once a tool is known it must be one the device supports, and the interface defaults to
		// the first entry of the device's interface list for that tool, so that list must not be
		// empty.
		if (result.ToolSpecified)
		{
			if (result.SupportedTools.Contains(result.Tool) == false)
			{
				throw new ArgumentException(Messages.NotSupportFunction(result.Tool.DisplayName()));
			}
			var supportedInterfaces = deviceList.GetInterfaceList(deviceCode, result.Tool).ToArray();
			result.SupportedInterfaces = supportedInterfaces;
			result.Interface = supportedInterfaces[0];
		}

		// Listing interfaces needs a tool, because the supported interface list is only filled in
		// the ToolSpecified branch above.
		if (parser.SpecifiedOption(Names.ListInterfaces))
		{
			if (result.ToolSpecified == false)
			{
				throw new ArgumentException(Messages.Cli.RequiredOption(Names.Tool));
			}
			result.ListInterfaces = true;
			return result;
		}

		// An explicit interface replaces the default picked above, and it is accepted only if a
		// tool is also given and the interface is in that tool's supported list for the device.
		if (parser.SpecifiedOption(Names.Interface))
		{
			result.Interface = parser.ReadSingleOptionParameter(Names.Interface, Names.InterfaceParameters);
			if (result.ToolSpecified == false)
			{
				throw new ArgumentException(Messages.Cli.RequiredOption(Names.Tool));
			}
			if (result.SupportedInterfaces.Contains(result.Interface)==false)
			{
				throw new ArgumentException(Messages.NotSupportFunction(result.Interface.DisplayName()));
			}
		}

		// Absent speed and voltage pass an empty string to the converters, which decide the
		// default.
		result.Speed = parser.ReadSingleOptionParameterOrDefault(Names.Speed, "").ToIntegerWithUnit();
		result.Voltage = parser.ReadSingleOptionParameterOrDefault(Names.Voltage, "").ToDouble();
		result.WideVoltage = parser.SpecifiedOption(Names.WideVoltage);

		// The device list gives the default mode entry method; -iomode manual overrides it, and
		// -iomode auto keeps the device's own type.
		result.ModeEntry = deviceList.GetEntryType(deviceCode);
		if (parser.ReadSingleOptionParameterOrDefault(Names.IOMode, Names.IOModeParameters, IOModeType.Auto) == IOModeType.Manual)
		{
			result.ModeEntry = ModeEntryType.Manual;
		}
		// Each pin not given on the command line defaults to PortLevel.Z (hiz).
		result.ModeEntryPort.IO0 = new Port(parser.ReadSingleOptionParameterOrDefault(Names.IO0, Names.IOParameters, PortLevel.Z));
		result.ModeEntryPort.IO1 = new Port(parser.ReadSingleOptionParameterOrDefault(Names.IO1, Names.IOParameters, PortLevel.Z));
		result.ModeEntryPort.IO2 = new Port(parser.ReadSingleOptionParameterOrDefault(Names.IO2, Names.IOParameters, PortLevel.Z));
		result.ModeEntryPort.IO3 = new Port(parser.ReadSingleOptionParameterOrDefault(Names.IO3, Names.IOParameters, PortLevel.Z));
		result.ModeEntryPort.IO4 = new Port(parser.ReadSingleOptionParameterOrDefault(Names.IO4, Names.IOParameters, PortLevel.Z));
		result.ModeEntryPort.IO5 = new Port(parser.ReadSingleOptionParameterOrDefault(Names.IO5, Names.IOParameters, PortLevel.Z));
		// Compared without regard to case, so the flag is set however the device code is written
		// in the device list.
		result.IsRL78LPDF = string.Equals(deviceCode, "RL78LPDF", StringComparison.OrdinalIgnoreCase);

		// Only -run is read; the reset options below choose which serial line carries the reset
		// signal and whether it is inverted.
		result.RunAfterDisconnect = parser.SpecifiedOption(Names.Run);
		if (parser.SpecifiedOption(Names.Dtr))
		{
			result.DtrReset = ComPortReset.Reset;
		}
		if (parser.SpecifiedOption(Names.DtrInv))
		{
			result.DtrReset = ComPortReset.ResetInvert;
		}
		if (parser.SpecifiedOption(Names.Rts))
		{
			result.RtsReset = ComPortReset.Reset;
		}
		if (parser.SpecifiedOption(Names.RtsInv))
		{
			result.RtsReset = ComPortReset.ResetInvert;
		}

		// The 1_000_000 factor is passed to the converter so a clock value with a fractional part
		// can still produce an integer InputClock.
		result.InputClock = parser.ReadSingleOptionParameterOrDefault(Names.Osc, "")
			.ToIntegerWithFloatingPoint(1_000_000);
		// Each -auth occurrence is one (type, code) pair; entries are keyed by SecurityType
		// through AddOrUpdate, so a repeated type does not go through a plain add.
		foreach (var auth in parser.ReadOptionParameters(Names.Auth))
		{
			result.Authentication.AddOrUpdate(
				auth[0].ToEnum<SecurityType>(Names.AuthParameters),
				auth[1].ToBytes()
				);
		}
		// Little endian is assumed when -endian is absent.
		result.Endianness = parser.ReadSingleOptionParameterOrDefault(Names.Endian, Names.EndianParameters, EndiannessType.Little);
		// The two svr options set opposite values in both fields, so exactly one of SvrOverwrite
		// and SvrDisable is true when either option is present.
		if (parser.SpecifiedOption(Names.SvrOverride))
		{
			result.SvrOverwrite = true;
			result.SvrDisable = false;
		}
		if (parser.SpecifiedOption(Names.SvrDisable))
		{
			result.SvrOverwrite = false;
			result.SvrDisable = true;
		}

		// Speed and flash-option listing return only after connection settings are read, because
		// those listings rely on the tool, interface and device chosen above.
		if (parser.SpecifiedOption(Names.ListSpeeds))
		{
			result.ListSpeeds = true;
			return result;
		}

		if (parser.SpecifiedOption(Names.ListFlashOptions))
		{
			result.ListFlashOptions = true;
			return result;
		}

		// Include and exclude ranges are collected as given; nothing here checks them against each
		// other.
		foreach (var range in parser.ReadOptionParameters(Names.Range))
		{
			result.RangeInclude.Add(range[0].ToAddressRange());
		}
		foreach (var range in parser.ReadOptionParameters(Names.RangeExclude))
		{
			result.RangeExclude.Add(range[0].ToAddressRange());
		}
		// With no -fill, FillTypes.None leaves both fill flags false.
		var fill = parser.ReadSingleOptionParameterOrDefault(Names.Fill, Names.FillParameters, FillTypes.None);
		result.FillCodeFlash = fill.HasFlag(FillTypes.Code);
		result.FillDataFlash = fill.HasFlag(FillTypes.Data);

		result.OutputImageFileName = parser.ReadSingleOptionParameterOrDefault(Names.WriteToImageFile, "").ToFilePath();
		// Plain -file entries get address 0, while -file-offset entries carry the offset given
		// first on the command line; both go into the same HexFiles list in that order.
		foreach (var hexFile in parser.ReadOptionParameters(Names.File))
		{
			result.HexFiles.Add(new ProjectData.AddressedFile(0, hexFile[0].ToFilePath()));
		}
		foreach (var hexFileOffset in parser.ReadOptionParameters(Names.FileOffset))
		{
			result.HexFiles.Add(new ProjectData.AddressedFile(hexFileOffset[0].ToAddress(), hexFileOffset[1].ToFilePath()));
		}
		foreach (var binFile in parser.ReadOptionParameters(Names.Binary))
		{
			result.BinaryFiles.Add(new ProjectData.AddressedFile(binFile[0].ToAddress(), binFile[1].ToFilePath()));
		}
		foreach (var binData in parser.ReadOptionParameters(Names.Data))
		{
			result.BinaryData.Add(new ProjectData.AddressedData(binData[0].ToAddress(), binData[1].ToBytes()));
		}
		result.FilePassword = parser.ReadSingleOptionParameterOrDefault(Names.RpePassword, "");

		foreach (var userKey in parser.ReadOptionParameters(Names.UserKey))
		{
			result.UserKeyFiles.Add(new ProjectData.AddressedFile(userKey[0].ToAddress(), userKey[1].ToFilePath()));
		}
		// The first parameter picks the option kind and CreateFlashOptionInfo turns the second
		// into bytes. The key is the OptionDataType it reports, so two command-line names that map
		// to one type would meet in the same entry.
		foreach (var flashOptions in parser.ReadOptionParameters(Names.FlashOption))
		{
			var value = CreateFlashOptionInfo(
				flashOptions[0].ToEnum<FlashOptionCommandLineType>(Names.FlashOptionNames),
				flashOptions[1], out var optionType
			);

			result.FlashOptions.AddOrUpdate(optionType, value);
		}
		// Written in a loop, so if several values were ever returned, the last one would be kept.
		foreach (var outputFile in parser.ReadOptionParameters(Names.OutputFile))
		{
			result.OutputFile = (
				outputFile[0].ToEnum<FileType>(Names.OutputFileFormatParameters),
				outputFile[1].ToFilePath()
				);
		}

		// Combined options OR into the single action flags. For example, -pv -e gives Erase,
		// Program and Verify, the same as -auto.
		var epv = parser.SpecifiedOption(Names.Auto) || parser.SpecifiedOption(Names.EPV);
		var pv = parser.SpecifiedOption(Names.PV);
		result.Erase = epv || parser.SpecifiedOption(Names.Erase);
		result.Program = epv || pv || parser.SpecifiedOption(Names.Program);
		result.Verify = epv || pv || parser.SpecifiedOption(Names.Verify);
		result.EraseChip = parser.SpecifiedOption(Names.EraseChip);
		result.Signature = parser.SpecifiedOption(Names.Signature);
		result.CheckSum = parser.SpecifiedOption(Names.CheckSum);
		result.CheckSumFile = parser.SpecifiedOption(Names.CheckSumFile);
		// The name is lowercased before validation, so "ADD16" is accepted. Validation runs before
		// the -crc override, and "auto" leaves both UseCrc and Use16BitAdditive false.
		var checkSumType = new[] { "auto", "crc", "add16" };
		var checkSum = parser.ReadSingleOptionParameterOrDefault(Names.CheckSumType, "auto").ToLowerInvariant();
		if (checkSum.IsAny(checkSumType)==false)
		{
			throw new ArgumentException(Messages.Cli.InvalidValue(checkSum, checkSumType));
		}
		if (parser.SpecifiedOption(Names.Crc))
		{
			checkSum = "crc";
		}
		result.Use16BitAdditive = checkSum == "add16";
		result.UseCrc = checkSum == "crc";
		result.BlankCheck = parser.SpecifiedOption(Names.BlankCheck);
		result.BlankCheckMode = parser.ReadSingleOptionParameterOrDefault(Names.BlankCheckMode, Names.BlankCheckModeParameters, BlankCheckModeType.None);
		result.VerifyByTransfer = parser.SpecifiedOption(Names.VerifyByTransfer);

		result.SkipErase = parser.SpecifiedOption(Names.NoErase);
		result.SkipVerifyID = parser.SpecifiedOption(Names.NoVerifyID);
		result.SkipVerifyFlashOption = parser.SpecifiedOption(Names.NoVerifyFlashOption);
		result.NoErrorCheckRange = parser.SpecifiedOption(Names.NoCheckRange);
		result.ReadFlashOptions = parser.SpecifiedOption(Names.ReadFlashOptions);
		result.ReadFileName = parser.ReadSingleOptionParameterOrDefault(Names.ReadFile, "").ToFilePath();
		// Each -read-bin needs a positive size; zero or a negative value from ToInteger is
		// rejected with the original text in the message.
		foreach (var readBin in parser.ReadOptionParameters(Names.ReadBinary))
		{
			var binParam = new ProjectData.ReadInfo(readBin[0].ToAddress(), readBin[1].ToInteger(), readBin[2].ToFilePath());
			if (binParam.Size.IsInRange(1, int.MaxValue) == false)
			{
				throw new ArgumentException(Messages.Cli.InvalidSize(readBin[1]));
			}
			result.ReadBinary.Add(binParam);
		}
		// ViewSize is read before the -read-view loop because the loop divides by it.
		result.Format = parser.ReadSingleOptionParameterOrDefault(Names.Format, Names.FormatParameters, FileType.Srec);
		result.ViewSize = parser.ReadSingleOptionParameterOrDefault(Names.ViewSize, Names.ViewSizeParameters, ViewSizeType.Size1);
		result.SkipBlankRead = parser.SpecifiedOption(Names.SkipBlankRead);
		// A view size must be a multiple of the view unit and between 1 and 0x1000. With a view
		// unit whose integer value is 4, a size of 6 fails because 6 % 4 is 2, and a size of 8
		// passes.
		foreach (var readView in parser.ReadOptionParameters(Names.ReadView))
		{
			var viewParam = new ProjectData.ReadInfo(readView[0].ToAddress(), readView[1].ToInteger());
			if (viewParam.Size % (int)result.ViewSize != 0)
			{
				throw new ArgumentException(Messages.Cli.InvalidSize(readView[1]));
			}
			if (viewParam.Size.IsInRange(1, 0x1000) == false)
			{
				throw new ArgumentException(Messages.Cli.InvalidSize(readView[1]));
			}
			result.ReadView.Add(viewParam);
		}

		// TransitionState records whether -dlm was given; DlmState always gets a value, CM_SSD by
		// default, so callers must check TransitionState first.
		result.TransitionState = parser.SpecifiedOption(Names.TransitionDlm);
		result.DlmState = parser.ReadSingleOptionParameterOrDefault(Names.TransitionDlm, Names.DlmStateParameters, DlmStateType.CM_SSD);
		result.UseUniqueID = parser.SpecifiedOption(Names.UseUniqueID);
		result.SwasRecover = parser.SpecifiedOption(Names.SwasRecover);
		// Absent passwords become empty byte arrays, which the checks below and the pairing rule
		// in CheckProjectDataConsistency treat as not given.
		result.KeyPassword = parser.ReadSingleOptionParameterOrDefault(Names.KeyPassword, "").ToBytes();
		result.MacPassword = parser.ReadSingleOptionParameterOrDefault(Names.MacPassword, "").ToBytes();
		
		// A given password must have exactly SecureLoaderPasswordSize bytes, and the key and MAC
		// passwords are checked separately.
		if (result.KeyPassword.Any() && result.KeyPassword.Length != result.SecureLoaderPasswordSize)
		{
			throw new ArgumentException(Messages.Cli.InvalidDataSize(Names.KeyPassword));
		}
		if (result.MacPassword.Any() && result.MacPassword.Length != result.SecureLoaderPasswordSize)
		{
			throw new ArgumentException(Messages.Cli.InvalidDataSize(Names.MacPassword));
		}

		// Each write must end inside the 32-bit address space; an EndAddress above 0xFFFFFFFF
		// means the data list runs past it.
		foreach (var write32Parameters in parser.ReadOptionParameters(Names.Write32))
		{
			var write32 = new ProjectData.Write32Info(write32Parameters[0].ToAddress(), write32Parameters[1].ToUIntArray());
			if (write32.EndAddress > 0xFFFFFFFF)
			{
				throw new ArgumentException(Messages.Cli.InvalidDataSize(write32Parameters[1]));
			}
			result.Write32.Add(write32);
		}
		// Bit writes get the same end-address limit. The third parameter is passed as raw text to
		// WriteBitInfo, and the error message quotes it.
		foreach (var writeBit in parser.ReadOptionParameters(Names.WriteBit))
		{
			var writeBitInfo = new ProjectData.WriteBitInfo(writeBit[0].ToAddress(), writeBit[1].ToInteger(), writeBit[2]);
			if (writeBitInfo.EndAddress > 0xFFFFFFFF)
			{
				throw new ArgumentException(Messages.Cli.InvalidDataSize(writeBit[2]));
			}
			result.WriteBit.Add(writeBitInfo);
		}

		return result;
	}

	/// <summary>
	/// Adjusts the parsed request for one device type: erase-chip, erase and verify are cleared for
	/// it while program is kept, so -auto on that device only programs.
	/// </summary>
	private static void ChangeProjectDataForDevice(ProjectData projectData)
	{
		if(projectData.Device == DeviceType.Rl78S3)
		{
			projectData.EraseChip = false;
			projectData.Erase = false;
			projectData.Verify = false;
		}
	}

	/// <summary>
	/// Action kinds used by CheckProjectDataConsistency to find actions that must run alone; Erase
	/// is declared but never added to the list there.
	/// </summary>
	internal enum ActionType
	{
		Erase,
		Program,
		Verify,
		EraseChip,
		CheckSum,
		CheckSumFile,
		TransitionDlm,
		SwasRecover,
		Read,
		ReadModifyWrite,
	}

	/// <summary>
	/// Rejects requests that combine actions which must run alone, flag options without their base
	/// option, and only one of the two secure-loader passwords. The order of the checks decides
	/// which message the user sees when several rules are broken.
	/// </summary>
	private static void CheckProjectDataConsistency(ProjectData projectData)
	{
		var afterEraseActions = new List<ActionType>();
		// True when the given action is requested together with any other listed action. Program
		// with Verify passes, because neither is checked alone, while erase-chip with program
		// fails.
		bool IsNotSpecifiedSingly(ActionType type) =>
			afterEraseActions.Contains(type) && afterEraseActions.Any(s => s != type);

		// Erase is not added, so -e can be combined with any single action, including ones that
		// must otherwise run alone.
		if (projectData.Program)
		{
			afterEraseActions.Add(ActionType.Program);
		}
		if (projectData.Verify)
		{
			afterEraseActions.Add(ActionType.Verify);
		}
		if (projectData.CheckSum)
		{
			afterEraseActions.Add(ActionType.CheckSum);
		}
		if (projectData.CheckSumFile)
		{
			afterEraseActions.Add(ActionType.CheckSumFile);
		}
		if (projectData.EraseChip)
		{
			afterEraseActions.Add(ActionType.EraseChip);
		}
		if (projectData.TransitionState)
		{
			afterEraseActions.Add(ActionType.TransitionDlm);
		}
		if (projectData.SwasRecover)
		{
			afterEraseActions.Add(ActionType.SwasRecover);
		}
		if (projectData.HasAnyReadAction)
		{
			afterEraseActions.Add(ActionType.Read);
		}
		if (projectData.HasAnyReadModifyWriteAction)
		{
			afterEraseActions.Add(ActionType.ReadModifyWrite);
		}
		// Checked in this order, so a request with both erase-chip and dlm reports erase-chip.
		if (IsNotSpecifiedSingly(ActionType.EraseChip))
		{
			throw new ArgumentException(Messages.Cli.InvalidCombinedOption(Names.EraseChip));
		}
		if (IsNotSpecifiedSingly(ActionType.TransitionDlm))
		{
			throw new ArgumentException(Messages.Cli.InvalidCombinedOption(Names.TransitionDlm));
		}
		if (IsNotSpecifiedSingly(ActionType.SwasRecover))
		{
			throw new ArgumentException(Messages.Cli.InvalidCombinedOption(Names.SwasRecover));
		}
		if (IsNotSpecifiedSingly(ActionType.Read))
		{
			throw new ArgumentException(Messages.Cli.InvalidCombinedOption("Read"));
		}
		if (IsNotSpecifiedSingly(ActionType.ReadModifyWrite))
		{
			throw new ArgumentException(Messages.Cli.InvalidCombinedOption("Read modify write"));
		}

		// Each flags option adjusts a base option and is meaningful only with it; for example,
		// aw-flags without aw is rejected with a message naming the aw option.
		if (projectData.FlashOptions.ContainsKey(OptionDataType.AccessWindowFlags) && projectData.FlashOptions.ContainsKey(OptionDataType.AccessWindow) == false)
		{
			throw new ArgumentException(Messages.Cli.RequiredOption("flashoption " + Messages.Cli.EnumName(Names.FlashOptionNames, FlashOptionCommandLineType.AccessWindow)));
		}
		if (projectData.FlashOptions.ContainsKey(OptionDataType.ReadProtectionFlags) && projectData.FlashOptions.ContainsKey(OptionDataType.ReadProtection) == false)
		{
			throw new ArgumentException(Messages.Cli.RequiredOption("flashoption " + Messages.Cli.EnumName(Names.FlashOptionNames, FlashOptionCommandLineType.ReadProtection)));
		}
		if (projectData.FlashOptions.ContainsKey(OptionDataType.ExtraOptionFlags) && projectData.FlashOptions.ContainsKey(OptionDataType.ExtraOption) == false)
		{
			throw new ArgumentException(Messages.Cli.RequiredOption("flashoption " + Messages.Cli.EnumName(Names.FlashOptionNames, FlashOptionCommandLineType.ExtraOption)));
		}
		if (projectData.FlashOptions.ContainsKey(OptionDataType.OemRootKeyFlags) && projectData.FlashOptions.ContainsKey(OptionDataType.OemRootKey) == false)
		{
			throw new ArgumentException(Messages.Cli.RequiredOption("flashoption " + Messages.Cli.EnumName(Names.FlashOptionNames, FlashOptionCommandLineType.OemRootKey)));
		}
		// A key certificate needs a code certificate, but a code certificate alone is accepted.
		if (projectData.FlashOptions.ContainsKey(OptionDataType.KeyCertificate) && projectData.FlashOptions.ContainsKey(OptionDataType.CodeCertificate) == false)
		{
			throw new ArgumentException(Messages.Cli.RequiredOption("flashoption " + Messages.Cli.EnumName(Names.FlashOptionNames, FlashOptionCommandLineType.CodeCertificate)));
		}

		// The key and MAC passwords must be given together; their lengths were already checked in
		// InternalAnalyze.
		if (projectData.KeyPassword.Any() && projectData.MacPassword.Empty())
		{
			throw new ArgumentException(Messages.Cli.RequiredOption(Names.MacPassword));
		}
		if (projectData.KeyPassword.Empty() && projectData.MacPassword.Any())
		{
			throw new ArgumentException(Messages.Cli.RequiredOption(Names.KeyPassword));
		}
	}

	/// <summary>
	/// Converts the data text of one -flashoption into the bytes stored in
	/// ProjectData.FlashOptions, with a per-kind parse and size check. It reports the storage key
	/// through optionType.
	/// </summary>
	private static byte[] CreateFlashOptionInfo(FlashOptionCommandLineType commandType, string parameter, out OptionDataType optionType)
	{
		// optionType is set before the switch, so it already has a value when a case throws.
		optionType = commandType.ConvertToOptionType();
		switch (commandType)
		{
			case FlashOptionCommandLineType.OptionByte:
				{
					#region opbt

					// opbt needs exactly eight 32-bit values, which UIntToByte turns into the
					// option bytes.
					var values = parameter.ToUIntArray();
					if (values.Length != 8)
					{
						throw new ArgumentException(Messages.Cli.InvalidDataSize(parameter));
					}
					return values.UIntToByte();

					#endregion opbt
				}
			case FlashOptionCommandLineType.OptionByteEx:
				{
					#region opbtex

					// opbtex accepts from one to eight values, so it can write a shorter prefix
					// than opbt.
					var values = parameter.ToUIntArray();
					if (values.Length < 1 || 8 < values.Length)
					{
						throw new ArgumentException(Messages.Cli.InvalidDataSize(parameter));
					}
					return values.UIntToByte();

					#endregion opbtex
				}
			case FlashOptionCommandLineType.AccessWindow:
			case FlashOptionCommandLineType.ReadProtection:
				{
					#region aw, rp

					// aw and rp share one format: a single "start,end" range turned into a list of
					// 32-bit values and then bytes.
					return parameter.ToAddressRange().ToUIntList().UIntToByte();

					#endregion aw, rp
				}
			case FlashOptionCommandLineType.AccessWindowFlags:
				{
					#region aw-flags

					// Splits on commas, dropping empty pieces, and ORs each mapped flag onto None;
					// an empty parameter therefore yields None, and an unknown word throws from
					// ToEnum.
					return ((UInt32)parameter.Split(',', StringSplitOptions.RemoveEmptyEntries)
						.Aggregate(AccessWindowFlags.None, (c, s) => c | s.ToEnum<AccessWindowFlags>(Names.AccessWindowFlagParameters)))
						.UIntToByte();

					#endregion aw-flags
				}
			case FlashOptionCommandLineType.ReadProtectionFlags:
				{
					#region rp-flags

					return ((UInt32)parameter.Split(',', StringSplitOptions.RemoveEmptyEntries)
						.Aggregate(ReadProtectionFlags.None, (c, s) => c | s.ToEnum<ReadProtectionFlags>(Names.ReadProtectionFlagParameters)))
						.UIntToByte();

					#endregion rp-flags
				}
			case FlashOptionCommandLineType.Protect:
				{
					#region flags

					return ((UInt32)parameter.Split(',', StringSplitOptions.RemoveEmptyEntries)
						.Aggregate(ProtectFlags.None, (c, s) => c | s.ToEnum<ProtectFlags>(Names.ProtectFlagParameters)))
						.UIntToByte();

					#endregion flags
				}
			case FlashOptionCommandLineType.ID:
			case FlashOptionCommandLineType.Cfpw:
			case FlashOptionCommandLineType.Dfpw:
				{
					#region id cfpw dfpw

					// id, cfpw and dfpw are stored as the raw bytes of the parameter, with no
					// length check here.
					return parameter.ToBytes();

					#endregion id cfpw dfpw
				}
			case FlashOptionCommandLineType.LockBit:
			case FlashOptionCommandLineType.Otp:
				{
					#region lb otp

					// lb and otp take a list of address ranges rather than the single range used
					// by aw and rp.
					return parameter.ToAddressRangeList().ToUIntList().UIntToByte();

					#endregion lb otp
				}
			case FlashOptionCommandLineType.Dlm:
				{
					#region state

					// Only the states in FlashOptionDlmStateParameters are accepted, and the
					// state's enum value is stored as one 32-bit value.
					return ((UInt32)parameter.ToEnum<DlmStateType>(Names.FlashOptionDlmStateParameters)).UIntToByte();

					#endregion state
				}
			case FlashOptionCommandLineType.Boundary:
				{
					#region boundary

					// A boundary has five 32-bit fields. The short form "a,b" is expanded to {a,
					// 0, b, 0, 0}, so only the first and third fields are set; five values are
					// used as given, and any other count is rejected.
					var values = parameter.ToIntegerArray();
					if (values.Length == 2)
					{
						return new uint[] { (uint)values[0], 0, (uint)values[1], 0, 0 }.UIntToByte();
					}
					if (values.Length == 5)
					{
						return values.Select(s => (uint)s).UIntToByte();
					}
					throw new ArgumentException(Messages.Cli.InvalidDataSize(parameter));

					#endregion boundary
				}
			case FlashOptionCommandLineType.BoundaryFile:
				{
					#region boundary-file

					// A boundary file supplies the same five fields in the same order as the
					// five-value boundary form, so both inputs produce the same byte layout.
					var filePath = parameter.ToFilePath();
					try
					{
						var boundaryFile = new ElmerexPartitionDataFile();
						boundaryFile.LoadFile(filePath);
						return (new []
							{
								boundaryFile.CodeFlashSecure,
								boundaryFile.CodeFlashCallable,
								boundaryFile.DataFlashSecure,
								boundaryFile.SramSecure,
								boundaryFile.SramCallable
							}
							.Select(s => (uint)s))
							.UIntToByte();
					}
					catch (FileFormatException)
					{
						// Only FileFormatException is turned into an ArgumentException naming the
						// file; other load errors propagate unchanged.
						throw new ArgumentException(Messages.LoadFileError(filePath));
					}

					#endregion boundary-file
				}
			case FlashOptionCommandLineType.SecKey:
			case FlashOptionCommandLineType.NonSecKey:
			case FlashOptionCommandLineType.RmaKey:
			case FlashOptionCommandLineType.AL1Key:
			case FlashOptionCommandLineType.AL2Key:
			case FlashOptionCommandLineType.OemRootKey:
				{
					#region seckey nonseckey rmakey al1key al2key oemrootkey

					var filePath = parameter.ToFilePath();

					// The key is loaded into a temporary HexBuffer and read back as option bytes
					// for the same optionType; the using block disposes the buffer after the read.
					using (var buffer = new HexBuffer())
					{
						buffer.LoadKey(filePath, optionType);
						buffer.GetOption(optionType, out var result);
						return result;
					}

					#endregion seckey nonseckey rmakey al1key al2key oemrootkey
				}
			case FlashOptionCommandLineType.ExtraOption:
				{
					#region ex

					// ex must be exactly 13 bytes and optlb exactly 18, and both are stored as
					// given without conversion.
					var values = parameter.ToBytes();
					if (values.Length != 13)
					{
						throw new ArgumentException(Messages.Cli.InvalidDataSize(parameter));
					}
					return values;

					#endregion ex
				}
			case FlashOptionCommandLineType.ExtraOptionFlags:
				{
					#region ex-flags

					return ((UInt32)parameter.Split(',', StringSplitOptions.RemoveEmptyEntries)
						.Aggregate(ExtraOptionFlags.None, (c, s) => c | s.ToEnum<ExtraOptionFlags>(Names.ExtraOptionFlagParameters)))
						.UIntToByte();

					#endregion ex-flags
				}
			case FlashOptionCommandLineType.OemRootKeyFlags:
				{
					#region oemrootkey-flags

					return ((UInt32)parameter.Split(',', StringSplitOptions.RemoveEmptyEntries)
						.Aggregate(OemRootKeyFlags.None, (c, s) => c | s.ToEnum<OemRootKeyFlags>(Names.OemRootKeyFlagParameters)))
						.UIntToByte();

					#endregion oemrootkey-flags
				}
			case FlashOptionCommandLineType.OptionLockBit:
				{
					#region optlb

					var values = parameter.ToBytes();
					if (values.Length != 18)
					{
						throw new ArgumentException(Messages.Cli.InvalidDataSize(parameter));
					}
					return values;

					#endregion optlb
				}
			case FlashOptionCommandLineType.ArcConfig:
				{
					#region arcc

					// arcc takes exactly one 32-bit value.
					var values = parameter.ToUIntArray();
					if (values.Length != 1)
					{
						throw new ArgumentException(Messages.Cli.InvalidDataSize(parameter));
					}
					return values.UIntToByte();

					#endregion arcc
				}
			case FlashOptionCommandLineType.KeyCertificate:
			case FlashOptionCommandLineType.CodeCertificate:
				{
					#region cert-key cert-code

					var filePath = parameter.ToFilePath();
					// Certificates are stored as the unmodified contents of the named file.
					return File.ReadAllBytes(filePath);

					#endregion cert-key cert-code
				}
			case FlashOptionCommandLineType.EFuse:
				{
					#region efuse

					// efuse needs exactly five 32-bit values.
					var values = parameter.ToUIntArray();
					if (values.Length != 5)
					{
						throw new ArgumentException(Messages.Cli.InvalidDataSize(parameter));
					}
					return values.UIntToByte();

					#endregion efuse
				}
		}

		// Reached only for a FlashOptionCommandLineType that has no case above, such as a new enum
		// member added to FlashOptionNames without a matching branch.
		throw new ArgumentOutOfRangeException(nameof(commandType), commandType, null);
	}

}
