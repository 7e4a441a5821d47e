using System;

namespace CmnGeneral
{
public static class DebugHelp
{
    /// <summary>Makes, but does not throw, an exception with the formatted message; the caller throws it.</summary>
    public static Exception NEW_EXCEPTION(string format, params object[] args)
    {
        return new Exception(string.Format(format, args));
    }
}
}
