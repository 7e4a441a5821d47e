// Stand-in for SQL Server: an in-memory database that evaluates the T-SQL that ScriptDom parses,
// with the statements and expressions that the task schema and TaskEngine send.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
public class SqlColumn
{
    public string   Name;
    public Type     Type;
    public bool     bNullable;
    public bool     bIdentity;
}

public class SqlTable
{
    public List<SqlColumn>  Columns = new List<SqlColumn>();
    public List<object[]>   Rows = new List<object[]>();
    public long             NextIdentity = 1;
    public SqlSession       LockOwner;      // the session that holds the table WITH (XLOCK)

    public int ColumnIndex(string name)
    {
        int index = Columns.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new Exception(string.Format("Invalid column name '{0}'.", name));
        return index;
    }
}

public class SqlVariable
{
    public Type     Type;
    public object   Value;
    public SqlTable Table;          // set for a table variable
    public bool     bOutput;        // an RPC parameter whose value goes back to the client
}

/// <summary>One result set: column names and rows of values.</summary>
public class SqlResult
{
    public List<string>     Names = new List<string>();
    public List<object[]>   Rows = new List<object[]>();
}

/// <summary>The state of one connection: its transaction, what undoes it, and the tables it holds.</summary>
public class SqlSession
{
    public bool             bInTransaction;
    public List<Action>     UndoLog = new List<Action>();
    public List<SqlTable>   Locks = new List<SqlTable>();
}

public class SqlDatabase
{
    protected class Batch
    {
        public SqlSession                       Session;
        public Dictionary<string, SqlVariable>  Variables;
        public List<object>                     Output;         // SqlResult or the text of a PRINT
        public int                              RowCount;
        public int                              GroupCount;     // rows that COUNT(*) counts
    }

    private static readonly Dictionary<SqlDataTypeOption, Type> s_Types = new Dictionary<SqlDataTypeOption, Type>
    {
        [SqlDataTypeOption.BigInt] = typeof(long),
        [SqlDataTypeOption.Int] = typeof(int),
        [SqlDataTypeOption.UniqueIdentifier] = typeof(Guid),
        [SqlDataTypeOption.DateTime] = typeof(DateTime),
        [SqlDataTypeOption.NVarChar] = typeof(string)
    };

    protected Dictionary<string, SqlTable>   m_Tables = new Dictionary<string, SqlTable>(StringComparer.OrdinalIgnoreCase);
    protected Dictionary<string, MethodInfo> m_Functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
    protected Dictionary<string, TSqlScript> m_Parsed = new Dictionary<string, TSqlScript>();

    //-------------------------------------------------------------------------------------------------------------------------

    /// <summary>Runs the batches of the text; results and PRINT texts go to output as they come, so
    /// that the caller can still send them when a later statement throws.</summary>
    public void Execute(SqlSession session, string sql, Dictionary<string, SqlVariable> variables, List<object> output)
    {
        // Every batch of every session runs under this one lock, so batches never run side by side
        // as they can on SQL Server; only Monitor.Wait in Table, while waiting for an XLOCK table,
        // lets another session in.
        lock (this)
        {
            try
            {
                TSqlScript script;
                if (!m_Parsed.TryGetValue(sql, out script))
                {
                    IList<ParseError> errors;
                    script = (TSqlScript)new TSql170Parser(false).Parse(new StringReader(sql), out errors);
                    if (errors.Count > 0) throw new Exception(string.Format("Incorrect syntax near line {0}: {1}", errors[0].Line, errors[0].Message));
                    m_Parsed[sql] = script;
                }

                Batch batch = new Batch() { Session = session, Variables = variables, Output = output };
                // A statement that throws keeps the changes it has already made. Outside a
                // transaction the finally then commits them, unlike SQL Server, which rolls back
                // the failing statement's own changes.
                foreach (TSqlStatement statement in script.Batches.SelectMany(b => b.Statements)) Run(statement, batch);
            } finally
            {
                // Outside a transaction a lock lasts for the batch only
                if (!session.bInTransaction) EndTransaction(session, true);
            }
        }
    }

    public void BeginTransaction(SqlSession session)
    {
        lock (this)
        {
            session.bInTransaction = true;
        }
    }

