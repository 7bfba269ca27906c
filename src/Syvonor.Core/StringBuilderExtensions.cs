/*
 * Adds an AppendFormatLine extension to StringBuilder, which formats with string.Format and then
 * appends the result plus a line terminator.
 */
namespace Syvonor.Core
{
    using System.Runtime.CompilerServices;
    using System.Text;

    public static class StringBuilderExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AppendFormatLine(this StringBuilder sb, string format, params object[] args)
        {
            sb.AppendLine(string.Format(format, args));
        }
    }
}
