/*
 * Describes one event handler attached to a database object: which event it answers, which handler
 * object or code runs, and sheet and menu settings. EventName and EventType keep each other in
 * sync, and so do HandlerType and HandlerTypeKind, with the kind parsed from the string only when
 * first read. Reading Obj runs the owning database's code object parser on unparsed Code objects.
 * IsValid checks required fields first by event type, then by handler kind. GetDbType maps the
 * data-type events to System.Data.DbType.
 */
using System;
using Galtario.Data.DbModel;
using System.Data;

internal class DbEventHandler {

    private DbObject parentObj;
    /// <summary>
    /// Raw backing field; callers that need a parsed Code object should read it through Obj.
    /// </summary>
    private DbObject obj;
    private string columnName;
    private string eventName;
    private DbEventType eventType;
    private string handlerSchema;
    private string handlerName;
    private string handlerType;
    /// <summary>
    /// Unknown doubles as "not yet computed", so the HandlerTypeKind getter parses HandlerType
    /// lazily.
    /// </summary>
    private DbObjectTypeKind handlerTypeKind;
    private string handlerCode;
    private string targetSheet;
    private int? menuOrder;
    private bool? editParameters;

    internal DbEventHandler() {
    }

    /// <summary>
    /// Builds the label from the raw event name plus the schema-qualified handler name.
    /// </summary>
    public override string ToString() => this.eventName + " " + TypeNameHelper.JoinQualifiedName(this.HandlerSchema, this.HandlerName);

    internal DbObject ParentObj { get => this.parentObj; set => this.parentObj = value; }
    internal DbObject Obj {
        get {
            if (this.obj != null) {
                // The object is returned untouched when it is already parsed, is not a Code
                // object, or its database has no parser. Otherwise the parser runs, and it runs
                // again on every read until IsParsed becomes true.
                if (this.obj.IsParsed || this.obj.ObjectTypeKind != DbObjectTypeKind.Code || this.obj.Database.CodeObjectParser == null) {
                    return this.obj;
                }
                this.obj.Database.CodeObjectParser(this.obj);
                return this.obj;
            }
            return this.obj;
        }
        set => this.obj = value;
    }
    /// <summary>
    /// Checks the field directly, so asking this never triggers parsing.
    /// </summary>
    internal bool HasDbObject => this.obj != null;

    public string ColumnName { get => this.columnName; set => this.columnName = value; }

    public string EventName {
        get => this.eventName;
        set {
            this.eventName = value;
            // The parse ignores case, so "doubleclick" yields DoubleClick while eventName keeps
            // the caller's spelling. Any name that fails to parse leaves the type Unknown, which
            // IsValid rejects.
            if (Enum.TryParse(value, true, out DbEventType parsed)) {
                this.eventType = parsed;
                return;
            }
            this.eventType = DbEventType.Unknown;
        }
    }

    public DbEventType EventType {
        get => this.eventType;
        set {
            this.eventType = value;
            // Overwrites eventName with the enum's own spelling, so a name set earlier in another
            // casing is lost.
            this.eventName = value.ToString();
        }
    }
    public string HandlerSchema { get => this.handlerSchema; set => this.handlerSchema = value; }
    public string HandlerName { get => this.handlerName; set => this.handlerName = value; }

    public string HandlerType {
        get => this.handlerType;
        set {
            this.handlerType = value;
            // Clearing the cached kind forces the next HandlerTypeKind read to parse the new
            // string.
            this.handlerTypeKind = DbObjectTypeKind.Unknown;
        }
    }

    internal DbObjectTypeKind HandlerTypeKind {
        get {
            // If parsing yields Unknown, nothing is cached, and the parse repeats on each read.
            if (this.handlerTypeKind == DbObjectTypeKind.Unknown) {
                this.handlerTypeKind = DatabaseObject.ParseObjectTypeKind(this.HandlerType);
            }
            return this.handlerTypeKind;
        }
        set {
            this.handlerTypeKind = value;
            // Stores the upper-case enum name, for example Procedure becomes "PROCEDURE". Setting
            // Unknown clears the string instead.
            this.handlerType = value == DbObjectTypeKind.Unknown ? null : value.ToString().ToUpperInvariant();
        }
    }

    public string HandlerCode { get => this.handlerCode; set => this.handlerCode = value; }
    public string TargetSheet { get => this.targetSheet; set => this.targetSheet = value; }
    public int? MenuOrder { get => this.menuOrder; set => this.menuOrder = value; }
    public bool? EditParameters { get => this.editParameters; set => this.editParameters = value; }
    public bool UseTransaction {
        get {
            // With no target sheet a transaction is used. Any sheet name containing
            // "_NoTransaction" in any casing opts out, for example "Orders_notransaction" gives
            // false.
            if (string.IsNullOrEmpty(this.TargetSheet)) {
                return true;
            }
            return this.TargetSheet.IndexOf("_NoTransaction", StringComparison.OrdinalIgnoreCase) < 0;
        }
    }

