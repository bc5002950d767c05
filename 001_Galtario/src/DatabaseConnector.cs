/*
 * Wraps one ADO.NET provider name and connection string so callers can run text or
 * stored-procedure commands and get back a success flag, with failures collected in LastError
 * instead of thrown. Provider factories are resolved by invariant name and cached in a static,
 * lock-guarded dictionary that every instance shares. CreateDbConnection then builds an unopened
 * connection, adding provider-specific keys such as a timeout to the connection string. Every
 * Execute overload funnels into Execute<T>, which creates the instance's connection once, opens it
 * only if it is closed, optionally wraps the work in a ReadCommitted transaction, binds parameters
 * through PrepareCommand, and runs a command callback, a reader callback or a non-query. Timeouts,
 * the trace switch and the error format are static, so one setting applies to every connector at
 * once.
 */
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Text;
using Galtario.Data.DatabaseConnect;

[DebuggerDisplay("ProviderName: {ProviderName} ConnectionString: {ConnectionString}")]
internal class DatabaseConnector
{
    /// <summary>
    /// Set through reflection on the OracleDbType property of output parameters in
    /// PrepareOracleCommand, so no Oracle type is referenced here.
    /// </summary>
    private const int OracleRefCursor = 121;

    /// <summary>
    /// Created on the first Execute and reused by later calls; set back to null when Open fails, so
    /// the next call builds a fresh one.
    /// </summary>
    private DbConnection connection;
    private string databaseName;
    private string providerName;
    private string connectionString;
    /// <summary>
    /// Passed by ref to the static factory and connection helpers, which write their failure
    /// messages straight into this field.
    /// </summary>
    private string lastError;
    /// <summary>
    /// -1 means unset: CreateDbConnection then adds no timeout, and Execute leaves the command
    /// timeout at the provider default.
    /// </summary>
    private static int connectionTimeout;
    private static int commandTimeout;
    private bool isSqlServerCe;
    private SqlDialect descriptor;
    /// <summary>
    /// BeginTrace and EndTrace share this stopwatch and traceText on the instance, so timings of
    /// overlapping calls on one connector would mix.
    /// </summary>
    private readonly Stopwatch stopwatch = new Stopwatch();
    private string traceText;
    /// <summary>
    /// Keys compare case-insensitively (see the static constructor), and only non-null factories
    /// are stored.
    /// </summary>
    private static readonly Dictionary<string, DbProviderFactory> factoryCache;
    private static readonly object factoryLock;
    /// <summary>
    /// A composite format whose {0} receives the error message in BuildErrorMessage.
    /// </summary>
    private static string errorFormat;
    private static BooleanSwitch traceSwitch;
    /// <summary>
    /// Static, so trace writes from all connectors are serialized on one lock.
    /// </summary>
    private static readonly object traceLock;

    internal string DatabaseName
    {
        get { return this.databaseName; }
        set { this.databaseName = value; }
    }

    internal string ProviderName
    {
        get { return this.providerName; }
        set
        {
            this.providerName = value;
            // Derived here, so assigning ProviderName always resets IsSqlServerCe; a direct
            // assignment to IsSqlServerCe lasts only until the next ProviderName assignment.
            this.IsSqlServerCe = ((value != null) && (value.StartsWith("System.Data.SqlServerCe", StringComparison.OrdinalIgnoreCase)));
        }
    }

    internal string ConnectionString
    {
        get { return this.connectionString; }
        set { this.connectionString = value; }
    }

    internal string LastError
    {
        get { return this.lastError; }
        set { this.lastError = value; }
    }

    internal static int ConnectionTimeout
    {
        get { return connectionTimeout; }
        set { connectionTimeout = value; }
    }

    internal static int CommandTimeout
    {
        get { return commandTimeout; }
        set { commandTimeout = value; }
    }

    internal bool IsSqlServerCe
    {
        get { return this.isSqlServerCe; }
        set { this.isSqlServerCe = value; }
    }

    internal DatabaseConnector(string providerName, string connectionString)
    {
        // Going through the property rather than the field makes the constructor compute
        // IsSqlServerCe as well.
        this.ProviderName = providerName;
        this.ConnectionString = connectionString;
    }

    internal DatabaseConnector(string providerName, string connectionString, string databaseName)
    {
        this.ProviderName = providerName;
        this.ConnectionString = connectionString;
        this.DatabaseName = databaseName;
    }

    internal SqlDialect Descriptor
    {
        get
        {
            // Built once, from the provider and connection string current at the first read; later
            // changes to either do not refresh it.
            if (this.descriptor == null)
            {
                this.descriptor = SqlDialect.GetInstance(this.ProviderName, this.ConnectionString);
            }
            return this.descriptor;
        }
    }

    internal DbProviderFactory GetProviderFactory(string providerName)
    {
        // Instance form: any failure message lands in this connector's lastError.
        return GetProviderFactory(providerName, ref this.lastError);
    }

