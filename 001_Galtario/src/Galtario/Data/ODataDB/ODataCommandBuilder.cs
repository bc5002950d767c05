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
    /// <summary>
    /// Builds the ODBC commands for one create, update or delete request against the record type
    /// named in the request URL, filling the command slots of a ServiceRequest.
    /// </summary>
    internal class ODataCommandBuilder
    {
        readonly RequestState parent;
        readonly SqlDialect resources;
        readonly string par;

        internal ODataCommandBuilder(RequestState parent)
        {
            this.parent = parent;
            this.resources = parent.Connection.Descriptor;
            this.par = parent.Connection.GetParameterPrefix();
        }

        /// <summary>
        /// Resolves the first path segment to a record type or a bound action or function, and
        /// collects its key values. Named keys are matched by name; positional keys are matched in
        /// order and must equal the key count, or an HttpStatusException is thrown.
        /// </summary>
        static bool TryResolveTarget(Uri url, Uri serviceRootUrl, EntityContainer model, out DataBinding e, out EntityType c, IList<KeyValuePair<NavigationMapping, object>> kv)
        {
            e = null;
            c = null;
            QueryOptions rsr = new QueryOptions(url, serviceRootUrl);
            List<KeyValuePair<string, object>> lkv = new List<KeyValuePair<string, object>>();
            string rte;
            Descriptor op;

            if (rsr.PathSegments.Count == 0) return false;
            if (!ODataRequestTranslator.TryParseFunctionCall(rsr.PathSegments[0], out rte, lkv)) return false;
            if (model.TryGetMember(rte, out op) == false) return false;

            if (op.Kind == SchemaElementKind.Entity)
            {
                c = (EntityType)op;
            }
            else if (op.Kind == SchemaElementKind.Action || op.Kind == SchemaElementKind.Function)
            {
                e = (DataBinding)op;
                c = e.Binding;
            }
            else
            {
                return false;
            }

            // No key arguments resolves successfully with an empty key list, as in a POST to a
            // collection.
            if (lkv.Count == 0) return true;

            // A non-empty first name means the named form. Names that match no child are dropped.
            if (string.IsNullOrEmpty(lkv[0].Key) == false)
            {
                foreach (KeyValuePair<string, object> kvp in lkv)
                {
                    if (c.BaseType.TryGetChild(kvp.Key, out NavigationMapping fld))
                    {
                        kv.Add(new KeyValuePair<NavigationMapping, object>(fld, kvp.Value));
                    }
                }
                return true;
            }

            List<NavigationMapping> fs = ODataRequestTranslator.KeysOf(c.BaseType);

            if (lkv.Count != fs.Count)
            {
                if (fs.Count == 0)
                {
                    throw new HttpStatusException($"{c.BaseType.LocalName} has no keys");
                }
                else if (fs.Count == 1)
                {
                    throw new HttpStatusException($"{c.BaseType.LocalName} has one key while the query has {lkv.Count}");
                }
                else
                {
                    throw new HttpStatusException($"{c.BaseType.LocalName} has {fs.Count} keys while the query has {lkv.Count}");
                }
            }
            int j = 0;
            foreach (NavigationMapping f in fs)
            {
                // Positional form: the nth value goes to the nth key property.
                kv.Add(new KeyValuePair<NavigationMapping, object>(f, lkv[j].Value));
                j++;
            }
            return true;
        }

        static FeedEntry ReadEntry(JsonPayloadReader rr)
        {
            FeedEntry by = null;
            // Keeps the last finished entry. Returns null if the payload holds none.
            while (rr.Advance()) // move to next element
            {
                if (rr.GetState() == ODataReaderState.EntryEnd)
                {
                    by = (FeedEntry)rr.GetResult();
                }
            }

            return by;
        }

        internal ServiceRequest BuildOperationCommands(string operation, Uri url, IODataMessage message, bool isUpdateUpdate, bool isUpdateUpsert)
        {
            ServiceRequest ac = new ServiceRequest() { IncludeEntries = isUpdateUpdate, IncludeMetadata = isUpdateUpsert };
            if (!TryResolveTarget(url, this.parent.ServiceRoot, this.parent.Container, out DataBinding dfv, out EntityType c, ac.ArgumentPairs))
            {
                return null;
            }

            if (c != null)
            {
                ac.Endpoint = c;
                ac.Format = c.BaseType;
            }

            // Without a resolved type or without keys only a POST can go on; the other operations
            // need a record to address.
            if (ac.Format == null || ac.ArgumentPairs.Count == 0)
            {
                if (operation != "POST") return null;
            }

            FeedEntry by = null;
            if (operation != "DELETE")
            {
                var er = new JsonPayloadReader(message);
                by = ReadEntry(er);
                // A body without an entry leaves nothing to write.
                if (by == null) return null;
                by.Type = ac.Endpoint;
            }

            // The type's database object is preferred, then the bound operation's owner.
            DbObject der = ac.Format?.DatabaseObject ?? dfv?.Operation?.DatabaseObject;

            if (operation == "POST")
            {
                if (ac.Endpoint == null)
                {
                    // No record type means a bound action or function, always run as a procedure
                    // call.
                    return BuildProcedureCommand(ac, operation, by, ac.PrimaryCommand, der);
                }
                if (IsExecutable(der.InsertObject))
                {
                    return BuildProcedureCommand(ac, operation, by, ac.PrimaryCommand, der.InsertObject);
                }
            }
            else if (operation == "DELETE")
            {
                if (IsExecutable(der.DeleteObject))
                {
                    return BuildProcedureCommand(ac, operation, by, ac.TertiaryCommand, der.DeleteObject);
                }
            }
            else if (IsExecutable(der.UpdateObject))
            {
                return BuildProcedureCommand(ac, operation, by, ac.SecondaryCommand, der.UpdateObject);
            }

            return BuildSqlCommands(ac, operation, by);
        }

        /// <summary>
        /// Only code blocks and procedures are run directly; a function or any other kind falls
        /// back to generated SQL.
        /// </summary>
        static bool IsExecutable(DbObject op)
        {
            if (op != null)
            {
                switch (op.ObjectTypeKind)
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

        ServiceRequest BuildProcedureCommand(ServiceRequest req, string op, FeedEntry by, DbCommandInfo cmd, DbObject op2)
        {
            object foundParameterValue;

            if (op2.ObjectTypeKind == DbObjectTypeKind.Code)
            {
                cmd.CommandText = op2.remarks;
                cmd.CommandType = CommandType.Text;
            }
            else
            {
                cmd.CommandText = op2.DelimitedName;
                cmd.CommandType = CommandType.StoredProcedure;
            }

            // Parameter names are matched without regard to case.
            Dictionary<string, object> avs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            if (op == "DELETE")
            {
                foreach (KeyValuePair<NavigationMapping, object> kvp in req.ArgumentPairs)
                {
                    // For a delete, the key values are the only inputs, named by the key's
                    // TableName.
                    avs[kvp.Key.TableName] = kvp.Value;
                }
            }
            else
            {
                FunctionDefinition cra = op2.Tag as FunctionDefinition;
                if (cra != null)
                {
                    foreach (ODataProperty hk in by.Properties)
                    {
                        // A property may map to a parameter under another name; if it does not,
                        // its own name is used.
                        ColumnMapping ct = cra.FindParameter(hk.Name);
                        if (ct != null)
                            avs[ct.ColumnName] = hk.Value;
                        else
                            avs[hk.Name] = hk.Value;
                    }
                }
                else
                {
                    foreach (ODataProperty hk in by.Properties)
                    {
                        avs[hk.Name] = hk.Value;
                    }
                }
            }

            for (int i = 0; i < op2.Parameters.Count; i++)
            {
                ProcedureParameter val = op2.Parameters[i];
                foundParameterValue = null;

                // Only procedure parameters with a supplied value are added; the rest are left out
                // of the call.
                if (avs.TryGetValue(val.Name, out foundParameterValue))
                {
                    OdbcParameter pr = new OdbcParameter() { ParameterName = val.Name, DbType = val.DbType };
                    // String values are URL-unescaped before being bound.
                    if (foundParameterValue is string)
                        pr.Value = Uri.UnescapeDataString(Convert.ToString(foundParameterValue));
                    else
                        pr.Value = foundParameterValue;
                    cmd.Parameters.Add(pr);
                }
            }

            // CALL runs only procedures, so a function is run as a row source, its arguments in
            // order.
            if (op2.ObjectTypeKind == DbObjectTypeKind.Function)
            {
                StringBuilder values = new StringBuilder();
                for (int i = 0; i < cmd.Parameters.Count; i++)
                {
                    cmd.Parameters[i].ParameterName = string.Format(CultureInfo.InvariantCulture, resources.ParameterFormat, i);
                    values.Append(i > 0 ? ", " : string.Empty).AppendFormat(CultureInfo.InvariantCulture, par, i);
                }
                cmd.CommandText = "SELECT * FROM " + op2.DelimitedName + "(" + values.ToString() + ")";
                cmd.CommandType = CommandType.Text;
            }

            return req;
        }

        ServiceRequest BuildSqlCommands(ServiceRequest rt, string op, FeedEntry by)
        {
            DerivedEntityType entType = rt.Format;
            DerivedEntityType coj = entType.ParentType;
            DbObject der = entType.DatabaseObject;

            // A derived type backed by a procedure or code block has no table to write to, so SQL
            // statements go against the parent type's database object instead.
            if (coj != null && (der.ObjectTypeKind == DbObjectTypeKind.Procedure || der.ObjectTypeKind == DbObjectTypeKind.Code))
            {
                der = coj.DatabaseObject;
                entType = coj;
                coj = null;
            }

            StringBuilder where = new StringBuilder();
            if (op == "DELETE")
            {
                // A delete needs only the key conditions; no body is read.
                AppendConditions(rt.ArgumentPairs, where, rt.TertiaryCommand.Parameters);
                rt.TertiaryCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.resources.DeleteFormat, der.DelimitedName, where.ToString());
                rt.TertiaryCommand.CommandType = CommandType.Text;
                return rt;
            }

            StringBuilder sb = new StringBuilder();
            StringBuilder sp_p = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            bool isInsert = op == "POST";

            if (isInsert)
            {
                // The insert list is always built. An update also fills the SET list for the
                // secondary command from the same properties, so both commands share one pass.
                AppendEntryValues(by, sb, sp_p, rt.PrimaryCommand.Parameters, null, null);
            }
            else
            {
                AppendEntryValues(by, sb, sp_p, rt.PrimaryCommand.Parameters, sb2, rt.SecondaryCommand.Parameters);
            }

            Column _id = entType.FromEnd?.DatabaseField ?? coj?.FromEnd?.DatabaseField;

            // When the dialect can return the id from the insert, one statement is enough.
            // Otherwise the quinary command fetches the last id after the insert.
            if (_id != null && this.resources.HasInsertReturning)
            {
                rt.HasContent = true;
                rt.PrimaryCommand.CommandType = CommandType.Text;
                rt.PrimaryCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.resources.InsertReturningFormat, der.DelimitedName, sb.ToString(), sp_p.ToString(), _id.Name);
            }
            else
            {
                rt.PrimaryCommand.CommandType = CommandType.Text;
                rt.PrimaryCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.resources.InsertFormat, der.DelimitedName, sb.ToString(), sp_p.ToString());
                if (_id != null)
                {
                    rt.QuinaryCommand.CommandType = CommandType.Text;
                    rt.QuinaryCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.resources.LastIdQuery, der.Schema, der.Name, _id.Name);
                }
            }

            // An insert finds the written row by its generated id or submitted key values. An
            // update finds it by the URL keys.
            BuildSelectCommand(by, rt, isInsert ? null : rt.ArgumentPairs);

            if (!isInsert)
            {
                // Runs after the SET list was filled, so the WHERE parameters continue its
                // numbering. With three assigned columns the SET uses indexes 0 to 2 and the first
                // key condition gets index 3.
                AppendConditions(rt.ArgumentPairs, where, rt.SecondaryCommand.Parameters);
                rt.SecondaryCommand.CommandText = string.Format(CultureInfo.InvariantCulture, this.resources.UpdateFormat, der.DelimitedName, sb2.ToString(), where.ToString());
                rt.SecondaryCommand.CommandType = CommandType.Text;
            }

            return rt;
        }

        void AppendEntryValues(FeedEntry by, StringBuilder sb1, StringBuilder sb2, IList<OdbcParameter> odbcParameters, StringBuilder sbe, IList<OdbcParameter> edbcParameters)
        {
            NavigationMapping f;
            DerivedEntityType ent = by.Type.BaseType;
            DerivedEntityType vt = ent.ParentType;

            foreach (ODataProperty hk in by.Properties)
            {
                // A property not found on the type, or found without a database column, is looked
                // up on the parent type.
                if (!ent.TryGetChild(hk.Name, out f) || f.DatabaseField == null)
                {
                    if (vt == null || !vt.TryGetChild(hk.Name, out f))
                        continue;
                }

                // Computed columns and collections are never written.
                if (f.DatabaseField.IsComputed || f.IsCollection)
                    continue;

                AppendValue(sb1, sb2, odbcParameters, f.DatabaseField.DelimitedName, f.DatabaseField.DbType, hk.Value);
                if (sbe != null)
                {
                    AppendAssignment(sbe, edbcParameters, f.DatabaseField.DelimitedName, f.DatabaseField.DbType, hk.Value);
                }
            }
        }

        void BuildSelectCommand(FeedEntry by, ServiceRequest rt, List<KeyValuePair<NavigationMapping, object>> rr)
        {
            EntityType t = rt.Endpoint;
            DerivedEntityType coj = rt.Format;
            DerivedEntityType coj2 = coj.ParentType;
            DbObject op = coj.DatabaseObject;

            // Same redirect to the parent as for the write statements, so the select reads the
            // table the row was written to.
            if (coj2 != null && (op.ObjectTypeKind == DbObjectTypeKind.Procedure || op.ObjectTypeKind == DbObjectTypeKind.Code))
            {
                coj = coj2;
                coj2 = null;
                op = coj.DatabaseObject;
                if (coj.EntityTypes.Count > 0)
                {
                    t = coj.EntityTypes[0];
                }
            }

            /* BEGIN select part */
            StringBuilder sb1 = new StringBuilder();
            foreach (ModelElement element in coj.Members)
            {
                NavigationMapping f = element as NavigationMapping;
                // Sealed members are not selected. The members added to Changes follow the column
                // order of the select list.
                if (f == null || f.IsSealed)
                    continue;
                if (sb1.Length > 0)
                    sb1.Append(", ");
                sb1.Append(f.DatabaseField.BuildSelectExpression(null));
                rt.Changes.Add(f);
            }
            /* END select part */

            StringBuilder sb2p = new StringBuilder();
            Column _id = coj.FromEnd?.DatabaseField ?? coj2?.FromEnd?.DatabaseField;

            if (rr != null && rr.Count > 0)
            {
                Dictionary<string, object> ukv = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var hk in by.Properties)
                {
                    ukv[hk.Name] = hk.Value;
                }

                foreach (KeyValuePair<NavigationMapping, object> kv in rr)
                {
                    object value;
                    // A key value in the submitted body wins over the one in the URL, so an update
                    // that changes a key still selects the row under its new value.
                    if (!ukv.TryGetValue(kv.Key.Name, out value))
                    {
                        value = kv.Value;
                    }
                    AppendCondition(sb2p, rt.QuaternaryCommand.Parameters, kv.Key.DatabaseField.Name, kv.Key.DatabaseField.DbType, value, this.resources.ParameterFormat, this.par);
                }
            }
            else if (_id != null)
            {
                sb2p.Append(_id.DelimitedName);

                if (_id.DbType != DbType.Guid)
                {
                    // The {0} is left in the text to be filled with the generated id later. Guid
                    // ids are quoted, other ids are not.
                    sb2p.Append(" = {0}");
                }
                else
                {
                    sb2p.Append(" = '{0}'");
                }
                // Same {0} placeholder, used to build the address of the new record.
                rt.FormatTemplate = this.parent.ServiceRoot.ToString() + t.Name + "({0})";
            }
            else
            {
                StringBuilder keyText = new StringBuilder();
                foreach (ODataProperty hk in by.Properties)
                {
                    NavigationMapping f;
                    // Only properties the child lookup marks IsOptional become conditions and
                    // parts of the record address.
                    if (!coj.TryGetChild(hk.Name, out f) || !f.IsOptional)
                        continue;

                    AppendCondition(sb2p, rt.QuaternaryCommand.Parameters, f.DatabaseField.DelimitedName, f.DatabaseField.DbType, hk.Value, this.resources.ParameterFormat, this.par);

                    if (keyText.Length > 0)
                        keyText.Append(",");
                    if (hk.Value is string)
                        keyText.AppendFormat(CultureInfo.InvariantCulture, "{0}='{1}'", f.Name, hk.Value);
                    else
                        keyText.AppendFormat(CultureInfo.InvariantCulture, "{0}={1}", f.Name, hk.Value);
                }

                if (keyText.Length > 0)
                {
                    rt.FormattedText = this.parent.ServiceRoot.ToString() + t.Name + "(" + keyText.ToString() + ")";
                }
            }

            // The select has no ordering, paging or extra clauses.
            rt.QuaternaryCommand.CommandText = this.resources.BuildSelect(sb1.ToString(), op.DelimitedName, sb2p.ToString(), null, null, null);
            rt.QuaternaryCommand.CommandType = CommandType.Text;
        }

        void AppendConditions(IList<KeyValuePair<NavigationMapping, object>> kv, StringBuilder sb1, IList<OdbcParameter> odbcParameters)
        {
            foreach (KeyValuePair<NavigationMapping, object> kvp in kv)
            {
                AppendCondition(sb1, odbcParameters, kvp.Key.DatabaseField.DelimitedName, kvp.Key.DatabaseField.DbType, kvp.Value, this.resources.ParameterFormat, this.par);
            }
        }

        void AppendValue(StringBuilder lsb, StringBuilder sb2, IList<OdbcParameter> pr, string nme, DbType dbt, object val)
        {
            OdbcParameter prm = new OdbcParameter()
            {
                ParameterName = string.Format(CultureInfo.InvariantCulture, this.resources.ParameterFormat, pr.Count),
                DbType = dbt,
                Value = val ?? DBNull.Value
            };

            // Column and value lists get their separators together, so both builders must start
            // empty and be filled only here.
            if (lsb.Length > 0)
            {
                lsb.Append(", ");
                sb2.Append(", ");
            }
            lsb.Append(nme);
            sb2.AppendFormat(CultureInfo.InvariantCulture, this.par, pr.Count);
            pr.Add(prm);
        }

        void AppendAssignment(StringBuilder lsb, IList<OdbcParameter> pr, string nme, DbType dbt, object val)
        {
            OdbcParameter prm = new OdbcParameter()
            {
                ParameterName = string.Format(CultureInfo.InvariantCulture, this.resources.ParameterFormat, pr.Count),
                DbType = dbt,
                Value = val ?? DBNull.Value
            };

            if (lsb.Length > 0)
            {
                lsb.Append(", ");
            }
            lsb.Append(nme);
            lsb.Append(" = ");
            lsb.AppendFormat(CultureInfo.InvariantCulture, this.par, pr.Count);
            pr.Add(prm);
        }

        internal static void AppendCondition(StringBuilder lsb, IList<OdbcParameter> pr, string nme, DbType dbt, object val, string format, string par)
        {
            OdbcParameter prm;
            if (lsb.Length > 0)
            {
                lsb.Append(" AND ");
            }

            lsb.Append(nme);

            // A null value becomes IS NULL and adds no parameter, so the parameter count and later
            // indexes do not advance.
            if (val == null)
            {
                lsb.Append(" IS NULL");
                return;
            }

            lsb.Append(" = ");
            prm = new OdbcParameter
            {
                ParameterName = string.Format(CultureInfo.InvariantCulture, format, pr.Count),
                DbType = dbt,
                Value = val
            };
            lsb.AppendFormat(CultureInfo.InvariantCulture, par, pr.Count);

            pr.Add(prm);
        }
    }
}
