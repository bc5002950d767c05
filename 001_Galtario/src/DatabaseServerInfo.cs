using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Galtario.Data.DbModel;

/// <summary>
/// Defines the database server item.
/// </summary>
[DebuggerDisplay("{ServerType}")]
internal class DatabaseServerInfo
{
    /// <summary>
    /// Gets or sets the tagged object.
    /// </summary>
    internal object Tag { get; set; }

    private readonly DbModelServerType databaseServerType;
    /// <summary>
    /// Gets the type of server.
    /// </summary>
    internal DbModelServerType ServerType
    {
        get { return (databaseServerType); }
    }
    private readonly char delimitedChar;
    /// <summary>
    /// Gets the opening delimiter character for a name containing a space or a reserved word.
    /// </summary>
    internal char DelimitedChar
    {
        get { return (delimitedChar); }
    }
    private readonly String parameterPrefix;
    /// <summary>
    /// Gets the prefix for parameter names.
    /// </summary>
    internal String ParameterPrefix
    {
        get { return (parameterPrefix); }
    }
    private readonly String unicodePrefix = default;
    /// <summary>
    /// Gets the unicode prefix for quoted string.
    /// </summary>
    internal String UnicodePrefix
    {
        get { return (unicodePrefix); }
    }
    private readonly bool isUpdatableViewsSupported = false;
    /// <summary>
    /// Gets a value indicating whether the data source supports updatable views.
    /// </summary>
    internal bool IsUpdatableViewsSupported
    {
        get { return (isUpdatableViewsSupported); }
    }
    private readonly DbLoader loader = default;
    /// <summary>
    /// Gets object to access database server.
    /// </summary>
    internal DbLoader Loader
    {
        get { return (loader); }
    }

