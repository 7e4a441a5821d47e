using System;
using log4net;

namespace CmnGeneral
{
public static class LogExtensions
{
    /// <summary>Logs the formatted message (the exception's own when format is null) with the exception, at Error level.</summary>
    public static void StdException(this ILog log, Exception exc, string format, params object[] args)
    {
        log.Error(format == null ? exc.Message : string.Format(format, args), exc);
    }
}
}
