/*
 * Routes a Flash object's events to the Terminal: information messages become logged console
 * lines, progress updates the console percentage line, and trace messages go to the trace log.
 */
using CaltaTor.FlashProgrammer.Api;
using CaltaTor.FlashProgrammer.DataType;

namespace CaltaTor.FlashProgrammer.RFP.CLI
{
    /// <summary>
    /// Shows the library's events through the Terminal.
    /// </summary>
    internal static class FlashEvent
    {
        public static void Setup(Flash flash)
        {
            flash.Information += (sender, e) => Terminal.WriteLine(e.Message);
            flash.Progress += (sender, e) => Terminal.WriteProgress(e.Process.DisplayName(), e.Percent);
            flash.Trace += (sender, e) => Terminal.WriteTrace(e.Message);
        }
    }
}