    internal static DbProviderFactory GetProviderFactory(string providerName, ref string errorMessage)
    {
        // Null or empty names fail before the lock, with errorMessage set and no cache access.
        if (string.IsNullOrEmpty(providerName))
        {
            errorMessage = "ProvideName is Nothing";
            return null;
        }
        DbProviderFactory dbProviderFactory = null;
        try
        {
            // The whole lookup runs under the lock, so two threads asking for the same provider
            // create and store its factory once.
            lock (factoryLock)
            {
                // A cached entry is reused; a null entry is treated as absent and looked up again.
                if (factoryCache.TryGetValue(providerName, out dbProviderFactory) && dbProviderFactory != null)
                {
                    return dbProviderFactory;
                }
                // ODBC is resolved through ProviderFactoryLocator, every other name through the
                // registered DbProviderFactories.
                if (string.Equals(providerName, "System.Data.Odbc", StringComparison.OrdinalIgnoreCase))
                {
                    dbProviderFactory = ProviderFactoryLocator.GetFactory(providerName);
                }
                else
                {
                    dbProviderFactory = DbProviderFactories.GetFactory(providerName);
                }
                // A failed lookup is not cached, so the next call tries again.
                if (dbProviderFactory != null)
                {
                    factoryCache[providerName] = dbProviderFactory;
                }
            }
        }
        catch (DbException ex)
        {
            // All four handlers have the same body: any exception ends as a message in
            // errorMessage and the method returns whatever factory was found, null if none.
            errorMessage = FormatFactoryError(providerName, ex);
        }
        catch (ArgumentException ex)
        {
            errorMessage = FormatFactoryError(providerName, ex);
        }
        catch (SystemException ex)
        {
            errorMessage = FormatFactoryError(providerName, ex);
        }
        catch (Exception ex)
        {
            errorMessage = FormatFactoryError(providerName, ex);
        }
        // On success errorMessage is left as it was, so a stale message from an earlier failure is
        // not cleared here.
        return dbProviderFactory;
    }

    /// <summary>
    /// Looks the provider up by invariant name, case-insensitively, among the
    /// system.data/DbProviderFactories add entries of an XML config file and returns the static
    /// Instance field of the named type. With no file or no matching entry it falls back to
    /// LoadFactoryFromAssembly; once a type name is found, any later failure returns null without
    /// that fallback.
    /// </summary>
    internal static DbProviderFactory LoadFactoryFromConfig(string configPath, string providerName)
    {
        string text = null;
        if (File.Exists(configPath))
        {
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver, external DTDs and entities in the file are not fetched while
            // loading.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(configPath);
            foreach (XmlNode xmlNode in xmlDocument.SelectNodes("//system.data/DbProviderFactories/add"))
            {
                string value = xmlNode.SelectSingleNode("@invariant").Value;
                if (string.Equals(value, providerName, StringComparison.OrdinalIgnoreCase))
                {
                    text = xmlNode.SelectSingleNode("@type").Value;
                    break;
                }
            }
        }
        if (text == null)
        {
            return LoadFactoryFromAssembly(providerName);
        }
        DbProviderFactory result = null;
        try
        {
            // Type.GetType needs an assembly-qualified name unless the type lives in this assembly
            // or mscorlib; an unresolved name yields null.
            Type type = Type.GetType(text);
            if (type == null)
            {
                return null;
            }
            // DeclaredOnly requires Instance to be declared on the type itself, not inherited.
            FieldInfo fieldInfo = type.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (fieldInfo == null)
            {
                return null;
            }
            // IsSubclassOf is false for DbProviderFactory itself, so only a field typed as a
            // derived factory passes.
            if (!fieldInfo.FieldType.IsSubclassOf(typeof(DbProviderFactory)))
            {
                return null;
            }
            result = (DbProviderFactory)fieldInfo.GetValue(null);
        }
        catch (Exception)
        {
            return null;
        }
        return result;
    }

    /// <summary>
    /// Tries the registered providers first; failing that, loads providerName plus ".dll" from this
    /// assembly's directory and returns the Instance of the first exported type whose name ends
    /// with Factory and whose namespace starts with the provider name. For "Npgsql" that means
    /// Npgsql.dll and a type such as Npgsql.NpgsqlFactory.
    /// </summary>
    private static DbProviderFactory LoadFactoryFromAssembly(string providerName)
    {
        try
        {
            var factory = DbProviderFactories.GetFactory(providerName);
            return factory;
        }
        catch (Exception)
        {
        }
        // Any failure of the registry lookup falls through to here. CodeBase is a URI; LocalPath
        // turns it into a file system path.
        string assemblyPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
        string providerPath = Path.Combine(Path.GetDirectoryName(assemblyPath), providerName + ".dll");
        if (!File.Exists(providerPath))
        {
            return null;
        }
        Assembly assembly = Assembly.LoadFrom(providerPath);
        Type[] exportedTypes = assembly.GetExportedTypes();
        for (int i = 0; i < exportedTypes.Length; i++)
        {
            Type type = exportedTypes[i];
            // The name test is case-sensitive and the namespace test case-insensitive.
            if (type.Name.EndsWith("Factory", StringComparison.Ordinal) && type.Namespace.StartsWith(providerName, StringComparison.OrdinalIgnoreCase))
            {
                FieldInfo field = type.GetField("Instance", BindingFlags.Static | BindingFlags.Public);
                if (field != null)
                {
                    // The as-cast gives null for a field of another type, and the search moves on
                    // to the next exported type.
                    DbProviderFactory dbProviderFactory = field.GetValue(null) as DbProviderFactory;
                    if (dbProviderFactory != null)
                    {
                        return dbProviderFactory;
                    }
                }
            }
        }
        return null;
    }

    private static string FormatFactoryError(string providerName, Exception exception)
    {
        // Produces "GetFactory <provider> Exception: <message> Installed .NET Providers: a,b
        // Executable: <path>", so the message also lists what is registered on the machine.
        return string.Format(CultureInfo.InvariantCulture, "GetFactory {0} Exception: {1}", providerName, exception.Message) + GetInstalledProviders() + " Executable: " + new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
    }

