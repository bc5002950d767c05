/*
 * Holds the data used to turn service requests into ODBC database commands, and parses a
 * comma-separated Prefer header into flags and values. DbCommandInfo carries command text, command
 * type and an ODBC parameter list; BatchCommand extends it with entity metadata, column mappings,
 * child requests and batch flags. ServiceRequest bundles an address with five independent
 * DbCommandInfo instances and formats its select text and template when Argument is assigned, so
 * both must be set before Argument. The classes share no state with one another.
 */
using System;
using System.Globalization;

/// <summary>
/// Command description that adds entity metadata, a primary mapping, column mappings, child
/// requests and batch, atomic and async flags on top of the base command text and parameters.
/// </summary>
internal class BatchCommand : DbCommandInfo
{
    private DataBinding functionImport;
    private EntityType entitySet;
    private DerivedEntityType entityType;
    private bool isBatch;
    private bool isAtomic;
    private bool isAsync;
    private NavigationMapping primary;
    internal DataBinding FunctionImport { get { return functionImport; } set { functionImport = value; } }
    internal EntityType EntitySet { get { return entitySet; } set { entitySet = value; } }
    internal DerivedEntityType EntityType { get { return entityType; } set { entityType = value; } }
    /// <summary>
    /// Columns and Children are created with the object and expose only a getter, so they are never
    /// null and callers fill them in place.
    /// </summary>
    internal System.Collections.Generic.List<NavigationMapping> Columns { get { return columns; } }
    internal System.Collections.Generic.List<ChildRequest> Children { get { return children; } }
    internal bool IsBatch { get { return isBatch; } set { isBatch = value; } }
    internal bool IsAtomic { get { return isAtomic; } set { isAtomic = value; } }
    internal bool IsAsync { get { return isAsync; } set { isAsync = value; } }
    internal NavigationMapping Primary { get { return primary; } set { primary = value; } }
    private System.Collections.Generic.List<NavigationMapping> columns = new System.Collections.Generic.List<NavigationMapping>();
    private System.Collections.Generic.List<ChildRequest> children = new System.Collections.Generic.List<ChildRequest>();
    
    public BatchCommand()
    {
    }
    
}

/// <summary>
/// Base command description holding text, command type and a list of ODBC parameters, all supplied
/// by callers.
/// </summary>
internal class DbCommandInfo
{
    private string commandText;
    private System.Data.CommandType commandType;
    internal string CommandText { get { return commandText; } set { commandText = value; } }
    internal System.Data.CommandType CommandType { get { return commandType; } set { commandType = value; } }
    /// <summary>
    /// The same list instance is returned every time, so parameters are added to it directly rather
    /// than assigned.
    /// </summary>
    internal System.Collections.Generic.List<System.Data.Odbc.OdbcParameter> Parameters { get { return parameters; } }
    private System.Collections.Generic.List<System.Data.Odbc.OdbcParameter> parameters = new System.Collections.Generic.List<System.Data.Odbc.OdbcParameter>();
    
    public DbCommandInfo()
    {
    }
    
}

/// <summary>
/// One request's address, entity metadata, per-operation commands and collected changes and
/// argument pairs.
/// </summary>
internal class ServiceRequest
{
    private System.Uri address;
    private EntityType entitySet;
    private DerivedEntityType entityType;
    private bool hasContent;
    private object argument;
    private string formattedText;
    private string formatTemplate;
    internal System.Uri Address { get { return address; } set { address = value; } }
    internal EntityType EntitySet { get { return entitySet; } set { entitySet = value; } }
    internal DerivedEntityType EntityType { get { return entityType; } set { entityType = value; } }
    /// <summary>
    /// Each of the five commands is its own instance created at field initialisation, so none of
    /// them is null even when unused.
    /// </summary>
    internal DbCommandInfo InsertCommand { get { return insertCommand; } }
    internal DbCommandInfo UpdateCommand { get { return updateCommand; } }
    internal DbCommandInfo DeleteCommand { get { return deleteCommand; } }
    internal DbCommandInfo SelectCommand { get { return selectCommand; } }
    internal DbCommandInfo LastIdCommand { get { return lastIdCommand; } }
    internal bool AllowInsert { get { return allowInsert; } set { allowInsert = value; } }
    internal bool AllowUpdate { get { return allowUpdate; } set { allowUpdate = value; } }
    internal bool HasContent { get { return hasContent; } set { hasContent = value; } }
    internal object Argument
    {
        get { return argument; }
        set
        {
            // The field is stored before any formatting, so it keeps the new value even if a later
            // Format call throws.
            argument = value;
            // The select text is rewritten in place with the value as {0}; for example "SELECT *
            // FROM T WHERE Id = {0}" with 5 becomes "SELECT * FROM T WHERE Id = 5", and a second
            // assignment formats that already-filled text again. Null or empty text is left
            // untouched.
            if (!string.IsNullOrEmpty(SelectCommand.CommandText))
                SelectCommand.CommandText = string.Format(CultureInfo.InvariantCulture, SelectCommand.CommandText, value);
            // FormatTemplate is used without a check, so a null template makes string.Format throw
            // ArgumentNullException.
            FormattedText = string.Format(CultureInfo.InvariantCulture, FormatTemplate, value);
        }
    }
    internal string FormattedText { get { return formattedText; } set { formattedText = value; } }
    internal string FormatTemplate { get { return formatTemplate; } set { formatTemplate = value; } }
    internal System.Collections.Generic.List<NavigationMapping> Changes { get { return changes; } }
    internal System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<NavigationMapping, object>> ArgumentPairs { get { return argumentPairs; } }
    private DbCommandInfo insertCommand = new DbCommandInfo();
    private DbCommandInfo updateCommand = new DbCommandInfo();
    private DbCommandInfo deleteCommand = new DbCommandInfo();
    private DbCommandInfo selectCommand = new DbCommandInfo();
    private DbCommandInfo lastIdCommand = new DbCommandInfo();
    /// <summary>
    /// Inserts and updates are permitted unless a caller turns them off.
    /// </summary>
    private bool allowInsert = true;
    private bool allowUpdate = true;
    private System.Collections.Generic.List<NavigationMapping> changes = new System.Collections.Generic.List<NavigationMapping>();
    private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<NavigationMapping, object>> argumentPairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<NavigationMapping, object>>();
    
