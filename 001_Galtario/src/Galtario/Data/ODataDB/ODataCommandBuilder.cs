/*
 * Turns an OData write request into ODBC commands stored on a ServiceRequest.
 * BuildOperationCommands resolves the first path segment to an entity set or an action/function
 * import plus its key arguments, and reads the JSON entry from the body. It then takes one of two
 * paths: a procedure or code command when the database object has an executable insert, delete or
 * update object, or generated INSERT/UPDATE/DELETE text plus a SELECT to read the row back. SQL
 * shapes come from the dialect's format strings. Values go in as OdbcParameters whose names and
 * placeholders are both indexed by the target list's current count, so each list must be filled in
 * the same order its placeholders are appended.
 */
using Galtario.Data.DbModel;
using Galtario.Data.ODataLib;
using PluralizeService.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Text;

namespace Galtario.Data.ODataDB
{
    internal class ODataCommandBuilder
    {
        readonly RequestState state;
        /// <summary>
        /// Supplies the format strings for every statement and the parameter-name format.
        /// </summary>
        readonly SqlDialect dialect;
        /// <summary>
        /// Composite format taking the parameter index as {0}; it produces the placeholder text
        /// written into SQL, as opposed to the parameter's name.
        /// </summary>
        readonly string placeholderFormat;

        /// <summary>
        /// Reads the dialect and placeholder format once from the request's connection, so every
        /// command built here shares them.
        /// </summary>
        internal ODataCommandBuilder(RequestState state)
        {
            this.state = state;
            this.dialect = state.Connection.Descriptor;
            this.placeholderFormat = state.Connection.GetParameterPrefix();
        }

        /// <summary>
        /// Fills import/set and appends key pairs to keys. Returns false when there is no path
        /// segment, the first segment does not parse as a call, the name is not a container member,
        /// or the member is neither an entity nor an action/function. Named arguments are matched
        /// to children of the base type by name, and unmatched names are dropped. Positional
        /// arguments must match the key count exactly and are paired by order: Orders(5,7) with
        /// keys OrderId, LineNo gives OrderId=5, LineNo=7.
        /// </summary>
        static bool TryResolveTarget(Uri url, Uri serviceRootUrl, EntityContainer container, out DataBinding import, out EntityType set, IList<KeyValuePair<NavigationMapping, object>> keys)
        {
            import = null;
            set = null;
            QueryOptions options = new QueryOptions(url, serviceRootUrl);
            List<KeyValuePair<string, object>> arguments = new List<KeyValuePair<string, object>>();
            string name;
            Descriptor member;

            if (options.PathSegments.Count == 0) return false;
            if (!ODataRequestTranslator.TryParseFunctionCall(options.PathSegments[0], out name, arguments)) return false;
            if (container.TryGetMember(name, out member) == false) return false;

            if (member.Kind == SchemaElementKind.Entity)
            {
                set = (EntityType)member;
            }
            else if (member.Kind == SchemaElementKind.Action || member.Kind == SchemaElementKind.Function)
            {
                import = (DataBinding)member;
                set = import.Binding;
            }
            else
            {
                return false;
            }

            // A bare name such as Orders, with no parentheses or empty ones, resolves with no
            // keys.
            if (arguments.Count == 0) return true;

            // Only the first argument's key decides whether the whole list is treated as named or
            // positional.
            if (string.IsNullOrEmpty(arguments[0].Key) == false)
            {
                foreach (KeyValuePair<string, object> argument in arguments)
                {
                    if (set.BaseType.TryGetChild(argument.Key, out NavigationMapping property))
                    {
                        keys.Add(new KeyValuePair<NavigationMapping, object>(property, argument.Value));
                    }
                }
                return true;
            }

            List<NavigationMapping> keyProperties = ODataRequestTranslator.KeysOf(set.BaseType);

            // A count mismatch throws instead of returning false, so the caller cannot quietly
            // turn it into a null result.
            if (arguments.Count != keyProperties.Count)
            {
                if (keyProperties.Count == 0)
                {
                    throw new HttpStatusException($"{set.BaseType.LocalName} has no keys");
                }
                else if (keyProperties.Count == 1)
                {
                    throw new HttpStatusException($"{set.BaseType.LocalName} has one key while the query has {arguments.Count}");
                }
                else
                {
                    throw new HttpStatusException($"{set.BaseType.LocalName} has {keyProperties.Count} keys while the query has {arguments.Count}");
                }
            }
            int j = 0;
            foreach (NavigationMapping key in keyProperties)
            {
                keys.Add(new KeyValuePair<NavigationMapping, object>(key, arguments[j].Value));
                j++;
            }
            return true;
        }