    /// <summary>Commits, or undoes the transaction's changes newest first; either way its locks go.</summary>
    public void EndTransaction(SqlSession session, bool bCommit)
    {
        lock (this)
        {
            if (!bCommit) for (int i = session.UndoLog.Count - 1; i >= 0; i--) session.UndoLog[i]();
            session.UndoLog.Clear();
            session.bInTransaction = false;

            foreach (SqlTable table in session.Locks) table.LockOwner = null;
            session.Locks.Clear();
            Monitor.PulseAll(this);
        }
    }

    //-------------------------------------------------------------------------------------------------------------------------

    protected void Run(TSqlStatement statement, Batch batch)
    {
        switch (statement)
        {
            case CreateTableStatement create:
                m_Tables.Add(create.SchemaObjectName.BaseIdentifier.Value, MakeTable(create.Definition));
                break;
            case CreateFunctionStatement create:
                MethodSpecifier method = create.MethodSpecifier;
                Type type = Assembly.Load(method.AssemblyName.Value).GetType(method.ClassName.Value, true);
                m_Functions[create.Name.BaseIdentifier.Value] = type.GetMethod(method.MethodName.Value) ?? throw new Exception("No method " + method.MethodName.Value);
                break;
            case DeclareVariableStatement declare:
                foreach (DeclareVariableElement element in declare.Declarations)
                {
                    batch.Variables[element.VariableName.Value] = new SqlVariable() { Type = TypeOf(element.DataType) };
                    if (element.Value != null) Assign(batch, element.VariableName.Value, Eval(element.Value, batch, null, null));
                }
                break;
            case DeclareTableVariableStatement declare:
                batch.Variables[declare.Body.VariableName.Value] = new SqlVariable() { Table = MakeTable(declare.Body.Definition) };
                break;
            case SetVariableStatement set:
                Assign(batch, set.Variable.Name, Eval(set.Expression, batch, null, null));
                batch.RowCount = 1;
                break;
            case SelectStatement select:
                Select((QuerySpecification)select.QueryExpression, batch);
                break;
            case InsertStatement insert:
                Insert(insert.InsertSpecification, batch);
                break;
            case UpdateStatement update:
                {
                    SqlTable table = Table(update.UpdateSpecification.Target, batch);
                    List<object[]> rows = Where(table, update.UpdateSpecification.WhereClause, batch);
                    foreach (object[] row in rows)
                    {
                        // Every new value is computed from the row as it was before this statement
                        object[] old = (object[])row.Clone();
                        foreach (AssignmentSetClause clause in update.UpdateSpecification.SetClauses.Cast<AssignmentSetClause>())
                        {
                            int index = table.ColumnIndex(ColumnName(clause.Column));
                            row[index] = Coerce(Eval(clause.NewValue, batch, table, old), table.Columns[index].Type);
                        }
                        CheckNulls(table, row);
                        batch.Session.UndoLog.Add(() => Array.Copy(old, row, old.Length));
                    }
                    batch.RowCount = rows.Count;
                }
                break;
            case DeleteStatement delete:
                {
                    SqlTable table = Table(delete.DeleteSpecification.Target, batch);
                    List<object[]> rows = Where(table, delete.DeleteSpecification.WhereClause, batch);
                    foreach (object[] row in rows)
                    {
                        table.Rows.Remove(row);
                        batch.Session.UndoLog.Add(() => table.Rows.Add(row));
                    }
                    batch.RowCount = rows.Count;
                }
                break;
            case IfStatement ifStatement:
                if (Test(ifStatement.Predicate, batch, null, null) == true) Run(ifStatement.ThenStatement, batch);
                else if (ifStatement.ElseStatement != null) Run(ifStatement.ElseStatement, batch);
                break;
            case BeginEndBlockStatement block:
                foreach (TSqlStatement inner in block.StatementList.Statements) Run(inner, batch);
                break;
            case PrintStatement print:
                batch.Output.Add(Coerce(Eval(print.Expression, batch, null, null), typeof(string)));
                break;
            default:
                throw new NotSupportedException("The stand-in does not run " + statement.GetType().Name);
        }
    }

