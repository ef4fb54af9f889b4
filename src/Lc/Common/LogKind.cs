/*
 * Log severities, numbered upward from Debug at zero to Error.
 */
namespace Lc.Common
{
    internal enum LogKind
    {
        Debug = 0,

        Info = 1,

        Warning = 2,

        Error = 3,
    }
}
