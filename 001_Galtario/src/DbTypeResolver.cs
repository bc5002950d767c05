/*
 * Turns database column type names into System.Data.DbType values, and keeps a per-tenant lookup
 * of DbEventHandler values keyed by entity type and property. DbTypeResolver builds one lowercase
 * name-to-DbType dictionary on its first use and reuses it for later calls. A lookup tries a
 * provider-specific key first, then the plain type name, then gives DbType.Object. DataTypeCache
 * is a separate instance cache: Add stores a handler under a composed key, Get and TryGet read it
 * back with the same key, and Clear empties it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Galtario.Data.DbModel;

internal sealed class DbTypeResolver
{
    /// <summary>
    /// Shared type map; it stays null until the first ResolveDbType call with a non-empty name
    /// fills it from CreateTypeMap, and every later call reuses it.
    /// </summary>
    private static IDictionary<string, DbType> dbtypemap;
    /// <summary>
    /// The private constructor means the class is only ever used through its static members.
    /// </summary>
    private DbTypeResolver()
    {
    }

    /// <summary>
    /// Looks up the type name in two passes, provider-specific then generic, and returns
    /// DbType.Object for empty input or any name the map does not contain.
    /// </summary>
    internal static DbType ResolveDbType(string typeName, DbModelServerType providerType)
    {
        // An empty or null name gives Object straight away and does not build the map.
        if (string.IsNullOrEmpty(typeName))
        {
            return DbType.Object;
        }

        // The map is built lazily here, so the first lookup pays the cost of CreateTypeMap.
        if (dbtypemap == null)
        {
            dbtypemap = CreateTypeMap();
        }

        // Map keys are all lowercase and the dictionary uses the default case-sensitive comparer,
        // so lowering makes "VARCHAR" match "varchar". Only exact spellings match: "varchar(50)"
        // has no entry and resolves to Object.
        var lowertypename = typeName.ToLowerInvariant();
        DbType type;
        // The provider override key is the type name, an underscore, then the lowercased enum
        // name. For example, "TIMESTAMP" with a provider whose name lowercases to "sqlserver"
        // becomes "timestamp_sqlserver", which is Binary. Any other provider falls through to
        // "timestamp", which is DateTime.
        if (dbtypemap.TryGetValue(lowertypename + "_" + providerType.ToString().ToLowerInvariant(), out type))
        {
            return type;
        }
        else
        {
            // Generic fallback, used when there is no provider-specific entry.
            if (!dbtypemap.TryGetValue(lowertypename, out type))
            {
                // Unknown names end up here. A caller cannot tell them apart from names that the
                // map sets to Object on purpose, such as "geometry" or "cursor".
                return DbType.Object;
            }
            else
            {
                return type;
            }
        }
    }

    // explicit map till getting a better source. Feel free to improve this
    internal static IDictionary<string, DbType> CreateTypeMap()
    {
        // Keys must be unique and lowercase. A repeated key makes this collection initializer
        // throw ArgumentException, which would surface on the first ResolveDbType call. Keys with
        // an underscore suffix are only reached through the provider-specific lookup.
        // Parameterized forms such as "time(3)" match only for the precisions listed. Each call
        // builds a new dictionary; ResolveDbType keeps the one it gets.
        var dbtypemap = new Dictionary<string, DbType>()
  {
    {"bit", DbType.Boolean},
    {"bool",DbType.Boolean},
    {"boolean", DbType.Boolean},
    {"boolean_db2", DbType.Byte},
    {"logical", DbType.Boolean},
    {"yesno",DbType.Boolean},

    // Integers
    {"tinyint", DbType.Byte},
    {"smallint", DbType.Int16},
    {"smallserial",DbType.Int16},
    {"year",DbType.Int16},

    {"int",DbType.Int32},
    {"integer",DbType.Int32},
    {"serial",DbType.Int32},

    {"mediumint",DbType.Int64},
    {"bigint",DbType.Int64},
    {"bigserial",DbType.Int64},
    {"counter",DbType.Int64},
    {"identity",DbType.Int64},

    {"binary_double",DbType.Double},
    {"binary_float",DbType.Single},
    {"decfloat",DbType.Decimal},
    {"decimal",DbType.Decimal},
    {"double precision",DbType.Double},
    {"double",DbType.Double},
    {"float",DbType.Double},
    {"number",DbType.Double},
    {"number_oracle",DbType.Decimal},
    {"numeric",DbType.Decimal},
    {"real",DbType.Single},
    {"real_sqlite",DbType.Double},
    {"single",DbType.Single},
    {"currency",DbType.Decimal},
    {"money",DbType.Decimal},
    {"smallmoney",DbType.Decimal},
    {"date",DbType.Date},
    {"smalldate",DbType.Date},
    {"smalldatetime",DbType.DateTime},
    {"datetime",DbType.DateTime},
    {"datetime2",DbType.DateTime2},

    {"datetime2(0)",DbType.DateTime2},
    {"datetime2(1)",DbType.DateTime2},
    {"datetime2(2)",DbType.DateTime2},
    {"datetime2(3)",DbType.DateTime2},
    {"datetime2(4)",DbType.DateTime2},
    {"datetime2(5)",DbType.DateTime2},
    {"datetime2(6)",DbType.DateTime2},
    {"datetime2(7)",DbType.DateTime2},
    {"datetimeoffset",DbType.DateTimeOffset},
    {"datetimeoffset(0)",DbType.DateTimeOffset},
    {"datetimeoffset(1)",DbType.DateTimeOffset},
    {"datetimeoffset(2)",DbType.DateTimeOffset},
    {"datetimeoffset(3)",DbType.DateTimeOffset},
    {"datetimeoffset(4)",DbType.DateTimeOffset},
    {"datetimeoffset(5)",DbType.DateTimeOffset},
    {"datetimeoffset(6)",DbType.DateTimeOffset},
    {"datetimeoffset(7)",DbType.DateTimeOffset},
    {"time",DbType.Time},
    {"time(0)",DbType.Time},
    {"time(1)",DbType.Time},
    {"time(2)",DbType.Time},
    {"time(3)",DbType.Time},
    {"time(4)",DbType.Time},
    {"time(5)",DbType.Time},
    {"time(6)",DbType.Time},
    {"time(7)",DbType.Time},
    {"time with time zone",DbType.DateTimeOffset},
    {"time with time zone(1)",DbType.DateTimeOffset},
    {"time with time zone(2)",DbType.DateTimeOffset},
    {"time with time zone(3)",DbType.DateTimeOffset},
    {"time with time zone(4)",DbType.DateTimeOffset},
    {"time with time zone(5)",DbType.DateTimeOffset},
    {"time with time zone(6)",DbType.DateTimeOffset},
    {"time without time zone",DbType.Time},
    {"time without time zone(1)",DbType.Time},
    {"time without time zone(2)",DbType.Time},
    {"time without time zone(3)",DbType.Time},
    {"time without time zone(4)",DbType.Time},
    {"time without time zone(5)",DbType.Time},
    {"time without time zone(6)",DbType.Time},

    {"timestamp",DbType.DateTime},
    {"timestamp_sqlserver",DbType.Binary},
    {"timestamp_sqlserverce",DbType.Binary},
    {"timestamp(0)",DbType.DateTime },
    {"timestamp(1)",DbType.DateTime },
    {"timestamp(2)",DbType.DateTime },
    {"timestamp(3)",DbType.DateTime },
    {"timestamp(4)",DbType.DateTime2 },
    {"timestamp(5)",DbType.DateTime2 },
    {"timestamp(6)",DbType.DateTime2 },
    {"timestamp(7)",DbType.DateTime2 },
    {"timestamp(8)",DbType.DateTime2 },
    {"timestamp(9)",DbType.DateTime2 },
    {"timestamp(10)",DbType.DateTime2 },
    {"timestamp(11)",DbType.DateTime2 },
    {"timestamp(12)",DbType.DateTime2 },
    {"timestamp with local time zone",DbType.DateTime },
    {"timestamp(0) with local time zone",DbType.DateTime },
    {"timestamp(1) with local time zone",DbType.DateTime },
    {"timestamp(2) with local time zone",DbType.DateTime },
    {"timestamp(3) with local time zone",DbType.DateTime },
    {"timestamp(4) with local time zone",DbType.DateTime2 },
    {"timestamp(5) with local time zone",DbType.DateTime2 },
    {"timestamp(6) with local time zone",DbType.DateTime2 },
    {"timestamp(7) with local time zone",DbType.DateTime2 },
    {"timestamp(8) with local time zone",DbType.DateTime2 },
    {"timestamp(9) with local time zone",DbType.DateTime2 },
    {"timestamp with time zone",DbType.DateTimeOffset },
    {"timestamp with time zone(1)",DbType.DateTimeOffset },
    {"timestamp with time zone(2)",DbType.DateTimeOffset },
    {"timestamp with time zone(3)",DbType.DateTimeOffset },
    {"timestamp with time zone(4)",DbType.DateTimeOffset },
    {"timestamp with time zone(5)",DbType.DateTimeOffset },
    {"timestamp with time zone(6)",DbType.DateTimeOffset },
    {"timestamp(0) with time zone",DbType.DateTimeOffset },
    {"timestamp(1) with time zone",DbType.DateTimeOffset },
    {"timestamp(2) with time zone",DbType.DateTimeOffset },
    {"timestamp(3) with time zone",DbType.DateTimeOffset },
    {"timestamp(4) with time zone",DbType.DateTimeOffset },
    {"timestamp(5) with time zone",DbType.DateTimeOffset },
    {"timestamp(6) with time zone",DbType.DateTimeOffset },
    {"timestamp(7) with time zone",DbType.DateTimeOffset },
    {"timestamp(8) with time zone",DbType.DateTimeOffset },
    {"timestamp(9) with time zone",DbType.DateTimeOffset },
    {"timestamp without time zone",DbType.DateTime },
    {"timestamp without time zone(1)",DbType.DateTime },
    {"timestamp without time zone(2)",DbType.DateTime },
    {"timestamp without time zone(3)",DbType.DateTime },
    {"timestamp without time zone(4)",DbType.DateTime2 },
    {"timestamp without time zone(5)",DbType.DateTime2 },
    {"timestamp without time zone(6)",DbType.DateTime2 },

    {"interval day to second",DbType.Object },

    {"interval year to month",DbType.Object },
    {"interval year(0) to month",DbType.Object },
    {"interval year(1) to month",DbType.Object },
    {"interval year(2) to month",DbType.Object },
    {"interval year(3) to month",DbType.Object },
    {"interval year(4) to month",DbType.Object },
    {"interval year(5) to month",DbType.Object },
    {"interval year(6) to month",DbType.Object },
    {"interval year(7) to month",DbType.Object },
    {"interval year(8) to month",DbType.Object },
    {"interval year(9) to month",DbType.Object },

    {"nchar", DbType.StringFixedLength},
    {"char", DbType.StringFixedLength},
    {"character", DbType.StringFixedLength},
    {"character varying", DbType.String},
    {"nvarchar", DbType.String},
    {"nvarchar(-1)", DbType.String},
    {"nvarchar2", DbType.String},
    {"varchar", DbType.String},
    {"varchar(-1)", DbType.String},
    {"varchar2", DbType.String},

    {"long varchar",DbType.String},
    {"long vargraphic",DbType.String},
    {"nclob",DbType.String},
    {"note",DbType.String},
    {"ntext",DbType.String},
    {"vargraphic",DbType.String},

    {"clob",DbType.String},
    {"dbclob",DbType.String},
    {"graphic",DbType.StringFixedLength},
    {"longtext",DbType.String},
    {"mediumtext",DbType.String},
    {"memo",DbType.String},
    {"string",DbType.String},
    {"sysname",DbType.String},
    {"text",DbType.String},
    {"tinytext",DbType.String},
    {"long",DbType.String},

    {"enum",DbType.String},
    {"interval",DbType.String},
    {"set",DbType.String},
    {"xml",DbType.String},
    {"xml_db2", DbType.Object},
    {"xml_sqlserver",DbType.Xml},

    {"sql_variant", DbType.Object},

    // Backed by a GUID
    {"guid", DbType.Guid},
    {"uniqueidentifier", DbType.Guid},
    {"uuid", DbType.Guid},

    {"hierarchyid", DbType.String},

    {"rowversion",DbType.Binary},
    {"binary varying",DbType.Binary},
    {"binary",DbType.Binary},
    {"blob",DbType.Binary},
    {"bytea",DbType.Binary},
    {"general", DbType.Binary},
    {"image", DbType.Binary},
    {"long raw",DbType.Binary},
    {"longblob", DbType.Binary},
    {"mediumblob", DbType.Binary},
    {"oleobject", DbType.Binary},
    {"raw", DbType.Binary},
    {"raw(16)", DbType.Binary},
    {"tinyblob", DbType.Binary},
    {"varbinary", DbType.Binary},

    // They don't exist on .NET
    {"rowid",DbType.Object},
    {"urowid",DbType.Object},
    {"bfile",DbType.Object},
    {"cursor",DbType.Object},
    {"datalink",DbType.Object},

    // Non SQL Data Types: OGC Simple Features - Spatial Objects
    {"geography",DbType.Object},
    {"geometry",DbType.Object},
    {"geometrycollection",DbType.Object},
    {"linestring",DbType.Object},
    {"multilinestring",DbType.Object},
    {"multipoint",DbType.Object},
    {"multipolygon",DbType.Object},
    {"point",DbType.Object},
    {"polygon",DbType.Object},

    {"table",DbType.Object}
  };
        // The caller gets a mutable Dictionary. ResolveDbType stores it in the static field, so
        // any change made to it would affect all later lookups.
        return dbtypemap;
    }
}

/// <summary>
/// Maps a tenant, an entity type name and a property name to a DbEventHandler. Each instance holds
/// its own table.
/// </summary>
internal class DataTypeCache
{
    /// <summary>
    /// Removes every entry for all tenants at once.
    /// </summary>
    internal void Clear()
    {
        _associationTable.Clear();
    }

    /// <summary>
    /// Adds a handler unless one is already stored for the same key. The first registration wins
    /// and later ones are silently ignored rather than replacing it.
    /// </summary>
    internal void Add(string tenantKey, string entitytypename, string propertyname, DbEventHandler assoc)
    {
        // An entry with an empty entity or property name is never stored, so nothing can be
        // registered under such a key.
        if (string.IsNullOrEmpty(entitytypename) || string.IsNullOrEmpty(propertyname))
        {
            return;
        }

        // The key is the joined tenant and entity name, then "::", then the property name. Because
        // the table ignores case, "Order"/"Id" and "ORDER"/"ID" collide.
        var key = TypeNameHelper.JoinQualifiedName(tenantKey, entitytypename) + "::" + propertyname;
        // Using ContainsKey instead of a plain indexer write keeps the existing handler. A null
        // assoc can still be stored and will then block later Adds for that key.
        if (!_associationTable.ContainsKey(key))
        {
            _associationTable[key] = assoc;
        }
    }

    /// <summary>
    /// Same lookup as TryGet, but returns null when the key is missing. A stored null and a missing
    /// key look the same to the caller.
    /// </summary>
    internal DbEventHandler Get(string tenantKey, string entitytypename, string propertyname)
    {
        DbEventHandler assoc;
        if (TryGet(tenantKey, entitytypename, propertyname, out assoc))
        {
            return assoc;
        }

        return null;
    }

    /// <summary>
    /// Must build the key exactly as Add does, or stored handlers will never be found. An empty
    /// entity or property name cannot match any stored entry, because Add refuses those.
    /// </summary>
    internal bool TryGet(string tenantKey, string entitytypename, string propertyname, out DbEventHandler assoc)
    {
        var key = TypeNameHelper.JoinQualifiedName(tenantKey, entitytypename) + "::" + propertyname;
        return _associationTable.TryGetValue(key, out assoc);
    }

    /// <summary>
    /// OrdinalIgnoreCase makes key comparisons case-insensitive without depending on culture, and
    /// the same rule applies to the tenant, entity and property parts.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, DbEventHandler> _associationTable = new System.Collections.Generic.Dictionary<string, DbEventHandler>(StringComparer.OrdinalIgnoreCase);
}