    private static string GetInstalledProviders()
    {
        var factoryClasses = DbProviderFactories.GetFactoryClasses();
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(" Installed .NET Providers: ");
        foreach (var item in factoryClasses.Rows)
        {
            DataRow dataRow = (DataRow)item;
            stringBuilder.Append((string)dataRow["InvariantName"]);
            stringBuilder.Append(",");
        }
        // Drops the trailing comma left by the loop; with no registered providers it removes the
        // trailing space of the header instead.
        stringBuilder.Remove(stringBuilder.Length - 1, 1);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Replaces only the first %NAME% pair with that variable's value; the text is returned
    /// unchanged if there is no closing percent sign, or if the variable is unset or empty. For
    /// example, "Data Source=%DBDIR%\a.sdf" with DBDIR set to C:\db gives "Data
    /// Source=C:\db\a.sdf", and a second %...% pair stays as written.
    /// </summary>
    internal static string ExpandEnvironmentVariables(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        int start = text.IndexOf('%');
        if (start < 0)
        {
            return text;
        }
        int end = text.IndexOf('%', start + 1);
        if (end < 0)
        {
            return text;
        }
        var name = text.Substring(start + 1, end - start - 1);
        var environmentVariable = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrEmpty(environmentVariable))
        {
            return text;
        }
        // end - start + 1 covers both percent signs; for "%A%" at index 0 that is 2 - 0 + 1 = 3
        // characters removed.
        return text.Remove(start, end - start + 1).Insert(start, environmentVariable);
    }