        /// <summary>
        /// Reads the payload to its end and returns the result seen at the last EntryEnd state, or
        /// null when the body holds no entry.
        /// </summary>
        static FeedEntry ReadEntry(JsonPayloadReader reader)
        {
            FeedEntry entry = null;
            while (reader.Advance()) // move to next element
            {
                if (reader.GetState() == ODataReaderState.EntryEnd)
                {
                    entry = (FeedEntry)reader.GetResult();
                }
            }

            return entry;
        }

        /// <summary>
        /// Returns null when the target does not resolve, when a non-POST request lacks an entity
        /// type or keys (PATCH on /Orders with no key), or when a non-DELETE body holds no entry.
        /// Otherwise it returns the request with the chosen command or commands filled in.
        /// </summary>
        internal ServiceRequest BuildOperationCommands(string operation, Uri url, IODataMessage message, bool allowUpdate, bool allowInsert)
        {
            ServiceRequest request = new ServiceRequest() { AllowUpdate = allowUpdate, AllowInsert = allowInsert };
            if (!TryResolveTarget(url, this.state.ServiceRoot, this.state.Container, out DataBinding import, out EntityType set, request.ArgumentPairs))
            {
                return null;
            }

            if (set != null)
            {
                request.EntitySet = set;
                request.EntityType = set.BaseType;
            }

            if (request.EntityType == null || request.ArgumentPairs.Count == 0)
            {
                // POST may go without keys or an entity type, for example to create a row or to
                // call an unbound import.
                if (operation != "POST") return null;
            }

            FeedEntry entry = null;
            // DELETE reads no body, so entry stays null on that path.
            if (operation != "DELETE")
            {
                var reader = new JsonPayloadReader(message);
                entry = ReadEntry(reader);
                // A body without an entry leaves nothing to write.
                if (entry == null) return null;
                // AppendEntryValues reads entry.Type.BaseType, so the type must be attached before
                // SQL generation.
                entry.Type = request.EntitySet;
            }

            // The entity type's database object wins; the import's operation object is used only
            // when there is no entity type.
            DbObject dbObject = request.EntityType?.DatabaseObject ?? import?.Operation?.DatabaseObject;

            // Every verb other than POST and DELETE, such as PUT or PATCH, takes the update branch
            // below.
            if (operation == "POST")
            {
                if (request.EntitySet == null)
                {
                    // With no entity set, the POST runs the import's own object directly rather
                    // than a table insert.
                    return BuildProcedureCommand(request, operation, entry, request.InsertCommand, dbObject);
                }
                if (IsExecutable(dbObject.InsertObject))
                {
                    return BuildProcedureCommand(request, operation, entry, request.InsertCommand, dbObject.InsertObject);
                }
            }
            else if (operation == "DELETE")
            {
                if (IsExecutable(dbObject.DeleteObject))
                {
                    return BuildProcedureCommand(request, operation, entry, request.DeleteCommand, dbObject.DeleteObject);
                }
            }
            else if (IsExecutable(dbObject.UpdateObject))
            {
                return BuildProcedureCommand(request, operation, entry, request.UpdateCommand, dbObject.UpdateObject);
            }

            // Reached when no executable insert, delete or update object exists, so plain SQL
            // against the table is generated.
            return BuildSqlCommands(request, operation, entry);
        }

