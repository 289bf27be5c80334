// Stands in for the maker's flash programming library: its errors and settings.
using System;
using System.Collections.Generic;
using System.IO;
using CaltaTor.FlashProgrammer.Common;

namespace CaltaTor.FlashProgrammer.Api
{
    public enum ErrorCode
    {
        EventCancel = 1,
        InvalidParameter,
        InvalidAddress,
        FileError,
        NotSupported,
        VerifyError,
        StateError,
        ToolError,
        AuthenticationError,
        PasswordError,
    }

    /// <summary>The codes that the library's own calls raise; each is one <see cref="ErrorCode"/>.</summary>
    public enum ApiErrorCode
    {
        OperationCanceled = ErrorCode.EventCancel,
        InvalidParameter = ErrorCode.InvalidParameter,
        InvalidAddress = ErrorCode.InvalidAddress,
        FileError = ErrorCode.FileError,
        NotSupported = ErrorCode.NotSupported,
        VerifyError = ErrorCode.VerifyError,
        StateError = ErrorCode.StateError,
        ToolError = ErrorCode.ToolError,
        AuthenticationError = ErrorCode.AuthenticationError,
        PasswordError = ErrorCode.PasswordError,
    }

    public class RfpException : Exception
    {
        public RfpException(ApiErrorCode code, string message)
            : base(GlobalSettings.ApiErrorVerbose ? $"{message} ({ErrorString((ErrorCode)code)})" : message)
        {
            ErrorCode = (ErrorCode)code;
        }

        public ErrorCode ErrorCode { get; }

        public string ErrorCodeString => ErrorString(ErrorCode);

        private static string ErrorString(ErrorCode code) => $"E{(int)code:D7}";
    }

    public static class FilePath
    {
        /// <summary>A file that ships next to the program.</summary>
        public static string GetApplicationFilePath(string fileName) => Path.Combine(AppContext.BaseDirectory, fileName);

        /// <summary>Creates the folder that the file is to be written in.</summary>
        public static void CreateFileDirectory(string filePath)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
    }
}

namespace CaltaTor.FlashProgrammer.Common
{
    public static class GlobalSettings
    {
        /// <summary>When set, the library's error messages carry their error code.</summary>
        public static bool ApiErrorVerbose { get; set; }
    }

    public static class LocalizeMessage
    {
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
        {
            { "E0000003", "The data lies outside the memory of the target device.\nCheck the addresses of the file and of the options." },
            { "E0000004", "The file could not be read or written.\nCheck its path, its format and its password." },
            { "E0000005", "The target device or tool does not support this function." },
            { "E0000006", "The data in the target device differs from the data to be written.\nErase the device before programming it." },
            { "E0000007", "The target device cannot go to the requested state from its current state." },
            { "E0000008", "The tool could not be opened.\nCheck the tool name, its serial number and the port." },
            { "E0000009", "The authentication code does not match the one in the target device." },
        };

        /// <summary>
        /// The longer description of an error code, if there is one; with <paramref name="withCode"/>
        /// it starts with the code.
        /// </summary>
        public static bool TryGetErrorDescription(string errorCode, bool withCode, out string description)
        {
            if (Descriptions.TryGetValue(errorCode, out var text))
            {
                description = withCode ? $"{errorCode}: {text}" : text;
                return true;
            }
            description = "";
            return false;
        }
    }
}