    public ServiceRequest()
    {
    }
    
}

/// <summary>
/// Preferences read from a Prefer header; setters are private, so values change only through Parse.
/// </summary>
internal class PreferHeader
{
    private bool returnContent;
    private string preferenceValue;
    private bool returnMinimal;
    private string includeAnnotations;
    private int waitSeconds;
    private bool respondAsync;
    private bool continueOnError;
    private bool trackChanges;
    private bool allowEntityReferences;
    private int maxPageSize;
    internal bool ReturnContent { get { return returnContent; } private set { returnContent = value; } }
    internal string PreferenceValue { get { return preferenceValue; } private set { preferenceValue = value; } }
    internal bool ReturnMinimal { get { return returnMinimal; } private set { returnMinimal = value; } }
    internal string IncludeAnnotations { get { return includeAnnotations; } private set { includeAnnotations = value; } }
    internal int WaitSeconds { get { return waitSeconds; } private set { waitSeconds = value; } }
    internal bool RespondAsync { get { return respondAsync; } private set { respondAsync = value; } }
    internal bool ContinueOnError { get { return continueOnError; } private set { continueOnError = value; } }
    internal bool TrackChanges { get { return trackChanges; } private set { trackChanges = value; } }
    internal bool AllowEntityReferences { get { return allowEntityReferences; } private set { allowEntityReferences = value; } }
    internal int MaxPageSize { get { return maxPageSize; } private set { maxPageSize = value; } }
    /// <summary>
    /// Flags are only ever set to true and values only overwritten, so calling Parse again
    /// accumulates onto earlier results; a null or empty header changes nothing.
    /// </summary>
    internal void Parse(string header)
    {
        if (string.IsNullOrEmpty(header))
            return;
        // Tokens are not trimmed, so a token that follows ", " keeps its leading space and matches
        // none of the exact cases below.
        string[] parts = header.Split(',', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i];
            // Matching is exact and case-sensitive; two spellings map to each of the
            // return-content and minimal flags.
            switch (part)
            {
                case "return=representation":
                case "return-content":
                    ReturnContent = true;
                    break;
                case "return=minimal":
                case "return-no-content":
                    ReturnMinimal = true;
                    break;
                case "odata.continue-on-error":
                    ContinueOnError = true;
                    break;
                case "odata.track-changes":
                    TrackChanges = true;
                    break;
                case "respond-async":
                    RespondAsync = true;
                    break;
                case "odata.allow-entityreferences":
                    AllowEntityReferences = true;
                    break;
                default:
                    if (part.StartsWith("odata.callback", StringComparison.Ordinal))
                    {
                        int index = part.IndexOf("url=http", StringComparison.Ordinal);
                        if (index > 0 && index + 9 < part.Length)
                            PreferenceValue = part.Substring(index + 4);
                    }
                    else if (part.StartsWith("odata.include-annotations=", StringComparison.Ordinal))
                    {
                        // All double quotes are removed, so odata.include-annotations="*" yields
                        // *.
                        IncludeAnnotations = part.Substring("odata.include-annotations=".Length).Replace("\"", "");
                    }
                    else if (part.StartsWith("odata.maxpagesize=", StringComparison.Ordinal))
                    {
                        int pageSize;
                        // Unparsable or overflowing text leaves the previous value (0 by default);
                        // a leading sign is allowed, so "-1" is stored as -1.
                        if (int.TryParse(part.Substring("odata.maxpagesize=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out pageSize))
                            MaxPageSize = pageSize;
                    }
                    else if (part.StartsWith("wait=", StringComparison.Ordinal))
                    {
                        int wait;
                        // Same parsing rules as the page size: a failed parse keeps the old wait,
                        // and negative numbers are accepted.
                        if (int.TryParse(part.Substring("wait=".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out wait))
                            WaitSeconds = wait;
                    }
                    break;
            }
        }
    }
    
    public PreferHeader()
    {
    }
    
}