    /// <summary>
    /// Builds an unopened connection for the provider. It first tries a connection string augmented
    /// with timeout and provider-specific keys and, if the provider rejects it, falls back to the
    /// plain expanded string. Returns null on failure, with errorMessage set.
    /// </summary>
    internal static DbConnection CreateDbConnection(string providerName, string connectionString, ref string errorMessage)
    {
        DbConnection result = null;
        DbConnection dbConnection = null;
        string text = null;
        string timeoutKey = null;
        OdbcConnection odbcConnection = null;
        DbProviderFactory dbProviderFactory = null;
        try
        {
            dbProviderFactory = GetProviderFactory(providerName, ref errorMessage);
        }
        catch (Exception)
        {
        }
        // Second chance through ProviderFactoryLocator for names that GetProviderFactory could not
        // resolve; if that also fails, null is returned with whatever message the first lookup
        // left.
        if (dbProviderFactory == null)
        {
            dbProviderFactory = ProviderFactoryLocator.GetFactory(providerName);
        }
        if (dbProviderFactory == null)
        {
            return null;
        }
        try
        {
            dbConnection = dbProviderFactory.CreateConnection();
            if (dbConnection == null)
            {
                errorMessage = "CreateConnection Connection is Nothing";
                return null;
            }
            if (connectionString == null)
            {
                errorMessage = "CreateConnection ConnectionString is Nothing";
                return null;
            }
            connectionString = ExpandEnvironmentVariables(connectionString);
            // text is the working copy that gets keys appended; connectionString is kept as the
            // fallback.
            text = connectionString;
            odbcConnection = dbConnection as OdbcConnection;
            // Runs only when a timeout was set, since the default -1 skips it.
            if (ConnectionTimeout > -1)
            {
                // ODBC takes the timeout as a connection property rather than as a key in the
                // string.
                if (odbcConnection != null)
                {
                    odbcConnection.ConnectionTimeout = ConnectionTimeout;
                }
                else if (IsOleDbConnection(dbConnection))
                {
                    timeoutKey = "Connect Timeout=";
                }
                else if (!providerName.StartsWith("System.Data.SqlServerCe", StringComparison.OrdinalIgnoreCase))
                {
                    if (providerName.StartsWith("IBM.Data.DB2", StringComparison.OrdinalIgnoreCase) || providerName.IndexOf("Oracle", StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        timeoutKey = "Connection Timeout=";
                    }
                    else
                    {
                        timeoutKey = "ConnectTimeout=";
                    }
                }
                // The key is appended only if the string does not already contain it, so an
                // explicit setting wins. For example, "Server=x" with a timeout of 30 and the key
                // "ConnectTimeout=" becomes "Server=x;ConnectTimeout=30".
                if (timeoutKey != null && text.IndexOf(timeoutKey, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    text = string.Format(CultureInfo.InvariantCulture, "{0};{1}{2}", text, timeoutKey, ConnectionTimeout);
                }
            }
            // For NuoDB and Npgsql a TimeZone setting is appended unless the string already has
            // one.
            if (providerName.StartsWith("NuoDb.Data.Client", StringComparison.OrdinalIgnoreCase) || providerName.StartsWith("Npgsql", StringComparison.OrdinalIgnoreCase))
            {
                if (text.IndexOf("TimeZone=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    text += ";TimeZone=America/New_York";
                }
            }
            // For SQL Server CE a Max Database Size setting is appended unless one is present.
            if (providerName.StartsWith("System.Data.SqlServerCe", StringComparison.OrdinalIgnoreCase) && text.IndexOf("Max Database Size=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                text += ";Max Database Size=4091";
            }
            try
            {
                // If setting the augmented string throws DbException or ArgumentException, the
                // plain expanded string is set below instead; a failure there goes to the outer
                // handlers.
                dbConnection.ConnectionString = text;
                result = dbConnection;
                return result;
            }
            catch (DbException)
            {
            }
            catch (ArgumentException)
            {
            }
            dbConnection.ConnectionString = connectionString;
            result = dbConnection;
        }
        catch (DbException ex)
        {
            // The connection is disposed and null returned, so a caller never receives a
            // connection whose connection string could not be set.
            errorMessage = string.Format(CultureInfo.InvariantCulture, "CreateDbConnectionByFactory Exception: {0}", ex.Message);
            if (dbConnection != null)
            {
                dbConnection.Dispose();
            }
            return null;
        }
        catch (ArgumentException ex)
        {
            errorMessage = string.Format(CultureInfo.InvariantCulture, "CreateDbConnectionByFactory Exception: {0}", ex.Message);
            if (dbConnection != null)
            {
                dbConnection.Dispose();
            }
            return null;
        }
        return result;
    }

    /// <summary>
    /// Empty command text returns false without running anything and without clearing LastError.
    /// </summary>
    internal bool ExecuteNonQuery(string commandText, CommandType commandType, bool useTransaction)
    {
        if (string.IsNullOrEmpty(commandText))
        {
            return false;
        }
        object obj = null;
        // Passing neither callback makes Execute<T> run ExecuteNonQuery; the dummy object receives
        // nothing.
        return this.Execute<object>(null, ref obj, commandText, commandType, useTransaction, null, null);
    }

    internal bool ExecuteNonQuery(string commandText, CommandType commandType, bool useTransaction, IList<OdbcParameter> parameters)
    {
        if (string.IsNullOrEmpty(commandText))
        {
            return false;
        }
        object obj = null;
        return this.Execute<object>(null, ref obj, commandText, commandType, useTransaction, null, parameters);
    }

    /// <summary>
    /// Runs without a transaction; value receives the first column of the first row as
    /// ExecuteScalar returns it, which can be null or DBNull.
    /// </summary>
    internal bool ExecuteScalar(string commandText, CommandType commandType, ref object value)
    {
        if (string.IsNullOrEmpty(commandText))
        {
            return false;
        }
        return this.Execute<object>(new DbCommandCallback<object>(this.ReadScalar<object>), ref value, commandText, commandType, false, null, null);
    }

    internal bool ExecuteScalar(string commandText, CommandType commandType, ref object value, IList<OdbcParameter> parameters)
    {
        if (string.IsNullOrEmpty(commandText))
        {
            return false;
        }
        return this.Execute<object>(new DbCommandCallback<object>(this.ReadScalar<object>), ref value, commandText, commandType, false, null, parameters);
    }

    /// <summary>
    /// The callback gets an open reader, which is disposed after it returns, and fills value; a
    /// null callback or empty text returns false.
    /// </summary>
    internal bool ExecuteReader<T>(string commandText, CommandType commandType, bool useTransaction, DataReaderCallback<T> readerCallback, ref T value)
    {
        if (string.IsNullOrEmpty(commandText))
        {
            return false;
        }
        if (readerCallback == null)
        {
            return false;
        }
        return this.Execute<T>(null, ref value, commandText, commandType, useTransaction, readerCallback, null);
    }

    internal bool ExecuteReader<T>(string commandText, CommandType commandType, bool useTransaction, DataReaderCallback<T> readerCallback, ref T value, IList<OdbcParameter> parameters)
    {
        if (string.IsNullOrEmpty(commandText))
        {
            return false;
        }
        if (readerCallback == null)
        {
            return false;
        }
        return this.Execute<T>(null, ref value, commandText, commandType, useTransaction, readerCallback, parameters);
    }

    /// <summary>
    /// The callback receives the prepared command and runs it itself. Empty commandText is not
    /// rejected here; PrepareCommand then leaves the command's text and type unset.
    /// </summary>
    internal bool ExecuteScalar<T>(string commandText, CommandType commandType, bool useTransaction, DbCommandCallback<T> commandCallback, ref T value)
    {
        if (commandCallback == null)
        {
            return false;
        }
        return this.Execute<T>(commandCallback, ref value, commandText, commandType, useTransaction, null, null);
    }

    internal bool ExecuteScalar<T>(string commandText, CommandType commandType, bool useTransaction, DbCommandCallback<T> commandCallback, ref T value, IList<OdbcParameter> parameters)
    {
        if (commandCallback == null)
        {
            return false;
        }
        return this.Execute<T>(commandCallback, ref value, commandText, commandType, useTransaction, null, parameters);
    }

    /// <summary>
    /// Returns true only if the command ran and any transaction committed; every failure returns
    /// false with a message in LastError. commandCallback is checked before readerCallback, so it
    /// wins if both are given, and with neither a non-query is run.
    /// </summary>
    private bool Execute<T>(DbCommandCallback<T> commandCallback, ref T value, string commandText, CommandType commandType, bool useTransaction, DataReaderCallback<T> readerCallback, IList<OdbcParameter> parameters)
    {
        bool flag = false;
        // Cleared first, so after a call LastError holds only this call's messages.
        LastError = null;
        DbCommand dbCommand = null;
        bool wasOpen = false;
        try
        {
            try
            {
                BeginTrace(Environment.NewLine + "Opening connection");
                if (this.connection == null)
                {
                    // CreateDbConnection writes its failure message into lastError, and a null
                    // result ends the call with false.
                    this.connection = CreateDbConnection(ProviderName, ConnectionString, ref this.lastError);
                }
                if (this.connection == null)
                {
                    flag = false;
                    return flag;
                }
                dbCommand = this.connection.CreateCommand();
                dbCommand.Connection = this.connection;
                // A call made inside another one, as a read inside a batch, finds the connection
                // open and leaves it open for the outer call.
                wasOpen = this.connection.State != ConnectionState.Closed;
                try
                {
                    if (this.connection.State == ConnectionState.Closed)
                    {
                        this.connection.Open();
                    }
                }
                catch (Exception ex)
                {
                    // A failed Open disposes and drops the connection so the next call recreates
                    // it; the finally then finds connection null and closes nothing.
                    if (this.connection != null)
                    {
                        LastError = string.Format(CultureInfo.InvariantCulture, "Connection opening Exception: {0}", ex.Message);
                        flag = false;
                        this.connection.Dispose();
                    }
                    this.connection = null;
                    return flag;
                }

                // No command timeout is set for SQL Server CE, and none at all while the static
                // value is -1.
                if (CommandTimeout != -1)
                {
                    if (!IsSqlServerCe)
                    {
                        dbCommand.CommandTimeout = CommandTimeout;
                    }
                }

                // Ends the "Opening connection" trace, so that timing covers connection creation
                // and Open.
                EndTrace(null);
                try
                {
                    try
                    {
                        if (useTransaction)
                        {
                            // The commit below happens only after the command or callback has
                            // finished, including all reads of a reader callback.
                            dbCommand.Transaction = this.connection.BeginTransaction(IsolationLevel.ReadCommitted);
                        }
                        PrepareCommand(dbCommand, commandText, commandType, parameters);
                        // Restarts the timer, so the time logged in the finally covers the command
                        // and its callback alone.
                        BeginTrace(dbCommand);

                        if (commandCallback != null)
                        {
                            commandCallback(dbCommand, ref value);
                        }
                        else if (readerCallback != null)
                        {
                            // Default behavior does not close the connection with the reader;
                            // closing is left to the outer finally.
                            DbDataReader dbDataReader = dbCommand.ExecuteReader(CommandBehavior.Default);
                            try
                            {
                                readerCallback(dbDataReader, ref value);
                            }
                            finally
                            {
                                if (dbDataReader != null)
                                {
                                    ((IDisposable)dbDataReader).Dispose();
                                }
                            }
                        }
                        else
                        {
                            dbCommand.ExecuteNonQuery();
                        }
                        if (dbCommand.Transaction != null)
                        {
                            dbCommand.Transaction.Commit();
                        }
                        flag = true;
                    }
                    catch (Exception ex)
                    {
                        // Appends to any earlier message instead of overwriting it; with the
                        // default ErrorFormat it reads "Execute exception: <message>", then the
                        // command text and its parameters.
                        LastError = (LastError + " " + BuildErrorMessage(ex, dbCommand)).Trim();
                        if (dbCommand.Transaction != null)
                        {
                            // If Rollback itself throws, the outer handler records that failure as
                            // well.
                            dbCommand.Transaction.Rollback();
                        }
                        Trace.WriteLine("dbConnect.Execute Exception: " + LastError);
                        flag = false;
                    }
                }
                finally
                {
                    // Logs the command text and elapsed time on success and failure alike, before
                    // the transaction is disposed.
                    EndTrace(dbCommand);
                    if (dbCommand.Transaction != null)
                    {
                        dbCommand.Transaction.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the command block, such as CreateCommand or a throwing
                // Rollback, using the plain message rather than ErrorFormat.
                LastError = (LastError + " " + string.Format(CultureInfo.InvariantCulture, "Execute exception: {0}", GetErrorMessage(ex))).Trim();
                flag = false;
            }
        }
        finally
        {
            // The command is disposed and the connection closed on every path, including early
            // returns, so no call leaves the shared connection open that it opened.
            if (dbCommand != null)
            {
                dbCommand.Dispose();
            }
            if (this.connection != null && !wasOpen && this.connection.State != ConnectionState.Closed)
            {
                this.connection.Close();
            }
        }
        return flag;
    }

    /// <summary>
    /// A null or disabled switch turns all timing output off; EndTrace disables it for every
    /// connector if writing to the trace listeners throws.
    /// </summary>
    internal static BooleanSwitch TraceSwitch
    {
        get { return traceSwitch; }
        set { traceSwitch = value; }
    }

    internal void BeginTrace(DbCommand command)
    {
        BeginTrace(command.CommandText);
    }

    internal void BeginTrace(string text)
    {
        if (TraceSwitch != null)
        {
            if (TraceSwitch.Enabled)
            {
                // Records the label and restarts timing from zero.
                this.traceText = text;
                this.stopwatch.Restart();
            }
        }
    }

    /// <summary>
    /// Writes one entry: the label (the command text when a command is given), a newline, the local
    /// time as HH:mm:ss.fff and the elapsed milliseconds; for example, a command that took 12 ms
    /// ends its entry with "12 ms".
    /// </summary>
    internal void EndTrace(DbCommand command)
    {
        if (TraceSwitch != null)
        {
            if (TraceSwitch.Enabled)
            {
                if (command != null)
                {
                    this.traceText = command.CommandText;
                }
                // Only a running stopwatch is reported, so an EndTrace with no BeginTrace before
                // it writes nothing.
                if (this.stopwatch.IsRunning)
                {
                    this.stopwatch.Stop();
                    if (!string.IsNullOrEmpty(this.traceText))
                    {
                        lock (traceLock)
                        {
                            try
                            {
                                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2:HH:mm:ss.fff} {3} ms", this.traceText, Environment.NewLine, DateTime.Now, this.stopwatch.ElapsedMilliseconds));
                                Trace.Flush();
                            }
                            catch (Exception)
                            {
                                // A failing listener switches tracing off rather than failing the
                                // database call.
                                TraceSwitch.Enabled = false;
                            }
                        }
                        // Cleared after writing, so the same label is not reported twice.
                        this.traceText = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets text and type, then binds parameters in a form each command type accepts. ODBC stored
    /// procedures become EXEC or CALL text with ? placeholders, Oracle managed stored procedures
    /// get ref-cursor outputs, and ODBC text has named placeholders replaced by ?. Everything else
    /// gets one provider parameter per OdbcParameter. Existing parameters are always cleared first,
    /// so a reused command keeps no old bindings.
    /// </summary>
    internal void PrepareCommand(DbCommand command, string commandText, CommandType commandType, IList<OdbcParameter> parameters)
    {
        if (!string.IsNullOrEmpty(commandText))
        {
            FormatSqlText(ref commandText);
            command.CommandText = commandText;
            command.CommandType = commandType;
        }
        command.Parameters.Clear();
        if (parameters == null || parameters.Count == 0)
        {
            return;
        }
        // Dispatch is on the full type name, so no provider assembly needs to be referenced here.
        string text = command.GetType().FullName.ToString();
        if (commandType == CommandType.StoredProcedure)
        {
            if (text == "System.Data.Odbc.OdbcCommand")
            {
                // SqlServerCE, NuoDB and any ServerType not listed leave the switch and fall
                // through to the generic binding below.
                switch (this.Descriptor.ServerType)
                {
                    case DbServerType.SqlServer:
                        // For example, "dbo.GetItems" with two parameters becomes "EXEC
                        // dbo.GetItems ?,?".
                        ApplyCallSyntax(command, commandText, parameters, "EXEC {0} {1}");
                        return;
                    case DbServerType.Oracle:
                    case DbServerType.DB2:
                    case DbServerType.PostgreSQL:
                        // Doubled braces are literal braces in string.Format, so the text becomes
                        // the ODBC escape "{CALL proc(?,?)}".
                        ApplyCallSyntax(command, commandText, parameters, "{{CALL {0}({1})}}");
                        return;
                    case DbServerType.MySql:
                        ApplyCallSyntax(command, commandText, parameters, "{{CALL {0}({1})}}");
                        return;
                    case DbServerType.SqlServerCE:
                    case DbServerType.NuoDB:
                        break;
                }
            }
            else if (text == "Oracle.ManagedDataAccess.Client.OracleCommand")
            {
                PrepareOracleCommand(command, commandText, parameters);
                return;
            }
        }
        else if (commandType == CommandType.Text && text == "System.Data.Odbc.OdbcCommand")
        {
            ReplaceNamedParameters(command, commandText, parameters);
            return;
        }

        // Generic binding, by name and in list order, for every case not returned from above.
        foreach (OdbcParameter odbcParameter in parameters)
        {
            DbParameter dbParameter = command.CreateParameter();
            dbParameter.ParameterName = odbcParameter.ParameterName;
            // Npgsql values are converted to the CLR type of their DbType; other providers take
            // the value as it is, with null turned into DBNull.
            object value = text == "Npgsql.NpgsqlCommand" ? ConvertParameterValue(odbcParameter.Value, odbcParameter.DbType) : odbcParameter.Value ?? DBNull.Value;
            // A date literal of a filter comes untyped, as a DateTimeOffset at midnight; it is
            // bound as that date. SQLite keeps its dates as text and compares them as text, so
            // there the literal and a value for a date column are both bound as yyyy-MM-dd.
            bool literal = value is DateTimeOffset && ((DateTimeOffset)value).TimeOfDay == TimeSpan.Zero && odbcParameter.DbType == DbType.String;
            // For SQLite, a date literal or a non-null Date value is turned into the text
            // yyyy-MM-dd, dropping any time part.
            bool textDate = text == "System.Data.SQLite.SQLiteCommand" && (literal || odbcParameter.DbType == DbType.Date && !(value is DBNull));
            if (textDate)
                value = Convert.ToDateTime(value is DateTimeOffset offset ? offset.DateTime : value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            else if (literal)
                value = ((DateTimeOffset)value).DateTime;
            // An OdbcParameter made without a type reports String; a value of another type then
            // keeps the type the provider infers from it.
            if (odbcParameter.DbType != DbType.String || value is string || value is DBNull)
                dbParameter.DbType = textDate ? DbType.String : odbcParameter.DbType;
            // A SQLite date value is bound as String text, and a DateTimeOffset literal elsewhere
            // as its DateTime.
            dbParameter.Value = value;
            command.Parameters.Add(dbParameter);
        }
    }

    /// <summary>
    /// Values from a URL or a JSON body come as long, int, double or text; Npgsql takes only the
    /// CLR type of the parameter's DbType, so the value is converted to it.
    /// </summary>
    private static object ConvertParameterValue(object value, DbType dbType)
    {
        // Null and DBNull become DBNull, and types not listed, such as String or Guid, pass
        // through unchanged. For example, a long 42 for Int32 becomes int 42, and the text "3.5"
        // for Decimal becomes 3.5m. Text that does not parse throws, and Execute<T> records that
        // in LastError.
        if (value == null || value is DBNull)
            return DBNull.Value;
        switch (dbType)
        {
            case DbType.Int16: return Convert.ToInt16(value, CultureInfo.InvariantCulture);
            case DbType.Int32: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            case DbType.Int64: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            case DbType.Decimal:
            case DbType.Currency: return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            case DbType.Double: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            case DbType.Single: return Convert.ToSingle(value, CultureInfo.InvariantCulture);
            case DbType.Boolean: return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            case DbType.Date:
            case DbType.DateTime:
            case DbType.DateTime2: return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }
        return value;
    }

    /// <summary>
    /// Rewrites named placeholders into ODBC's positional ?, and ODBC binds by position, so the
    /// parameters must be listed in the order their names appear in the text. Each name is replaced
    /// everywhere it occurs.
    /// </summary>
    private static void ReplaceNamedParameters(DbCommand command, string commandText, IList<OdbcParameter> parameters)
    {
        command.Parameters.Clear();
        command.CommandType = CommandType.Text;
        string prefix;
        // An "@" after the first character switches to @-prefixed names; otherwise the bare names
        // are replaced. For example, "WHERE Id = @Id" with parameter "Id" becomes "WHERE Id = ?".
        if (commandText.IndexOf("@") > 0)
        {
            prefix = "@";
        }
        else
        {
            prefix = "";
        }
        foreach (var odbcParameter in parameters)
        {
            DbParameter dbParameter = command.CreateParameter();
            commandText = commandText.Replace(prefix + odbcParameter.ParameterName, "?");
            dbParameter.ParameterName = odbcParameter.ParameterName;
            dbParameter.DbType = odbcParameter.DbType;
            dbParameter.Value = odbcParameter.Value ?? DBNull.Value;
            command.Parameters.Add(dbParameter);
        }
        command.CommandText = commandText;
    }

    /// <summary>
    /// Puts one ? per parameter, in list order and joined by commas, into the pattern, with the
    /// procedure name as {0} and the placeholder list as {1}; the command becomes plain text.
    /// </summary>
    private static void ApplyCallSyntax(DbCommand command, string procedureName, IList<OdbcParameter> parameters, string format)
    {
        command.Parameters.Clear();
        command.CommandType = CommandType.Text;
        var stringBuilder = new StringBuilder();
        foreach (var odbcParameter in parameters)
        {
            DbParameter dbParameter = command.CreateParameter();
            dbParameter.ParameterName = odbcParameter.ParameterName;
            dbParameter.DbType = odbcParameter.DbType;
            dbParameter.Value = odbcParameter.Value ?? DBNull.Value;
            command.Parameters.Add(dbParameter);
            if (stringBuilder.Length > 0)
            {
                stringBuilder.Append(",");
            }
            stringBuilder.Append("?");
        }
        command.CommandText = string.Format(CultureInfo.InvariantCulture, format, procedureName, stringBuilder.ToString());
    }

    /// <summary>
    /// Keeps the call as a stored procedure and binds parameters by name. Only the Output direction
    /// is copied, and such parameters become ref cursors through OracleDbType when the parameter
    /// type has that property; other directions stay at the provider default.
    /// </summary>
    private static void PrepareOracleCommand(DbCommand command, string procedureName, IList<OdbcParameter> parameters)
    {
        command.CommandType = CommandType.StoredProcedure;
        command.CommandText = procedureName;
        command.Parameters.Clear();
        foreach (var odbcParameter in parameters)
        {
            DbParameter dbParameter = command.CreateParameter();
            dbParameter.ParameterName = odbcParameter.ParameterName;
            dbParameter.DbType = odbcParameter.DbType;
            dbParameter.Value = odbcParameter.Value ?? DBNull.Value;
            if (odbcParameter.Direction == ParameterDirection.Output)
            {
                dbParameter.Direction = ParameterDirection.Output;
                Type parameterType = dbParameter.GetType();
                PropertyInfo oracleTypeProperty = parameterType.GetProperty("OracleDbType");
                if (oracleTypeProperty != null)
                {
                    oracleTypeProperty.SetValue(dbParameter, OracleRefCursor);
                }
            }
            command.Parameters.Add(dbParameter);
        }
    }

    /// <summary>
    /// Inserts a space after a leading SELECT unless the seventh character is a line break, so
    /// "SELECT*FROM T" becomes "SELECT *FROM T" and a text with a space already there gets a second
    /// one. Texts of 8 characters or fewer are left alone.
    /// </summary>
    internal static void FormatSqlText(ref string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            if (text.Length > 8 && text.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                if (text[6] != '\n' && text[6] != '\r')
                {
                    text = text.Substring(0, 6) + " " + text.Substring(6);
                }
            }
        }
    }

    /// <summary>
    /// Creates a new, empty command on the same connection, carrying over timeout and transaction
    /// but not text, type or parameters, so it runs inside the caller's transaction.
    /// </summary>
    internal static DbCommand CloneCommand(DbCommand command)
    {
        var dbCommand = command.Connection.CreateCommand();
        dbCommand.Connection = command.Connection;
        dbCommand.CommandTimeout = command.CommandTimeout;
        dbCommand.Transaction = command.Transaction;
        return dbCommand;
    }

    internal string GetParameterPrefix()
    {
        if (ProviderName.StartsWith("System.Data.SqlClient", StringComparison.OrdinalIgnoreCase))
        {
            return "@P{0}";
        }
        if (ProviderName.StartsWith("Oracle.DataAccess.Client", StringComparison.OrdinalIgnoreCase) || ProviderName.StartsWith("Oracle.ManagedDataAccess.Client", StringComparison.OrdinalIgnoreCase))
        {
            return ":p{0}";
        }
        if (ProviderName.StartsWith("Npgsql", StringComparison.OrdinalIgnoreCase))
        {
            return "@P{0}";
        }
        return "?";
    }

    /// <summary>
    /// Restarts the trace timer and casts the result to T; with T as object, any result passes,
    /// null and DBNull included.
    /// </summary>
    private void ReadScalar<T>(DbCommand command, ref T value)
    {
        BeginTrace(command);
        value = (T)command.ExecuteScalar();
    }

    /// <summary>
    /// Matches on the exact type name only, so no OleDb type is referenced here.
    /// </summary>
    internal static bool IsOleDbConnection(DbConnection connection)
    {
        return connection.GetType().Name == "OleDbConnection";
    }

    /// <summary>
    /// An empty or null format makes BuildErrorMessage return the bare message without the command
    /// text.
    /// </summary>
    internal static string ErrorFormat
    {
        get { return errorFormat; }
        set { errorFormat = value; }
    }

    /// <summary>
    /// With the default "Execute exception: {0}" and a command with text "SELECT 1", the result is
    /// "Execute exception: &lt;message&gt;", a newline, then "CommandText: SELECT 1".
    /// </summary>
    internal static string BuildErrorMessage(Exception exception, DbCommand command)
    {
        if (string.IsNullOrEmpty(ErrorFormat))
        {
            return GetErrorMessage(exception);
        }
        if (command != null && !string.IsNullOrEmpty(command.CommandText))
        {
            return string.Format(CultureInfo.InvariantCulture, ErrorFormat, GetErrorMessage(exception)) + Environment.NewLine + string.Format(CultureInfo.InvariantCulture, "CommandText: {0}", DescribeCommand(command));
        }
        return string.Format(CultureInfo.InvariantCulture, ErrorFormat, GetErrorMessage(exception));
    }

    internal static string DescribeCommand(DbCommand command)
    {
        if (command == null)
        {
            return null;
        }
        if (command.Parameters.Count == 0)
        {
            return command.CommandText;
        }
        var stringBuilder = new StringBuilder();
        foreach (var item in command.Parameters)
        {
            DbParameter dbParameter = (DbParameter)item;

            stringBuilder.AppendLine();
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0} ({1}) = {2}", dbParameter.ParameterName, dbParameter.DbType, dbParameter.Value == DBNull.Value ? "NULL" : dbParameter.Value);
        }
        return command.CommandText + stringBuilder.ToString();
    }

    /// <summary>
    /// For an OdbcException with several errors, joins the distinct messages, one per line in order
    /// of first appearance, each stripped of the SQL Server driver prefix. With one error or none,
    /// it strips the prefix from the exception's own message. Other exceptions return their message
    /// unchanged.
    /// </summary>
    public static string GetErrorMessage(Exception exception)
    {
        OdbcException ex = exception as OdbcException;
        if (ex != null)
        {
            if (ex.Errors.Count <= 1)
            {
                return StripDriverPrefix(exception.Message);
            }
            var stringBuilder = new StringBuilder();
            var hashSet = new HashSet<string>();
            foreach (OdbcError odbcError in ex.Errors)
            {
                // A repeated message is written only once.
                if (hashSet.Contains(odbcError.Message))
                {
                    continue;
                }
                hashSet.Add(odbcError.Message);
                if (stringBuilder.Length > 0)
                {
                    // A line break goes only between entries and is not doubled when the previous
                    // entry already ended with one.
                    if (stringBuilder[stringBuilder.Length - 1] != '\n')
                    {
                        stringBuilder.AppendLine();
                    }
                }
                if (!string.IsNullOrEmpty(odbcError.Message))
                {
                    stringBuilder.Append(StripDriverPrefix(odbcError.Message));
                }
            }
            return stringBuilder.ToString();
        }
        return exception.Message;
    }

    /// <summary>
    /// Removes the listed bracket chains only when "[SQL Server]" appears after the first
    /// character. For example, "[Microsoft][ODBC Driver 17 for SQL Server][SQL Server]Invalid
    /// object name" becomes "Invalid object name". Other messages, and null or empty ones, come
    /// back unchanged.
    /// </summary>
    public static string StripDriverPrefix(string message)
    {
        if (!string.IsNullOrEmpty(message))
        {
            if (message.IndexOf("[SQL Server]", StringComparison.Ordinal) > 0)
            {
                string[] array = new string[5] { "[Microsoft][ODBC Driver 13 for SQL Server][SQL Server]", "[Microsoft][ODBC Driver 17 for SQL Server][SQL Server]", "[Microsoft][ODBC SQL Server Driver][SQL Server]", "[Microsoft][SQL Server Native Client 11.0][SQL Server]", "[Microsoft][SQL Server Native Client 10.0][SQL Server]" };
                for (int num = 0; num < array.Length; num++)
                {
                    string text = array[num];
                    message = message.Replace(text, "");
                }
            }
            return message;
        }
        return message;
    }

    /// <summary>
    /// Sets the shared defaults before any member is used: case-insensitive cache keys, so "npgsql"
    /// and "Npgsql" share one entry; -1 timeouts meaning unset; and the default error format.
    /// </summary>
    static DatabaseConnector()
    {
        factoryCache = new Dictionary<string, DbProviderFactory>(StringComparer.OrdinalIgnoreCase);
        factoryLock = new object();
        traceLock = new object();
        errorFormat = "Execute exception: {0}";
        connectionTimeout = -1;
        commandTimeout = -1;
    }
}
