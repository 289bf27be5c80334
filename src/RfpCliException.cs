/*
 * Exception for command-line failures such as a blank check mismatch; only the message-only
 * constructor is public.
 */
using System.Diagnostics.CodeAnalysis;

namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    [ExcludeFromCodeCoverage]
    public class RfpCliException : System.Exception
    {
        public RfpCliException(string message) : base(message) { }
        private RfpCliException() { }
        private RfpCliException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
