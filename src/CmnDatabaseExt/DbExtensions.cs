using System;
using System.Data;
using System.Data.SqlClient;
using log4net;
using CmnGeneral;

namespace CmnDatabaseExt
{
public static class DbExtensions
{
    public static SqlParameter MakeSqlParameter<T>(string name, T value, ParameterDirection direction)
    {
        SqlParameter param = new SqlParameter(name, (object)value ?? DBNull.Value) { Direction = direction };
        // A null value carries no type of its own, and SqlClient would send it as a string
        if (value == null && typeof(T) == typeof(Guid?)) param.SqlDbType = SqlDbType.UniqueIdentifier;
        return param;
    }

    public static T GetParamValue<T>(this SqlParameter param)
    {
        return (T)ConvertValue(param.Value, typeof(T));
    }

    /// <summary>Converts a value read from the database to the given type: DBNull gives the type's
    /// default, and numbers convert between sizes and into enums.</summary>
    public static object ConvertValue(object value, Type type)
    {
        if (value == null || value is DBNull) return type.IsValueType ? Activator.CreateInstance(type) : null;

        Type baseType = Nullable.GetUnderlyingType(type) ?? type;
        if (baseType.IsInstanceOfType(value)) return value;
        if (baseType.IsEnum) return Enum.ToObject(baseType, value);
        return Convert.ChangeType(value, baseType);
    }

    public static string GetTableName(this Type type)
    {
        return string.Format("[dbo].[{0}]", type.Name);
    }

    public static void SqlException(this ILog log, Exception exc, string format, params object[] args)
    {
        log.StdException(exc, format, args);
    }
}
}
