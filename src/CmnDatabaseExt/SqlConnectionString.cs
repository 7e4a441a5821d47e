/*
 * Holds a full connection string, and through ToString gives a copy without its Password key, so
 * that it can be logged.
 */
using System.Data.SqlClient;

namespace CmnDatabaseExt
{
public class SqlConnectionString
{
    public string Full { get; protected set; }

    public SqlConnectionString(string connectionString)
    {
        Full = connectionString;
    }

    /// <summary>The connection string without its password, for logs.</summary>
    public override string ToString()
    {
        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(Full);
        // The builder treats the synonym Pwd as the Password key.
        builder.Remove("Password");
        return builder.ConnectionString;
    }
}
}
