/*
 * Holds the SQL text templates and naming rules for each supported database server type, with one
 * shared instance per type created on demand by GetInstance under a static lock. The private
 * constructor fills the templates by server type: quoting, parameter names, row limits, paging,
 * identity inserts and last-id queries. Where a server's case does not set a field, the field
 * keeps its initializer value. BuildSelect joins caller-supplied clause texts with a space or
 * line-break separator and picks the plain, limit or paging template. TranslateFunction maps
 * lowercase function names to per-server SQL templates, building the table lazily on first call.
 * IsUniqueViolation reads provider-specific error codes or message text by reflection to tell
 * duplicate-key failures from other errors.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Reflection;
using Galtario.Data.DatabaseConnect;

/// <summary>
/// Only the private constructor creates instances, and only GetInstance calls it, so two dialects
/// for the same server type are the same object.
/// </summary>
internal class SqlDialect
{
    /// <summary>
    /// Display name set by every constructor case; ProviderName falls back to the enum name when it
    /// is empty.
    /// </summary>
    private readonly string providerName;
    private readonly DbServerType serverType;
    private readonly ConnectionHandlerBase connectionHandler;
    private readonly DbTypeLookup typeMap;

    /// <summary>
    /// These initializer values stay in effect for any server whose constructor case does not
    /// overwrite them. For example, only SQL Server and SQL Server Compact replace the empty
    /// identity-insert statements.
    /// </summary>
    private readonly string quoteFormat = "{0}";
    private readonly string aliasFormat = "{0}";
    private readonly string parameterFormat = "@P{0}";
    /// <summary>
    /// Null for Oracle, which has an insert-returning template instead. The PostgreSQL and NuoDB
    /// versions still hold {0}, {1} and {2}: two parts of a qualified table name and a column,
    /// which callers must fill in.
    /// </summary>
    private readonly string lastIdQuery;
    private readonly string rowNumberOrderBy;
    /// <summary>
    /// In the limit and page templates, {0} is the select list, {1} the from text, {2} the WHERE
    /// clause, {3} the ORDER BY clause, {4} the limit, {5} the offset and {6} offset plus limit.
    /// </summary>
    private readonly string limitFormat = SelectFormat;
    private readonly string pageFormat = SelectFormat;
    /// <summary>
    /// Non-empty only for SQL Server; every other server formats it to an empty string.
    /// </summary>
    private readonly string subqueryFormat = "";
    private string catalogTable;
    /// <summary>
    /// Set only for Oracle and PostgreSQL; {3} is the column list that the insert hands back.
    /// </summary>
    private readonly string insertReturningFormat;

    private readonly string insertFormat = "INSERT INTO {0} ({1}) VALUES ({2})";
    private readonly string updateFormat = "UPDATE {0} SET {1} WHERE {2}";
    private readonly string deleteFormat = "DELETE FROM {0} WHERE {1}";
    /// <summary>
    /// When set, {0} takes the table name.
    /// </summary>
    private readonly string identityInsertOn = string.Empty;
    private readonly string identityInsertOff = string.Empty;
    /// <summary>
    /// Static, so it is already initialized when the instance initializers above read it for
    /// limitFormat and pageFormat.
    /// </summary>
    private static readonly string SelectFormat = "SELECT{0}FROM{1}{2}{3}";

    /// <summary>
    /// Cache of one dialect per server type; it is only read or written inside lock(SyncRoot).
    /// </summary>
    private static readonly Dictionary<DbServerType,SqlDialect> Instances = new Dictionary<DbServerType,SqlDialect>();
    /// <summary>
    /// One lock object for the whole class, so it guards both the instance cache and each
    /// instance's function table. A table build on one dialect therefore briefly blocks lookups on
    /// every other dialect.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Null until the first TranslateFunction call that gets past its empty-name check.
    /// </summary>
    private Dictionary<string,string> functions;

    /// <summary>
    /// Two nulls count as the same dialect and one null does not; otherwise only the server type is
    /// compared.
    /// </summary>
    internal static bool IsSameDialect(SqlDialect x, SqlDialect y)
    {
        if (x == null)
        {
            return y == null;
        }
        if (y == null)
        {
            return false;
        }
        return x.ServerType == y.ServerType;
    }

    /// <summary>
    /// Orders null before any dialect, then by the numeric value of the server type enum. It
    /// returns 0 exactly when IsSameDialect would return true.
    /// </summary>
    internal static int CompareDialects(SqlDialect x, SqlDialect y)
    {
        if ((null == x))
        {
            return ((null == y) ? 0 : -1);
        }
        if ((null == y))
        {
            return 1;
        }
        if (x.ServerType < y.ServerType)
        {
            return -1;
        }
        if (x.ServerType > y.ServerType)
        {
            return 1;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Each case sets its whole group of fields and returns. An unknown type throws before
    /// GetInstance reaches Instances.Add, so nothing is cached and every later request for that
    /// type throws again.
    /// </summary>
    private SqlDialect(DbServerType serverType)
    {
        this.serverType = serverType;
        switch (this.ServerType)
        {
            case DbServerType.SqlServer:
                this.providerName = "Microsoft SQL Server";
                this.quoteFormat = "[{0}]";
                this.aliasFormat = "[{0}]";
                this.parameterFormat = "@P{0}";
                this.identityInsertOn = "SET IDENTITY_INSERT {0} ON";
                this.identityInsertOff = "SET IDENTITY_INSERT {0} OFF";
                this.limitFormat = "SELECT TOP ({4}){0}FROM{1}{2}{3}";
                this.pageFormat = "SELECT{0}FROM{1}{2}{3}OFFSET {5} ROWS FETCH NEXT {4} ROWS ONLY";
                this.lastIdQuery = "SELECT @@IDENTITY AS LAST_ID";
                this.subqueryFormat = "( SELECT {0}, RowNum = ROW_NUMBER() OVER(PARTITION BY {1} {2}) FROM {3} ) {4}";
                this.rowNumberOrderBy = "ROW_NUMBER() OVER(ORDER BY {0})";
                this.CatalogTable = "INFORMATION_SCHEMA.PARAMETERS";
                this.connectionHandler = new SqlServerConnectionHandler();
                this.typeMap = new SqlServerTypeMap();
                return;

            case DbServerType.SqlServerCE:
                this.providerName = "Microsoft SQL Server Compact";
                this.quoteFormat = "[{0}]";
                this.aliasFormat = "[{0}]";
                this.parameterFormat = "@P{0}";
                this.identityInsertOn = "SET IDENTITY_INSERT {0} ON";
                this.identityInsertOff = "SET IDENTITY_INSERT {0} OFF";
                this.limitFormat = "SELECT TOP ({4}){0}FROM{1}{2}{3}";
                this.pageFormat = "SELECT{0}FROM{1}{2}{3}OFFSET {5} ROWS FETCH NEXT {4} ROWS ONLY";
                this.lastIdQuery = "SELECT @@IDENTITY AS LAST_ID";
                this.subqueryFormat = "";
                this.rowNumberOrderBy = "ROW_NUMBER() OVER(ORDER BY {1})";
                this.connectionHandler = new SqlServerCeConnectionHandler();
                this.typeMap = new SqlCeTypeMap();
                return;

            case DbServerType.Oracle:
                this.providerName = "Oracle Database";
                this.quoteFormat = "\"{0}\"";
                this.aliasFormat = "\"{0}\"";
                this.parameterFormat = "P{0}";
                this.insertReturningFormat = "INSERT INTO {0} ({1}) VALUES ({2}) RETURNING {3}";
                this.limitFormat = "SELECT * FROM (SELECT{0}FROM {1}{2}{3}) t WHERE ROWNUM <= {4}";
                this.pageFormat = "SELECT * FROM (SELECT *, ROWNUM rnum_ FROM (SELECT{0}FROM{1}{2}{3}) t WHERE ROWNUM <= {6}) t WHERE rnum_ > {5}";
                this.lastIdQuery = null;
                this.subqueryFormat = "";
                this.rowNumberOrderBy = "";
                this.CatalogTable = "SYS.ALL_ARGUMENTS";
                this.connectionHandler = new OracleConnectionHandler();
                this.typeMap = new OracleTypeMap();
                return;

            case DbServerType.DB2:
                this.providerName = "IBM DB2";
                this.quoteFormat = "\"{0}\"";
                this.aliasFormat = "\"{0}\"";
                this.parameterFormat = "P{0}";
                this.limitFormat = "SELECT{0}FROM{1}{2}{3}FETCH FIRST {4} ROWS ONLY";
                this.pageFormat = "SELECT{0}FROM{1}{2}{3}LIMIT {4} OFFSET {5}";
                this.lastIdQuery = "SELECT IDENTITY_VAL_LOCAL() AS LAST_ID FROM SYSIBM.SYSDUMMY1";
                this.subqueryFormat = "";
                this.rowNumberOrderBy = "";
                this.CatalogTable = "SYSCAT.ROUTINEPARMS";
                this.connectionHandler = new Db2ConnectionHandler();
                this.typeMap = new Db2TypeMap();
                return;

            case DbServerType.MySql:
                this.providerName = "MySQL";
                this.quoteFormat = "`{0}`";
                this.aliasFormat = "`{0}`";
                this.parameterFormat = "@P{0}";
                this.limitFormat = "SELECT{0}FROM{1}{2}{3}LIMIT {4}";
                this.pageFormat = "SELECT{0}FROM{1}{2}{3} LIMIT {5},{4}";
                this.lastIdQuery = "SELECT LAST_INSERT_ID() AS LAST_ID";
                this.subqueryFormat = "";
                this.rowNumberOrderBy = "";
                this.connectionHandler = new MySqlConnectionHandler();
                this.typeMap = new MySqlTypeMap();
                return;

            case DbServerType.NuoDB:
                this.providerName = "NuoDB";
                this.quoteFormat = "\"{0}\"";
                this.aliasFormat = "\"{0}\"";
                this.parameterFormat = "@P{0}";
                this.limitFormat = "SELECT{0}FROM {1}{2}{3}LIMIT {4}";
                this.pageFormat = "SELECT{0}FROM{1}{2}{3}LIMIT {4} OFFSET {5}";
                this.lastIdQuery = "SELECT MAX(\"{2}\") AS LAST_ID FROM \"{0}\".\"{1}\"";
                this.subqueryFormat = "";
                this.rowNumberOrderBy = "";
                this.CatalogTable = "SYSTEM.PROCEDURECOLUMNS";
                this.connectionHandler = new NuoDbConnectionHandler();
                this.typeMap = new GenericSqlTypeMap();
                return;

            case DbServerType.PostgreSQL:
                this.providerName = "PostgreSQL";
                this.quoteFormat = "\"{0}\"";
                this.aliasFormat = "\"{0}\"";
                this.parameterFormat = "@P{0}";
                this.insertReturningFormat = "INSERT INTO {0} ({1}) VALUES ({2}) RETURNING {3}";
                this.limitFormat = "SELECT{0}FROM{1}{2}{3}LIMIT {4}";
                this.pageFormat = "SELECT{0}FROM{1}{2}{3}LIMIT {4} OFFSET {5}";
                this.lastIdQuery = "SELECT currval(pg_get_serial_sequence('{0}.{1}','{2}')) AS LAST_ID";
                this.subqueryFormat = "";
                this.rowNumberOrderBy = "";
                this.connectionHandler = new PostgreSqlConnectionHandler();
                this.typeMap = new PostgresTypeMap();
                return;

            case DbServerType.SQLite:
                this.providerName = "SQLite";
                this.quoteFormat = "[{0}]";
                this.aliasFormat = "[{0}]";
                this.parameterFormat = "@P{0}";
                this.limitFormat = "SELECT{0}FROM{1}{2}{3}LIMIT {4}";
                this.pageFormat = "SELECT{0}FROM{1}{2}{3}LIMIT {4} OFFSET {5}";
                this.lastIdQuery = "SELECT last_insert_rowid() AS LAST_ID";
                this.subqueryFormat = "";
                this.rowNumberOrderBy = "ROW_NUMBER() OVER(ORDER BY {1})";
                this.connectionHandler = new SQLiteConnectionHandler();
                this.typeMap = new SqlTypeNameMap();
                return;

            default:
                throw new ArgumentException("Unknown serverType", "serverType");
        }
    }

    /// <summary>
    /// Returns the display name, or the enum name if the constructor left the display name empty.
    /// </summary>
    internal string ProviderName
    {
        get
        {
            if (string.IsNullOrEmpty(this.providerName))
            {
                return this.ServerType.ToString();
            }
            else
            {
                return this.providerName;
            }
        }
    }

    internal DbServerType ServerType
    {
        get
        {
            return this.serverType;
        }
    }

    /// <summary>
    /// Returns the enum name, not the display name from ProviderName.
    /// </summary>
    public override string ToString()
    {
        return this.ServerType.ToString();
    }

    internal ConnectionHandlerBase ConnectionHandler
    {
        get
        {
            return this.connectionHandler;
        }
    }

    internal DbTypeLookup TypeMap
    {
        get
        {
            return this.typeMap;
        }
    }

    internal string QuoteFormat
    {
        get
        {
            return this.quoteFormat;
        }
    }

    internal string AliasFormat
    {
        get
        {
            return this.aliasFormat;
        }
    }

    internal string ParameterFormat
    {
        get
        {
            return this.parameterFormat;
        }
    }

    /// <summary>
    /// With SQL Server, ("dbo", "Users") gives "[dbo].[Users]", and a null or empty schema gives
    /// just "[Users]". With MySQL the first call gives `dbo`.`Users`.
    /// </summary>
    internal string QualifyName(string schema, string name)
    {
        if (string.IsNullOrEmpty(schema))
        {
            return string.Format(CultureInfo.InvariantCulture, this.quoteFormat, name);
        }
        else
        {
            return string.Format(CultureInfo.InvariantCulture, this.quoteFormat, schema) + "." + string.Format(CultureInfo.InvariantCulture, this.quoteFormat, name);
        }
    }

    /// <summary>
    /// Callers must handle null (Oracle) and templates that still need table and column arguments.
    /// </summary>
    internal string LastIdQuery
    {
        get
        {
            return this.lastIdQuery;
        }
    }

    /// <summary>
    /// Empty for Oracle, DB2, MySQL, NuoDB and PostgreSQL, so callers must check it before
    /// formatting.
    /// </summary>
    internal string RowNumberOrderBy
    {
        get
        {
            return this.rowNumberOrderBy;
        }
    }

    /// <summary>
    /// Takes clause bodies without their keywords: WHERE and ORDER BY are added here, and SELECT
    /// and FROM come from the templates. Returns null when select or from is empty. For example,
    /// ("a", "t", "x=1", null, 10, null) on MySQL gives "SELECT a FROM t WHERE x=1 LIMIT 10".
    /// </summary>
    internal string BuildSelect(string select, string from, string where, string orderBy, long? limit, long? offset)
    {
        if (string.IsNullOrEmpty(select))
        {
            return null;
        }

        if (string.IsNullOrEmpty(from))
        {
            return null;
        }

        string separator;
        // A line break in select or from switches every separator to CRLF. IndexOf must be above
        // 0, so a line break at the very first character does not count.
        if (from.IndexOf('\n') > 0 || select.IndexOf('\n') > 0)
        {
            separator = "\r\n";
        }
        else
        {
            separator = " ";
        }

        // A null or zero limit means no limit, and the offset is then ignored. trailingDone
        // becomes true once the last non-empty clause has its trailing separator, or from the
        // start when no limit text follows.
        bool hasLimit = limit.HasValue && limit.Value != 0L;
        bool trailingDone = !hasLimit;

        // Clauses are handled from last to first. Only the last non-empty one gets a trailing
        // separator, which keeps limit text such as "LIMIT 10" from running into it.
        if (!string.IsNullOrEmpty(orderBy))
        {
            if (!trailingDone)
            {
                WrapWithSeparator(ref orderBy, separator);
                trailingDone = true;
            }
            else
            {
                PrependSeparator(ref orderBy, separator);
            }

            // orderBy already starts with the separator, so " name" becomes " ORDER BY name".
            orderBy = separator + "ORDER BY" + orderBy;
        }

        if (!string.IsNullOrEmpty(where))
        {
            if (!trailingDone)
            {
                WrapWithSeparator(ref where, separator);
                trailingDone = true;
            }
            else
            {
                PrependSeparator(ref where, separator);
            }

            where = separator + "WHERE" + where;
        }

        // FROM is always prefixed; when WHERE and ORDER BY are both empty and a limit applies, it
        // is the last clause and carries the trailing separator before the limit text.
        if (!trailingDone)
        {
            WrapWithSeparator(ref from, separator);
        }
        else
        {
            PrependSeparator(ref from, separator);
        }
        // The select list is padded on both sides so it sits apart from the SELECT or TOP (n)
        // before it and the FROM after it.
        WrapWithSeparator(ref select, separator);

        // Without a limit, select "a" and from "t" with no other clauses give "SELECT a FROM t". A
        // null where or orderBy formats as an empty string.
        if (!hasLimit)
        {
            return string.Format(CultureInfo.InvariantCulture, SelectFormat, select, from, where, orderBy);
        }

        // A null or zero offset uses the single-limit template, for example "SELECT TOP (10) a
        // FROM t" on SQL Server.
        if (!offset.HasValue || offset.Value == 0L)
        {
            return string.Format(CultureInfo.InvariantCulture, this.limitFormat, select, from, where, orderBy, limit);
        }

        // With limit 10 and offset 20, MySQL receives "LIMIT 20,10" and PostgreSQL "LIMIT 10
        // OFFSET 20", while Oracle uses {6} = 30 as its upper ROWNUM bound.
        return string.Format(CultureInfo.InvariantCulture, this.pageFormat, select, from, where, orderBy, limit, offset, offset + limit);
    }

    /// <summary>
    /// Makes a non-empty value start and end with the separator. With " ", each of "x=1", " x=1"
    /// and "x=1 " becomes " x=1 ". TrimEnd strips any trailing whitespace, not only the separator,
    /// before the separator is appended.
    /// </summary>
    private static void WrapWithSeparator(ref string value, string separator)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        bool starts = value.StartsWith(separator, StringComparison.Ordinal);
        bool ends = value.EndsWith(separator, StringComparison.Ordinal);

        if (starts && ends)
        {
            return;
        }

        if (starts)
        {
            value = value.TrimEnd() + separator;
        }
        else if (ends)
        {
            value = separator + value;
        }
        else
        {
            value = separator + value.TrimEnd() + separator;
        }
    }

    /// <summary>
    /// Only adds a leading separator and leaves the end untouched, so the value can close a clause
    /// that has no text after it. Null or empty values stay as they are.
    /// </summary>
    private static void PrependSeparator(ref string value, string separator)
    {
        if (!string.IsNullOrEmpty(value))
        {
            if (!value.StartsWith(separator, StringComparison.Ordinal))
            {
                value = separator + value;
            }
        }
    }

    /// <summary>
    /// Arguments fill the template in parameter order: partitionBy {1}, orderBy {2}, from {3} and
    /// alias {4}. Dialects with an empty format return an empty string.
    /// </summary>
    internal string FormatSubquery(string select, string partitionBy, string orderBy, string from, string alias)
    {
        // On SQL Server, ("a", "b", "ORDER BY c", "t", "x") gives "( SELECT a, RowNum =
        // ROW_NUMBER() OVER(PARTITION BY b ORDER BY c) FROM t ) x". The template does not add the
        // ORDER BY keyword, so orderBy must include it.
        return string.Format(CultureInfo.InvariantCulture, this.subqueryFormat, select, partitionBy, orderBy, from, alias);
    }

    /// <summary>
    /// Null for SQL Server Compact, MySQL, PostgreSQL and SQLite. The constructor assigns it
    /// through the protected setter.
    /// </summary>
    public string CatalogTable
    {
        get
        {
            return this.catalogTable;
        }

        protected set
        {
            this.catalogTable = value;
        }
    }

    /// <summary>
    /// True only for Oracle and PostgreSQL, the two cases that set the returning template.
    /// </summary>
    internal bool HasInsertReturning
    {
        get
        {
            return !(string.IsNullOrEmpty(this.InsertReturningFormat));
        }
    }

    internal string InsertReturningFormat
    {
        get
        {
            return this.insertReturningFormat;
        }
    }

    /// <summary>
    /// The insert, update and delete templates are the same for every server. Insert takes table
    /// {0}, column list {1} and value list {2}; update takes table, SET list and condition; delete
    /// takes table and condition.
    /// </summary>
    internal string InsertFormat
    {
        get
        {
            return this.insertFormat;
        }
    }

    internal string UpdateFormat
    {
        get
        {
            return this.updateFormat;
        }
    }

    internal string DeleteFormat
    {
        get
        {
            return this.deleteFormat;
        }
    }

    /// <summary>
    /// An empty string means this class has no identity-insert statement for the server.
    /// </summary>
    internal string IdentityInsertOn
    {
        get
        {
            return this.identityInsertOn;
        }
    }

    internal string IdentityInsertOff
    {
        get
        {
            return this.identityInsertOff;
        }
    }

    /// <summary>
    /// The lookup and the creation share one lock, so concurrent first calls for a type end up with
    /// the same instance. If the constructor throws, the exception leaves the lock with the cache
    /// unchanged.
    /// </summary>
    internal static SqlDialect GetInstance(DbServerType serverType)
    {
        SqlDialect dialect;

        lock (SyncRoot)
        {
            if (!Instances.TryGetValue(serverType, out dialect))
            {
                dialect = new SqlDialect(serverType);
                Instances.Add(serverType, dialect);
            }

            return dialect;
        }
    }

    /// <summary>
    /// Resolves the server type from the provider name and connection string, then goes through the
    /// same cache as the overload above.
    /// </summary>
    internal static SqlDialect GetInstance(string providerName, string connectionString)
    {
        DbServerType serverType = ConnectionStringResolver.ResolveServerType(providerName, connectionString);
        return GetInstance(serverType);
    }

    /// <summary>
    /// Conversion-style exception types are rejected before any property or message lookup,
    /// whatever the server type.
    /// </summary>
    internal static bool IsUniqueViolation(Exception exception, DbServerType serverType)
    {
        if (exception is OverflowException)
        {
            return false;
        }

        if (exception is FormatException)
        {
            return false;
        }

        if (exception is SqlTypeException)
        {
            return false;
        }

        if (exception is InvalidCastException)
        {
            return false;
        }

        object code;

        // Provider exception types are reached only through reflection or type-name strings, so
        // this class needs no reference to the provider libraries.
        switch (serverType)
        {
            case DbServerType.SqlServer:
                code = GetPropertyValue(exception, "Number");
                // object.Equals with a boxed int is true only when the property exists, holds an
                // int and that int matches. A missing property yields null and therefore false.
                return object.Equals(code, 2627);

            case DbServerType.SqlServerCE:
                code = GetPropertyValue(exception, "NativeError");
                return object.Equals(code, 25016);

            case DbServerType.Oracle:
                if (exception.Message == null)
                {
                    return false;
                }
                // Oracle and DB2 are matched on message text. The DB2 code must have a space on
                // each side to match.
                return exception.Message.IndexOf("ORA-00001:", StringComparison.OrdinalIgnoreCase) >= 0;

            case DbServerType.DB2:
                if (exception.Message == null)
                {
                    return false;
                }
                return exception.Message.IndexOf(" SQL0803N ", StringComparison.OrdinalIgnoreCase) >= 0;

            case DbServerType.MySql:
                code = GetPropertyValue(exception, "Number");
                return object.Equals(code, 1062);

            case DbServerType.NuoDB:
                // For this exact type, the Code property's own Code property is compared with -27.
                // Otherwise, or when that comparison fails, the message text decides.
                if (exception.GetType().ToString() == "NuoDb.Data.Client.NuoDbSqlException")
                {
                    code = GetPropertyValue(exception, "Code");
                    if (code != null)
                    {
                        code = GetPropertyValue(code, "Code");
                    }
                    if (object.Equals(code, -27))
                    {
                        return true;
                    }
                }

                if (exception.Message == null)
                {
                    return false;
                }
                return exception.Message.IndexOf("duplicate value in unique index ", StringComparison.OrdinalIgnoreCase) >= 0;

            case DbServerType.PostgreSQL:
                // Only this exact exception type, the one a server error comes as, is inspected;
                // other types or wrappers return false because the full type name must match.
                if (exception.GetType().ToString() != "Npgsql.PostgresException")
                {
                    return false;
                }

                // 23505 is the standard SQLSTATE for a unique violation. A missing or non-string
                // SqlState returns false.
                code = GetPropertyValue(exception, "SqlState");
                string sqlState = code as string;
                if (sqlState == null)
                {
                    return false;
                }
                return sqlState == "23505";

            case DbServerType.SQLite:
                // SQLITE_CONSTRAINT (19) is the result code of any failed constraint; the message
                // tells a duplicate key from a missing value or reference.
                code = GetPropertyValue(exception, "ErrorCode");
                return object.Equals(code, 19) && exception.Message != null && exception.Message.IndexOf("UNIQUE constraint failed", StringComparison.OrdinalIgnoreCase) >= 0;

            default:
                return false;
        }
    }

    /// <summary>
    /// Reads a public property by name and returns null when the type has none. target must not be
    /// null, since GetType is called on it.
    /// </summary>
    private static object GetPropertyValue(object target, string propertyName)
    {
        Type type = target.GetType();
        PropertyInfo property = type.GetProperty(propertyName);

        if (property != null)
        {
            return property.GetValue(target);
        }

        return null;
    }

    internal string TranslateFunction(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // The table is built lazily on first use. Instances are shared across callers through
        // GetInstance, so building and reading it are guarded by a lock.
        lock (SyncRoot)
        {
            if (this.functions == null)
            {
                this.InitFunctions();
            }

            string result;
            if (this.functions.TryGetValue(name.ToLowerInvariant(), out result))
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Called only from TranslateFunction while it holds the lock. It builds one of two base tables
    /// and then overwrites entries per server.
    /// </summary>
    private void InitFunctions()
    {
        DbServerType serverType = this.ServerType;

        if (serverType == DbServerType.SqlServer || serverType == DbServerType.SqlServerCE)
        {
            // In every table {0} is the searched string and {1} the search text. CHARINDEX takes
            // the search text first, hence CHARINDEX({1}, {0}).
            this.functions = new Dictionary<string,string>{{"not", "NOT {0}"}, {"eq", "{0} = {1}"}, {"ne", "NOT {0} = {1}"}, {"gt", "{0} > {1}"}, {"ge", "{0} >= {1}"}, {"lt", "{0} < {1}"}, {"le", "{0} <= {1}"}, {"mod", "{0} % {1}"}, {"and", "{0} AND {1}"}, {"or", "{0} OR {1}"}, {"endswith", "{0} LIKE '%' + {1}"}, {"startswith", "{0} LIKE {1} + '%'"}, {"contains", "{0} LIKE '%' + {1} + '%'"}, {"length", "LEN({0})"}, {"indexof", "CHARINDEX({1}, {0})"}, {"substring", "SUBSTRING({0}, {1}, 255)"}, {"tolower", "LOWER({0})"}, {"toupper", "UPPER({0})"}, {"trim", "LTRIM(RTRIM({0}))"}, {"concat", "CONCAT({0},{1})"}, {"year", "DATEPART(year, {0})"}, {"month", "DATEPART(month, {0})"}, {"day", "DATEPART(day, {0})"}, {"hour", "DATEPART(hour, {0})"}, {"minute", "DATEPART(minute, {0})"}, {"second", "DATEPART(second, {0})"}, {"date", "DATEADD(day, 0, DATEDIFF(day, 0, {0}))"}, {"time", "DATEADD(day, DATEDIFF(day, {0}, GETDATE()), {0})"}, {"now", "GETDATE()"}, {"round", "ROUND({0})"}, {"floor", "FLOOR({0})"}, {"ceiling", "CEILING({0})"}};
        }
        else
        {
            // This base table builds LIKE patterns with CONCAT instead of +, and several servers
            // replace entries in the switch below.
            this.functions = new Dictionary<string,string>{{"not", "NOT {0}"}, {"eq", "{0} = {1}"}, {"ne", "NOT {0} = {1}"}, {"gt", "{0} > {1}"}, {"ge", "{0} >= {1}"}, {"lt", "{0} < {1}"}, {"le", "{0} <= {1}"}, {"mod", "{0} % {1}"}, {"and", "{0} AND {1}"}, {"or", "{0} OR {1}"}, {"endswith", "{0} LIKE CONCAT('%', {1})"}, {"startswith", "{0} LIKE CONCAT({1}, '%')"}, {"contains", "{0} LIKE CONCAT(CONCAT('%', {1}), '%')"}, {"length", "LENGTH({0})"}, {"indexof", "CHARINDEX({1}, {0})"}, {"substring", "SUBSTR({0}, {1})"}, {"tolower", "LOWER({0})"}, {"toupper", "UPPER({0})"}, {"trim", "TRIM({0})"}, {"concat", "CONCAT({0},{1})"}, {"year", "YEAR({0})"}, {"month", "MONTH({0})"}, {"day", "DAY({0})"}, {"hour", "HOUR({0})"}, {"minute", "MINUTE({0})"}, {"second", "SECOND({0})"}, {"date", "DATE({0})"}, {"time", "TIME({0})"}, {"now", "CURRENT_TIMESTAMP"}, {"round", "ROUND({0})"}, {"floor", "FLOOR({0})"}, {"ceiling", "CEIL({0})"}};
        }

        // SQL Server Compact has no case here and keeps the base table unchanged.
        // "totaloffsetminutes" exists only for SQL Server, so every other server gets null for it.
        switch (serverType)
        {
            case DbServerType.SqlServer:
                this.functions["totaloffsetminutes"] = "DATEPART(TZoffset, {0})";
                break;

            case DbServerType.Oracle:
                this.functions["indexof"] = "INSTR({0}, {1})";
                this.functions["year"] = "EXTRACT(YEAR FROM {0})";
                this.functions["month"] = "EXTRACT(MONTH FROM {0})";
                this.functions["day"] = "EXTRACT(DAY FROM {0})";
                this.functions["hour"] = "EXTRACT(HOUR FROM {0})";
                this.functions["minute"] = "EXTRACT(MINUTE FROM {0})";
                this.functions["second"] = "EXTRACT(SECOND FROM {0})";
                break;

            case DbServerType.DB2:
                this.functions["indexof"] = "POSSTR({0}, {1})";
                break;

            case DbServerType.MySql:
                this.functions["indexof"] = "INSTR({0}, {1})";
                break;

            case DbServerType.NuoDB:
                this.functions["indexof"] = "LOCATE({1}, {0})";
                break;

            // PostgreSQL replaces the single TRIM with nested LTRIM and RTRIM and uses EXTRACT for
            // date parts, like Oracle.
            case DbServerType.PostgreSQL:
                this.functions["indexof"] = "STRPOS({0}, {1})";
                this.functions["trim"] = "LTRIM(RTRIM({0}))";
                this.functions["year"] = "EXTRACT(YEAR FROM {0})";
                this.functions["month"] = "EXTRACT(MONTH FROM {0})";
                this.functions["day"] = "EXTRACT(DAY FROM {0})";
                this.functions["hour"] = "EXTRACT(HOUR FROM {0})";
                this.functions["minute"] = "EXTRACT(MINUTE FROM {0})";
                this.functions["second"] = "EXTRACT(SECOND FROM {0})";
                break;

            // STRFTIME returns text, so each date part is cast to INTEGER so that it compares as a
            // number.
            case DbServerType.SQLite:
                this.functions["indexof"] = "INSTR({0}, {1})";
                this.functions["year"] = "CAST(STRFTIME('%Y', {0}) AS INTEGER)";
                this.functions["month"] = "CAST(STRFTIME('%m', {0}) AS INTEGER)";
                this.functions["day"] = "CAST(STRFTIME('%d', {0}) AS INTEGER)";
                this.functions["hour"] = "CAST(STRFTIME('%H', {0}) AS INTEGER)";
                this.functions["minute"] = "CAST(STRFTIME('%M', {0}) AS INTEGER)";
                this.functions["second"] = "CAST(STRFTIME('%S', {0}) AS INTEGER)";
                break;
        }
    }
}
