/*
 * Runs the flash programmer command line. Main owns one Flash object for the whole process and
 * hands it to InternalMain. InternalMain parses the arguments, prints the title, turns the
 * arguments into a ProjectData, copies its output settings to Terminal and times Run. Run answers
 * list requests before any tool connection and loads user data into a HexBuffer. It then either
 * saves that buffer to a file, or connects the tool, powers and connects the device, sets clock
 * and baud rate, checks the request against the device and hands off to RunFlashActions. Failures
 * surface as exceptions that InternalMain prints and maps to ExitCode.Error.
 */
using CaltaTor.Common;
using CaltaTor.FlashProgrammer.Api;
using CaltaTor.FlashProgrammer.CommandLine;
using CaltaTor.FlashProgrammer.Common;
using CaltaTor.FlashProgrammer.DataType;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using static CaltaTor.FlashProgrammer.RFP.CLI.Messages;

namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    internal static class Program
    {
        internal static void Main(string[] args)
        {
            // The Flash object is disposed only after InternalMain has returned, including the
            // paths that end in one of its catch blocks.
            using (var flash = new Flash())
            {
                // The enum value becomes the process exit code: 0 for Success, 1 for Error.
                Environment.ExitCode = (int)InternalMain(flash, args);
            }
        }

        /// <summary>
        /// Takes the Flash object from the caller rather than creating it, so Main owns its
        /// lifetime. Exceptions raised while parsing or running are printed and reported as
        /// ExitCode.Error instead of leaving this method.
        /// </summary>
        internal static ExitCode InternalMain(Flash flash, string[] args)
        {
            try
            {
                /* Initialize command line parser */
                var p = CommandLine.InitializeParser();
                p.Parse(args);

                /* Show application logo */
                if (p.SpecifiedVersionOption() || !p.SpecifiedOption("nologo"))
                {
                    // The version option forces the title and module version out even when nologo
                    // is also given.
                    p.ShowTitle();
                    Terminal.WriteLine("Module Version: V" + Feature.GetVersion());
                }

                /* Early exit */
                if (p.SpecifiedVersionOption())
                {
                    // Version is checked before help, so giving both prints only the title and
                    // version.
                    return ExitCode.Success;
                }
                if (p.SpecifiedHelpOption())
                {
                    p.ShowUsage();
                    return ExitCode.Success;
                }

                /* Analyze */
                var deviceFilePath = FilePath.GetApplicationFilePath("Devices.xml");
                // Analysis runs after the title is printed, so an argument error from Analyze
                // still shows the title first. Device definitions come from the Devices.xml path
                // built by FilePath.GetApplicationFilePath.
                var project = CommandLine.Analyze(p, deviceFilePath);

                /* Debug mode */
                GlobalSettings.ApiErrorVerbose = project.DebugMode;

                /* Pass project settings to Terminal */
                Terminal.NoQuery = project.NoQuery;
                // These Terminal settings and the event handler are applied before Run, so
                // prompts, progress bars, colours and logs during the connection already follow
                // the options.
                Terminal.NoProgressBar = project.NoProgress;
                Terminal.NoColor = project.NoColor;
                Terminal.Log.SetFile(project.Log);
                Terminal.TraceLog.SetFile(project.TraceLog);
                Terminal.ShowTraceLog = project.ShowTrace;
                Terminal.ShowTraceTime = project.ShowTime;

                /* Set event handler */
                FlashEvent.Setup(flash);

                /* Run main routine */
                var sw = new Stopwatch();
                // Only Run is timed; parsing and analysis fall outside the measured span.
                sw.Start();

                var exitCode = Run(flash, project, out var resultMessage);

                sw.Stop();

                /* Show end message */
                if (project.ShowTime)
                {
                    // Milliseconds are shown as seconds with one decimal, so 12340 ms prints as
                    // 12.3 sec. Nothing is printed when Run threw.
                    Terminal.WriteLine($"Time: {sw.ElapsedMilliseconds / 1000.0:0.0} sec");
                }

                if (exitCode == ExitCode.Success)
                {
                    Terminal.WriteLine();
                    // List requests and the no-action case fill resultMessage; flash operations
                    // leave it empty, which selects the generic success line.
                    if (resultMessage.Any())
                    {
                        Terminal.WriteLines(resultMessage);
                    }
                    else
                    {
                        Terminal.WriteLine("Operation successful", ConsoleColor.Green);
                    }
                }

                return exitCode;
            }
            /* Catch processing of RFPLIB */
            catch (RfpException ex) when (ex.ErrorCode == ErrorCode.EventCancel)
            {
                // The filtered clause sees an RfpException with ErrorCode.EventCancel before the
                // general RfpException clause. It prints no error description and still returns
                // Error.
                Terminal.WriteLine();
                Terminal.WriteLine("User Cancelled", ConsoleColor.Yellow);
                return ExitCode.Error;
            }
            /* Catch processing of RFPLIB */
            catch (RfpException ex)
            {
                Terminal.WriteLine();
                Terminal.WriteErrorMessage(ex.Message);

                // Adds localized description lines keyed by the error code string when one is
                // found; otherwise only the exception message is shown.
                if (LocalizeMessage.TryGetErrorDescription(ex.ErrorCodeString, false, out var errorMessage))
                {
                    Terminal.WriteLines(errorMessage.ToLines());
                    Terminal.WriteLine();
                }

                return ExitCode.Error;
            }
            /* Catch processing of CLI */
            catch (Exception ex)
            {
                // Covers every other exception, including the ArgumentException from the argument
                // checks and the RfpCliException from a blank check mismatch; only the message is
                // printed.
                Terminal.WriteLine();
                Terminal.WriteErrorMessage(ex.Message);
                return ExitCode.Error;
            }
        }

        /// <summary>
        /// Check argument consistency after connecting to target device
        /// </summary>
        internal static void CheckArgumentConsistencyAfterDeviceConnection(Flash flash, HexBuffer writeData, ProjectData project)
        {
            // Runs after the device connection because most checks below read flash.Device
            // capabilities. Each failure throws ArgumentException, the first failing check wins,
            // and InternalMain turns it into exit code 1.
            var hasRangeSpecified = project.RangeInclude.Any() || project.RangeExclude.Any();

            /* Only HEX, BIN, or SRECORD format is specified */
            if (writeData.IsImageFileLoaded)
            {
                // Range include/exclude lists and write-rpi output are refused when an image file
                // is loaded.
                if (hasRangeSpecified)
                {
                    throw new ArgumentException(ImageFileWithUnusedOption("range"));
                }
                if (project.WriteToImageFile)
                {
                    throw new ArgumentException(ImageFileWithUnusedOption("write-rpi"));
                }
            }

            /* If the specified file is SecurePkg-LDR(.rsu) or SecurePkg-Ext(.rsue) */
            if (writeData.IsSecureFileLoaded)
            {
                // Secure packages refuse the same two options plus verify and fill. A buffer
                // flagged both ways passes through both blocks, so for the shared options the
                // image-file message is thrown first.
                if (hasRangeSpecified)
                {
                    throw new ArgumentException(SecureFileWithUnusedOption("range"));
                }
                if (project.WriteToImageFile)
                {
                    throw new ArgumentException(SecureFileWithUnusedOption("write-rpi"));
                }
                if (project.Verify)
                {
                    throw new ArgumentException(SecureFileWithUnusedOption("verify"));
                }
                if (project.FillCodeFlash || project.FillDataFlash)
                {
                    throw new ArgumentException(SecureFileWithUnusedOption("fill"));
                }
            }

            /* Check that data to write to device is specified if need */
            if (project.HasAnyDataRequiredAction && !project.SpecifiedAnyUserData)
            {
                // Program, verify, checksum-file and image export need input data
                // (HasAnyDataRequiredAction); a plain checksum does not.
                throw new ArgumentException("No data specified");
            }
            if (!project.HasAnyDataRequiredAction && project.SpecifiedAnyUserData)
            {
                // The opposite mismatch is only a warning, and the run continues.
                Terminal.WriteWarningMessage("Specified data is not used");
            }

            /* Check for unsupported options */
            if (project.HasActionWithDeviceMemoryRead && !flash.Device.SupportsReadCommand)
            {
                // Write32 and WriteBit requests count as memory reads here, so they also fail on a
                // device without read support.
                throw new ArgumentException(NotSupportFunction("Read memory"));
            }

            if (project.BlankCheck && !flash.Device.SupportsBlankCheck)
            {
                throw new ArgumentException(NotSupportFunction("Blank check"));
            }

            if (project.CheckSum || project.CheckSumFile)
            {
                if (!flash.Device.HasChecksum)
                {
                    throw new ArgumentException(NotSupportFunction("Check sum"));
                }
            }

            // Either reading the flash options or setting any of them needs a device that has
            // flash options.
            if (project.ReadFlashOptions || project.FlashOptions.Any())
            {
                if (!flash.Device.HasFlashOption)
                {
                    throw new ArgumentException(NotSupportFunction("Flash options"));
                }
            }

            if (project.TransitionState)
            {
                if (!flash.Device.HasTrustZone)
                {
                    throw new ArgumentException(NotSupportFunction("dlm"));
                }
            }

            if (project.UserKeyFiles.Any())
            {
                if (!flash.Device.SupportsUserKey)
                {
                    throw new ArgumentException(NotSupportFunction("User key"));
                }
            }

            if (project.SwasRecover)
            {
                if (!flash.Device.HasSwasRecover)
                {
                    throw new ArgumentException(NotSupportFunction("swas-recover"));
                }
            }
        }

        /// <summary>
        /// Only an InvalidAddress error is handled here; any other RfpException from the area check
        /// is passed on and stops the run.
        /// </summary>
        internal static void CheckAreaOver(Flash flash, HexBuffer writeData, ProjectData project)
        {
            if (project.SkipCheckAreaOver)
            {
                // The skip option bypasses the check entirely, so no warning is printed either.
                return;
            }

            try
            {
                flash.CheckAreaOver(writeData);
            }
            catch (RfpException ex)
            {
                if (ex.ErrorCode == ErrorCode.InvalidAddress)
                {
                    // With NoErrorCheckRange the oversize data only produces a warning, and the
                    // run goes on to the flash actions.
                    if (project.NoErrorCheckRange)
                    {
                        Terminal.WriteWarningMessage("Specified file exceeds the flash memory size of target device");
                    }
                    else
                    {
                        throw new ArgumentException("Specified file exceeds the flash memory size of target device (use -nocheck-range)");
                    }
                }
                else
                {
                    // A bare throw keeps the original RfpException and its stack trace for
                    // InternalMain.
                    throw;
                }
            }
        }

        internal static ExitCode Run(Flash flash, ProjectData project, out IEnumerable<string> resultMessage)
        {
            // Set first so every return path leaves resultMessage non-null, which InternalMain
            // relies on when it calls Any().
            resultMessage = new List<string>();

            /* List supported device */
            if (project.ListDevices)
            {
                // Only the first set flag in the order devices, tools, ports, interfaces is
                // served. These four return before any data is loaded and before ConnectToTool.
                resultMessage = MakeDeviceList(project);
                return ExitCode.Success;
            }

            /* List supported connection tool */
            if (project.ListTools)
            {
                resultMessage = MakeToolList(flash, project);
                return ExitCode.Success;
            }

            /* List supported COM port */
            if (project.ListPorts)
            {
                resultMessage = MakePortList(flash);
                return ExitCode.Success;
            }

            /* List supported interface */
            if (project.ListInterfaces)
            {
                resultMessage = MakeInterfaceList(project);
                return ExitCode.Success;
            }

            // The HexBuffer is disposed on every exit from this block, including the early
            // successful returns.
            using (var writeData = new HexBuffer())
            {
                /* Parse project and load user data */
                FlashWriter.LoadUserData(writeData, project);
                {
                    /* Create(save) image file */
                    if (!project.OutputFile.FileName.IsNullOrWhiteSpace())
                    {
                        // Saving an output file needs user data even when no flash action was
                        // requested.
                        if (!project.SpecifiedAnyUserData)
                        {
                            throw new ArgumentException("No data specified");
                        }
                        Terminal.WriteLine("Save file: " + project.OutputFile.FileName);
                        // The file is overwritten, not appended to, and the run ends without
                        // contacting any tool.
                        writeData.SaveFile(project.OutputFile.FileName, project.OutputFile.FileType, SaveFileFlags.ForceOverwrited);
                        return ExitCode.Success;
                    }
                }
                {
                    Terminal.WriteLine();

                    /* Connect to target tool */
                    FlashWriter.ConnectToTool(flash, project);

                    Terminal.WriteLine();

                    /* Execute action */
                    if (project.HasAnyAction)
                    {
                        /* Setup target power */
                        FlashWriter.OutputPowerSupply(flash, project);

                        /* Connect to target device */
                        FlashWriter.ConnectToDevice(flash, project, writeData);

                        /* Setup device operating speed */
                        FlashWriter.SetupDeviceClock(flash, project);

                        /* Show supported baudrate */
                        if (project.ListSpeeds)
                        {
                            // Speed listing needs the device connection for the baud rate info,
                            // but returns before the baud rate is set and before the argument
                            // checks. It disconnects itself because the early return skips the
                            // disconnect at the end.
                            resultMessage = MakeSpeedList(flash.GetBaudrateInfo(out _));
                            FlashWriter.DisconnectFromTool(flash, project);
                            return ExitCode.Success;
                        }

                        /* Setup operating speed */
                        FlashWriter.SetupDeviceBaudrate(flash, project);

                        Terminal.WriteLine();

                        /* Check argument consistency after connecting to target device */
                        CheckArgumentConsistencyAfterDeviceConnection(flash, writeData, project);

                        /* Check that the user hex specified in the input option errors over the memory area */
                        CheckAreaOver(flash, writeData, project);

                        /* Show flash option */
                        if (project.ListFlashOptions)
                        {
                            // Flash option listing comes after the argument and area checks, so an
                            // inconsistent option set fails even when only the list is wanted.
                            resultMessage = MakeFlashOptionList(flash);
                            FlashWriter.DisconnectFromTool(flash, project);
                            return ExitCode.Success;
                        }

                        /* Execute flash operation */
                        RunFlashActions(flash, writeData, project);
                    }
                    else
                    {
                        // Reached when no action is requested beyond the tool connection; the tool
                        // is still disconnected below.
                        resultMessage = new List<string>
                        {
                            "No operation"
                        };
                    }

                    {
                        /* Disconnect from target device */
                        FlashWriter.DisconnectFromTool(flash, project);

                        return ExitCode.Success;
                    }
                }
            }
        }

        /// <summary>
        /// When HasAnySingleFlashAction is true, the auto procedure and image export are skipped
        /// even if requested. For example, -program together with a memory read runs only the read.
        /// Device state preparation, the signature display and the blank check run in both cases.
        /// </summary>
        internal static void RunFlashActions(Flash flash, HexBuffer writeData, ProjectData project)
        {
            /* Device state procedure */
            FlashWriter.PrepareDeviceStateTransition(flash, writeData, project);

            /* Signature */
            if (project.Signature)
            {
                FlashWriter.ShowDeviceSignature(flash);
            }

            /* Blank check only */
            if (project.BlankCheck)
            {
                var isBlankChecked = FlashWriter.BlankCheck(flash, project);
                // StopWhenBlank stops when BlankCheck returns true, and StopWhenNotBlank when it
                // returns false. None, the property's default zero value, never stops the run.
                if ((project.BlankCheckMode == BlankCheckModeType.StopWhenBlank && isBlankChecked) ||
                    (project.BlankCheckMode == BlankCheckModeType.StopWhenNotBlank && !isBlankChecked))
                {
                    throw new RfpCliException("Blank check results do not match");
                }
            }

            /* Flash write operation */
            if (project.HasAnySingleFlashAction)
            {
                /* Erase chip */
                if (project.EraseChip)
                {
                    // Within the single-action branch the order is fixed: chip erase,
                    // read-modify-write, SWAS recovery, read, then state transition.
                    FlashWriter.EraseChip(flash);
                }

                /* Read modify write */
                if (project.HasAnyReadModifyWriteAction)
                {
                    FlashWriter.ReadModifyWrite(flash, project);
                }

                /* SWAS Recover */
                if (project.SwasRecover)
                {
                    FlashWriter.SwasRecover(flash);
                }

                /* Execute read */
                if (project.HasAnyReadAction)
                {
                    FlashWriter.Read(flash, project);
                }

                /* DLM state Transition */
                if (project.TransitionState)
                {
                    FlashWriter.TransitionState(flash, project);
                    return;
                }
            }
            else
            {
                /* Execute Sequence */
                if (project.HasAnyAutoProcedureAction)
                {
                    FlashWriter.AutoProcedure(flash, writeData, project);
                }

                /* Create(save) image file */
                if (project.WriteToImageFile)
                {
                    FlashWriter.WriteToImageFile(flash, writeData, project);
                }
            }
        }

        /// <summary>
        /// Each list starts with a bracketed heading line followed by one entry per line.
        /// </summary>
        private static IEnumerable<string> MakeDeviceList(ProjectData project)
        {
            var list = new List<string> { "[Device]" };
            foreach (var s in project.SupportedDeviceNames)
            {
                // Null results become empty lines, so the list keeps one line per supported device
                // name.
                list.Add(s.DP(true) ?? "");
            }
            return list;
        }

        private static IEnumerable<string> MakeToolList(Flash flash, ProjectData project)
        {
            var list = new List<string> { "[Tool]" };
            foreach (var s in project.SupportedTools)
            {
                // Serial programming is left out here; its ports are listed by MakePortList, which
                // queries that same comm type.
                if (s == CommType.SerialProgramming)
                {
                    continue;
                }
                var name = Cli.EnumName(CommandLine.Names.ToolParameters, s);
                // The parameter name is left-aligned in eight columns, so a two-character name is
                // followed by six padding spaces, then one space and the display name.
                list.Add($"{name,-8} {s.DisplayName()}");

                // Each connection reported for the tool follows on its own line, indented by two
                // spaces.
                foreach (var commInfo in flash.GetCommList(s))
                {
                    list.Add("  " + commInfo.Name);
                }
            }
            return list;
        }

        private static IEnumerable<string> MakePortList(Flash flash)
        {
            var list = new List<string> { "[Port]" };
            foreach (var s in flash.GetCommList(CommType.SerialProgramming))
            {
                list.Add(s.Name ?? "");
            }
            return list;
        }

        private static IEnumerable<string> MakeInterfaceList(ProjectData project)
        {
            var list = new List<string> { "[Interface]" };
            foreach (var s in project.SupportedInterfaces)
            {
                var name = Cli.EnumName(CommandLine.Names.InterfaceParameters, s);
                list.Add($"{name,-8} {s.DisplayName()}");
            }
            return list;
        }

        /// <summary>
        /// Baud rates are printed as plain decimal numbers in the order given.
        /// </summary>
        private static IEnumerable<string> MakeSpeedList(IEnumerable<int> baudrateList)
        {
            var list = new List<string> { "[Speed]" };
            foreach (var s in baudrateList)
            {
                list.Add($"{s}");
            }
            return list;
        }

        private static IEnumerable<string> MakeFlashOptionList(Flash flash)
        {
            var list = new List<string> { "[Flash options]" };
            foreach (var s in CommandLine.Names.FlashOptionNames)
            {
                var optionDataType = s.Value.ConvertToOptionType();
                // A name is listed only if its converted option type matches the device's
                // supported flash options; the key is padded to 16 columns after -fo.
                if (optionDataType.IsAny(flash.Device.SupportedFlashOptions))
                {
                    list.Add($"-fo {s.Key,-16}: {optionDataType.DisplayName()}");
                }
            }
            return list;
        }

        internal enum ExitCode
        {
            Success = 0,
            Error = 1,
        }
    }
}
