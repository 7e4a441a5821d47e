/*
 * Runs SQL commands on one SqlConnection inside one SqlTransaction and returns their rows as
 * lists, either as first-column values or as objects filled by matching column and property names.
 * The constructor can open the connection, and it begins a transaction when none is passed in.
 * Commit must come before Dispose. Otherwise Dispose rolls back the transaction that the
 * constructor began, and it closes the connection only when the constructor opened it. With
 * bThrowExceptions false, a failing command is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using log4net;
using CmnGeneral;

namespace CmnDatabaseExt
{
/// <summary>Runs commands on one connection inside one transaction; what is not committed is rolled
/// back when the processor is disposed.</summary>
public class SqlProcessor : IDisposable
{
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public  SqlConnection   Connection { get; protected set; }
    public  SqlTransaction  Transaction { get; protected set; }

    protected int           m_CommandTimeout;
    protected bool          m_bThrowExceptions;
    /// <summary>
    /// Set only when the constructor opened the connection; a connection that the caller opened
    /// stays open after Dispose.
    /// </summary>
    protected bool          m_bOwnConnection;
    protected bool          m_bOwnTransaction;
    protected bool          m_bCommitted        = false;

    public SqlProcessor(SqlConnection conn,
                        bool openConnection,
                        SqlTransaction transaction,
                        int commandTimeout,
                        bool bThrowExceptions,
                        bool bLogMessages,
                        IsolationLevel isolationLevel)
    {
        Connection = conn;
        m_CommandTimeout = commandTimeout;
        m_bThrowExceptions = bThrowExceptions;
        m_bOwnConnection = openConnection;

        if (bLogMessages) conn.InfoMessage += (sender, e) => log.Info(e.Message);
        if (openConnection) conn.Open();

        // A transaction that the caller passes in is never rolled back here; the caller ends it.
        m_bOwnTransaction = (transaction == null);
        // BeginTransaction needs an open connection, so either the caller opened it or the line
        // above did.
        Transaction = transaction ?? conn.BeginTransaction(isolationLevel);
    }

    public void ExecuteSqlCommand(string sql, params SqlParameter[] sqlParams)
    {
        // Any rows that the command returns are read and then dropped.
        Run(sql, sqlParams, reader => 0);
    }

    /// <summary>The first column of each row.</summary>
    public IEnumerable<T> SqlQuery<T>(string sql, params SqlParameter[] sqlParams)
    {
        return Run(sql, sqlParams, reader => (T)DbExtensions.ConvertValue(reader.GetValue(0), typeof(T)));
    }

    /// <summary>A T for each row, after {ALL} becomes T's columns and {TABLE} its table; each column
    /// is set into T's property of the same name.</summary>
    public IEnumerable<T> SqlQueryEx<T>(string sql, params SqlParameter[] sqlParams) where T : new()
    {
        // Only writable properties without NotMapped count as columns. For _WebApp_BackgroundTask
        // this leaves out UserSettings, UserStatus, InactiveSeconds and IsTimedOut.
        IEnumerable<PropertyInfo> columns = typeof(T).GetProperties().Where(p => p.CanWrite && p.GetCustomAttribute<NotMappedAttribute>() == null);
        // ValidIdentifier leaves any other {Name} in the text as it is, instead of throwing.
        sql = StringEx.Format(StringEx.FormatOptions.ValidIdentifier, sql, new { ALL = string.Join(", ", columns.Select(p => p.Name)), TABLE = typeof(T).GetTableName() });

        return Run(sql, sqlParams, reader =>
        {
            T row = new T();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // A result column with no property of that name is skipped, and GetProperty
                // matches the name case-sensitively.
                PropertyInfo property = typeof(T).GetProperty(reader.GetName(i));
                property?.SetValue(row, DbExtensions.ConvertValue(reader.GetValue(i), property.PropertyType));
            }
            return row;
        });
    }

    /// <summary>The rows are read before this returns, so output parameters already hold their values.</summary>
    protected List<T> Run<T>(string sql, SqlParameter[] sqlParams, Func<SqlDataReader, T> makeRow)
    {
        List<T> rows = new List<T>();
        try
        {
            // SqlClient requires a command on a connection with a pending local transaction to
            // name that transaction.
            using (SqlCommand command = new SqlCommand(sql, Connection, Transaction) { CommandTimeout = m_CommandTimeout })
            {
                command.Parameters.AddRange(sqlParams);
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) rows.Add(makeRow(reader));
                }
            }
        } catch (Exception exc) when (!m_bThrowExceptions)
        {
            log.SqlException(exc, "Unable to run \"{0}\"", sql);
        }
        // With bThrowExceptions false, the rows read before a failure still come back, so an empty
        // list can also mean an error.
        return rows;
    }

    public void Commit()
    {
        Transaction.Commit();
        // Set only after Commit returns, so a commit that throws still leads Dispose to roll back.
        m_bCommitted = true;
    }

    public void Dispose()
    {
        // The finally closes an owned connection even when the rollback throws.
        try
        {
            if (m_bOwnTransaction && !m_bCommitted) Transaction.Rollback();
        } finally
        {
            if (m_bOwnConnection) Connection.Close();
        }
    }
}
}
