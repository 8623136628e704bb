namespace calvotec
{
    /// <summary>
    /// The severity of a log entry. The zero member marks entries that are neither errors nor
    /// warnings.
    /// </summary>
    internal enum LogSeverity
    {
        Info,
        Error,
        Warning
    }

    internal static class Module1
    {
        /// <summary>
        /// Maps the severity character at column 20 of a full log line: `E` is an error, `W` a
        /// warning, and any other character neither.
        /// </summary>
        internal static LogSeverity ParseSeverity(sbyte severityChar)
        {
            if (severityChar == 'E')
            {
                return LogSeverity.Error;
            }
            if (severityChar == 'W')
            {
                return LogSeverity.Warning;
            }
            return LogSeverity.Info;
        }
    }
}
