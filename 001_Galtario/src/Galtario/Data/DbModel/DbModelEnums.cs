/*
 * Declares three enums for the data model: a list of event and directive kinds, a bit-flag set of
 * object kinds, and a list of server kinds. Each has Unknown as its zero value, so an unset field
 * of any of these types reads as Unknown.
 */
namespace Galtario.Data.DbModel
{
    using System;

    // ReSharper disable once InconsistentNaming
    enum DbEventType
    {
        /// <summary>
        /// Members take implicit values 0, 1, 2 and so on in declaration order, so adding or moving
        /// one renumbers every member after it.
        /// </summary>
        Unknown,
        Change,
        ContextMenu,
        DoubleClick,
        SelectionChange,
        Actions,
        ValidationList,
        Formula,
        FormulaValue,
        DoNotSelect,
        DoNotSave,
        DoNotChange,
        SelectionList,
        ProtectRows,
        ConvertFormulas,
        DoNotConvertFormulas,
        AddStateColumn,
        DoNotAddValidation,
        DoNotAddChangeHandler,
        SyncParameter,
        DefaultListObject,
        ManyToMany,
        DoNotAddManyToMany,
        KeepFormulas,
        DoNotKeepFormulas,
        UpdateChangedCellsOnly,
        UpdateEntireRow,
        DynamicColumns,
        AddHyperlinks,
        License,
        BitColumn,
        RegEx,
        Information,
        ParameterValues,
        Format,
        DoNotSort,
        DoNotTranslate,
        DataTypeBit,
        DataTypeBoolean,
        DataTypeDate,
        DataTypeDateTime,
        DataTypeDateTimeOffset,
        DataTypeDouble,
        DataTypeInt,
        DataTypeGuid,
        DataTypeString,
        DataTypeTime,
        DefaultValue,
        JsonForm,
    }

    /// <summary>
    /// Each member below has its own bit, so kinds combine with bitwise OR; for example Table |
    /// View is 1 | 2 = 3.
    /// </summary>
    [Flags]
    // ReSharper disable once InconsistentNaming
    enum DbObjectTypeKind
    {
        /// <summary>
        /// Zero sets no bits, so HasFlag(Unknown) is true for any value; test for it with equality
        /// instead.
        /// </summary>
        Unknown = 0,
        Table = 1 << 0,
        View = 1 << 1,
        Procedure = 1 << 2,
        Function = 1 << 3,
        Code = 1 << 4,
        Http = 1 << 5,
        Cmd = 1 << 6,
        Text = 1 << 7,
        Values = 1 << 8,
        MenuSeparator = 1 << 9,
        ShowSheets = 1 << 10,
        HideSheets = 1 << 11,
        SelectSheet = 1 << 12,
        Macro = 1 << 13,
        Range = 1 << 14,
        Refresh = 1 << 15,
        Pdf = 1 << 16,
        Report = 1 << 17,
        Attribute = 1 << 18,
        Hidden = 1 << 19,
        EntitySet = 1 << 20,
        ActionImport = 1 << 21,
        FunctionImport = 1 << 22
    }

    enum DbModelServerType
    {
        Unknown,
        SqlServer,
        SqlServerCe,
        SQLite,
        MySQL,
        PostgreSQL,
        Oracle,
        DB2,
        NuoDB,
        Snowflake
    };
}
