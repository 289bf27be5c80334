// Stands in for the maker's flash programming library: the tool and target device interface.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Hashing;
using System.IO.Ports;
using System.Linq;
using CaltaTor.FlashProgrammer.DataType;

namespace CaltaTor.FlashProgrammer.Api
{
    public sealed class ToolInfo
    {
        public string Name { get; init; } = "";
        public string SerialName { get; init; } = "";
        public string InterfaceName { get; init; } = "";
        public string Version { get; init; } = "";
        public string OldVersion { get; init; } = "";
        public bool IsUpdated { get; init; }
        public bool HasVersion { get; init; }
        public bool HasPowerSupply { get; init; }
        public bool HasUserIO { get; init; }
        public bool HasSpeed { get; init; }
    }

    public sealed class CommInfo
    {
        public CommInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public sealed class ClockRange
    {
        public ClockRange(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; }
        public int Max { get; }
        public bool InRange(int value) => Min <= value && value <= Max;
    }

    public sealed class ClockInfo
    {
        public bool IsSetupRequired { get; init; }
        public bool HasRangeInputClock { get; init; }
        public ClockRange InputClock { get; init; } = new ClockRange(0, 0);
    }

    public sealed class BaudrateInfo
    {
        public int DefaultBaudrate { get; init; }
        public bool IsSetupRequired { get; init; }
    }

    public sealed class FlashMessageEventArgs : EventArgs
    {
        public FlashMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public sealed class FlashProgressEventArgs : EventArgs
    {
        public FlashProgressEventArgs(EventProcessType process, int percent)
        {
            Process = process;
            Percent = percent;
        }

        public EventProcessType Process { get; }
        public int Percent { get; }
    }

    public sealed class Flash : IDisposable
    {
        private readonly Dictionary<SecurityType, byte[]> connectCodes = new Dictionary<SecurityType, byte[]>();
        private ToolInfo? tool;
        private DeviceType? deviceType;
        private DeviceModel? model;
        private DeviceInfo? deviceInfo;
        private StandInDevice? device;
        private bool deviceInfoRead;

        /// <summary>What each step is doing and its results.</summary>
        public event EventHandler<FlashMessageEventArgs>? Information;
        /// <summary>How far a long step has come.</summary>
        public event EventHandler<FlashProgressEventArgs>? Progress;
        /// <summary>What is sent to the tool.</summary>
        public event EventHandler<FlashMessageEventArgs>? Trace;

        public bool SuppressInformationEvent { get; set; }
        public ToolInfo Tool => tool ?? throw NotOpen();
        public DeviceInfo Device => deviceInfoRead && deviceInfo != null
            ? deviceInfo
            : throw new RfpException(ApiErrorCode.StateError, "The device information has not been read");
        public int DefaultInitialBaudrate => Model.DefaultInitialBaudrate;

        private DeviceModel Model => model ?? throw NotOpen();

        /// <summary>The serial ports, or the one stand-in unit of another tool.</summary>
        public IEnumerable<CommInfo> GetCommList(CommType type)
        {
            if (type == CommType.Uart)
            {
                return SerialPort.GetPortNames().OrderBy(s => s, StringComparer.Ordinal).Select(s => new CommInfo(s)).ToArray();
            }
            // For any tool other than UART, this stub returns one unit whose name is built from
            // the tool type. The library reports the tools it actually finds.
            return new[] { new CommInfo(ToolSerial(type)) };
        }

