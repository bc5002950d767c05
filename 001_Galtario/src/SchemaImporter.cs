/*
 * Each import runs a SqlConstraintParser over one definition string and writes what it parses into
 * the given DbObject. Columns go in through AddColumn. Keys are child objects from
 * CreateChildObject, filled with one AddColumn call per key column, numbered from 1.
 * ImportConstraints hands primary key, plain constraint and unique segments to ImportConstraint
 * and foreign key segments to ImportForeignKey. ImportIndex parses a whole index definition
 * instead of segments. Foreign keys only link to parent tables already found in the table's
 * database, so tables referenced by others should be imported first.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Turns SQL table definitions into columns and key constraints on a DbObject. Columns and
/// table-level constraints are read in separate passes, so constraints can find the columns they
/// name.
/// </summary>
internal static class SchemaImporter
{
    /// <summary>
    /// Reads only column segments and ignores every constraint segment. Call it before
    /// ImportConstraints so that primary key columns can be looked up by name.
    /// </summary>
    internal static void ImportColumns(DbObject table, string definition)
    {
        string segment = null;

        SqlConstraintParser parser = new SqlConstraintParser(definition);

        while (parser.MoveNextSegment())
        {
            segment = parser.CurrentSegment();

            // Segments of any other kind match no case and are skipped.
            switch (SqlConstraintParser.ParseKind(segment))
            {
                case SqlConstraintParser.SqlPartKind.Column:
                    {
                        ImportColumn(table, segment);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Walks the same definition again and skips column segments. If ImportColumns has not run,
    /// primary key columns cannot be found and are not flagged, but the key object is still
    /// created.
    /// </summary>
    internal static void ImportConstraints(DbObject table, string definition)
    {
        string segment = null;

        SqlConstraintParser parser = new SqlConstraintParser(definition);

        while (parser.MoveNextSegment())
        {
            segment = parser.CurrentSegment();

            switch (SqlConstraintParser.ParseKind(segment))
            {
                case SqlConstraintParser.SqlPartKind.PrimaryKey:
                    {
                        ImportConstraint(table, segment);
                    }
                    break;
                case SqlConstraintParser.SqlPartKind.ForeignKey:
                    {
                        ImportForeignKey(table, segment);
                    }
                    break;
                case SqlConstraintParser.SqlPartKind.Constraint:
                    {
                        ImportConstraint(table, segment);
                    }
                    break;
                case SqlConstraintParser.SqlPartKind.Unique:
                    {
                        ImportConstraint(table, segment);
                    }
                    break;
            }
        }
    }

    internal static void ImportIndex(DbObject table, string definition)
    {
        string name = null;

        {
            List<string> columnNames = new List<string>();
            SqlConstraintParser.ConstraintType kind = SqlConstraintParser.ConstraintType.Unknown;
            // ParseIndex fills kind, name and the column list through its ref and list arguments.
            SqlConstraintParser.ParseIndex(definition, ref kind, ref name, columnNames);

            // The parser's ConstraintType is cast straight to KeyConstraintKind, so both enums
            // must keep the same numeric values for each kind.
            TableMetadata constraint = table.CreateChildObject(null, name, (KeyConstraintKind)kind, null);

            for (int i = 0; i < columnNames.Count; i++)
            {
                // Index columns are numbered from 1, e.g. ["A","B"] gives positions 1 and 2;
                // parent position 0 and a null parent column mark that no other table is
                // referenced.
                constraint.AddColumn(columnNames[i], i + 1, 0, null);
            }
        }
    }

    private static void ImportColumn(DbObject table, string definition)
    {
        string name = null;
        string dataType = null;
        long? maxLength = null;
        int? precision = null, scale = null;
        bool isPrimaryKey = false, isIdentity = false, isNullable = false;
        Column column = new Column(table);

        SqlConstraintParser.ParseColumn(definition, ref name, ref dataType, ref maxLength, ref precision, ref scale, ref isPrimaryKey, ref isIdentity, ref isNullable);

        column.Name = name;
        // The position is read from the table before this column is added to it.
        column.OrdinalPosition = table.NextColumnPosition;
        column.IsNullable = isNullable;
        column.DataType = dataType;
        column.MaxLength = maxLength;
        column.Precision = precision;
        column.Scale = scale;
        column.IsPrimaryKey = isPrimaryKey;
        column.IsIdentity = isIdentity;

        table.AddColumn(column);

        // An inline primary key gets its own single-column key named "PK_" plus the table name,
        // e.g. table "Orders" gives "PK_Orders".
        if (column.IsPrimaryKey)
        {
            string keyName = "PK_" + table.Name;
            TableMetadata key = table.CreateChildObject(null, keyName, KeyConstraintKind.PrimaryKey, null);

            key.AddColumn(column.Name, 1, 0, null);
        }
    }

    private static void ImportConstraint(DbObject table, string definition)
    {
        Column column = null;

        {
            int index = 0;
            SqlConstraintParser.ConstraintType kind = SqlConstraintParser.ConstraintType.Unknown;
            string constraintName = null;
            List<string> columnNames = new List<string>();

            SqlConstraintParser.ParseConstraintColumns(table.Name, definition, ref kind, ref constraintName, columnNames);

            // Only a parsed primary key goes on; every other kind, including results of unique
            // segments, returns here before any child object is created.
            switch (kind)
            {
                case SqlConstraintParser.ConstraintType.PrimaryKey:
                    {
                        foreach (string columnName in columnNames)
                        {
                            // A name with no matching column is skipped for flagging but still
                            // listed in the key below.
                            column = table.FindColumn(columnName);

                            if (column != null)
                            {
                                column.IsPrimaryKey = true;
                            }
                        }
                    }
                    break;
                default:
                    return;
            }

            // Same enum cast as in ImportIndex, so the numeric values must line up.
            TableMetadata constraint = table.CreateChildObject(null, constraintName, (KeyConstraintKind)kind, null);

            for (index = 0; index < columnNames.Count; index++)
            {
                constraint.AddColumn(columnNames[index], index + 1, 0, null);
            }
        }
    }

    private static void ImportForeignKey(DbObject table, string definition)
    {
        List<string> columnNames = new List<string>(), parentColumnNames = new List<string>();
        TableMetadata constraint = null;
        DbObject parentTable = null;
        string constraintName = null;
        string parentTableName = null;
        int count, index;
        {
            SqlConstraintParser.ParseForeignKey(table.Name, definition, ref constraintName, columnNames, ref parentTableName, parentColumnNames);

            // The parent is looked up by name with no schema; if it is not found, no constraint is
            // created and the segment is dropped without error.
            if (table.Database.Objects.TryGetObject(null, parentTableName, out parentTable))
            {
                constraint = table.CreateChildObject(null, constraintName, KeyConstraintKind.ForeignKey, parentTable);

                // Only as many pairs as the shorter list holds are kept, e.g. two local columns
                // and one parent column give a single pair.
                if (columnNames.Count > parentColumnNames.Count)
                {
                    count = parentColumnNames.Count;
                }
                else
                {
                    count = columnNames.Count;
                }

                for (index = 0; index < count; index++)
                {
                    // The i-th local column is paired with the i-th parent column, both at
                    // position i + 1.
                    constraint.AddColumn(columnNames[index], index + 1, index + 1, parentColumnNames[index]);
                }
            }
        }
    }
}