    public bool IsTypicalForSelect {
        get {
            // True only for the event types listed here. All others, including Unknown,
            // ParameterValues and the DataType events, give false.
            switch (this.EventType) {
            case DbEventType.Change:
            case DbEventType.ContextMenu:
            case DbEventType.DoubleClick:
            case DbEventType.SelectionChange:
            case DbEventType.Actions:
            case DbEventType.ValidationList:
            case DbEventType.Formula:
            case DbEventType.FormulaValue:
            case DbEventType.DoNotSelect:
            case DbEventType.DoNotSave:
            case DbEventType.DoNotChange:
            case DbEventType.SelectionList:
            case DbEventType.ProtectRows:
            case DbEventType.ConvertFormulas:
            case DbEventType.DoNotConvertFormulas:
            case DbEventType.AddStateColumn:
            case DbEventType.DoNotAddValidation:
            case DbEventType.DoNotAddChangeHandler:
            case DbEventType.SyncParameter:
            case DbEventType.DefaultListObject:
            case DbEventType.ManyToMany:
            case DbEventType.DoNotAddManyToMany:
            case DbEventType.KeepFormulas:
            case DbEventType.DoNotKeepFormulas:
            case DbEventType.UpdateChangedCellsOnly:
            case DbEventType.UpdateEntireRow:
            case DbEventType.DynamicColumns:
            case DbEventType.AddHyperlinks:
            case DbEventType.License:
            case DbEventType.BitColumn:
            case DbEventType.RegEx:
            case DbEventType.Format:
            case DbEventType.DoNotSort:
            case DbEventType.DoNotTranslate:
                return true;
            default:
                return false;
            }
        }
    }

    internal bool IsValid() {
        // Some event types are decided completely in this switch. Those that break out, and any
        // event type not listed, fall through to the handler-kind checks below.
        switch (this.EventType) {
        case DbEventType.Unknown:
            return false;
        case DbEventType.Change:
        case DbEventType.SelectionChange:
        case DbEventType.DynamicColumns:
            // These events accept only the five object kinds listed. The second switch still
            // applies, so a Code handler here also needs HandlerName and HandlerCode.
            switch (this.HandlerTypeKind) {
            case DbObjectTypeKind.Table:
            case DbObjectTypeKind.View:
            case DbObjectTypeKind.Procedure:
            case DbObjectTypeKind.Function:
            case DbObjectTypeKind.Code:
                break;
            default:
                return false;
            }
            break;
        case DbEventType.ContextMenu:
        case DbEventType.DoubleClick:
        case DbEventType.Actions:
            // Any parsed kind is allowed; the second switch then checks the fields that kind
            // needs.
            if (this.HandlerTypeKind == DbObjectTypeKind.Unknown) {
                return false;
            }
            break;
        case DbEventType.ValidationList:
        case DbEventType.SelectionList:
        case DbEventType.ParameterValues:
            if (this.HandlerTypeKind == DbObjectTypeKind.Unknown) {
                return false;
            }
            // List-type events must name the column the list belongs to.
            if (string.IsNullOrEmpty(this.ColumnName)) {
                return false;
            }
            break;
        case DbEventType.AddHyperlinks:
        case DbEventType.BitColumn:
        case DbEventType.DataTypeBit:
        case DbEventType.DataTypeBoolean:
        case DbEventType.DataTypeDate:
        case DbEventType.DataTypeDateTime:
        case DbEventType.DataTypeDateTimeOffset:
        case DbEventType.DataTypeDouble:
        case DbEventType.DataTypeInt:
        case DbEventType.DataTypeGuid:
        case DbEventType.DataTypeString:
        case DbEventType.DataTypeTime:
            // Column-typed events are valid whenever a column is named; handler kind and name are
            // ignored.
            return !string.IsNullOrEmpty(this.ColumnName);
        case DbEventType.License:
        case DbEventType.RegEx:
        case DbEventType.Format:
            // These events are decided by HandlerCode alone.
            return !string.IsNullOrEmpty(this.HandlerCode);
        }

        switch (this.HandlerTypeKind) {
        case DbObjectTypeKind.Table:
        case DbObjectTypeKind.View:
        case DbObjectTypeKind.Procedure:
        case DbObjectTypeKind.Function:
            return !string.IsNullOrEmpty(this.HandlerName);
        case DbObjectTypeKind.Code:
            if (string.IsNullOrEmpty(this.HandlerName)) {
                return false;
            }
            return !string.IsNullOrEmpty(this.HandlerCode);
        case DbObjectTypeKind.Http:
            if (string.IsNullOrEmpty(this.HandlerCode)) {
                return false;
            }
            return this.HandlerCode.StartsWith("http://", StringComparison.Ordinal) || this.HandlerCode.StartsWith("https://", StringComparison.Ordinal);
        case DbObjectTypeKind.Cmd:
        case DbObjectTypeKind.Values:
        case DbObjectTypeKind.ShowSheets:
        case DbObjectTypeKind.HideSheets:
            return !string.IsNullOrEmpty(this.HandlerCode);
        case DbObjectTypeKind.MenuSeparator:
            // A separator needs no name, code or target.
            return true;
        case DbObjectTypeKind.SelectSheet:
            // Only the target sheet name is required for this kind.
            return !string.IsNullOrEmpty(this.TargetSheet);
        // Any kind not listed here, including Unknown, is invalid.
        default:
            return false;
        }
    }

    internal static DbType GetDbType(DbEventType eventType) {
        // BitColumn shares the Boolean mapping with the two boolean data-type events. Every other
        // event type, including non-data-type events, maps to DbType.Object.
        switch (eventType) {
        case DbEventType.DataTypeBoolean:
        case DbEventType.BitColumn:
        case DbEventType.DataTypeBit:
            return DbType.Boolean;
        case DbEventType.DataTypeDate:
            return DbType.Date;
        case DbEventType.DataTypeDouble:
            return DbType.Double;
        case DbEventType.DataTypeInt:
            return DbType.Int32;
        case DbEventType.DataTypeGuid:
            return DbType.Guid;
        case DbEventType.DataTypeString:
            return DbType.String;
        case DbEventType.DataTypeTime:
            return DbType.Time;
        case DbEventType.DataTypeDateTime:
            return DbType.DateTime;
        case DbEventType.DataTypeDateTimeOffset:
            return DbType.DateTimeOffset;
        default:
            return DbType.Object;
        }
    }

}