        public void Open(DeviceType deviceType, CommType tool, string toolName, InterfaceType interfaceType, OpenFlags flags)
        {
            var serial = tool == CommType.Uart ? toolName : ToolSerial(tool);
            if (tool != CommType.Uart && !string.IsNullOrWhiteSpace(toolName) && !string.Equals(toolName, serial, StringComparison.OrdinalIgnoreCase))
            {
                throw new RfpException(ApiErrorCode.ToolError, "Tool not found: " + toolName);
            }
            model = DeviceModel.Get(deviceType);
            deviceInfo = model.Info;
            this.deviceType = deviceType;
            device = null;
            deviceInfoRead = false;
            connectCodes.Clear();
            // The tool details are set here from the tool type alone, with a fixed version string.
            // The library takes them from the tool it opens.
            this.tool = new ToolInfo
            {
                Name = tool.DisplayName(),
                SerialName = serial,
                InterfaceName = interfaceType.DisplayName(),
                Version = "3.00",
                HasVersion = tool != CommType.Uart,
                HasPowerSupply = tool == CommType.E1 || tool == CommType.E2 || tool == CommType.E2L,
                HasUserIO = tool == CommType.E2 || tool == CommType.E2L,
                HasSpeed = true,
            };
            var dtr = ResetName(flags, OpenFlags.ExtraParam_Dtr_Reset, OpenFlags.ExtraParam_Dtr_Reset_I);
            var rts = ResetName(flags, OpenFlags.ExtraParam_Rts_Reset, OpenFlags.ExtraParam_Rts_Reset_I);
            Send($"OPEN {tool.DisplayName()} ({serial}) interface={interfaceType.DisplayName()} dtr-reset={dtr} rts-reset={rts}");
            Recv(this.tool.HasVersion ? $"TOOL READY V{this.tool.Version}" : "TOOL READY");
        }

        /// <summary>Ends the session; the device runs the user program or is held in reset.</summary>
        public void Close(CloseType type)
        {
            if (tool == null)
            {
                return;
            }
            Send(type == CloseType.RunUser ? "CLOSE (run the user program)" : "CLOSE (reset the target device)");
            tool = null;
            model = null;
            deviceInfo = null;
            device = null;
            deviceInfoRead = false;
            connectCodes.Clear();
        }

        public void SetPowerSupply(double voltage)
        {
            if (!Tool.HasPowerSupply)
            {
                throw new RfpException(ApiErrorCode.NotSupported, "The tool has no power supply");
            }
            if (voltage < 1.8 || 5.5 < voltage)
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, $"Voltage not supported: {voltage} V");
            }
            Send($"POWER {voltage:0.0} V");
        }

        public void SetConnectInfo(SecurityType type, byte[] code)
        {
            _ = Tool;
            connectCodes[type] = code.ToArray();
            Send($"AUTH CODE {type} ({code.Length} bytes)");
        }

        public void SetModePin(UserPort port)
        {
            if (!Tool.HasUserIO)
            {
                throw new RfpException(ApiErrorCode.NotSupported, "The tool has no user IO pins");
            }
            Send($"MODE PIN IO0-IO5={port}");
        }

        public bool HasDefaultInitialBaudrate() => Model.DefaultInitialBaudrate > 0;

        /// <summary>Loads the stand-in device from its file and checks the ID code.</summary>
        public void Connect(ModeEntryType mode, int speed, ConnectFlags flags, HexBuffer writeData)
        {
            var m = Model;
            Info("Connecting to the target device");
            var endian = flags.HasFlag(ConnectFlags.Data_Big_Endian) ? "big" : "little";
            var svr = flags.HasFlag(ConnectFlags.SVR_Overwrite) ? "overwrite" : flags.HasFlag(ConnectFlags.SVR_Disable) ? "disable" : "default";
            var hotp = flags.HasFlag(ConnectFlags.HOTP) ? " hotp" : flags.HasFlag(ConnectFlags.RHOTP) ? " rhotp" : "";
            Send($"CONNECT mode={StandInDevice.CanonicalName(mode)} speed={(speed > 0 ? speed.ToString() : "default")} endian={endian}"
                + $" wide-voltage={OnOff(flags.HasFlag(ConnectFlags.High_Voltage_Mode))} svr={svr} rl78lpdf={OnOff(flags.HasFlag(ConnectFlags.RL78LPDF))}{hotp}");
            // The target's memory, options and lifecycle state come from a file through
            // StandInDevice rather than from a device reached over the tool. The stub rewrites
            // that file with Save after writes, erases and state changes.
            var loaded = StandInDevice.Load(deviceType!, m);
            if (loaded.Options.TryGetValue(OptionDataType.Id1, out var id) && id.Any(s => s != 0xFF))
            {
                Send("AUTH ID CODE");
                if (!connectCodes.TryGetValue(SecurityType.Id1, out var code) || !code.SequenceEqual(id))
                {
                    Recv("AUTH NG");
                    throw new RfpException(ApiErrorCode.AuthenticationError, "ID code mismatch");
                }
                Recv("AUTH OK");
            }
            device = loaded;
            Recv("CONNECT OK");
        }

