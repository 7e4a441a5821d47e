using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CmnGeneral
{
public static class StringEx
{
    public enum FormatOptions
    {
        NONE            = 0,
        ValidIdentifier = 1     // a {Name} that args has no property for stays as it is, for a later pass to fill
    }

    /// <summary>Replaces each {Name} in format by the value of args' public property Name.</summary>
    public static string Format(string format, object args)
    {
        return Format(FormatOptions.NONE, format, args);
    }

    public static string Format(FormatOptions options, string format, object args)
    {
        return Regex.Replace(format, @"\{(\w+)\}", match =>
        {
            PropertyInfo property = args.GetType().GetProperty(match.Groups[1].Value);
            if (property != null) return Convert.ToString(property.GetValue(args), CultureInfo.InvariantCulture);
            if (options.HasFlag(FormatOptions.ValidIdentifier)) return match.Value;

            throw new FormatException(string.Format("No value for {0} in the format \"{1}\"", match.Value, format));
        });
    }
}
}