        /// <summary>
        /// Only Code and Procedure objects count; functions, null objects and any other kind return
        /// false.
        /// </summary>
        static bool IsExecutable(DbObject dbObject)
        {
            if (dbObject != null)
            {
                switch (dbObject.ObjectTypeKind)
                {
                    case DbObjectTypeKind.Code:
                        return true;
                    case DbObjectTypeKind.Procedure:
                        return true;
                    case DbObjectTypeKind.Function:
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Code objects run their stored text, and any other object runs by delimited name as a
        /// stored procedure. Arguments are collected by name and then bound in the object's
        /// parameter order. A parameter with no matching argument is left off the command, and an
        /// argument with no matching parameter is ignored.
        /// </summary>
        ServiceRequest BuildProcedureCommand(ServiceRequest request, string operation, FeedEntry entry, DbCommandInfo cmd, DbObject dbObject)
        {
            object foundParameterValue;

            if (dbObject.ObjectTypeKind == DbObjectTypeKind.Code)
            {
                cmd.CommandText = dbObject.code;
                cmd.CommandType = CommandType.Text;
            }
            else
            {
                cmd.CommandText = dbObject.DelimitedName;
                cmd.CommandType = CommandType.StoredProcedure;
            }

            // Case-insensitive, so a property "customerid" binds the parameter "CustomerId". A
            // later argument with the same name overwrites an earlier one.
            Dictionary<string, object> arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (operation == "DELETE")
            {
                foreach (KeyValuePair<NavigationMapping, object> pair in request.ArgumentPairs)
                {
                    // DELETE takes its arguments from the URL keys, named by each mapping's
                    // TableName.
                    arguments[pair.Key.TableName] = pair.Value;
                }
            }
            else
            {
                FunctionDefinition function = dbObject.Tag as FunctionDefinition;
                if (function != null)
                {
                    foreach (ODataProperty property in entry.Properties)
                    {
                        // When the function definition maps a property to a parameter, the mapped
                        // column name is used as the argument name; otherwise the property name is
                        // kept.
                        ColumnMapping mapping = function.FindParameter(property.Name);
                        if (mapping != null)
                            arguments[mapping.ColumnName] = property.Value;
                        else
                            arguments[property.Name] = property.Value;
                    }
                }
                else
                {
                    foreach (ODataProperty property in entry.Properties)
                    {
                        arguments[property.Name] = property.Value;
                    }
                }
            }

            for (int i = 0; i < dbObject.Parameters.Count; i++)
            {
                ProcedureParameter parameter = dbObject.Parameters[i];
                foundParameterValue = null;

                if (arguments.TryGetValue(parameter.Name, out foundParameterValue))
                {
                    OdbcParameter odbcParameter = new OdbcParameter() { ParameterName = parameter.Name, DbType = parameter.DbType };
                    // String values are URL-unescaped before binding, so "a%20b" is sent as "a b".
                    if (foundParameterValue is string)
                        odbcParameter.Value = Uri.UnescapeDataString(Convert.ToString(foundParameterValue));
                    else
                        odbcParameter.Value = foundParameterValue;
                    cmd.Parameters.Add(odbcParameter);
                }
            }

            // CALL runs only procedures, so a function is run as a row source, its arguments in
            // order.
            if (dbObject.ObjectTypeKind == DbObjectTypeKind.Function)
            {
                StringBuilder values = new StringBuilder();
                for (int i = 0; i < cmd.Parameters.Count; i++)
                {
                    // Parameters are renamed by position so names match the positional
                    // placeholders: two parameters get indexes 0 and 1, and the text becomes
                    // SELECT * FROM name(p0, p1), where each placeholder comes from
                    // placeholderFormat.
                    cmd.Parameters[i].ParameterName = string.Format(CultureInfo.InvariantCulture, dialect.ParameterFormat, i);
                    values.Append(i > 0 ? ", " : string.Empty).AppendFormat(CultureInfo.InvariantCulture, placeholderFormat, i);
                }
                cmd.CommandText = "SELECT * FROM " + dbObject.DelimitedName + "(" + values.ToString() + ")";
                cmd.CommandType = CommandType.Text;
            }

            return request;
        }

        /// <summary>
        /// Generates table SQL for the request. DELETE builds only the delete command. POST builds
        /// the insert and a read-back SELECT. Any other verb builds the insert text, the update SET
        /// list, the update's conditions and a SELECT keyed by the URL keys.
        /// </summary>
        ServiceRequest BuildSqlCommands(ServiceRequest request, string operation, FeedEntry entry)
        {
            DerivedEntityType type = request.EntityType;
            DerivedEntityType parentType = type.ParentType;
            DbObject dbObject = type.DatabaseObject;

            // When the derived type is backed by a procedure or code object, the generated text
            // targets the parent type's object instead, and the parent is then treated as the type
            // itself.
            if (parentType != null && (dbObject.ObjectTypeKind == DbObjectTypeKind.Procedure || dbObject.ObjectTypeKind == DbObjectTypeKind.Code))
            {
                dbObject = parentType.DatabaseObject;
                type = parentType;
                parentType = null;
            }

            StringBuilder where = new StringBuilder();
            if (operation == "DELETE")
            {
                // BuildOperationCommands only lets DELETE through with at least one key, so this
                // WHERE text is never empty.
                AppendConditions(request.ArgumentPairs, where, request.DeleteCommand.Parameters);
                request.DeleteCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.dialect.DeleteFormat, dbObject.DelimitedName, where.ToString());
                request.DeleteCommand.CommandType = CommandType.Text;
                return request;
            }

            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            StringBuilder assignments = new StringBuilder();
            bool isInsert = operation == "POST";

            if (isInsert)
            {
                // The insert list is always built. An update also fills the SET list for the
                // update command from the same properties, so both commands share one pass.
                AppendEntryValues(entry, columns, values, request.InsertCommand.Parameters, null, null);
            }
            else
            {
                // The insert and the assignment lists keep separate parameter lists, so each
                // numbers its placeholders from 0.
                AppendEntryValues(entry, columns, values, request.InsertCommand.Parameters, assignments, request.UpdateCommand.Parameters);
            }

            // The id column comes from the type's FromEnd field, falling back to the parent's.
            Column idColumn = type.FromEnd?.DatabaseField ?? parentType?.FromEnd?.DatabaseField;

            // When the dialect can return the id from the insert, one statement is enough.
            // Otherwise the last-id command fetches the last id after the insert.
            if (idColumn != null && this.dialect.HasInsertReturning)
            {
                // Only the single-statement insert that returns the id marks the request as having
                // content.
                request.HasContent = true;
                request.InsertCommand.CommandType = CommandType.Text;
                request.InsertCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.dialect.InsertReturningFormat, dbObject.DelimitedName, columns.ToString(), values.ToString(), idColumn.Name);
            }
            else
            {
                request.InsertCommand.CommandType = CommandType.Text;
                request.InsertCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.dialect.InsertFormat, dbObject.DelimitedName, columns.ToString(), values.ToString());
                if (idColumn != null)
                {
                    request.LastIdCommand.CommandType = CommandType.Text;
                    // The last-id query takes the schema and the plain, undelimited object and
                    // column names.
                    request.LastIdCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.dialect.LastIdQuery, dbObject.Schema, dbObject.Name, idColumn.Name);
                }
            }