    protected void Select(QuerySpecification query, Batch batch)
    {
        SqlTable table = (query.FromClause == null) ? null : Table(query.FromClause.TableReferences.Single(), batch);
        List<object[]> rows = (table == null) ? new List<object[]> { null } : Where(table, query.WhereClause, batch);

        // An aggregate makes one row of the whole set
        if (query.SelectElements.Any(e => e is SelectScalarExpression scalar && scalar.Expression is FunctionCall call && call.FunctionName.Value.Equals("COUNT", StringComparison.OrdinalIgnoreCase)))
        {
            batch.GroupCount = rows.Count;
            rows = new List<object[]> { rows.FirstOrDefault() };
        }

        if (query.SelectElements.All(e => e is SelectSetVariable))
        {
            foreach (object[] row in rows)
                foreach (SelectSetVariable set in query.SelectElements.Cast<SelectSetVariable>())
                    Assign(batch, set.Variable.Name, Eval(set.Expression, batch, table, row));
        } else
        {
            SqlResult result = new SqlResult();
            List<Func<object[], object>> columns = new List<Func<object[], object>>();
            foreach (SelectElement element in query.SelectElements)
            {
                if (element is SelectStarExpression)
                {
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        int index = i;
                        result.Names.Add(table.Columns[i].Name);
                        columns.Add(row => row[index]);
                    }
                } else
                {
                    SelectScalarExpression scalar = (SelectScalarExpression)element;
                    result.Names.Add(scalar.ColumnName?.Value ?? (scalar.Expression is ColumnReferenceExpression column ? ColumnName(column) : ""));
                    columns.Add(row => Eval(scalar.Expression, batch, table, row));
                }
            }
            result.Rows = rows.Select(row => columns.Select(column => column(row)).ToArray()).ToList();
            batch.Output.Add(result);
        }
        batch.RowCount = rows.Count;
    }

    protected void Insert(InsertSpecification insert, Batch batch)
    {
        SqlTable table = Table(insert.Target, batch);
        int[] indexes = insert.Columns.Select(c => table.ColumnIndex(ColumnName(c))).ToArray();
        IList<RowValue> values = ((ValuesInsertSource)insert.InsertSource).RowValues;
        foreach (RowValue value in values)
        {
            // Columns that the INSERT leaves out stay NULL because DEFAULT constraints are not
            // read, unlike SQL Server, which fills in their defaults.
            object[] row = new object[table.Columns.Count];
            for (int i = 0; i < indexes.Length; i++) row[indexes[i]] = Eval(value.ColumnValues[i], batch, null, null);
            // A value given for an identity column is overwritten here, whereas SQL Server rejects
            // it unless IDENTITY_INSERT is on.
            for (int i = 0; i < row.Length; i++) if (table.Columns[i].bIdentity) row[i] = table.NextIdentity++;
            AddRow(table, row, batch.Session);

            OutputIntoClause output = insert.OutputIntoClause;
            if (output != null)
            {
                SqlTable into = Table(output.IntoTable, batch);
                object[] outputRow = new object[into.Columns.Count];
                for (int i = 0; i < output.SelectColumns.Count; i++)
                    outputRow[into.ColumnIndex(ColumnName(output.IntoTableColumns[i]))] = Eval(((SelectScalarExpression)output.SelectColumns[i]).Expression, batch, table, row);
                AddRow(into, outputRow, batch.Session);
            }
        }
        batch.RowCount = values.Count;
    }

    protected void AddRow(SqlTable table, object[] row, SqlSession session)
    {
        for (int i = 0; i < row.Length; i++) row[i] = Coerce(row[i], table.Columns[i].Type);
        CheckNulls(table, row);
        table.Rows.Add(row);
        session.UndoLog.Add(() => table.Rows.Remove(row));
    }

    /// <summary>
    /// Only NOT NULL is enforced; a duplicate primary key or unique value is accepted, unlike SQL
    /// Server, which rejects it.
    /// </summary>
    protected void CheckNulls(SqlTable table, object[] row)
    {
        for (int i = 0; i < row.Length; i++)
            if (row[i] == null && !table.Columns[i].bNullable) throw new Exception(string.Format("Cannot insert the value NULL into column '{0}'.", table.Columns[i].Name));
    }

    protected SqlTable MakeTable(TableDefinition definition)
    {
        SqlTable table = new SqlTable();
        foreach (ColumnDefinition column in definition.ColumnDefinitions)
        {
            bool bNotNull = column.Constraints.Any(c => (c is NullableConstraintDefinition n && !n.Nullable) || (c is UniqueConstraintDefinition u && u.IsPrimaryKey));
            table.Columns.Add(new SqlColumn() { Name = column.ColumnIdentifier.Value, Type = TypeOf(column.DataType), bIdentity = column.IdentityOptions != null, bNullable = !bNotNull });
        }
        return table;
    }

    /// <summary>The table that a reference names; WITH (XLOCK) waits until no other session holds it,
    /// then holds it until this session's transaction ends.</summary>
    protected SqlTable Table(TableReference reference, Batch batch)
    {
        if (reference is VariableTableReference variable) return Variable(batch, variable.Variable.Name).Table;

        NamedTableReference named = (NamedTableReference)reference;
        SqlTable table;
        if (!m_Tables.TryGetValue(named.SchemaObject.BaseIdentifier.Value, out table)) throw new Exception(string.Format("Invalid object name '{0}'.", named.SchemaObject.BaseIdentifier.Value));

        // The whole table is held, and the wait has no timeout and no deadlock detection. SQL
        // Server takes XLOCK alone at row or page level and ends a deadlock by choosing a victim.
        if (named.TableHints.Any(h => h.HintKind == TableHintKind.XLock) && table.LockOwner != batch.Session)
        {
            while (table.LockOwner != null) Monitor.Wait(this);
            // Outside a transaction the hold lasts until the batch ends, while SQL Server keeps it
            // only for the statement's own autocommit transaction.
            table.LockOwner = batch.Session;
            batch.Session.Locks.Add(table);
        }
        return table;
    }

    protected List<object[]> Where(SqlTable table, WhereClause where, Batch batch)
    {
        // Rows that another session has changed but not yet committed are visible here, unlike SQL
        // Server under READ COMMITTED. Plain INSERT, UPDATE and DELETE take no lock at all.
        return table.Rows.Where(row => where == null || Test(where.SearchCondition, batch, table, row) == true).ToList();
    }

    protected SqlVariable Variable(Batch batch, string name)
    {
        SqlVariable variable;
        if (!batch.Variables.TryGetValue(name, out variable)) throw new Exception(string.Format("Must declare the scalar variable \"{0}\".", name));
        return variable;
    }

    protected void Assign(Batch batch, string name, object value)
    {
        SqlVariable variable = Variable(batch, name);
        variable.Value = Coerce(value, variable.Type);
    }

    protected static string ColumnName(ColumnReferenceExpression column)
    {
        return column.MultiPartIdentifier.Identifiers.Last().Value;
    }

    protected static Type TypeOf(DataTypeReference dataType)
    {
        if (dataType is XmlDataTypeReference) return typeof(SqlXml);

        Type type;
        SqlDataTypeOption option = ((SqlDataTypeReference)dataType).SqlDataTypeOption;
        if (!s_Types.TryGetValue(option, out type)) throw new NotSupportedException("The stand-in has no type " + option);
        return type;
    }

    //-------------------------------------------------------------------------------------------------------------------------

    /// <summary>True, false, or null for unknown, as SQL's three-valued logic has it (C#'s bool?
    /// operators &amp;, | and ! follow the same rules).</summary>
    protected bool? Test(BooleanExpression expression, Batch batch, SqlTable table, object[] row)
    {
        switch (expression)
        {
            case BooleanParenthesisExpression parenthesis:
                return Test(parenthesis.Expression, batch, table, row);
            case BooleanNotExpression not:
                return !Test(not.Expression, batch, table, row);
            case BooleanIsNullExpression isNull:
                return (Eval(isNull.Expression, batch, table, row) == null) != isNull.IsNot;
            case BooleanBinaryExpression binary:
                bool? first = Test(binary.FirstExpression, batch, table, row);
                bool? second = Test(binary.SecondExpression, batch, table, row);
                return (binary.BinaryExpressionType == BooleanBinaryExpressionType.And) ? (first & second) : (first | second);
            case BooleanComparisonExpression comparison:
                int? order = Compare(Eval(comparison.FirstExpression, batch, table, row), Eval(comparison.SecondExpression, batch, table, row));
                if (order == null) return null;
                switch (comparison.ComparisonType)
                {
                    case BooleanComparisonType.Equals:               return order == 0;
                    case BooleanComparisonType.NotEqualToBrackets:
                    case BooleanComparisonType.NotEqualToExclamation: return order != 0;
                    case BooleanComparisonType.LessThan:             return order < 0;
                    case BooleanComparisonType.GreaterThan:          return order > 0;
                    case BooleanComparisonType.LessThanOrEqualTo:    return order <= 0;
                    case BooleanComparisonType.GreaterThanOrEqualTo: return order >= 0;
                }
                break;
        }
        throw new NotSupportedException("The stand-in does not evaluate " + expression.GetType().Name);
    }

    protected object Eval(ScalarExpression expression, Batch batch, SqlTable table, object[] row)
    {
        switch (expression)
        {
            case NullLiteral _:
                return null;
            case IntegerLiteral integer:
                long value = long.Parse(integer.Value, CultureInfo.InvariantCulture);
                // A literal above int's range becomes a long here, while SQL Server types it as
                // decimal.
                return (value <= int.MaxValue) ? (object)(int)value : value;
            case StringLiteral text:
                return text.Value;
            case UnaryExpression unary when unary.UnaryExpressionType == UnaryExpressionType.Negative:
                object operand = Eval(unary.Expression, batch, table, row);
                return (operand is int number) ? -number : (operand == null) ? null : (object)(-Convert.ToInt64(operand));
            case ParenthesisExpression parenthesis:
                return Eval(parenthesis.Expression, batch, table, row);
            case VariableReference variable:
                return Variable(batch, variable.Name).Value;
            case GlobalVariableExpression global when global.Name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase):
                return batch.RowCount;
            case ColumnReferenceExpression column when row != null:
                return row[table.ColumnIndex(ColumnName(column))];
            case CastCall cast:
                return Coerce(Eval(cast.Parameter, batch, table, row), TypeOf(cast.DataType));
            case FunctionCall call:
                return Call(call, batch, table, row);
        }
        throw new NotSupportedException("The stand-in does not evaluate " + expression.GetType().Name);
    }

    protected object Call(FunctionCall call, Batch batch, SqlTable table, object[] row)
    {
        Func<int, object> argument = i => Eval(call.Parameters[i], batch, table, row);
        switch (call.FunctionName.Value.ToUpperInvariant())
        {
            case "COUNT":
                return batch.GroupCount;
            case "GETUTCDATE":
                return DateTime.UtcNow;
            case "ISNULL":
                return argument(0) ?? argument(1);
            case "DATEDIFF":
                if (!((IdentifierLiteral)call.Parameters[0]).Value.Equals("DAY", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("The stand-in has DATEDIFF by DAY only");
                object start = argument(1), end = argument(2);
                if (start == null || end == null) return null;
                // DATEDIFF counts the day boundaries crossed, not whole days elapsed
                return (((DateTime)end).Date - ((DateTime)start).Date).Days;
        }

        // A CLR function gets its arguments as the SqlTypes that its method takes, as SQL Server's CLR integration hands them
        MethodInfo method;
        if (!m_Functions.TryGetValue(call.FunctionName.Value, out method)) throw new Exception(string.Format("Cannot find the function \"{0}\".", call.FunctionName.Value));
        object[] arguments = method.GetParameters().Select((p, i) => ToSqlType(argument(i), p.ParameterType)).ToArray();
        try
        {
            object result = method.Invoke(null, arguments);
            return (result is INullable nullable && nullable.IsNull) ? null : result;
        } catch (TargetInvocationException exc)
        {
            throw new Exception(string.Format("A .NET error occurred in \"{0}\": {1}", call.FunctionName.Value, exc.InnerException.Message));
        }
    }

    protected static object ToSqlType(object value, Type type)
    {
        if (type == typeof(SqlXml)) return (value == null) ? SqlXml.Null : (SqlXml)Coerce(value, typeof(SqlXml));
        if (type == typeof(SqlBoolean)) return (value == null) ? SqlBoolean.Null : new SqlBoolean(Convert.ToBoolean(value));
        return Coerce(value, type);
    }

    /// <summary>Converts a value to a column's or variable's type, as an assignment or CAST does.</summary>
    public static object Coerce(object value, Type type)
    {
        if (value == null || type == null || type.IsInstanceOfType(value)) return value;
        if (value is SqlXml xml) value = xml.Value;
        if (type == typeof(SqlXml)) return new SqlXml(XmlReader.Create(new StringReader((string)Coerce(value, typeof(string))), new XmlReaderSettings() { ConformanceLevel = ConformanceLevel.Fragment }));
        if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>Null when either side is NULL; strings compare without case, as the default collation does.</summary>
    protected static int? Compare(object first, object second)
    {
        if (first == null || second == null) return null;
        if (first is int || first is long || second is int || second is long) return Convert.ToDecimal(first, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(second, CultureInfo.InvariantCulture));
        // Trailing spaces count here, while SQL Server pads the shorter string with spaces before
        // comparing, so 'a' = 'a ' is true there.
        if (first is string firstText && second is string secondText) return string.Compare(firstText, secondText, StringComparison.OrdinalIgnoreCase);
        return Comparer<object>.Default.Compare(first, Coerce(second, first.GetType()));
    }
}
}