        public void GetClockInfo(out ClockInfo info)
        {
            var m = Model;
            info = new ClockInfo
            {
                IsSetupRequired = m.ClockSetupRequired,
                HasRangeInputClock = m.HasRangeInputClock,
                InputClock = new ClockRange(m.MinInputClock, m.MaxInputClock),
            };
        }

        public void SetupClock(int inputClock, int multiplier1, int multiplier2)
        {
            RequireConnected();
            if (!Model.ClockSetupRequired)
            {
                throw new RfpException(ApiErrorCode.NotSupported, "Clock setup is not supported by the device");
            }
            if (!new ClockRange(Model.MinInputClock, Model.MaxInputClock).InRange(inputClock))
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, $"Input clock not supported: {inputClock} Hz");
            }
            Send($"CLOCK input={inputClock} Hz multiplier={multiplier1},{multiplier2}");
        }

        public IEnumerable<int> GetBaudrateInfo(out BaudrateInfo info)
        {
            var m = Model;
            info = new BaudrateInfo { DefaultBaudrate = m.DefaultBaudrate, IsSetupRequired = m.BaudrateSetupRequired };
            return m.Speeds.ToArray();
        }

        public void SetupBaudrate(int baudrate)
        {
            RequireConnected();
            if (!Model.Speeds.Contains(baudrate))
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, "Speed not supported: " + baudrate);
            }
            Send($"BAUDRATE {baudrate}");
        }

        public void GetDeviceInfo()
        {
            RequireConnected();
            Send("GET DEVICE INFO");
            Recv($"{Model.Info.DeviceName} ({Model.DeviceCode}), boot firmware V{Model.BootFirmware}");
            deviceInfoRead = true;
        }

        public IEnumerable<string> GetSignatureMessage()
        {
            var m = Model;
            return new[] { "Device Name: " + m.Info.DeviceName, "Device Code: " + m.DeviceCode, "Boot Firmware: V" + m.BootFirmware };
        }

        public IEnumerable<string> GetMemorySizeMessage()
        {
            return Model.Areas.Select(s => $"{s.Name}: {s.Range} ({SizeText(s.Range.Size)})").ToArray();
        }

        public void CheckAreaOver(HexBuffer data)
        {
            var outside = data.DataRanges.RemoveAddress(Model.Areas.ToAddressRange()).ToArray();
            if (outside.Length > 0)
            {
                throw new RfpException(ApiErrorCode.InvalidAddress, "Data outside the device memory: " + outside[0]);
            }
        }

        public DlmStateType ReadState()
        {
            var dev = RequireConnected();
            RequireTrustZone();
            Info("Reading the DLM state");
            Send("DLM READ");
            Recv("DLM " + StateName(dev.DlmState));
            return dev.DlmState;
        }

        public void WriteState(DlmStateType state, bool useUniqueId)
        {
            var dev = RequireConnected();
            RequireTrustZone();
            ChangeState(dev, state, useUniqueId);
        }

        /// <summary>Writes one option of the data to the device, or with CheckOnly only checks that it can be written.</summary>
        public void WriteDeviceOption(HexBuffer data, OptionDataType type, WriteDeviceOptionFlags flags)
        {
            var dev = RequireConnected();
            if (!data.GetOption(type, out byte[] value))
            {
                return;
            }
            CheckOption(dev, type, value);
            if (flags.HasFlag(WriteDeviceOptionFlags.CheckOnly))
            {
                return;
            }
            WriteOption(dev, type, value);
            dev.Save();
        }

        public void BlankCheck(AddressRange range, out bool blank)
        {
            var dev = RequireConnected();
            if (!Model.Info.SupportsRangeBlankCheck)
            {
                throw new RfpException(ApiErrorCode.NotSupported, "Range blank check is not supported by the device");
            }
            var ranges = CheckRanges(new[] { range });
            Send($"BLANK CHECK {Text(range)}");
            blank = ranges.All(s => IsBlank(dev.Read(s)));
            Recv(blank ? "BLANK" : "NOT BLANK");
            Info($"Blank check {range}: {(blank ? "Blank" : "Not Blank")}");
        }

        /// <summary>Checks every area of the type; it stops at the first byte that is not blank.</summary>
        public void BlankCheck(AreaType area, out bool blank, out bool complete)
        {
            var dev = RequireConnected();
            var areas = AreasOf(area);
            if (areas.Length == 0)
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, "No memory area to blank check: " + area);
            }
            blank = true;
            complete = true;
            foreach (var s in areas)
            {
                Send($"BLANK CHECK {Text(s.Range)}");
                var index = dev.Read(s.Range).AsSpan().IndexOfAnyExcept((byte)0xFF);
                if (index >= 0)
                {
                    Recv($"NOT BLANK 0x{s.Range.Start + (uint)index:X8}");
                    blank = false;
                    complete = false;
                    break;
                }
                Recv("BLANK");
            }
            Info($"Blank check {area}: {(blank ? "Blank" : "Not Blank")}");
        }

        public void AutoProcedure(AutoProcedureActions actions, HexBuffer data, IEnumerable<AddressRange> ranges, SumTypes sumType, AutoProcedureFlags flags)
        {
            var dev = RequireConnected();
            var list = CheckRanges(ranges);
            var targets = Targets(data, list,
                flags.HasFlag(AutoProcedureFlags.EmptyAreaInCodeFlashFillToZero), flags.HasFlag(AutoProcedureFlags.EmptyAreaInDataFlashFillToZero));
            var options = data.Options.OrderBy(s => s.Key == OptionDataType.DLM).ThenBy(s => s.Key).ToArray();

            if (actions.HasFlag(AutoProcedureActions.FlashOptionsWrite))
            {
                foreach (var option in options)
                {
                    CheckOption(dev, option.Key, option.Value);
                }
            }
            if ((actions & (AutoProcedureActions.UserCodeFlashWrite | AutoProcedureActions.FlashOptionsWrite)) != 0
                && data.IsSecureFileLoaded && data.SecureLoaderPassword is { } password)
            {
                Send($"SECURE LOADER PASSWORD (key {password.Key.Length} bytes, MAC {password.Mac.Length} bytes)");
            }
            if (actions.HasFlag(AutoProcedureActions.UserCodeFlashErase) && !flags.HasFlag(AutoProcedureFlags.DisableErase))
            {
                Info("Erasing the selected blocks");
                EraseBlocks(dev, list.AlignEraseUnit(deviceInfo!).ToArray());
            }
            if (actions.HasFlag(AutoProcedureActions.UserCodeFlashWrite))
            {
                Info("Writing data to the target device");
                ProgramData(dev, data, targets);
            }
            if (actions.HasFlag(AutoProcedureActions.FlashOptionsWrite))
            {
                Info("Writing flash options");
                foreach (var option in options)
                {
                    WriteOption(dev, option.Key, option.Value);
                }
                dev.Save();
            }
            if (actions.HasFlag(AutoProcedureActions.UserCodeFlashVerify))
            {
                Info("Verifying data on the target device");
                VerifyData(dev, data, targets, flags.HasFlag(AutoProcedureFlags.VerifyByTransfer));
            }
            if (actions.HasFlag(AutoProcedureActions.FlashOptionsVerify))
            {
                Info("Verifying flash options");
                VerifyOptions(dev, options, flags.HasFlag(AutoProcedureFlags.DisableIDVerify));
            }
            var unify = flags.HasFlag(AutoProcedureFlags.UnifyChecksumReferenceDestinations);
            if (actions.HasFlag(AutoProcedureActions.UserCodeFlashChecksumCalculate))
            {
                Checksums("Checksum", sumType, list, unify, group =>
                {
                    Send($"CHECKSUM {SumName(sumType)} {string.Join(", ", group.Select(Text))}");
                    var value = Sum(sumType, group.Select(dev.Read));
                    Recv($"0x{value:X8}");
                    return value;
                });
            }
            if (actions.HasFlag(AutoProcedureActions.UserCodeFlashInputChecksumCheck))
            {
                Checksums("File checksum", sumType, list, unify,
                    group => Sum(sumType, group.Select(s => data.Read(s.Start, (int)s.Size, GetDataFlags.None))));
            }
        }

        /// <summary>Builds the data to be written (to an image file); nothing is sent to the device.</summary>
        public void WriteToHexBuffer(HexBuffer source, HexBuffer destination, IEnumerable<AddressRange> ranges, FlashFlags flags)
        {
            var targets = Targets(source, CheckRanges(ranges),
                flags.HasFlag(FlashFlags.EmptyAreaInCodeFlashFillToZero), flags.HasFlag(FlashFlags.EmptyAreaInDataFlashFillToZero));
            foreach (var s in targets)
            {
                destination.Write(s.Start, source.Read(s.Start, (int)s.Size, GetDataFlags.None));
            }
            foreach (var option in source.Options)
            {
                destination.SetOption(option.Key, option.Value.ToArray());
            }
        }

        /// <summary>Erases every area of the type; All also clears the flash options (the DLM state stays).</summary>
        public void Erase(AreaType area)
        {
            var dev = RequireConnected();
            var areas = AreasOf(area);
            Info(area switch
            {
                AreaType.All => "Erasing all areas and the flash options",
                AreaType.UserOption => "Erasing the flash options",
                _ => "Erasing " + string.Join(", ", areas.Select(s => $"{s.Name} ({s.Range})")),
            });
            EraseBlocks(dev, areas.Select(s => s.Range).ToArray());
            if (area == AreaType.All || area == AreaType.UserOption)
            {
                Send("OPTION CLEAR");
                dev.Options.Clear();
                dev.Save();
            }
        }

        /// <summary>Clears the option bytes that a failed start-up area switch left behind.</summary>
        public void SwasRecover()
        {
            var dev = RequireConnected();
            if (!Model.Info.HasSwasRecover)
            {
                throw new RfpException(ApiErrorCode.NotSupported, "SWAS recovery is not supported by the device");
            }
            Info("Recovering the start-up area switch");
            Send("SWAS RECOVER");
            dev.Options.Remove(OptionDataType.OptionByte);
            dev.Options.Remove(OptionDataType.OptionByteEx);
            dev.Save();
            Info("SWAS recovery completed");
        }

        public void Read(HexBuffer buffer, IEnumerable<AddressRange> ranges, ReadFlags flags)
        {
            var dev = RequireConnected();
            var list = CheckRanges(ranges);
            var ignoreBlank = flags.HasFlag(ReadFlags.IgnoreBlankArea);
            Info("Reading data from the target device");
            ForEachRange(EventProcessType.Read, list, range =>
            {
                Send($"READ {Text(range)}");
                if (!ignoreBlank)
                {
                    buffer.Write(range.Start, dev.Read(range));
                    return;
                }
                foreach (var block in EraseBlocksOf(range).Where(s => !IsBlank(dev.Read(s))))
                {
                    var part = new AddressRange(Math.Max(block.Start, range.Start), Math.Min(block.End, range.End));
                    buffer.Write(part.Start, dev.Read(part));
                }
            });
        }

        public void Read(HexBuffer buffer, AddressRange range, ReadFlags flags) => Read(buffer, new[] { range }, flags);

        /// <summary>UserOption reads the flash options (and the DLM state); other types read the areas' bytes.</summary>
        public void Read(HexBuffer buffer, AreaType area, ReadFlags flags)
        {
            if (area != AreaType.UserOption)
            {
                Read(buffer, AreasOf(area).Select(s => s.Range), flags);
                return;
            }
            var dev = RequireConnected();
            Info("Reading flash options");
            Send("OPTION READ");
            foreach (var option in dev.Options.OrderBy(s => s.Key))
            {
                buffer.SetOption(option.Key, option.Value.ToArray());
            }
            if (Model.Info.HasTrustZone)
            {
                buffer.SetOption(OptionDataType.DLM, ((uint)dev.DlmState).UIntToByte());
            }
        }

        /// <summary>Read-modify-write: erases the blocks of the ranges, writes the buffer's bytes there and verifies them.</summary>
        public void Write(HexBuffer buffer, IEnumerable<AddressRange> ranges, FlashFlags flags)
        {
            var dev = RequireConnected();
            var list = CheckRanges(ranges).AlignEraseUnit(deviceInfo!).ToArray();
            Info("Erasing the selected blocks");
            EraseBlocks(dev, list);
            Info("Writing data to the target device");
            ProgramData(dev, buffer, list);
            Info("Verifying data on the target device");
            VerifyData(dev, buffer, list, false);
        }

        /// <summary>Ends a session that is still open, as Close does with the target reset.</summary>
        public void Dispose() => Close(CloseType.NormalClose);

        #region Steps

        private void EraseBlocks(StandInDevice dev, AddressRange[] ranges)
        {
            ForEachRange(EventProcessType.Erase, ranges, range =>
            {
                Send($"ERASE {Text(range)}");
                dev.Erase(range);
            });
            dev.Save();
        }

        /// <summary>Writes the data's bytes of the targets in write units (0xFF around them); cells only go from 1 to 0.</summary>
        private void ProgramData(StandInDevice dev, HexBuffer data, AddressRange[] targets)
        {
            ForEachRange(EventProcessType.Write, targets.AlignWriteUnit(deviceInfo!).ToArray(), unit =>
            {
                var bytes = Enumerable.Repeat((byte)0xFF, (int)unit.Size).ToArray();
                foreach (var part in targets.FilterAddress(new[] { unit }))
                {
                    data.Read(part.Start, (int)part.Size, GetDataFlags.None).CopyTo(bytes, (int)(part.Start - unit.Start));
                }
                Send($"WRITE {Text(unit)} ({unit.Size} bytes)");
                dev.Program(unit.Start, bytes);
            });
            dev.Save();
        }

        private void VerifyData(StandInDevice dev, HexBuffer data, AddressRange[] targets, bool byTransfer)
        {
            ForEachRange(EventProcessType.Verify, targets, range =>
            {
                Send(byTransfer ? $"READ {Text(range)} (verify by transfer, compared here)" : $"VERIFY {Text(range)} (compared by the device)");
                var expected = data.Read(range.Start, (int)range.Size, GetDataFlags.None);
                var actual = dev.Read(range);
                var index = actual.AsSpan().CommonPrefixLength(expected);
                if (index < actual.Length)
                {
                    Recv("VERIFY NG");
                    throw new RfpException(ApiErrorCode.VerifyError,
                        $"Verify error at 0x{range.Start + (uint)index:X8}: device 0x{actual[index]:X2}, data 0x{expected[index]:X2}");
                }
                Recv("VERIFY OK");
            });
        }

        private void VerifyOptions(StandInDevice dev, KeyValuePair<OptionDataType, byte[]>[] options, bool skipId)
        {
            foreach (var (type, value) in options)
            {
                if (type == OptionDataType.Id1 && skipId)
                {
                    continue;
                }
                Send("OPTION READ " + type.DisplayName());
                var same = type == OptionDataType.DLM
                    ? ToState(value) == dev.DlmState
                    : dev.Options.TryGetValue(type, out var stored) && stored.SequenceEqual(value);
                if (!same)
                {
                    throw new RfpException(ApiErrorCode.VerifyError, "Flash option verify error: " + type.DisplayName());
                }
            }
        }

        /// <summary>Shows the checksum of each range, or with unify one checksum over all the ranges.</summary>
        private void Checksums(string label, SumTypes type, AddressRange[] ranges, bool unify, Func<AddressRange[], uint> calculate)
        {
            if (!Model.Info.SupportsChecksumTypes.Contains(type))
            {
                throw new RfpException(ApiErrorCode.NotSupported, "Checksum type not supported by the device: " + SumName(type));
            }
            var groups = unify ? new[] { ranges } : ranges.Select(s => new[] { s }).ToArray();
            Report(EventProcessType.Checksum, 0);
            var results = new List<string>();
            for (var i = 0; i < groups.Length; i++)
            {
                var value = calculate(groups[i]);
                var shown = groups[i].Length == 0 ? "" : $"{new AddressRange(groups[i][0].Start, groups[i][^1].End)}";
                results.Add(type == SumTypes.ADD16 ? $"{label} ({SumName(type)}) {shown}: 0x{value:X4}" : $"{label} ({SumName(type)}) {shown}: 0x{value:X8}");
                if (i + 1 < groups.Length)
                {
                    Report(EventProcessType.Checksum, (i + 1) * 100 / groups.Length);
                }
            }
            Report(EventProcessType.Checksum, 100);
            results.ForEach(Info);
        }

        #endregion Steps

        #region Options and DLM state

        private void CheckOption(StandInDevice dev, OptionDataType type, byte[] value)
        {
            if (!Model.Info.SupportedFlashOptions.Contains(type))
            {
                throw new RfpException(ApiErrorCode.NotSupported, "Flash option not supported by the device: " + type.DisplayName());
            }
            if (type == OptionDataType.DLM)
            {
                CheckTransition(dev.DlmState, ToState(value));
            }
        }

        private void WriteOption(StandInDevice dev, OptionDataType type, byte[] value)
        {
            if (type == OptionDataType.DLM)
            {
                ChangeState(dev, ToState(value), false);
                return;
            }
            Send($"OPTION WRITE {type.DisplayName()} ({value.Length} bytes)");
            dev.Options[type] = value.ToArray();
        }

        /// <summary>A lifecycle moves only forward; asking for the current state changes nothing.</summary>
        private static void CheckTransition(DlmStateType from, DlmStateType to)
        {
            if (to == DlmStateType.IllegalResetState || !Enum.IsDefined(to))
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, $"Invalid DLM state: 0x{(uint)to:X8}");
            }
            if ((uint)to < (uint)from)
            {
                throw new RfpException(ApiErrorCode.StateError, $"Cannot change the DLM state from {StateName(from)} to {StateName(to)}");
            }
        }

        private void ChangeState(StandInDevice dev, DlmStateType state, bool useUniqueId)
        {
            var from = dev.DlmState;
            CheckTransition(from, state);
            if (state == from)
            {
                Info($"DLM state: {StateName(from)} (unchanged)");
                return;
            }
            var uniqueId = useUniqueId ? " (unique ID)" : "";
            Send($"DLM TRANSITION {StateName(from)} -> {StateName(state)}{uniqueId}");
            dev.DlmState = state;
            dev.Save();
            Info($"DLM state: {StateName(from)} -> {StateName(state)}{uniqueId}");
        }

        private static DlmStateType ToState(byte[] value)
        {
            if (value.Length < 4)
            {
                throw new RfpException(ApiErrorCode.InvalidParameter, "Invalid DLM state option");
            }
            return (DlmStateType)BinaryPrimitives.ReadUInt32LittleEndian(value);
        }

        private static string StateName(DlmStateType state) => StandInDevice.CanonicalName(state);

        #endregion Options and DLM state

        #region Helpers

        private StandInDevice RequireConnected() =>
            device ?? throw new RfpException(ApiErrorCode.StateError, "The target device is not connected");

        private void RequireTrustZone()
        {
            if (!Model.Info.HasTrustZone)
            {
                throw new RfpException(ApiErrorCode.NotSupported, "DLM state is not supported by the device");
            }
        }

        private static RfpException NotOpen() => new RfpException(ApiErrorCode.StateError, "The tool is not open");

        /// <summary>The ranges cut at the area borders; a range outside every area is an error.</summary>
        private AddressRange[] CheckRanges(IEnumerable<AddressRange> ranges)
        {
            var list = ranges.ToArray();
            var outside = list.RemoveAddress(Model.Areas.ToAddressRange()).ToArray();
            if (outside.Length > 0)
            {
                throw new RfpException(ApiErrorCode.InvalidAddress, "Address outside the device memory: " + outside[0]);
            }
            return list.SplitByArea(deviceInfo!.Memory).ToArray();
        }

        /// <summary>
        /// The parts of the ranges to be written or verified: the data's bytes inside them, or the
        /// whole range of an area to be filled.
        /// </summary>
        private AddressRange[] Targets(HexBuffer data, AddressRange[] ranges, bool fillCode, bool fillData)
        {
            return ranges.SelectMany(range =>
            {
                var type = Model.Areas.First(s => s.Range.Contains(range.Start)).Type;
                if (type == AreaType.CodeFlash && fillCode || type == AreaType.DataFlash && fillData)
                {
                    return new[] { range };
                }
                return data.DataRanges.FilterAddress(new[] { range });
            }).SplitByArea(deviceInfo!.Memory).ToArray();
        }

        private MemoryAreaInfo[] AreasOf(AreaType area) =>
            Model.Areas.Where(s => area == AreaType.All || s.Type == area).ToArray();

        /// <summary>The whole erase blocks that the range touches.</summary>
        private IEnumerable<AddressRange> EraseBlocksOf(AddressRange range)
        {
            var area = Model.Areas.First(s => s.Range.Contains(range.Start));
            long unit = area.EraseUnit;
            for (var start = area.Range.Start + (range.Start - area.Range.Start) / unit * unit; start <= range.End; start += unit)
            {
                yield return new AddressRange((uint)start, (uint)Math.Min(start + unit - 1, area.Range.End));
            }
        }

        private void ForEachRange(EventProcessType process, AddressRange[] ranges, Action<AddressRange> action)
        {
            var total = Math.Max(1, ranges.Sum(s => s.Size));
            long done = 0;
            Report(process, 0);
            foreach (var range in ranges)
            {
                action(range);
                done += range.Size;
                var percent = (int)(done * 100 / total);
                if (percent < 100)
                {
                    Report(process, percent);
                }
            }
            Report(process, 100);
        }

        private static uint Sum(SumTypes type, IEnumerable<byte[]> parts)
        {
            if (type == SumTypes.CRC)
            {
                var crc = new Crc32();
                foreach (var part in parts)
                {
                    crc.Append(part);
                }
                return crc.GetCurrentHashAsUInt32();
            }
            uint sum = 0;
            foreach (var part in parts)
            {
                foreach (var b in part)
                {
                    sum += b;
                }
            }
            return sum & 0xFFFF;
        }

        private static string SumName(SumTypes type) => type == SumTypes.CRC ? "CRC-32" : "ADD16";

        private static bool IsBlank(byte[] data) => data.AsSpan().IndexOfAnyExcept((byte)0xFF) < 0;

        private static string ToolSerial(CommType type) => "SIM-" + type.ToString().ToUpperInvariant();

        private static string ResetName(OpenFlags flags, OpenFlags reset, OpenFlags inverted) =>
            flags.HasFlag(reset) ? "on" : flags.HasFlag(inverted) ? "inverted" : "off";

        private static string OnOff(bool value) => value ? "on" : "off";

        private static string SizeText(long size) => size % 1024 == 0 ? $"{size / 1024} KB" : $"{size} bytes";

        private static string Text(AddressRange range) => $"0x{range.Start:X8}-0x{range.End:X8}";

        private void Info(string message)
        {
            if (!SuppressInformationEvent)
            {
                Information?.Invoke(this, new FlashMessageEventArgs(message));
            }
        }

        /// <summary>
        /// The stub composes this trace text to describe each step. It is not the traffic that the
        /// library exchanges with the tool.
        /// </summary>
        private void Send(string command) => Trace?.Invoke(this, new FlashMessageEventArgs("SEND " + command));

        private void Recv(string reply) => Trace?.Invoke(this, new FlashMessageEventArgs("RECV " + reply));

        private void Report(EventProcessType process, int percent) => Progress?.Invoke(this, new FlashProgressEventArgs(process, percent));

        #endregion Helpers
    }
}