            // Inserts pass no keys, so the read-back locates the row by id or by key properties in
            // the body. Updates pass the URL keys.
            BuildSelectCommand(entry, request, isInsert ? null : request.ArgumentPairs);

            if (!isInsert)
            {
                // The WHERE builder is still empty here because DELETE returned earlier. Condition
                // parameters are appended after the SET parameters, so indexes continue: two SET
                // values take 0 and 1, and the key takes 2.
                AppendConditions(request.ArgumentPairs, where, request.UpdateCommand.Parameters);
                request.UpdateCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.dialect.UpdateFormat, dbObject.DelimitedName, assignments.ToString(), where.ToString());
                request.UpdateCommand.CommandType = CommandType.Text;
            }

            return request;
        }

        /// <summary>
        /// Maps each entry property to a database field and appends it to the insert lists, and to
        /// the SET list when assignments is given. A property is looked up on the entry's type
        /// first and falls back to the parent type. Properties unknown to both, computed fields and
        /// collections are skipped.
        /// </summary>
        void AppendEntryValues(FeedEntry entry, StringBuilder columns, StringBuilder values, IList<OdbcParameter> parameters, StringBuilder assignments, IList<OdbcParameter> assignmentParameters)
        {
            NavigationMapping mapping;
            DerivedEntityType type = entry.Type.BaseType;
            DerivedEntityType parentType = type.ParentType;

            foreach (ODataProperty property in entry.Properties)
            {
                if (!type.TryGetChild(property.Name, out mapping) || mapping.DatabaseField == null)
                {
                    if (parentType == null || !parentType.TryGetChild(property.Name, out mapping))
                        continue;
                }

                if (mapping.DatabaseField.IsComputed || mapping.IsCollection)
                    continue;

                AppendValue(columns, values, parameters, mapping.DatabaseField.DelimitedName, mapping.DatabaseField.DbType, property.Value);
                if (assignments != null)
                {
                    AppendAssignment(assignments, assignmentParameters, mapping.DatabaseField.DelimitedName, mapping.DatabaseField.DbType, property.Value);
                }
            }
        }

        /// <summary>
        /// Builds the SELECT that reads a written row back. It lists every non-sealed
        /// NavigationMapping of the type and records each one in request.Changes in the same order
        /// as the columns. The WHERE clause comes from the given keys, from the id column, or from
        /// key properties found in the body, in that order of preference.
        /// </summary>
        void BuildSelectCommand(FeedEntry entry, ServiceRequest request, List<KeyValuePair<NavigationMapping, object>> keys)
        {
            EntityType set = request.EntitySet;
            DerivedEntityType type = request.EntityType;
            DerivedEntityType parentType = type.ParentType;
            DbObject dbObject = type.DatabaseObject;

            // Applies the same parent substitution as BuildSqlCommands and switches to the
            // parent's first entity set so the address uses that set's name.
            if (parentType != null && (dbObject.ObjectTypeKind == DbObjectTypeKind.Procedure || dbObject.ObjectTypeKind == DbObjectTypeKind.Code))
            {
                type = parentType;
                parentType = null;
                dbObject = type.DatabaseObject;
                if (type.EntityTypes.Count > 0)
                {
                    set = type.EntityTypes[0];
                }
            }

            /* BEGIN select part */
            StringBuilder columns = new StringBuilder();
            foreach (ModelElement element in type.Members)
            {
                NavigationMapping mapping = element as NavigationMapping;
                if (mapping == null || mapping.IsSealed)
                    continue;
                if (columns.Length > 0)
                    columns.Append(", ");
                columns.Append(mapping.DatabaseField.BuildSelectExpression(null));
                // Changes is filled in column order so results can be matched to mappings by
                // position.
                request.Changes.Add(mapping);
            }
            /* END select part */

            StringBuilder where = new StringBuilder();
            Column idColumn = type.FromEnd?.DatabaseField ?? parentType?.FromEnd?.DatabaseField;

            if (keys != null && keys.Count > 0)
            {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in entry.Properties)
                {
                    values[property.Name] = property.Value;
                }

                foreach (KeyValuePair<NavigationMapping, object> pair in keys)
                {
                    object value;
                    // A value in the body takes precedence over the URL key value of the same
                    // name, matched case-insensitively.
                    if (!values.TryGetValue(pair.Key.Name, out value))
                    {
                        value = pair.Value;
                    }
                    AppendCondition(where, request.SelectCommand.Parameters, pair.Key.DatabaseField.Name, pair.Key.DatabaseField.DbType, value, this.dialect.ParameterFormat, this.placeholderFormat);
                }
            }
            else if (idColumn != null)
            {
                where.Append(idColumn.DelimitedName);

                // Leaves a literal {0} where the id value goes, the same slot FormatTemplate uses.
                // Guid ids get quotes around it.
                if (idColumn.DbType != DbType.Guid)
                {
                    where.Append(" = {0}");
                }
                else
                {
                    where.Append(" = '{0}'");
                }
                // For example, the root followed by Orders({0}).
                request.FormatTemplate = this.state.ServiceRoot.ToString() + set.Name + "({0})";
            }
            else
            {
                // Builds both the condition and the record address from key properties in the
                // body, e.g. Orders(Id=5,Code='A'), with string values quoted.
                StringBuilder keyText = new StringBuilder();
                foreach (ODataProperty property in entry.Properties)
                {
                    NavigationMapping mapping;
                    // Only properties the child lookup marks IsKey become conditions and
                    // parts of the record address.
                    if (!type.TryGetChild(property.Name, out mapping) || !mapping.IsKey)
                        continue;

                    AppendCondition(where, request.SelectCommand.Parameters, mapping.DatabaseField.DelimitedName, mapping.DatabaseField.DbType, property.Value, this.dialect.ParameterFormat, this.placeholderFormat);

                    if (keyText.Length > 0)
                        keyText.Append(",");
                    if (property.Value is string)
                        keyText.AppendFormat(CultureInfo.InvariantCulture, "{0}='{1}'", mapping.Name, property.Value);
                    else
                        keyText.AppendFormat(CultureInfo.InvariantCulture, "{0}={1}", mapping.Name, property.Value);
                }

                // Set only when at least one key property was found; otherwise the WHERE text
                // stays empty.
                if (keyText.Length > 0)
                {
                    request.FormattedText = this.state.ServiceRoot.ToString() + set.Name + "(" + keyText.ToString() + ")";
                }
            }

            // The three trailing nulls leave the remaining BuildSelect arguments unset.
            request.SelectCommand.CommandText = this.dialect.BuildSelect(columns.ToString(), dbObject.DelimitedName, where.ToString(), null, null, null);
            request.SelectCommand.CommandType = CommandType.Text;
        }

        /// <summary>
        /// Joins one equality per key pair with AND, adding to any text already in where.
        /// </summary>
        void AppendConditions(IList<KeyValuePair<NavigationMapping, object>> keys, StringBuilder where, IList<OdbcParameter> parameters)
        {
            foreach (KeyValuePair<NavigationMapping, object> pair in keys)
            {
                AppendCondition(where, parameters, pair.Key.DatabaseField.DelimitedName, pair.Key.DatabaseField.DbType, pair.Value, this.dialect.ParameterFormat, this.placeholderFormat);
            }
        }

        /// <summary>
        /// The parameter name and the placeholder both use parameters.Count read before the Add, so
        /// the index equals the parameter's position: the third value gets index 2. A null value is
        /// bound as DBNull.
        /// </summary>
        void AppendValue(StringBuilder columns, StringBuilder values, IList<OdbcParameter> parameters, string column, DbType dbType, object value)
        {
            OdbcParameter parameter = new OdbcParameter()
            {
                ParameterName = string.Format(CultureInfo.InvariantCulture, this.dialect.ParameterFormat, parameters.Count),
                DbType = dbType,
                Value = value ?? DBNull.Value
            };

            if (columns.Length > 0)
            {
                columns.Append(", ");
                values.Append(", ");
            }
            columns.Append(column);
            values.AppendFormat(CultureInfo.InvariantCulture, this.placeholderFormat, parameters.Count);
            parameters.Add(parameter);
        }

        /// <summary>
        /// Same indexing as AppendValue, writing "column = placeholder" pairs separated by commas.
        /// </summary>
        void AppendAssignment(StringBuilder assignments, IList<OdbcParameter> parameters, string column, DbType dbType, object value)
        {
            OdbcParameter parameter = new OdbcParameter()
            {
                ParameterName = string.Format(CultureInfo.InvariantCulture, this.dialect.ParameterFormat, parameters.Count),
                DbType = dbType,
                Value = value ?? DBNull.Value
            };

            if (assignments.Length > 0)
            {
                assignments.Append(", ");
            }
            assignments.Append(column);
            assignments.Append(" = ");
            assignments.AppendFormat(CultureInfo.InvariantCulture, this.placeholderFormat, parameters.Count);
            parameters.Add(parameter);
        }

        /// <summary>
        /// Takes explicit format strings so it can be called without an instance.
        /// </summary>
        internal static void AppendCondition(StringBuilder where, IList<OdbcParameter> parameters, string column, DbType dbType, object value, string parameterFormat, string placeholderFormat)
        {
            OdbcParameter parameter;
            if (where.Length > 0)
            {
                where.Append(" AND ");
            }

            where.Append(column);

            // A null value becomes IS NULL with no parameter, so the index does not advance: keys
            // A=null, B=5 give "A IS NULL AND B = " followed by placeholder 0.
            if (value == null)
            {
                where.Append(" IS NULL");
                return;
            }

            where.Append(" = ");
            parameter = new OdbcParameter
            {
                ParameterName = string.Format(CultureInfo.InvariantCulture, parameterFormat, parameters.Count),
                DbType = dbType,
                Value = value
            };
            where.AppendFormat(CultureInfo.InvariantCulture, placeholderFormat, parameters.Count);

            parameters.Add(parameter);
        }
    }
}