    private readonly ISet<String> skippedSchemas = new HashSet<String>(StringComparer.Ordinal);
    /// <summary>
    /// Gets or sets the value indicating whether loaded or not.
    /// </summary>
    internal bool Loaded
    {
        get { return (loaded); }
        set { loaded = value; }
    }
    private bool loaded = default;
    /// <summary>
    /// Gets or sets the value indicating SQL Server 2005.
    /// </summary>
    internal bool IsSqlServer2005
    {
        get { return (isSqlServer2005); }
        set { isSqlServer2005 = value; }
    }
    private bool isSqlServer2005 = false;
    /// <summary>
    /// Gets or sets the value indicating SQL Data Warehouse.
    /// </summary>
    internal bool IsSqlDataWarehouse
    {
        get { return (isSqlDataWarehouse); }
        set { isSqlDataWarehouse = value; }
    }
    private bool isSqlDataWarehouse = false;
    /// <summary>
    /// Gets or sets the value indicating PostgreSQL 8.x
    /// </summary>
    internal bool IsPostgreSql8
    {
        get { return (isPostgreSql8); }
        set { isPostgreSql8 = value; }
    }
    private bool isPostgreSql8 = false;
    /// <summary>
    /// Gets a collection of schema names that should be skipped.
    /// </summary>
    internal ISet<String> SkippedSchemas
    {
        get { return (skippedSchemas); }
    }
    /// <summary>
    /// Initializes a new instance of the ServerItem class.
    /// </summary>
    /// <param name="serverType">Database server name</param>
    internal DatabaseServerInfo(String serverType)
    {
        DbModelServerType server = default;
        // Parsing ignores case; an unknown or null name becomes Unknown, so no loader is chosen
        // and Loader stays null.
        if (!Enum.TryParse<DbModelServerType>(serverType, true, out server))
            server = DbModelServerType.Unknown;
        databaseServerType = server;
        // Create sub object.
        objects = new ObjectCatalog();
        queryLists = new DatabaseNodeList();
        configurations = new DbObjectCollection();
        translations = new DescriptionStore();
        handlers = new ValueCache(this);
        valueSelects = new DataTypeCache();
        // These square-bracket and "@" defaults apply to every server type the switch does not
        // override, including SqlServerCe, SQLite and Unknown.
        delimitedChar = ']';
        parameterPrefix = "@";
        // Create database server-specific strategy object.
        switch (ServerType)
        {
            // Only this type gets the "N" Unicode prefix; for all others UnicodePrefix stays null.
            case DbModelServerType.SqlServer:
                // Create database server access object.
                loader = new ConstraintLoader(this);
                // Updatable views are reported only for SqlServer, MySQL and PostgreSQL.
                isUpdatableViewsSupported = true;
                unicodePrefix = "N";
                break;
            case DbModelServerType.SqlServerCe:
                // Create database server access object.
                loader = new TriggerLoader(this);
                break;
            case DbModelServerType.SQLite:
                // Create database server access object.
                loader = new TableObjectLoader(this);
                break;
            case DbModelServerType.MySQL:
                // Create database server access object.
                loader = new MySqlObjectLoader(this);
                // Database and Table names containing a word reserved in MySQL are encapsulated with a backticks.
                delimitedChar = '`';
                isUpdatableViewsSupported = true;
                break;
            case DbModelServerType.PostgreSQL:
                // Create database server access object.
                loader = new FunctionNameResolver(this);
                // Column names with upper-case letters are made case sensitive by enclosing in double quotes.
                delimitedChar = '"';
                isUpdatableViewsSupported = true;
                break;
            case DbModelServerType.Oracle:
                // Create database server access object.
                loader = new OracleObjectLoader(this);
                delimitedChar = '"';
                // Oracle and Snowflake name parameters with ":" rather than "@".
                parameterPrefix = ":";
                break;
            case DbModelServerType.DB2:
                // Create database server access object.
                loader = new PlainObjectLoader(this);
                delimitedChar = '"';
                break;
            case DbModelServerType.NuoDB:
                // Create database server access object.
                loader = new GenericObjectLoader(this);
                delimitedChar = '"';
                break;
            case DbModelServerType.Snowflake:
                // Create database server access object.
                loader = new SchemaLoader(this);
                delimitedChar = '"';
                parameterPrefix = ":";
                break;
        }
    }
    /// <summary>
    /// Clear the all loaded information of database server objects.
    /// </summary>
    internal void Reload(bool isClear)
    {
        // Loaded is reset first, so readers see the server as unloaded while its caches are being
        // emptied.
        Loaded = false;
        // Clear
        Translations.Clear();
        ValueSelects.Clear();
        Handlers.ClearValues();
        QueryLists.Clear();
        // With isClear the configuration items are kept and only their loaded objects are dropped;
        // without it they are removed too.
        Configurations.ClearObjects(isClear);
        Objects.Clear();
    }
    private Object parser = default;
    internal Object Parser
    {
        get { return parser; }
        set { parser = value; }
    }
    private ParseNodeHandler codeObjectParser = default;
    internal ParseNodeHandler CodeObjectParser
    {
        get { return codeObjectParser; }
        set { codeObjectParser = value; }
    }
    private ParseNodeHandler objectParser = default;
    internal ParseNodeHandler ObjectParser
    {
        get { return objectParser; }
        set { objectParser = value; }
    }
    /// <summary>
    /// Handle object parser's event.
    /// </summary>
    /// <param name="dbObject">Database object</param>
    internal void ParseObject(DbObject dbObject)
    {
        // Does nothing when no ObjectParser handler is set.
        this.ObjectParser?.Invoke(dbObject);
    }
    private readonly ObjectCatalog objects = default;
    private readonly DatabaseNodeList queryLists = default;
    private readonly DbObjectCollection configurations = default;
    private readonly DescriptionStore translations = default;
    private readonly ValueCache handlers = default;
    private readonly DataTypeCache valueSelects = default;
    internal IList<String> Schemas
    {
        get
        {
            // Returns a read-only snapshot, so later catalog changes do not show in a list already
            // returned.
            return (new System.Collections.ObjectModel.ReadOnlyCollection<String>(new List<String>(Objects.Schemas)));
        }
    }
    /// <summary>
    /// Gets the collection of database objects.
    /// </summary>
    internal ObjectCatalog Objects
    {
        get { return (objects); }
    }
    /// <summary>
    /// Gets the collection of queries.
    /// </summary>
    internal DatabaseNodeList QueryLists
    {
        get { return (queryLists); }
    }
    /// <summary>
    /// Gets the collection of configurations.
    /// </summary>
    internal DbObjectCollection Configurations
    {
        get { return (configurations); }
    }
    /// <summary>
    /// Gets the collection of translations.
    /// </summary>
    internal DescriptionStore Translations
    {
        get { return (translations); }
    }
    internal ValueCache Handlers
    {
        get { return (handlers); }
    }
    internal DataTypeCache ValueSelects
    {
        get { return (valueSelects); }
    }
}
