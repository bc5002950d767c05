/*
 * Derives web metadata for one database object and applies it. It adds generated event handlers to
 * the database-wide handler registry and copies handler settings onto the object's columns and
 * parameters. Enrich runs four steps in a fixed order and then sets Enriched, so later calls
 * return at once. Those steps add a Change handler that points at the update object, and
 * ManyToMany handlers for junction tables. They also add ValidationList and ParameterValues lists
 * that follow foreign keys, and set flags from the object's handlers. Handlers are added under the
 * object's schema and name, and the steps read them back by FriendlyName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Galtario.Data.DbModel;

internal sealed class ObjectEnricher
{
	/// <summary>
	/// The private constructor keeps the class from being instantiated, since every member is
	/// static.
	/// </summary>
	private ObjectEnricher()
	{
	}

	/// <summary>
	/// An object that is not found is ignored and nothing is enriched.
	/// </summary>
	internal static void EnrichByName(DatabaseServerInfo db, string schemaName, string objectName)
	{
		DbObject dbObject;

		if (!db.Objects.TryGetObject(schemaName, objectName, out dbObject))
			return;

		Enrich(dbObject);
	}

	/// <summary>
	/// Enriched is set only after all four steps finish, so a repeated call for the same object
	/// adds no duplicate handlers. EnrichWebColumns runs before AddReferenceHandlers, so its
	/// junction check sees only explicit list handlers, not the generated ValidationList ones.
	/// </summary>
	internal static void Enrich(DbObject dbObject)
	{
		if (dbObject == null || dbObject.Enriched)
		{
			return;
		}

		EnrichWebHandlers(dbObject);
		EnrichWebColumns(dbObject);
		AddReferenceHandlers(dbObject);
		EnrichWebChangeObjects(dbObject);

		dbObject.Enriched = true;
	}

	/// <summary>
	/// Adds one Change handler whose target is the object's UpdateObject. It adds nothing when
	/// there is no UpdateObject, or when the object already has a Change or DoNotAddChangeHandler
	/// entry.
	/// </summary>
	private static void EnrichWebHandlers(DbObject dbObject)
	{
		if (dbObject == null || dbObject.UpdateObject == null)
			return;

		var db = dbObject.Database;
		var handlers = db.Handlers.Get(dbObject.FriendlyName);
		if (handlers != null)
		{
			foreach (var handler in handlers)
			{
				// Each of these returns ends the whole method, not just the loop.
				if (handler.EventType == DbEventType.DoNotAddChangeHandler) return;

				if (handler.EventType == DbEventType.Change) return;
			}
		}

		var h = new DbEventHandler() { EventType = DbEventType.Change, HandlerSchema = dbObject.UpdateObject.Schema, HandlerName = dbObject.UpdateObject.Name, HandlerType = dbObject.UpdateObject.ObjectType, Obj = dbObject.UpdateObject };
		db.Handlers.Add(dbObject.Schema, dbObject.Name, h);
	}

	/// <summary>
	/// Detects a junction table. Take a primary key (OrderId, ProductId) where each column is a
	/// single-column foreign key. Both names land in columnNames, so one ManyToMany handler is
	/// added per key column, plus AddStateColumn. With a key (OrderId, LineNo) where LineNo has no
	/// foreign key or list handler, the check below returns and nothing is added.
	/// </summary>
	private static void EnrichWebColumns(DbObject dbObject)
	{
		if (dbObject == null)
			return;

		var isTable = dbObject.ObjectTypeKind == DbObjectTypeKind.Table;

		// For a view, the constraints come from its underlying table, but the handlers are still
		// registered under the view's own schema and name.
		DbObject table = isTable ? dbObject : dbObject.UnderlyingTable;

		if (table == null)
			return;

		var db = dbObject.Database;

		bool hasStateColumn = false;

		var columnNames = new HashSet<string>();//columns that take their values from other data

		var handlers = db.Handlers.Get(dbObject.FriendlyName);

		if (handlers != null)
		{
			foreach (var h in handlers)
			{
				// An existing ManyToMany or DoNotAddManyToMany entry stops this step entirely.
				if (h.EventType == DbEventType.ManyToMany || h.EventType == DbEventType.DoNotAddManyToMany)
					return;

				if (!string.IsNullOrEmpty(h.ColumnName) && (h.EventType == DbEventType.ValidationList || h.EventType == DbEventType.SelectionList))
				{
					columnNames.Add(h.ColumnName);
				}

				if (h.EventType == DbEventType.AddStateColumn)
				{
					hasStateColumn = true;
				}
			}
		}

		TableMetadata pk = null;

		foreach (var constraint in table.Constraints)
		{
			// Only a composite key counts, and the first one found is used.
			if (constraint.Type == KeyConstraintKind.PrimaryKey && constraint.ColumnCount >= 2)
			{
				pk = constraint;
				break;
			}
		}

		if (pk == null)
			return;

		foreach (var constraint in table.Constraints)
		{
			// Multi-column foreign keys are ignored; each one-column key adds its column name.
			if (constraint.Type != KeyConstraintKind.ForeignKey || constraint.ColumnCount != 1)
				continue;

			columnNames.Add(constraint.Columns[0].Name);
		}

		//every primary key column has to reference other data
		foreach (var constCol in pk.Columns)
		{
			if (!columnNames.Contains(constCol.Name))
				return;
		}

		foreach (var constCol in pk.Columns)
		{
			var newHandler = new DbEventHandler() { EventType = DbEventType.ManyToMany, ColumnName = constCol.Name };
			db.Handlers.Add(dbObject.Schema, dbObject.Name, newHandler);
		}

		if (!hasStateColumn)
		{
			var newHandler = new DbEventHandler() { EventType = DbEventType.AddStateColumn };
			db.Handlers.Add(dbObject.Schema, dbObject.Name, newHandler);
		}
	}

	/// <summary>
	/// Generates a ValidationList for each foreign key column that has no list yet, then passes the
	/// lists on to parameter handling. Any explicit list handler, or an object-wide
	/// DoNotAddValidation, skips generation entirely. A column mapped to null by DoNotAddValidation
	/// is skipped too. Suppose an identity key Id has display column Name (delimited names shown
	/// plainly). HandlerCode is then "Id,+Name", or "Id,+Name,CountryId" when GetForeignKeyColumn
	/// finds a filter column.
	/// </summary>
	internal static void AddReferenceHandlers(DbObject dbObject)
	{
		if (dbObject == null)
			return;

		var isTable = dbObject.ObjectTypeKind == DbObjectTypeKind.Table;

		DbObject table = isTable ? dbObject : dbObject.UnderlyingTable;

		if (table == null)
			return;

		IDictionary<string, DbEventHandler> dict = GetValidations(dbObject, out var hasValidation);

		if (hasValidation)
		{
			EnrichWebParameters(dbObject, dict);
			return;
		}

		var constraints = GetForeignKeyConstraints(table);

		if (constraints.Count == 0)
		{
			EnrichWebParameters(dbObject, dict);
			return;
		}

		foreach (var dbCol in dbObject.Columns)
		{
			// A view column is matched through its underlying column, because the constraint map
			// is keyed by table columns.
			var c = isTable ? dbCol : dbCol.UnderlyingColumn;

			if (c == null)
				continue;

			if (!constraints.TryGetValue(c, out var constraint))
				continue;

			if (dict.ContainsKey(c.Name))
				continue;

			var refObj = constraint.ReferentialTable;
			// GetForeignKeyConstraints keeps only keys with one referential column, so index 0 is
			// the only one.
			var refObjPk = constraint.ReferentialColumns[0];

			if (refObjPk == null)
				continue;

			var displayField = GetForeignKeyDisplayColumn(constraint);

			var sb = new System.Text.StringBuilder(refObjPk.DelimitedName);

			if (displayField != null && !object.Equals(refObjPk, displayField))
			{
				sb.Append(",");

				if (refObjPk.IsIdentity)
				{
					sb.Append("+");
				}

				sb.Append(displayField.DelimitedName);

				var fkCol = GetForeignKeyColumn(dbCol, c, refObjPk, displayField, constraints);

				if (fkCol != null)
				{
					sb.Append(",");

					sb.Append(fkCol.DelimitedName);
				}
			}

			var validationHandler = new DbEventHandler()
			{
				ColumnName = c.Name,
				EventType = DbEventType.ValidationList,
				HandlerSchema = refObj.Schema,
				HandlerName = refObj.Name,
				HandlerTypeKind = DbObjectTypeKind.Table,
				HandlerCode = sb.ToString(),
				Obj = refObj
			};

			dbObject.Database.Handlers.Add(dbObject.Schema, dbObject.Name, validationHandler);

			// Recording the new list lets EnrichWebParameters reuse it for parameters that map to
			// this column.
			dict[c.Name] = validationHandler;
		}

		EnrichWebParameters(dbObject, dict);
	}

	/// <summary>
	/// Adds ParameterValues lists for input parameters. The HasHandlers check at the first input
	/// parameter leaves the object unchanged if it already has ParameterValues handlers.
	/// </summary>
	private static void EnrichWebParameters(DbObject dbObject, IDictionary<string, DbEventHandler> validations)
	{
		if (dbObject.Parameters.Count == 0)
		{
			return;
		}

		bool first = true;

		foreach (var p in dbObject.Parameters)
		{
			if (!p.IsInputParameter)
				continue;

			if (first)
			{
				if (HasHandlers(dbObject))
					return;

				first = false;
			}

			// A parameter that already has a value select keeps it. Each new handler is also
			// stored there, so the parameter is not given a second list.
			if (dbObject.Database.ValueSelects.Get(dbObject.Schema, dbObject.Name, p.Name) != null)
				continue;

			var c = p.UnderlyingColumn;

			string columnName = c != null ? c.Name : p.Name;

			DbEventHandler parameterHandler = null;

			// A parameter maps to its underlying column name, or to its own name when it has none,
			// and reuses that column's list. The target "_addnull" is set only for lists reused
			// this way. A column-level DoNotAddValidation, a null entry, leaves it without a list.
			if (validations.TryGetValue(columnName, out var validation))
			{
				if (validation == null)
					continue;

				parameterHandler = new DbEventHandler()
				{
					ColumnName = p.Name,
					EventType = DbEventType.ParameterValues,
					HandlerSchema = validation.HandlerSchema,
					HandlerName = validation.HandlerName,
					HandlerType = validation.HandlerType,
					HandlerCode = validation.HandlerCode,
					TargetSheet = "_addnull",
					Obj = validation.Obj
				};
			}
			else if (c != null)
			{
				// Without a reusable list, the parameter lists the values of its own underlying
				// column's table. A parameter with neither gets no handler.
				parameterHandler = new DbEventHandler()
				{
					ColumnName = p.Name,
					EventType = DbEventType.ParameterValues,
					HandlerSchema = c.DbObject.Schema,
					HandlerName = c.DbObject.Name,
					HandlerTypeKind = DbObjectTypeKind.Table,
					HandlerCode = "+" + c.DelimitedName,
					Obj = c.DbObject
				};
			}

			if (parameterHandler != null)
			{
				dbObject.Database.Handlers.Add(dbObject.Schema, dbObject.Name, parameterHandler);
				dbObject.Database.ValueSelects.Add(dbObject.Schema, dbObject.Name, p.Name, parameterHandler);
			}
		}
	}

	/// <summary>
	/// Chooses a column of the referenced table to show instead of its key. For a two-column table,
	/// this is simply the other column. Otherwise it tries single-column primary or unique keys
	/// (the key itself included), then single-column indexes, and then all columns. The last only
	/// applies when the key's data type contains SERIAL, int or NUMBER in any case, which also
	/// matches bigint.
	/// </summary>
	private static Column GetForeignKeyDisplayColumn(TableMetadata constraint)
	{
		DbObject refObj = constraint.ReferentialTable;
		Column refObjPk = constraint.ReferentialColumns[0];

		if (refObj.Columns.Count == 2)
		{
			//the refObjPk and result will equals at subscript 0 or 1
			return refObj.Columns[refObj.Columns[0] == refObjPk ? 1 : 0];
		}

		List<Column> keyColumns = new List<Column>();
		List<Column> indexColumns = new List<Column>();

		foreach (var refConstraint in refObj.Constraints)
		{
			var type = refConstraint.Type;

			if (type == KeyConstraintKind.PrimaryKey || type == KeyConstraintKind.Unique)
			{
				if (refConstraint.Columns.Count > 1)
				{
					continue;
				}

				keyColumns.Add(refConstraint.Columns[0]);
			}
			else if (type == KeyConstraintKind.Index)
			{
				if (refConstraint.Columns.Count > 1)
				{
					continue;
				}

				if (!object.Equals(refConstraint.Columns[0], refObjPk))
				{
					indexColumns.Add(refConstraint.Columns[0]);
				}
			}
		}

		var result = GetFirstForeignKeyColumn(keyColumns, refObjPk);

		if (result == null)
		{
			result = GetFirstForeignKeyColumn(indexColumns, refObjPk);
		}

		if (result == null && !string.IsNullOrEmpty(refObjPk.DataType))
		{
			if (refObjPk.DataType.IndexOf("SERIAL", StringComparison.OrdinalIgnoreCase) >= 0 ||
				refObjPk.DataType.IndexOf("int", StringComparison.OrdinalIgnoreCase) >= 0 ||
				refObjPk.DataType.IndexOf("NUMBER", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				// Copied because GetFirstForeignKeyColumn sorts its list in place, which would
				// reorder the table's own column list.
				var filteredObj = new List<Column>(refObj.Columns);
				result = GetFirstForeignKeyColumn(filteredObj, refObjPk);
			}
		}

		return result;
	}

	/// <summary>
	/// Column names match without regard to case. A column-level DoNotAddValidation stores null,
	/// while a list handler stores itself, and a later entry for the same column overwrites an
	/// earlier one. Both a list handler and an object-wide DoNotAddValidation set hasValidation.
	/// The continue statements move on to the next handler.
	/// </summary>
	private static IDictionary<string, DbEventHandler> GetValidations(DbObject dbObject, out bool hasValidation)
	{
		hasValidation = false;

		var dict = new Dictionary<string, DbEventHandler>(StringComparer.OrdinalIgnoreCase);

		var handlers = dbObject.Database.Handlers.Get(dbObject.FriendlyName);

		if (handlers == null)
		{
			return dict;
		}

		foreach (var h in handlers)
		{
			switch (h.EventType)
			{
				case DbEventType.DoNotAddValidation:
					if (string.IsNullOrEmpty(h.ColumnName))
					{
						hasValidation = true;
						continue;
					}

					dict[h.ColumnName] = null;
					break;

				case DbEventType.SelectionList:
				case DbEventType.ValidationList:

					if (string.IsNullOrEmpty(h.ColumnName))
						continue;

					dict[h.ColumnName] = h;

					hasValidation = true;
					break;
			}
		}
		return dict;
	}

	/// <summary>
	/// Maps each local column to its single-column constraint that has a referenced table and one
	/// referenced column. If two such constraints share a column, the later one wins.
	/// </summary>
	private static IDictionary<Column, TableMetadata> GetForeignKeyConstraints(DbObject table)
	{
		var constraints = new Dictionary<Column, TableMetadata>();

		foreach (var constraint in table.Constraints)
		{
			if (constraint.ReferentialTable == null)
				continue;

			if (constraint.Columns.Count != 1)
				continue;

			if (constraint.ReferentialColumns.Count == 1)
			{
				//we only support a handler by referential table when there is one column, else we can't know which referential column to use
				constraints[constraint.Columns[0]] = constraint;
			}
		}

		return constraints;
	}

	/// <summary>
	/// Scans the object's columns in order up to the column's OrdinalPosition. It looks for an
	/// earlier foreign key column whose same-named column in the referenced table points at the
	/// same target. Take Orders(CountryId to Countries.Id, CityId to Cities.Id) and Cities(Id,
	/// Name, CountryId to Countries.Id). For CityId, the scan returns Cities.CountryId, which then
	/// filters the city list. A scanned column that is the display column, or is not a foreign key,
	/// ends the search with null.
	/// </summary>
	private static Column GetForeignKeyColumn(Column column, Column underlyingColumn, Column refObjPk, Column displayColumn, IDictionary<Column, TableMetadata> fkColumns)
	{
		DbObject left = column.DbObject;
		DbObject right = underlyingColumn.DbObject;
		DbObject refObj = refObjPk.DbObject;

		IDictionary<Column, TableMetadata> lookup = null;

		bool sameTable = object.Equals(left, right);

		Column refColumn = null;

		for (int ordinalPosition = 0; ordinalPosition <= column.OrdinalPosition - 1; ordinalPosition++)
		{
			// For a view, the table columns are compared, to match the keys of fkColumns.
			Column currColumn = sameTable ? left.Columns[ordinalPosition] : left.Columns[ordinalPosition].UnderlyingColumn;

			if (currColumn == null || object.Equals(currColumn, refObjPk))
				continue;

			if (object.Equals(currColumn, displayColumn))
				return null;

			if (!fkColumns.TryGetValue(currColumn, out var columnKey))
				return null;

			if (!refObj.TryGetColumn(currColumn.Name, out refColumn))
				return refColumn;

			// The referenced table's keys are computed once per call, only when needed.
			if (lookup == null)
			{
				//get the foreign keys of the referenced table
				lookup = GetForeignKeyConstraints(refObj);
			}

			if (lookup.Count == 0)
				return null;

			if (!lookup.TryGetValue(refColumn, out var referencedKey))
				continue;

			if (referencedKey.ColumnCount != 1 || columnKey.ColumnCount != 1)
				continue;

			if (!object.Equals(columnKey.ReferentialTable, referencedKey.ReferentialTable))
				continue;

			//both columns point to the same referenced column, so the current column can filter the list
			if (object.Equals(columnKey.ReferentialColumns[0], referencedKey.ReferentialColumns[0]))
				return refColumn;
		}

		return null;
	}

	/// <summary>
	/// Returns true when any handler under FriendlyName is ParameterValues; the while loop runs at
	/// most once because of the break.
	/// </summary>
	private static bool HasHandlers(DbObject dbObject)
	{
		var handlers = dbObject.Database.Handlers.Get(dbObject.FriendlyName);

		while (handlers != null)
		{
			foreach (var h in handlers)
			{
				if (h.EventType == DbEventType.ParameterValues)
				{
					return true;
				}
			}

			break;
		}

		return false;
	}

	/// <summary>
	/// An empty list gives null, and a single column other than the key is returned directly.
	/// Otherwise the list is sorted in place by TypeRankComparer and its first UserFriendlyRank is
	/// compared. If the top rank is 80 with a key rank of 50, the top column wins. If the key rank
	/// is 240 instead, the key is returned, and with a key rank of 120 the result is null.
	/// </summary>
	private static Column GetFirstForeignKeyColumn(List<Column> columnList, Column refObjPk)
	{
		if (columnList.Count == 0)
		{
			return null;
		}
		else if (columnList.Count == 1 && columnList[0] != refObjPk)
		{
			return columnList[0];
		}

		columnList.Sort(new TypeRankComparer());

		int rank = columnList[0].UserFriendlyRank;

		if (rank >= 100)
		{
			return columnList[0];
		}

		int keyRank = refObjPk.UserFriendlyRank;

		if (rank > keyRank)
		{
			return columnList[0];
		}

		if (keyRank >= 230)
		{
			return refObjPk;
		}

		return null;
	}

	/// <summary>
	/// Applies each handler in dbObject.Handlers to flags on the object, its columns or its
	/// parameters. A handler with no column name sets the object-wide flag where one exists. For
	/// lists, data types and default values it is skipped.
	/// </summary>
	private static void EnrichWebChangeObjects(DbObject dbObject)
	{
		Column c;
		ProcedureParameter p;
		DbType dataType;

		if (dbObject == null)
		{
			return;
		}

		// This reads dbObject.Handlers, while the earlier steps add handlers through dbObject.Database.Handlers.
		IList<DbEventHandler> dataHandlerList = dbObject.Handlers;

		if (dataHandlerList == null || dataHandlerList.Count == 0)
		{
			return;
		}

		foreach (DbEventHandler currHandler in dataHandlerList)
		{
			switch (currHandler.EventType)
			{
				case DbEventType.ValidationList:
				case DbEventType.SelectionList:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
						continue;

					if (dbObject.TryGetColumn(currHandler.ColumnName, out c))
					{
						c.ValidationList = currHandler;
					}
					break;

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
					if (string.IsNullOrEmpty(currHandler.ColumnName))
						continue;

					// The column's data type is recorded even when no column exists. A matching
					// parameter is retyped only when its type is still DbType.Object, so explicit
					// types are kept.
					dataType = DbEventHandler.GetDbType(currHandler.EventType);

					dbObject.DataTypes[currHandler.ColumnName] = dataType;

					if (dbObject.TryGetParameter(currHandler.ColumnName, out p) && p.DbType == DbType.Object)
					{
						p.DbType = dataType;
					}
					break;

				case DbEventType.DoNotSave:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
					{
						dbObject.DoNotSave = true;
						continue;
					}

					if (dbObject.TryGetColumn(currHandler.ColumnName, out c))
					{
						c.DoNotSave = true;
					}
					break;

				case DbEventType.DoNotChange:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
					{
						dbObject.DoNotChange = true;
						continue;
					}

					if (dbObject.TryGetColumn(currHandler.ColumnName, out c))
					{
						c.DoNotChange = true;
					}

					// The name is added to the set even when no such column exists; the same holds
					// for DoNotSort and DoNotTranslate.
					dbObject.DoNotChangeColumns.Add(currHandler.ColumnName);
					break;

				case DbEventType.ProtectRows:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
					{
						// Only the object-wide form is used; ProtectRows with a column name is
						// ignored.
						dbObject.ProtectRows = true;
					}
					break;

				case DbEventType.DefaultValue:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
						continue;

					// The default is applied only to a parameter, and only when HandlerCode is not
					// empty.
					if (!string.IsNullOrEmpty(currHandler.HandlerCode) && dbObject.TryGetParameter(currHandler.ColumnName, out p))
					{
						p.DefaultValue = currHandler.HandlerCode;
					}
					break;

				case DbEventType.DoNotSelect:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
					{
						dbObject.DoNotSelect = true;
						continue;
					}

					if (dbObject.TryGetColumn(currHandler.ColumnName, out c))
					{
						c.DoNotSelect = true;
					}
					break;

				case DbEventType.DoNotSort:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
					{
						dbObject.DoNotSort = true;
						continue;
					}

					dbObject.DoNotSortColumns.Add(currHandler.ColumnName);
					if (dbObject.TryGetColumn(currHandler.ColumnName, out c))
					{
						c.DoNotSort = true;
					}
					break;

				case DbEventType.DoNotTranslate:
					if (string.IsNullOrEmpty(currHandler.ColumnName))
					{
						dbObject.DoNotTranslate = true;
						continue;
					}

					dbObject.DoNotTranslateColumns.Add(currHandler.ColumnName);
					if (dbObject.TryGetColumn(currHandler.ColumnName, out c))
					{
						c.DoNotTranslate = true;
					}
					break;
			}
		}
	}
}
