/*
 * Generates the text of a CREATE TABLE script for one of eight database engines from a sequence of
 * Column descriptions. BuildTableScript switches on the engine type and forwards to a per-engine
 * static builder, each of which builds its script in local StringBuilders, so no state is shared
 * between calls. Each builder rejects a null field sequence and may emit a CREATE SCHEMA step and
 * a DROP TABLE step, depending on the attach, createSchema and dropTableExists flags. It then
 * writes one line per named column, choosing between identity, row-GUID, key and plain forms in
 * that order, and gathers the key column names into a comma-separated PRIMARY KEY list.
 * Engine-specific statements follow the table: message lines, and, depending on the builder, a
 * trigger, a sequence or a default constraint.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Galtario.Data.DbModel;

/// <summary>
/// The database source code to create a table.
/// </summary>
internal class TableScriptBuilder
{
    /// <summary>
    /// Write the lines to create a table in the database server appropriate database source language.
    /// </summary>
    /// <param name="dbEngineType">The currrent DBMS provider engine type.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="fields">The fields.</param>
    /// <returns>The database specific source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    /// <exception cref="System.NotImplementedException">The engine type is not supported.</exception>
    public static string BuildTableScript(DbModelServerType dbEngineType, string dbSchemaName, string tableName, bool attach, bool createSchema, bool dropTableExists, IEnumerable<Column> fields, int primaryKeyStarting)
    {
        // The schema name is passed only to engines whose output qualifies names with it, so SQL
        // Server Compact and SQLite never see dbSchemaName; primaryKeyStarting is passed only to
        // SQL Server Compact, Oracle and DB2, the three builders that seed a counter with it.
        switch (dbEngineType)
        {
            // SQL Server receives no starting value, so its identity columns are always seeded at
            // 1 in the generated text.
            case DbModelServerType.SqlServer: return BuildSqlServerScript(dbSchemaName, tableName, attach, createSchema, dropTableExists, fields);
            case DbModelServerType.SqlServerCe: return BuildSqlServerCeScript(tableName, createSchema, dropTableExists, fields, primaryKeyStarting);
            case DbModelServerType.SQLite: return BuildSqliteScript(tableName, createSchema, dropTableExists, fields);
            case DbModelServerType.PostgreSQL: return BuildPostgreSqlScript(dbSchemaName, tableName, attach, createSchema, dropTableExists, fields);
            case DbModelServerType.Oracle: return BuildOracleScript(dbSchemaName, tableName, attach, createSchema, dropTableExists, fields, primaryKeyStarting);
            case DbModelServerType.DB2: return BuildDb2Script(dbSchemaName, tableName, attach, createSchema, dropTableExists, fields, primaryKeyStarting);
            case DbModelServerType.NuoDB: return BuildNuoDbScript(dbSchemaName, tableName, attach, createSchema, dropTableExists, fields);
            case DbModelServerType.MySQL: return BuildMySqlScript(dbSchemaName, tableName, attach, createSchema, dropTableExists, fields);
            default:
                // Any engine value without a case ends here, including numeric values outside the
                // named members; the message is formatted with the invariant culture so it reads
                // the same on every machine.
                throw new NotImplementedException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Creating {0} tables not supported", dbEngineType.ToString()));
        }
    }

    /// <summary>
    /// Creates source code for Db2
    /// </summary>
    /// <returns>The Db2 source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildDb2Script(string dbSchemaName, string tableName, bool attach, bool createSchema, bool dropTableExists, IEnumerable<Column> fields, int identityStarting)
    {
        // A null sequence is rejected before any text is built, so the caller gets either a
        // complete script or an exception, never a partial string.
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        StringBuilder sb = new StringBuilder();
        StringBuilder pk = new StringBuilder();
        // schema stays null when no schema name is given; string.Format writes a null argument as
        // an empty string, so every {0}"{1}" pattern below then yields just the quoted table name.
        string schema = null, ident = null;
        if (!string.IsNullOrEmpty(dbSchemaName))
        {
            // Example: dbSchemaName app gives the prefix "app". so a table Orders is written
            // "app"."Orders".
            schema = "\"" + dbSchemaName + "\".";
        }
        // The schema is created only when attach is set, dropTableExists is clear and a schema
        // name exists; & on two bools evaluates both sides but gives the same result as &&.
        if (!dropTableExists & attach)
        {
            if (!string.IsNullOrEmpty(dbSchemaName))
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE SCHEMA ""{0}"";", dbSchemaName));
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"echo Schema {0} created", dbSchemaName));
                sb.AppendLine();
            }
        }
        // The DROP TABLE step is emitted only when dropTableExists and createSchema are both
        // false, so with either flag set the script starts at CREATE TABLE, after any schema step.
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE {0}""{1}"";", schema, tableName));
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"echo Table {0}""{1}"" dropped", schema, tableName));
            sb.AppendLine();
        }

        // Each column line below ends with a comma because the key constraint line always follows
        // it inside the parentheses.
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE {0}""{1}"" (", schema, tableName));

        foreach (Column field in fields)
        {
            // Columns with a null or empty name are left out entirely, both from the column lines
            // and from the key list.
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            // The branches are tested in the order identity, row GUID, primary key, other, so a
            // column flagged both identity and key gets the identity line; the key flag is checked
            // again further down, whichever line was written.
            ident = field.DisplayDataType;
            // BY DEFAULT lets DB2 accept explicit values while generating the rest, counting from
            // identityStarting in steps of 1; for example identityStarting 1000 writes START WITH
            // 1000.
            if (field.IsIdentity)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL GENERATED BY DEFAULT AS IDENTITY (START WITH {2}, INCREMENT BY 1),", field.Name, ident, identityStarting));
            else if (field.IsRowGuid)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1},", field.Name, ident));

            // Key names are collected in column order, with the separator added only after the
            // first entry; example: key columns Id then Code produce "Id", "Code".
            if (field.IsPrimaryKey)
            {
                if (pk.Length > 0)
                    pk.Append(", ");
                pk.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"""{0}""", field.Name));
            }
        }

        // The constraint is named PK_ plus the table name without the schema; when no field is a
        // key the list is empty and the line reads PRIMARY KEY ().
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  CONSTRAINT ""PK_{0}"" PRIMARY KEY ({1})", tableName, pk.ToString()));
        sb.AppendLine(");");

        // The closing message is written only when dropTableExists is false, the same guard that
        // controls the schema step.
        if (!dropTableExists)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"echo Table {0}""{1}"" created", schema, tableName));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Creates source code for NuoDB
    /// </summary>
    /// <returns>The NuoDB source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildNuoDbScript(string dbSchemaName, string tableName, bool attach, bool createSchema, bool dropTableExists, IEnumerable<Column> fields)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        StringBuilder sb = new StringBuilder();
        StringBuilder pk = new StringBuilder();
        string schema = null, ident = null;
        if (!string.IsNullOrEmpty(dbSchemaName))
        {
            schema = "\"" + dbSchemaName + "\".";
        }
        // Schema and drop steps follow the same flag rules as the DB2 builder; here the message
        // lines are SQL comments starting with --, so they are not run as statements.
        if (!dropTableExists & attach)
        {
            if (!string.IsNullOrEmpty(dbSchemaName))
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE SCHEMA ""{0}"";", dbSchemaName));
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Schema {0} created;", dbSchemaName));
                sb.AppendLine();
            }
        }
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE {0}""{1}"";", schema, tableName));
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table {0}""{1}"" dropped;", schema, tableName));
            sb.AppendLine();
        }

        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE {0}""{1}"" (", schema, tableName));

        foreach (Column field in fields)
        {
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            ident = field.DisplayDataType;
            // GENERATED ALWAYS is written with no start value, and this builder takes no starting
            // parameter, so numbering is left to the engine.
            if (field.IsIdentity)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL GENERATED ALWAYS AS IDENTITY,", field.Name, ident));
            else if (field.IsRowGuid)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1},", field.Name, ident));

            if (field.IsPrimaryKey)
            {
                if (pk.Length > 0)
                    pk.Append(", ");
                pk.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"""{0}""", field.Name));
            }
        }

        // Unlike the DB2, Oracle, SQL Server and SQL Server Compact builders, this key constraint
        // is written without a name.
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  PRIMARY KEY ({0})", pk.ToString()));
        sb.AppendLine(");");

        if (!dropTableExists)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print {0}""{1}"" created;", schema, tableName));
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates source code for MySQL
    /// </summary>
    /// <returns>The MySQL source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildMySqlScript(string dbSchemaName, string tableName, bool attach, bool createSchema, bool dropTableExists, IEnumerable<Column> fields)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        StringBuilder sb = new StringBuilder();
        StringBuilder pk = new StringBuilder();
        string schema = null, ident = null;
        if (!string.IsNullOrEmpty(dbSchemaName))
        {
            // MySQL identifiers are quoted with backticks rather than double quotes; example:
            // schema shop and table Orders give `shop`.`Orders`.
            schema = "`" + dbSchemaName + "`.";
        }
        if (!dropTableExists & attach)
        {
            if (!string.IsNullOrEmpty(dbSchemaName))
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE SCHEMA `{0}`;", dbSchemaName));
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Schema {0} created;", dbSchemaName));
                sb.AppendLine();
            }
        }
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE {0}`{1}`;", schema, tableName));
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table {0}`{1}` dropped;", schema, tableName));
            sb.AppendLine();
        }

        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE {0}`{1}` (", schema, tableName));

        // trigger holds the text of a BEFORE INSERT trigger for a row-GUID column and stays null
        // when there is none; if several columns are row GUIDs, each overwrites it and only the
        // last one's trigger remains.
        string trigger = null;
        foreach (Column field in fields)
        {
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            ident = field.DisplayDataType;
            // AUTO_INCREMENT is written without a starting value, since this builder takes none.
            if (field.IsIdentity)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    `{0}` {1} NOT NULL AUTO_INCREMENT,", field.Name, ident));
            else if (field.IsRowGuid)
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    `{0}` {1} NOT NULL,", field.Name, ident));
                // The trigger sets the column to uuid() when ASCII() of the inserted value is 0
                // and is named before_insert_ plus the table name; its pieces are joined with
                // Environment.NewLine so its line ends match those written by AppendLine.
                trigger = Environment.NewLine + string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TRIGGER {0}`before_insert_{1}` BEFORE INSERT ON {0}`{1}` FOR EACH ROW IF ASCII(new.`{2}`)=0 THEN SET new.`{2}` = uuid(); END IF;", schema, tableName, field.Name) + Environment.NewLine + Environment.NewLine + string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Trigger {0}`before_insert_{1}` created;", schema, tableName);
            }
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    `{0}` {1} NOT NULL,", field.Name, ident));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    `{0}` {1},", field.Name, ident));

            if (field.IsPrimaryKey)
            {
                if (pk.Length > 0)
                    pk.Append(", ");
                pk.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"`{0}`", field.Name));
            }
        }
        // The key clause closes the column list; the trigger is kept back until after the table
        // statement because it refers to the table.
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  PRIMARY KEY ({0})", pk.ToString()));

        sb.AppendLine(");");
        if (!dropTableExists)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table {0}`{1}` created;", schema, tableName));
            // The trigger is appended only inside the !dropTableExists branch, so with
            // dropTableExists set a row-GUID column gets no trigger in the output.
            if (trigger != null)
                sb.AppendLine(trigger);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates source code for Oracle
    /// </summary>
    /// <returns>The Oracle source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildOracleScript(string dbSchemaName, string tableName, bool attach, bool createSchema, bool dropTableExists, IEnumerable<Column> fields, int identityStarting)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        StringBuilder sb = new StringBuilder();
        // keys collects the quoted primary-key list for the constraint, while pk holds one bare
        // column name used to name and target the sequence and trigger.
        StringBuilder keys = new StringBuilder();
        string pk = string.Empty;
        string schema = null, ident = null;
        // identity and rowguid record whether any such column was seen; together they decide which
        // objects are written after the table.
        bool rowguid = false, identity = false;
        if (!string.IsNullOrEmpty(dbSchemaName))
        {
            schema = "\"" + dbSchemaName + "\".";
        }
        // No schema step is written by this builder; the schema only prefixes object names. The
        // drop follows the same both-flags-false rule as the other builders.
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE {0}""{1}"";", schema, tableName));
            sb.AppendLine();
            // prompt lines print progress text when the script is run in SQL*Plus.
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"prompt Table {0}""{1}"" dropped", schema, tableName));
            sb.AppendLine();
        }

        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE {0}""{1}"" (", schema, tableName));

        foreach (Column field in fields)
        {
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            ident = field.DisplayDataType;
            // Identity columns are written as plain NOT NULL columns; their values come from the
            // sequence and trigger created after the table.
            if (field.IsIdentity)
            {
                identity = true;
                // pk is overwritten by each identity or row-GUID column, so the follow-up objects
                // use the last such column met; example: identity column Id in table Orders names
                // them SQ_Orders_Id and TR_Orders_Id.
                pk = field.Name;
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            }
            else if (field.IsRowGuid)
            {
                rowguid = true;
                pk = field.Name;
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            }
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1},", field.Name, ident));

            if (field.IsPrimaryKey)
            {
                if (keys.Length > 0)
                    keys.Append(", ");
                keys.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"""{0}""", field.Name));
            }
        }
        // The constraint name PK_ plus table name carries no schema, as in the DB2 builder.
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  CONSTRAINT ""PK_{0}"" PRIMARY KEY ({1})", tableName, keys.ToString()));

        sb.AppendLine(");");

        if (!dropTableExists)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"prompt Table {0}""{1}"" created", schema, tableName));
            // The sequence and trigger are written only in this branch, so with dropTableExists
            // set the script contains no value generation for identity or row-GUID columns.
            if (identity)
            {
                // The old sequence is dropped only under a createSchema-false condition matching
                // the table drop, so a rerun rebuilds both objects.
                if (!createSchema)
                {
                    sb.AppendLine();
                    sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP SEQUENCE {0}""SQ_{1}_{2}"";", schema, tableName, pk));
                    sb.AppendLine();
                    sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"prompt Sequence {0}""SQ_{1}_{2}"" dropped", schema, tableName, pk));
                }
                sb.AppendLine();
                // Example: schema app, table Orders, column Id and identityStarting 1 give CREATE
                // SEQUENCE "app"."SQ_Orders_Id" START WITH 1;
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "CREATE SEQUENCE {0}\"SQ_{1}_{2}\" START WITH {3};", schema, tableName, pk, identityStarting));
                sb.AppendLine();
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"prompt Sequence {0}""SQ_{1}_{2}"" created", schema, tableName, pk));
            }
            // One trigger serves both kinds of column: it fires before each inserted row and fills
            // the column only when the inserted value is null, so explicitly supplied values are
            // kept.
            if (identity | rowguid)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE OR REPLACE TRIGGER {0}""TR_{1}_{2}""", schema, tableName, pk));
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"BEFORE INSERT ON {0}""{1}""", schema, tableName));
                sb.AppendLine(@"FOR EACH ROW");
                sb.AppendLine(@"BEGIN");
                sb.AppendLine($@"  IF :new.""{pk}"" IS NULL THEN");
                // When any identity column was seen the trigger draws NEXTVAL from the sequence;
                // otherwise the column is a row GUID and gets SYS_GUID().
                if (identity)
                    sb.AppendLine($@"    SELECT ""SQ_{tableName}_{pk}"".NEXTVAL INTO :new.""{pk}"" FROM dual;");
                else
                    sb.AppendLine($@"    SELECT SYS_GUID() INTO :new.""{pk}"" FROM dual;");
                sb.AppendLine(@"  END IF;");
                sb.AppendLine($@"END;");
                // The lone slash ends the PL/SQL block so SQL*Plus executes the trigger
                // definition.
                sb.AppendLine("/");
                sb.AppendLine();
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"prompt Trigger {0}""TR_{1}_{2}"" created", schema, tableName, pk));
                sb.AppendLine();
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Creates source code for PostgreSQL
    /// </summary>
    /// <returns>The PostgreSQL source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildPostgreSqlScript(string dbSchemaName, string tableName, bool attach, bool createSchema, bool dropTableExists, IEnumerable<Column> fields)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        StringBuilder sb = new StringBuilder();
        StringBuilder pk = new StringBuilder();
        string schema = null;
        string ident = null;
        if (!string.IsNullOrEmpty(dbSchemaName))
        {
            schema = "\"" + dbSchemaName + "\".";
        }
        // The IF NOT EXISTS and IF EXISTS forms used in this builder let a rerun pass over an
        // existing schema or table and a missing table without an error.
        if (!dropTableExists & attach)
        {
            if (!string.IsNullOrEmpty(dbSchemaName))
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE SCHEMA IF NOT EXISTS ""{0}"";", dbSchemaName));
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Schema {0} created;", dbSchemaName));
                sb.AppendLine();
            }
        }
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE IF EXISTS {0}""{1}"";", schema, tableName));
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table {0}""{1}"" dropped;", schema, tableName));
            sb.AppendLine();
        }

        // With IF NOT EXISTS, an existing table of this name is left untouched and its columns are
        // not compared with the list below.
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE IF NOT EXISTS {0}""{1}"" (", schema, tableName));

        foreach (Column field in fields)
        {
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            ident = field.DisplayDataType;
            // Identity and row-GUID columns get the same NOT NULL line as key columns; no default
            // or identity clause is added, so the column text comes entirely from DisplayDataType.
            if (field.IsIdentity)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else if (field.IsRowGuid)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1} NOT NULL,", field.Name, ident));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    ""{0}"" {1},", field.Name, ident));

            if (field.IsPrimaryKey)
            {
                if (pk.Length > 0)
                    pk.Append(", ");
                pk.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"""{0}""", field.Name));
            }
        }
        // As in the NuoDB and MySQL builders, the key constraint is written without a name.
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  PRIMARY KEY ({0})", pk.ToString()));

        sb.AppendLine(");");
        if (!dropTableExists)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table {0}""{1}"" created;", schema, tableName));
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates source code for Microsoft SQL Server Compact
    /// </summary>
    /// <returns>The SQL Server Compact source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildSqlServerCeScript(string tableName, bool createSchema, bool dropTableExists, IEnumerable<Column> fields, int primaryKeyStarting)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        // SQL Server Compact gets no schema prefix; every name is bracket-quoted and the table
        // name stands alone.
        var sb = new StringBuilder();
        var pk = new StringBuilder();
        string ident = null;
        // The drop follows the same both-flags-false rule as the other builders; message lines are
        // -- comments.
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE [{0}];", tableName));
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table [{0}] dropped;", tableName));
            sb.AppendLine();
        }

        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE [{0}](", tableName));

        foreach (Column field in fields)
        {
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            ident = field.DisplayDataType;
            // The identity seed comes from primaryKeyStarting with an increment of 1; example:
            // primaryKeyStarting 100 writes IDENTITY(100,1).
            if (field.IsIdentity)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} IDENTITY({2},1) NOT NULL,", field.Name, ident, primaryKeyStarting));
            else if (field.IsRowGuid)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} ROWGUIDCOL NOT NULL,", field.Name, ident));
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} NOT NULL,", field.Name, ident));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} NULL,", field.Name, ident));

            if (field.IsPrimaryKey)
            {
                if (pk.Length > 0)
                    pk.Append(", ");
                pk.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"[{0}]", field.Name));
            }
        }
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  CONSTRAINT [PK_{0}] PRIMARY KEY ({1})", tableName, pk.ToString()));
        sb.AppendLine(");");
        // Only the created message depends on dropTableExists; this builder adds no statements
        // after the table.
        if (!dropTableExists)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table [{0}] created;", tableName));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates source code for Microsoft SQL Server
    /// </summary>
    /// <returns>The SQL Server source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildSqlServerScript(string dbSchemaName, string tableName, bool attach, bool createSchema, bool dropTableExists, IEnumerable<Column> fields)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        StringBuilder sb = new StringBuilder();
        StringBuilder pk = new StringBuilder();
        string schema = null, ident = null, defaultConstraint = null;
        if (!string.IsNullOrEmpty(dbSchemaName))
        {
            // Brackets quote the schema; example: dbo gives [dbo]. so table Orders reads
            // [dbo].[Orders].
            schema = "[" + dbSchemaName + "].";
        }
        // CREATE SCHEMA is followed by GO because SQL Server requires it to be the only statement
        // in its batch; each print line is closed by GO as well.
        if (!dropTableExists & attach)
        {
            if (!string.IsNullOrEmpty(dbSchemaName))
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE SCHEMA [{0}];", dbSchemaName));
                sb.AppendLine("GO");
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"print N'Schema [{0}] created';", dbSchemaName));
                sb.AppendLine("GO");
            }
        }
        // The drop follows the both-flags-false rule; its GO separates it from the CREATE TABLE
        // batch.
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE {0}[{1}];", schema, tableName));
            sb.AppendLine("GO");
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"print N'Table {0}[{1}] dropped';", schema, tableName));
            sb.AppendLine("GO");
        }

        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE {0}[{1}] (", schema, tableName));

        foreach (Column field in fields)
        {
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            ident = field.DisplayDataType;
            if (field.IsIdentity)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} IDENTITY(1,1) NOT NULL,", field.Name, ident));
            else if (field.IsRowGuid)
            {
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} ROWGUIDCOL NOT NULL,", field.Name, ident));
                // The default constraint is kept aside and appended after the table exists, since
                // ALTER TABLE needs the table. Only the last row-GUID column wins. Brackets are
                // stripped from the column name so the constraint name stays a single bracketed
                // identifier; the table is qualified as in CREATE TABLE, so with no schema it has no
                // schema prefix.
                defaultConstraint = string.Format(System.Globalization.CultureInfo.InvariantCulture, @"ALTER TABLE {3}[{1}] ADD CONSTRAINT [DF_{1}_{0}_{2}] DEFAULT (newid()) FOR [{2}];", dbSchemaName, tableName, field.Name.Replace(@"[", "").Replace("]", ""), schema);
            }
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} NOT NULL,", field.Name, ident));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} NULL,", field.Name, ident));

            if (field.IsPrimaryKey)
            {
                if (pk.Length > 0)
                    pk.Append(", ");
                pk.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"[{0}]", field.Name));
            }
        }
        // TrimStart removes any leading whitespace from the key list before it is placed in the
        // constraint.
        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  CONSTRAINT [PK_{0}] PRIMARY KEY ({1})", tableName, pk.ToString().TrimStart()));
        sb.AppendLine(@");");

        // With dropTableExists set, no GO separators or messages are written, so any default
        // constraint directly follows the CREATE TABLE statement; otherwise each step ends its own
        // batch.
        if (dropTableExists)
        {
            if (defaultConstraint != null)
                sb.AppendLine(defaultConstraint);
        }
        else
        {
            sb.AppendLine("GO");
            if (defaultConstraint != null)
            {
                // Example: schema dbo, table Orders and row-GUID column RowId give ALTER TABLE
                // [dbo].[Orders] ADD CONSTRAINT [DF_Orders_dbo_RowId] DEFAULT (newid()) FOR
                // [RowId]; with no schema name the middle part is empty, giving DF_Orders__RowId.
                sb.AppendLine(defaultConstraint);
                sb.AppendLine("GO");
            }
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"print N'Table {0}[{1}] created';", schema, tableName));
            sb.AppendLine("GO");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates source code for SQLite
    /// </summary>
    /// <returns>The SQLite source code to create a table.</returns>
    /// <exception cref="ArgumentNullException">fields</exception>
    public static string BuildSqliteScript(string tableName, bool createSchema, bool dropTableExists, IEnumerable<Column> fields)
    {
        if (fields == null)
        {
            throw new ArgumentNullException(nameof(fields));
        }
        StringBuilder sb = new StringBuilder();
        StringBuilder pk = new StringBuilder();
        // SQLite gets no schema; names are bracket-quoted, and the drop follows the same
        // both-flags-false rule as the other builders.
        if (!dropTableExists & !createSchema)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"DROP TABLE [{0}];", tableName));
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table [{0}] dropped;", tableName));
            sb.AppendLine();
        }

        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"CREATE TABLE [{0}] (", tableName));

        // A first pass counts the key columns, because the count decides whether the key is
        // written inline or as a table constraint; fields is therefore enumerated twice and must
        // yield the same items both times.
        int keyCount = 0;
        foreach (Column field in fields)
        {
            if (field.IsPrimaryKey)
            {
                keyCount++;
                if (pk.Length > 0)
                    pk.Append(", ");
                pk.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"[{0}]", field.Name));
            }
        }
        // With exactly one key the clause goes inline; its trailing space lets {2}NOT NULL read
        // PRIMARY KEY NOT NULL, and a null value leaves nothing. Example: a single key Id of type
        // INTEGER writes [Id] INTEGER PRIMARY KEY NOT NULL,
        string primaryKey = keyCount == 1 ? "PRIMARY KEY " : null;

        foreach (Column field in fields)
        {
            if (string.IsNullOrEmpty(field.Name))
            {
                continue;
            }
            // This pass reads DataType rather than DisplayDataType and has no row-GUID branch, so
            // a row-GUID column that is not a key is written as a NULL column.
            if (field.IsIdentity)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} {2}NOT NULL,", field.Name, field.DataType, primaryKey));
            else if (field.IsPrimaryKey)
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} {2}NOT NULL,", field.Name, field.DataType, primaryKey));
            else
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"    [{0}] {1} NULL,", field.Name, field.DataType));
        }
        // Two or more keys need a table-level constraint after the last column's comma. Example
        // for the other branch: where NewLine has length 2, a builder ending in "[Name] TEXT
        // NULL," plus CR LF loses the character at Length minus 3, which is that comma.
        if (keyCount > 1)
        {
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"  CONSTRAINT [PK_{0}] PRIMARY KEY ({1})", tableName, pk.ToString()));
        }
        else
        {
            // Drops the comma of the last column line when no table-level constraint follows; the
            // comma comes just before the Environment.NewLine that AppendLine added after it.
            sb.Remove(sb.Length - Environment.NewLine.Length - 1, 1);
        }

        // The closing parenthesis is written after either branch, so the final column or
        // constraint line directly precedes it.
        sb.AppendLine(");");
        // As in the other builders, the created message is added only when dropTableExists is
        // false.
        if (!dropTableExists)
        {
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, @"-- print Table [{0}] created;", tableName));
        }

        return sb.ToString();
    }
}
