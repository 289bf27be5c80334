/*
 * Drives a command-line flash programming session through a Flash object. It loads the user's hex
 * files, binary files, raw data, key files and option settings into a HexBuffer, then opens the
 * tool and connects to the target. It then sets up clock and baud rate and runs erase, write,
 * verify, checksum, blank check, read, read-modify-write or image-file output. Every method is
 * static and takes the Flash instance and the ProjectData holding the parsed options, and some
 * methods write chosen defaults (Speed, InputClock) back into ProjectData so that later steps see
 * them. Address ranges for each operation come from the device's memory areas, narrowed by the
 * include and exclude ranges and split per area, and an empty result raises ArgumentException.
 */
using CaltaTor.FlashProgrammer;
using CaltaTor.FlashProgrammer.Api;
using CaltaTor.FlashProgrammer.CommandLine;
using CaltaTor.FlashProgrammer.DataType;
using static CaltaTor.FlashProgrammer.RFP.CLI.CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AreaList = System.Collections.Generic.IEnumerable<CaltaTor.FlashProgrammer.DataType.MemoryAreaInfo>;
using RangeList = System.Collections.Generic.IEnumerable<CaltaTor.FlashProgrammer.DataType.AddressRange>;


namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    // フラッシュメモリ書き込み方式毎の書く処理を実行する機能を提供します
    internal static class FlashWriter
    {
        #region ファイル

        // 指定された複数の書き込みデータを書き込みバッファに取り込む
        public static void LoadUserData(HexBuffer writeData, ProjectData project)
        {
            // The password is set on the buffer before any LoadFile call below, so it is already
            // in place when those files are read; a null, empty or whitespace password is skipped.
            if (!project.FilePassword.IsNullOrWhiteSpace())
            {
                writeData.SetPassword(project.FilePassword);
            }

            // extList is a lazy LINQ query, so each Count or Any call below enumerates HexFiles
            // again and calls GetFileType again for every file.
            var extList = project.HexFiles.Select(s => RfpFile.GetFileType(s.FileName));

            // RFPでサポートしていないがRFMでサポートしている拡張子が来た場合、
            // 例外になるがその対応
            if (extList.Count() > 1 && extList.Any(s => s.IsSingleUseOnlyFileType()) ||
                                       extList.Count(s => s.IsImageFileType()) > 1)
            {
                // Reached when there are two or more hex files and at least one is a
                // single-use-only type, or when two or more are image types; && binds tighter than
                // ||. A lone single-use-only file passes, but the same file plus one ordinary hex
                // file throws.
                throw new ArgumentException("Multiple files cannot be specified with image file");
            }

            // Hex files are loaded in the order given, each at its own address offset.
            foreach (var file in project.HexFiles)
            {
                var offset = file.Address;
                var info = RfpFile.GetFileInfo(file.FileName);

                // The offset is printed only when it is above zero, e.g. "Offset=0x00010000, ";
                // size and CRC come from GetFileInfo and are read before the file is loaded into
                // the buffer.
                Terminal.WriteLine($"Load: {file.FileName.DP()} ({(offset > 0 ? $"Offset=0x{offset:X8}, " : "")}Size={info.Size}, CRC={info.Crc:X8})");

                writeData.LoadFile(file.FileName, offset, fileFlags: FileFlags.None);
            }

            // [-file(memory)]
            foreach (var file in project.BinaryFiles)
            {
                // The hex loop runs first, so a secure file loaded there makes any -file binary
                // input an error before that binary is loaded.
                if (writeData.IsSecureFileLoaded)
                {
                    throw new ArgumentException(Messages.SecureFileWithUnusedOption("bin"));
                }

                Terminal.WriteLine($"Load: {file.FileName.DP()} (Offset={file.Address:X8})");

                // Binary files have no address records of their own, so each is placed at the
                // address given with its option.
                writeData.LoadBinary(file.FileName, file.Address, FileFlags.DataOnly);
            }

            // [-filedata(memory)]
            foreach (var data in project.BinaryData)
            {
                // The same secure-file rule applies to inline data; it is checked on every entry,
                // so the first entry already fails.
                if (writeData.IsSecureFileLoaded)
                {
                    throw new ArgumentException(Messages.SecureFileWithUnusedOption("data"));
                }

                // Inline data bytes are written straight into the buffer at their address, after
                // all hex and binary files have been loaded.
                writeData.Write(data.Address, data.Data);
            }

            // [-UserKeyFile(option bytes/security id/C0 wrote)]
            foreach (var file in project.UserKeyFiles)
            {
                // User key files are loaded without the secure-file check that the binary and data
                // loops perform.
                Terminal.WriteLine($"Load: {file.FileName.DP()} (Offset={file.Address:X8})");

                writeData.LoadUserKey(file.FileName, file.Address);
            }

            // [-flashoption(option bytes/C0 wrote)]
            foreach (var flashOption in project.FlashOptions)
            {
                // Flash options given on the command line are refused once an image file has been
                // loaded.
                if (writeData.IsImageFileLoaded)
                {
                    throw new ArgumentException(Messages.ImageFileWithUnusedOption("flashoption"));
                }

                // Each option key and value is handed to the buffer in the order FlashOptions
                // yields them.
                writeData.SetOption(flashOption.Key, flashOption.Value);
            }

            // (secure flash/SLDWD normal flash)
            if (project.KeyPassword.Length == project.SecureLoaderPasswordSize &&
                project.MacPassword.Length == project.SecureLoaderPasswordSize)
            {
                // The secure loader password is set only when both the key and the MAC passwords
                // have exactly SecureLoaderPasswordSize entries. With a size of 16, a 16-entry key
                // and an 8-entry MAC skip this call without an error.
                writeData.SetSecureLoaderPassword(
                    project.SecureLoaderPasswordSize, project.KeyPassword, project.MacPassword);
            }
        }

        #endregion ファイル

        #region Addressの取得

        #region 指定サイズ情報に含まれる積集合を作る

        /// <summary>
        /// Turns a set of memory areas into the address ranges to process. It converts the areas to
        /// ranges, keeps only the parts inside RangeInclude, removes RangeExclude, and splits what
        /// remains at the device's memory area boundaries. The result is materialised so that the
        /// empty check and the caller use the same array.
        /// </summary>
        private static AddressRange[] GetFilteredAddressRanges(
            Flash flash, AreaList memoryAreas, ProjectData project)
        {
            // MemoryAreaInfo[] => AddressRange[]
            var ranges = memoryAreas.ToAddressRange()

                // AddressRange[] & std::includeRange
                .FilterAddress(project.RangeInclude)

                // AddressRange[] & std::excludedRange
                .RemoveAddress(project.RangeExclude)

                // AddressRange[] & by flash.Device.memoryFlashArea
                .SplitByArea(flash.Device.Memory)

                .ToArray();

            // The result is empty when, for example, the include range lies wholly outside the
            // chosen areas or the exclude range covers all of them; nothing could be processed, so
            // this throws instead of returning an empty array.
            if (ranges.Empty())
            {
                throw new ArgumentException("No range for processing");
            }

            return ranges;
        }

        #endregion 指定サイズ情報に含まれる積集合を作る

        #region 操作した物を読みだす

        // 消去領域 + 書き込み領域 + ビット操作取得
        // Erase area + write area + bit operation acquisition

        // WriteのAuto Procedureの時に使われる
        #region  フラッシュの書き込み領域を取得
        // Get the flash write area
        internal static AddressRange[] GetWriteAddressRanges(Flash flash, ProjectData project)
        {
            // Only areas that support writing are considered, so read-only areas never reach the
            // auto procedure or the image output.
            return GetFilteredAddressRanges(flash, flash.Device.Memory.Areas.Where(s => s.SupportsWrite), project);
        }

        #endregion フラッシュの書き込み領域を取得

        // BlankCheckのAutoProcedureの時に使われる
        #region ブランクチェックを実行できるフラッシュ領域を取得
        // Get the flash area where blank checking can be performed
        internal static AddressRange[] GetBlankCheckAddressRanges(Flash flash, ProjectData project)
        {
            // Areas without blank-check support are dropped before the include and exclude filters
            // run.
            return GetFilteredAddressRanges(flash, flash.Device.Memory.Areas.Where(s => s.SupportsBlankCheck), project);
        }

        #endregion ブランクチェックを実行できるフラッシュ領域を取得

        // ReadのAutoProcedureの時に使われる
        #region  フラッシュの読み出し領域を取得
        // Get flash read area
        internal static AddressRange[] GetReadAddressRanges(Flash flash, ProjectData project)
        {
            // Reading applies no capability filter: every memory area is a candidate, narrowed
            // only by the include and exclude ranges.
            return GetFilteredAddressRanges(flash, flash.Device.Memory.Areas, project);
        }

        #endregion フラッシュの読み出し領域を取得

        #region  消去範囲を取得
        // 指定された書き込みデータ、またはビット操作がある場合の書き込み領域を取得
        // Get write area when there is write data or bit operation specified
        internal static AddressRange[] GetReadModifyWriteAddressRanges(Flash flash, ProjectData project)
        {
            // The read-modify-write ranges ignore RangeInclude and RangeExclude; they are driven
            // only by the addresses named in -write32 and -writebit.
            var writableArea = flash.Device.Memory.Areas.Where(s => s.SupportsWrite);
            // The ranges of both option lists are joined and then sorted and merged, so two writes
            // to nearby or the same addresses become one range.
            var writeInfo = project.Write32.Select(s => s.AddressRange).Concat(project.WriteBit.Select(s => s.AddressRange)).SortAndMerge();

            // The targets are clipped to writable areas, then widened first to the write unit and
            // then to the erase unit. ReadModifyWrite reads and rewrites these whole units, which
            // keeps the bytes around each target word intact.
            var ranges = writableArea

                // AreaType[] => AddressRange[]
                .ToAddressRange()

                // 積集合
                .FilterAddress(writeInfo)

                // 対象ユーザが指定した領域について、書き込み単位にアライメント
                .AlignWriteUnit(flash.Device)

                // 対象ユーザが指定した領域について、ブロックの最低消去サイズにアライメント
                .AlignEraseUnit(flash.Device)

                // 配列に
                .ToArray();

            // 対象が0になる場合は、
            // 処理を行わないのでExceptionにしている
            if (ranges.Empty())
            {
                // Reached when no -write32 or -writebit address falls inside a writable area.
                throw new ArgumentException("No range for processing");
            }

            return ranges;
        }

        #endregion 消去範囲を取得
        #endregion 操作した物を読みだす

        #endregion Addressの取得

        #region デバイス

        #region フラッシュデバイスの制御

        #region フラッシュデヴァイスへの接続
        /// <summary>
        /// Opens the tool connection and reports its name, serial, interface and firmware version.
        /// The DTR and RTS reset modes are turned into open flags first.
        /// </summary>
        public static void ConnectToTool(Flash flash, ProjectData project)
        {
            if (!project.ToolSpecified)
            {
                // ToolSpecified must be set (by -tool or -port, as the message says) before
                // anything is opened.
                throw new ArgumentException("Option required: -tool or -port");
            }

            // DtrReset and RtsReset each hold one value, so at most one DTR flag and at most one
            // RTS flag are set. For example, DtrReset=Reset with RtsReset=ResetInvert gives
            // ExtraParam_Dtr_Reset | ExtraParam_Rts_Reset_I.
            var openFlags = OpenFlags.None;

            if (project.DtrReset == ComPortReset.Reset)
            {
                // Plain assignment here gives the same result as |= because openFlags is still
                // None at this point.
                openFlags = OpenFlags.ExtraParam_Dtr_Reset;
            }

            if (project.DtrReset == ComPortReset.ResetInvert)
            {
                openFlags |= OpenFlags.ExtraParam_Dtr_Reset_I;
            }

            if (project.RtsReset == ComPortReset.Reset)
            {
                openFlags |= OpenFlags.ExtraParam_Rts_Reset;
            }

            if (project.RtsReset == ComPortReset.ResetInvert)
            {
                openFlags |= OpenFlags.ExtraParam_Rts_Reset_I;
            }

            // The tool details printed below are read from flash.Tool after this Open call.
            flash.Open(project.Device, project.Tool, project.ToolName, project.Interface, openFlags);

            // The serial name is appended in parentheses only when the tool reports one.
            if (flash.Tool.SerialName.IsNullOrWhiteSpace())
            {
                Terminal.WriteLine("Tool: " + flash.Tool.Name);
            }
            else
            {
                Terminal.WriteLine($"Tool: {flash.Tool.Name} ({flash.Tool.SerialName})");
            }

            if (!flash.Tool.InterfaceName.IsNullOrWhiteSpace())
            {
                Terminal.WriteLine("Interface: " + flash.Tool.InterfaceName);
            }

            // After a firmware update both the update line and the version line are printed, since
            // HasVersion is checked separately.
            if (flash.Tool.IsUpdated)
            {
                Terminal.WriteLine("Tool Firmware Update: V" + flash.Tool.OldVersion + " -> V" + flash.Tool.Version);
            }

            if (flash.Tool.HasVersion)
            {
                Terminal.WriteLine("Tool Firmware Version: V" + flash.Tool.Version);
            }
        }

        #endregion フラッシュデヴァイスへの接続

        #region フラッシュデヴァイスからの切断
        /// <summary>
        /// With RunAfterDisconnect the close uses RunUser; otherwise it uses NormalClose.
        /// </summary>
        public static void DisconnectFromTool(Flash flash, ProjectData project)
        {
            Terminal.WriteLine();
            flash.Close(project.RunAfterDisconnect ? CloseType.RunUser : CloseType.NormalClose);
        }

        #endregion フラッシュデヴァイスからの切断

        #region エミュレータからの電源供給
        /// <summary>
        /// Does nothing on tools without a power supply. A voltage of zero or less leaves the
        /// supply untouched and prints "OFF"; a voltage of 3.3 is applied and printed as "3.3V".
        /// </summary>
        public static void OutputPowerSupply(Flash flash, ProjectData project)
        {
            if (flash.Tool.HasPowerSupply)
            {
                string voltage = "OFF";

                if (project.Voltage > 0)
                {
                    flash.SetPowerSupply(project.Voltage);
                    voltage = $"{project.Voltage:0.0}V";
                }

                Terminal.WriteLine("Emulator power supply: " + voltage);
            }
        }

        #endregion エミュレータからの電源供給

        #region ターゲットマイクロコントローラへの接続
        /// <summary>
        /// Builds the connection flags from the project options and connects to the target in the
        /// chosen mode, passing writeData along with the call.
        /// </summary>
        public static void ConnectToDevice(Flash flash, ProjectData project, HexBuffer writeData)
        {
            // [-auth]
            foreach (var authentication in project.Authentication)
            {
                // Every -auth entry is registered before Connect so that the authentication data
                // is present when the connection starts.
                flash.SetConnectInfo(authentication.Key, authentication.Value);
            }

            // HwCodeFlashSelfWriteEnvironment
            if (flash.Tool.HasUserIO && project.ModeEntry == ModeEntryType.P32p33)
            {
                // The mode pin is driven only for the P32p33 mode entry on tools with user I/O,
                // and there is a 10 ms pause before the flags are built and Connect is called.
                flash.SetModePin(project.ModeEntryPort);
                Thread.Sleep(10);
            }

            // Exactly one endian flag is always set: Big sets Data_Big_Endian, and any other value
            // sets Data_Little_Endian.
            ConnectFlags flags = ConnectFlags.None;

            if (project.WideVoltage)
            {
                flags |= ConnectFlags.High_Voltage_Mode;
            }
            if (project.Endianness == EndiannessType.Big)
            {
                flags |= ConnectFlags.Data_Big_Endian;
            }
            else
            {
                flags |= ConnectFlags.Data_Little_Endian;
            }
            // SvrOverwrite takes precedence: when both options are set, only SVR_Overwrite is
            // added.
            if (project.SvrOverwrite)
            {
                flags |= ConnectFlags.SVR_Overwrite;
            }
            else if (project.SvrDisable)
            {
                flags |= ConnectFlags.SVR_Disable;
            }
            if (project.IsRL78LPDF)
            {
                flags |= ConnectFlags.RL78LPDF;
            }
            // Like the SVR pair, HOTP wins over RHOTP when both authentication types are present.
            if (project.Authentication.ContainsKey(SecurityType.HOTP))
            {
                flags |= ConnectFlags.HOTP;
            }
            else if (project.Authentication.ContainsKey(SecurityType.RHOTP))
            {
                flags |= ConnectFlags.RHOTP;
            }

            // Speed stays 0 unless the tool has a default initial baud rate. In that case a zero
            // project.Speed is replaced by that default and written back, so SetupDeviceBaudrate
            // later sees a nonzero value.
            int speed = 0;

            if (flash.HasDefaultInitialBaudrate())
            {
                if (project.Speed == 0)
                {
                    project.Speed = flash.DefaultInitialBaudrate;
                }

                speed = project.Speed;
            }

            flash.Connect(project.ModeEntry, speed, flags, writeData);
        }

        #endregion ターゲットマイクロコントローラへの接続

        #region クロック調整

        /// <summary>
        /// Configures the target clock only when the device reports that setup is required. An
        /// InputClock of 0 means none was given: the user is asked when a range is allowed,
        /// otherwise the range minimum is used. The chosen value is stored back into the project.
        /// </summary>
        public static void SetupDeviceClock(Flash flash, ProjectData project)
        {
            flash.GetClockInfo(out var clockInfo);

            if (clockInfo.IsSetupRequired)
            {
                if (project.InputClock == 0)
                {
                    if (clockInfo.HasRangeInputClock)
                    {
                        project.InputClock = QueryInputClock(clockInfo);
                    }
                    else
                    {
                        project.InputClock = clockInfo.InputClock.Min;
                    }
                }

                // The clock is printed in MHz, e.g. 12000000 Hz shows as "12 MHz". SetupClock
                // below still runs when InputClock stays 0.
                if (project.InputClock > 0)
                {
                    Terminal.WriteLine($"Main Clock: {project.InputClock / 1000000.0} MHz");
                }

                flash.SetupClock(project.InputClock, 0, 0);
            }
        }

        /// <summary>
        /// Keeps asking until the reply converts to a clock inside InputClock's range; an empty or
        /// whitespace reply ends the loop by throwing OperationCanceled.
        /// </summary>
        private static int QueryInputClock(ClockInfo clockInfo)
        {
            int inputClock = 0;

            do
            {
                // The limits are shown in MHz with one decimal place; the reply is scaled by
                // 1000000 into Hz, so "12.5" becomes 12500000 before the range test.
                string value = Terminal.Query($"Main clock [MHz] ({clockInfo.InputClock.Min / 1000000.0:0.0} - {clockInfo.InputClock.Max / 1000000.0:0.0})");

                if (value.IsNullOrWhiteSpace())
                {
                    // 操作キャンセル
                    throw new RfpException(ApiErrorCode.OperationCanceled, "User Cancelled");
                }

                // input -> Hz
                inputClock = ParameterConverter.ToIntegerWithFloatingPoint(value, 1000000);
            }
            while (!clockInfo.InputClock.InRange(inputClock));

            // Only a value that passed the InRange test is returned.
            return inputClock;
        }

        #endregion クロック調整

        #region 転送速度

        /// <summary>
        /// Fixes the communication speed, prints it and then reads the device information. A zero
        /// Speed is replaced by the device's default baud rate and written back into the project.
        /// </summary>
        public static void SetupDeviceBaudrate(Flash flash, ProjectData project)
        {
            flash.GetBaudrateInfo(out var baudrateInfo);

            if (project.Speed == 0)
            {
                project.Speed = baudrateInfo.DefaultBaudrate;
            }

            if (flash.Tool.HasSpeed)
            {
                // The FINE interface reports its speed in Hz and the others in bps; the "#,0"
                // format groups digits, e.g. 1000000 prints as "1,000,000".
                if (project.Interface == InterfaceType.FINE)
                {
                    Terminal.WriteLine($"Speed: {project.Speed:#,0} Hz");
                }
                else
                {
                    Terminal.WriteLine($"Speed: {project.Speed:#,0} bps");
                }
            }

            // The baud rate is sent to the device only when it asks for setup; the speed line
            // above is printed either way when the tool has a speed setting.
            if (baudrateInfo.IsSetupRequired)
            {
                flash.SetupBaudrate(project.Speed);
            }

            // Device information is read whether or not baud rate setup ran, just before the
            // device name is printed.
            flash.GetDeviceInfo();
            Terminal.WriteLine("Connected to " + flash.Device.DeviceName);
        }

        #endregion 転送速度

        #region DLMステート調整

        // お任せモード
        private static bool NeedsAutomaticStateTransition(ProjectData project)

        {
            // True when any erase, write, verify or memory-read action is requested, or when a
            // state transition is asked for explicitly.
            return project.HasActionWithDeviceErase || project.HasActionWithDeviceWrite || project.HasActionWithDeviceVerify || project.HasActionWithDeviceMemoryRead || project.TransitionState;
        }

        /// <summary>
        /// Acts only on TrustZone devices. It reads the current DLM state and, when asked, checks
        /// whether the DLM option in writeData can be applied. It then moves a device still in the
        /// Normal state to UserC (type 1) or Secure (other types) before memory is touched.
        /// </summary>
        public static void PrepareDeviceStateTransition(Flash flash, HexBuffer writeData, ProjectData project)
        {
            // TrustZone device
            if (flash.Device.HasTrustZone)
            {
                // Security mode or Address Range check mode
                var toState = flash.Device.HasTrustZoneType1
                    ? DlmStateType.UserC
                    : DlmStateType.Secure;

                DlmStateType currentState;

                // Information events are suppressed only for the read and the check, and the
                // finally block turns them back on even when ReadState or the check throws.
                try
                {
                    // (!) Important: Suppresses the firing of related information events.
                    flash.SuppressInformationEvent = true;

                    currentState = flash.ReadState();

                    // The check runs for an explicit -transition request, or when programming with
                    // a DLM option in the buffer. It uses CheckOnly, so nothing is written here.
                    if (project.TransitionState || project.Program && writeData.HasOption(OptionDataType.DLM))
                    {
                        Terminal.Write("Checking whether the state transition is possible: ");
                        flash.WriteDeviceOption(writeData, OptionDataType.DLM, WriteDeviceOptionFlags.CheckOnly);
                        Terminal.WriteLine("OK");
                    }
                }
                finally
                {
                    flash.SuppressInformationEvent = false;
                }

                // The automatic move happens only from Normal, and it passes false where
                // TransitionState passes project.UseUniqueID.
                if (currentState == DlmStateType.Normal && NeedsAutomaticStateTransition(project))
                {
                    flash.WriteState(toState, false);
                }
            }
        }

        #endregion DLMステート調整

        #region DLMステート移行

        /// <summary>
        /// Moves to the DLM state the user named, using the unique ID when requested.
        /// </summary>
        public static void TransitionState(Flash flash, ProjectData project)
        {
            flash.WriteState(project.DlmState, project.UseUniqueID);
            Terminal.WriteLine();
        }

        #endregion DLMステート移行

        #endregion フラッシュデバイスの制御

        #region 操作まわり

        #region DeviceInformation表示
        // ターゲットの型名（Product Code）、ID info.、及びフラッシュROM/RAM サイズを表示する
        public static void ShowDeviceSignature(Flash flash)
        {
            // Signature and memory size messages are each followed by a blank line.
            Terminal.WriteLines(flash.GetSignatureMessage());
            Terminal.WriteLine();

            Terminal.WriteLines(flash.GetMemorySizeMessage());
            Terminal.WriteLine();
        }

        #endregion DeviceInformation表示

        #region アドレス全体を対象にBlankCheck
        /// <summary>
        /// Returns true only when every checked range or area reports blank; any single non-blank
        /// result makes the whole check false, but checking goes on so that each line is printed.
        /// </summary>
        public static bool BlankCheck(Flash flash, ProjectData project)
        {
            bool allBlank = true;
            // The ranges are computed first, so an empty selection throws before any output is
            // written or events are suppressed.
            var ranges = GetBlankCheckAddressRanges(flash, project);

            Terminal.WriteLine(EventProcessType.BlankCheck.DisplayName());
            flash.SuppressInformationEvent = true;
            // Devices with range blank check get one check per aligned range. Other devices are
            // checked area by area, each area covering whatever part of the ranges lies in it.
            if (flash.Device.SupportsRangeBlankCheck)
            {

                // RangeBlankCheckを判定するのは１バイト単位で行うため、MFAなどを考えると0xFFがはみ出してしまう可能性がある
                // ブロック全体を見るようにする

                // Range of AddressRange supports range blank check is only in it A byte size + A block size
                // In particular, MFA blank check is expected to extend to the entire block.
                foreach (var range in ranges.AlignWriteUnit(flash.Device).AlignEraseUnit(flash.Device))
                {
                    // Each line shows the range followed by "Blank" or "Not Blank" once the check
                    // returns.
                    Terminal.Write(Messages.RangeLogMessage(flash, range) + ": ");

                    flash.BlankCheck(range, out var blank);

                    if (!blank)
                    {
                        allBlank = false;
                    }

                    Terminal.WriteLine(blank ? "Blank" : "Not Blank");
                }
            }
            else
            {
                // GetAreaTypes maps the ranges to whole areas, so the check covers each area in
                // full; the third result of BlankCheck is discarded.
                foreach (var area in flash.Device.Memory.GetAreaTypes(ranges))
                {
                    Terminal.Write(Messages.RangeLogMessage(flash, area) + ": ");
                    flash.BlankCheck(area, out var blank, out _);

                    if (!blank)
                    {
                        allBlank = false;
                    }

                    Terminal.WriteLine(blank ? "Blank" : "Not Blank");
                }
            }
            flash.SuppressInformationEvent = false;
            Terminal.WriteLine();

            // Event suppression is lifted and a blank line written before the combined result is
            // returned.
            return allBlank;
        }

        #endregion アドレス全体を対象にBlankCheck

        #region 自動処理(Erase.Write & Verify)
        /// <summary>
        /// Maps the erase, program, verify and checksum options onto auto-procedure actions and
        /// flags, then runs them in one call over the writable ranges.
        /// </summary>
        public static void AutoProcedure(Flash flash, HexBuffer writeData, ProjectData project)
        {
            var actions = AutoProcedureActions.None;
            var flags = AutoProcedureFlags.None;

            // Flash options take part only when the device has them and they were either given on
            // the command line or come from a loaded image file.
            var containsFlashOption = flash.Device.HasFlashOption && (project.SpecifiedFlashOptions || writeData.IsImageFileLoaded);

            // SkipErase both keeps the erase action out and, further down, adds DisableErase.
            if (project.Erase && !project.SkipErase)
            {
                actions |= AutoProcedureActions.UserCodeFlashErase;
            }
            if (project.Program && project.SpecifiedUserHex)
            {
                actions |= AutoProcedureActions.UserCodeFlashWrite;
            }
            if (project.Program && containsFlashOption)
            {
                actions |= AutoProcedureActions.FlashOptionsWrite;
            }
            if (project.Verify && project.SpecifiedUserHex)
            {
                actions |= AutoProcedureActions.UserCodeFlashVerify;
            }
            if (project.Verify && containsFlashOption && !project.SkipVerifyFlashOption)
            {
                actions |= AutoProcedureActions.FlashOptionsVerify;
            }
            if (project.CheckSum)
            {
                actions |= AutoProcedureActions.UserCodeFlashChecksumCalculate;
            }
            if (project.CheckSumFile)
            {
                actions |= AutoProcedureActions.UserCodeFlashInputChecksumCheck;
            }
            // Returning here before the ranges are computed means a run with nothing to do never
            // hits the "No range for processing" exception.
            if (actions == AutoProcedureActions.None)
            {
                return;
            }

            var ranges = GetWriteAddressRanges(flash, project);

            if (project.SkipErase)
            {
                flags |= AutoProcedureFlags.DisableErase;
            }
            if (project.FillCodeFlash)
            {
                flags |= AutoProcedureFlags.EmptyAreaInCodeFlashFillToZero;
            }
            if (project.FillDataFlash)
            {
                flags |= AutoProcedureFlags.EmptyAreaInDataFlashFillToZero;
            }
            if (project.VerifyByTransfer)
            {
                flags |= AutoProcedureFlags.VerifyByTransfer;
            }

            if (project.SkipVerifyID)
            {
                flags |= AutoProcedureFlags.DisableIDVerify;
            }

            // The device default is kept unless a checksum is requested. ADD16 is tested after
            // CRC, so when both are requested and supported, ADD16 wins.
            var sumType = flash.Device.DefaultChecksumType;

            if (project.CheckSum || project.CheckSumFile)
            {
                if (project.UseCrc && flash.Device.SupportsChecksumTypes.Contains(SumTypes.CRC))
                {
                    sumType = SumTypes.CRC;
                }

                if (project.Use16BitAdditive && flash.Device.SupportsChecksumTypes.Contains(SumTypes.ADD16))
                {
                    sumType = SumTypes.ADD16;
                }

                // When the chosen sum type cannot be computed per range, the procedure is told to
                // unify the checksum reference destinations.
                if (!sumType.SupportsRangeCheckSum())
                {
                    flags |= AutoProcedureFlags.UnifyChecksumReferenceDestinations;
                }
            }

            // A blank line follows once the auto procedure returns.
            flash.AutoProcedure(actions, writeData, ranges, sumType, flags);
            Terminal.WriteLine();
        }

        #endregion 自動処理(Erase.Write & Verify)

        #region イメージファイルに書き込む
        // フラッシュにチップ消去などを行わずにメモリイメージファイルを作る
        // Create a memory image file without performing chip erasing etc. on the flash
        public static void WriteToImageFile(Flash flash, HexBuffer writeData, ProjectData project)
        {
            // Uses the same writable, filtered ranges as the auto procedure, but only renders
            // writeData into a new buffer and saves it; no flash operation runs on the target
            // here.
            var ranges = GetWriteAddressRanges(flash, project);

            var flags = FlashFlags.None;

            if (project.FillCodeFlash)
            {
                flags |= FlashFlags.EmptyAreaInCodeFlashFillToZero;
            }
            if (project.FillDataFlash)
            {
                flags |= FlashFlags.EmptyAreaInDataFlashFillToZero;
            }

            // The temporary buffer is disposed when the using block ends, after the file has been
            // saved.
            using (var hexBuffer = new HexBuffer())
            {
                flash.WriteToHexBuffer(writeData, hexBuffer, ranges, flags);
                Terminal.WriteLine("Write to file: " + project.OutputImageFileName);

                // The output directory is created first, and the image is saved with forced
                // overwrite, so an existing file is replaced.
                FilePath.CreateFileDirectory(project.OutputImageFileName);
                // forcedOverwrite = true
                hexBuffer.SaveFile(project.OutputImageFileName, FileType.Image, SaveFileFlags.ForceOverwrited);
                Terminal.WriteLine();
            }
        }

        #endregion イメージファイルに書き込む

        #region システムイレイズ
        // SetOption、connect後に実行
        // Run after SetOption and connect
        public static void EraseChip(Flash flash)
        {
            // Erases every area at once through AreaType.All.
            flash.Erase(AreaType.All);
            Terminal.WriteLine();
        }

        #endregion システムイレイズ

        #region SWAS Recover
        public static void SwasRecover(Flash flash)
        {
            // The recovery runs in one call to the Flash object, followed by a blank line.
            flash.SwasRecover();
            Terminal.WriteLine();
        }

        #endregion SWAS Recover

        #region フラッシュのRead/Modify/Write(ビット操作)
        /// <summary>
        /// Reads the aligned blocks around the targets, applies every -write32 value and then every
        /// -writebit change in the buffer, and writes the blocks back with ForceWriteEnable. Since
        /// write32 runs first, a writebit at the same address changes the newly written value.
        /// </summary>
        public static void ReadModifyWrite(Flash flash, ProjectData project)
        {
            using (var hexBuffer = new HexBuffer())
            {
                var ranges = GetReadModifyWriteAddressRanges(flash, project);

                var bigEndian = project.Endianness == EndiannessType.Big;

                flash.Read(hexBuffer, ranges, ReadFlags.None);

                // [-write32]
                foreach (var write32 in project.Write32)
                {
                    // Each 32-bit value is turned into bytes in the project's byte order before
                    // being stored at its address.
                    hexBuffer.Write(write32.Address, write32.Data.UIntToByte(bigEndian));
                }

                // [-writebit]
                foreach (var writeBit in project.WriteBit)
                {
                    // Read, apply and write back: for example, a stored 0x000000F0 with a change
                    // setting bit 0 would become 0x000000F1, as worked out by ApplyBit.
                    var uiValue = hexBuffer.ReadUInt(writeBit.Address, bigEndian);

                    hexBuffer.WriteUInt(writeBit.Address, writeBit.ApplyBit(uiValue), bigEndian);
                }

                // The whole aligned ranges are written, including bytes that were only read and
                // left unchanged.
                flash.Write(hexBuffer, ranges, FlashFlags.ForceWriteEnable);

                Terminal.WriteLine();
            }
        }

        #endregion フラッシュのRead/Modify/Write(ビット操作)

        #region Read From Area
        /// <summary>
        /// Handles four independent read outputs: the full filtered read to a file, -readbinary
        /// files, -read memory views, and the flash option dump. Each uses its own buffer and runs
        /// only when its option is present.
        /// </summary>
        public static void Read(Flash flash, ProjectData project)
        {
            if (!project.ReadFileName.IsNullOrWhiteSpace())
            {
                using (var hexBuffer = new HexBuffer())
                {
                    var ranges = GetReadAddressRanges(flash, project);

                    // With SkipBlankRead, blank areas are left out of the saved file.
                    flash.Read(hexBuffer, ranges, project.SkipBlankRead ? ReadFlags.IgnoreBlankArea : ReadFlags.None);
                    Terminal.WriteLine("Save file: " + project.ReadFileName);

                    // The target directory is created first, and the file is saved in the chosen
                    // format with forced overwrite.
                    FilePath.CreateFileDirectory(project.ReadFileName);

                    // forcedOverwrite = true
                    hexBuffer.SaveFile(project.ReadFileName, project.Format, SaveFileFlags.ForceOverwrited);
                    Terminal.WriteLine();
                }
            }

            // [-readbinary(memory)]
            foreach (var readInfo in project.ReadBinary)
            {
                using (var hexBuffer = new HexBuffer())
                {
                    var addressRange = readInfo.AddressRange;

                    // -readbinary reads exactly the range it names; it does not pass through the
                    // include, exclude or area filters.
                    flash.Read(hexBuffer, addressRange, ReadFlags.None);

                    Terminal.WriteLine("Save file: " + readInfo.FileName);

                    FilePath.CreateFileDirectory(readInfo.FileName);

                    // The binary holds Size bytes starting at the range start; the size is cast to
                    // int for SaveBinary.
                    hexBuffer.SaveBinary(readInfo.FileName, addressRange.Start, (int)addressRange.Size);
                    Terminal.WriteLine();
                }
            }

            // [-read(memory)]
            foreach (var readInfo in project.ReadView)
            {
                using (var hexBuffer = new HexBuffer())
                {
                    var addressRange = readInfo.AddressRange;

                    flash.Read(hexBuffer, addressRange, ReadFlags.None);

                    // Raw data for the range is read back from the buffer and shown in units of
                    // ViewSize, in the project's byte order.
                    var data = hexBuffer.Read(addressRange.Start, (int)addressRange.Size, GetDataFlags.AsRawData);
                    Terminal.WriteLine();
                    Terminal.ViewMemory(addressRange.Start, data, (uint)project.ViewSize, project.Endianness == EndiannessType.Big);
                    Terminal.WriteLine();
                }
            }

            // [-readoption]
            if (project.ReadFlashOptions)
            {
                // The flash option dump is the last output of Read.
                ReadFlashOptions(flash);
                Terminal.WriteLine();
            }
        }
        #endregion Read From Area

        #region フラッシュオプションのReadをコンソールで行う関数群

        // フラッシュオプションをRead
        // Read flash options
        private static void ReadFlashOptions(Flash flash)
        {
            // Reads the user option area and prints each option the device supports and the buffer
            // holds, one per line. Each type is formatted by its kind: hex words, decimal words,
            // hex bytes, flag names or a state name.
            using (var hexBuffer = new HexBuffer())
            {
                flash.Read(hexBuffer, AreaType.UserOption, ReadFlags.None);
                Terminal.WriteLine();
                Terminal.WriteLine("[Read flash options]");
                foreach (var type in flash.Device.SupportedFlashOptions)
                {
                    // Options absent from the buffer are skipped silently, so the listing can be
                    // shorter than SupportedFlashOptions.
                    if (!hexBuffer.HasOption(type))
                    {
                        continue;
                    }

                    Terminal.Write(type.DisplayName() + ": ");

                    // The option name and ": " are already written; each case completes the line
                    // in its own format.
                    switch (type)
                    {
                        // デヴァイスユニークコマンド用のデータ設定
                        case OptionDataType.Id1:
                        case OptionDataType.Id2:
                            WriteFlashOptionStringUIntArray(hexBuffer, type);
                            break;

                        // アクセスウインドウ設定
                        case OptionDataType.AccessWindow:
                            WriteFlashOptionStringFlag(hexBuffer, type, Names.AccessWindowFlagParameters);
                            break;

                        // プロテクト設定
                        case OptionDataType.Protect:
                            WriteFlashOptionStringFlag(hexBuffer, type, Names.ProtectFlagParameters);
                            break;

                        // Encryption key
                        case OptionDataType.EncryptionKey:
                        // (New Generation)MAC code for Secure Flash Programming download file
                        case OptionDataType.Mac:
                        // (ConfigOption)ENMAC descryption MAC code
                        case OptionDataType.EnMac:
                            WriteFlashOptionStringByteArray(hexBuffer, type);
                            break;

                        // ファンクションセレクト設定
                        case OptionDataType.FunctionSelect:
                        case OptionDataType.Option3:
                        case OptionDataType.Option4:
                        // (PHY for a new generation)RPE
                        case OptionDataType.RPE:
                            WriteFlashOptionStringUIntArray(hexBuffer, type);
                            break;

                        // DLM設定
                        case OptionDataType.DLM:
                            WriteFlashOptionStringState(hexBuffer, type, Names.DlmStateParameters);
                            break;

                        // SecurityId値(バイナリ)
                        case OptionDataType.UniqueSecuretyId:
                            WriteFlashOptionStringIntegerArray(hexBuffer, type);
                            break;

                        // PUバイト領域２
                        case OptionDataType.ReadProtectionBytes:
                            WriteFlashOptionStringFlag(hexBuffer, type, Names.ReadProtectionFlagParameters);
                            break;

                        // SecureFlashProgramming Key/Encryption IV
                        case OptionDataType.FirstBytes_LastNBytes:
                            WriteFlashOptionStringByteArray(hexBuffer, type);
                            break;

                        // PE/VB/DAバイト
                        case OptionDataType.Option2:
                            WriteFlashOptionStringFlag(hexBuffer, type, Names.ExtraOptionFlagParameters);
                            break;

                        // VB$バイト
                        case OptionDataType.VbbyMirror:
                            WriteFlashOptionStringByteArray(hexBuffer, type);
                            break;

                        // MMPUバイト領域
                        case OptionDataType.MmpuBytes:
                            WriteFlashOptionStringUIntArray(hexBuffer, type);
                            break;

                        // Software value for secure/hardware serial programming.
                        case OptionDataType.Option1:
                            WriteFlashOptionStringUIntArray(hexBuffer, type);
                            break;

                        case OptionDataType.LifecycleStateHot:
                        case OptionDataType.LifecycleStateApp:
                        case OptionDataType.ChipAttribute:
                        case OptionDataType.SecureMemoryPointerLow:
                        case OptionDataType.SecureMemoryPointerHigh:
                        case OptionDataType.PrERMbS:
                        case OptionDataType.PrDTbS:
                        case OptionDataType.PrIFbS:

                        // for New Generation, Consumer/Professional/RE0 Groupが対象
                        case OptionDataType.VbbyMapMirror:
                            WriteFlashOptionStringByteArray(hexBuffer, type);
                            break;

                        default:
                            // A supported option without a format here stops the listing with an
                            // exception.
                            throw new InvalidOperationException($"Unknown flash option: {type}");
                    }
                }
            }
        }

        /// <summary>
        /// Each word is printed as 8 hex digits and joined with commas, e.g. 0x1A and 0x200 give
        /// "0000001A,00000200".
        /// </summary>
        private static void WriteFlashOptionStringUIntArray(HexBuffer readBuffer, OptionDataType type)
        {
            readBuffer.GetOption(type, out uint[] uiArray);
            Terminal.WriteLine(string.Join(',', uiArray.Select(s => $"{s:X8}")));
        }

        /// <summary>
        /// Same values as the hex form, but printed in decimal, e.g. "26,512".
        /// </summary>
        private static void WriteFlashOptionStringIntegerArray(HexBuffer readBuffer, OptionDataType type)
        {
            readBuffer.GetOption(type, out uint[] ids);
            Terminal.WriteLine(string.Join(',', ids.Select(s => $"{s}")));
        }

        /// <summary>
        /// BitConverter joins bytes with dashes, which are removed here, so {0x12, 0xAB} prints as
        /// "12AB".
        /// </summary>
        private static void WriteFlashOptionStringByteArray(HexBuffer readBuffer, OptionDataType type)
        {
            readBuffer.GetOption(type, out byte[] data);
            Terminal.WriteLine(BitConverter.ToString(data).Replace("-", ""));
        }

        /// <summary>
        /// Prints the command-line names of every flag set in the option value, comma-separated, or
        /// "none" when the option is missing or no flag matches.
        /// </summary>
        private static void WriteFlashOptionStringFlag<T>(HexBuffer readBuffer, OptionDataType type, IReadOnlyDictionary<string, T> commandLineParameters)
            where T : Enum
        {
            var strings = new List<string>();

            if (readBuffer.GetOption(type, out uint value))
            {
                // Unboxing the boxed uint as T succeeds only when T's underlying type is uint.
                // HasFlag is true for an entry whose value is 0, so such an entry is always
                // listed.
                var flag = (T)(object)value;
                strings.AddRange(commandLineParameters.Where(s => flag.HasFlag(s.Value)).Select(s => s.Key));
            }
            if (strings.Any())
            {
                Terminal.WriteLine(string.Join(',', strings));
            }
            else
            {
                Terminal.WriteLine("none");
            }
        }

        /// <summary>
        /// Prints only the first matching name in dictionary order, in upper case.
        /// </summary>
        private static void WriteFlashOptionStringState<T>(HexBuffer readBuffer, OptionDataType type, IReadOnlyDictionary<string, T> commandLineParameters)
            where T : Enum
        {
            // When the option is missing or no entry matches, nothing is printed.
            if (readBuffer.GetOption(type, out uint value))
            {
                var flag = (T)(object)value;
                var strings = commandLineParameters.Where(s => flag.HasFlag(s.Value)).Select(s => s.Key).ToArray();
                if (strings.Any())
                {
                    Terminal.WriteLine(strings[0].ToUpperInvariant());
                }
            }
        }

        #endregion フラッシュオプションのReadをコンソールで行う関数群

        #endregion 操作まわり

        #endregion デバイス
    }
}
