/*
 * Tests the program end to end and in parts. The three catalog facts fetch the service document
 * and $metadata of a database over HTTP from the factory's client, and LoadAsync checks what every
 * server must expose. The other facts build models in memory to test CSDL reading, lookup lists
 * and translation export, SQLite constraint parsing, type maps and failure reporting. The
 * SqlCeEngine class declared in the same test assembly is what DatabaseCreator reaches through
 * EngineFactory, so its failure is the one the last fact expects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Galtario.Data.DbModel;
using Xunit;

// The service document and $metadata of each server's catalog, loaded by the running program.
[Collection("Console")]
public class CatalogTests
{
    /// <summary>
    /// CSDL elements live in this namespace, so every Elements and Descendants lookup must use it
    /// or it finds nothing.
    /// </summary>
    static readonly XNamespace Edm = "http://docs.oasis-open.org/odata/ns/edm";
    readonly ODataServerFactory factory;

    /// <summary>
    /// xUnit supplies the factory as a fixture of the Console collection.
    /// </summary>
    public CatalogTests(ODataServerFactory factory) => this.factory = factory;

    /// <summary>
    /// Checks what every server holds (tables, the view, keys, foreign keys both ways) and returns
    /// the service document and the schema.
    /// </summary>
    async Task<(string Service, XElement Schema)> LoadAsync(string db)
    {
        var client = factory.CreateClient();
        // The check compares raw JSON text, so it depends on "name" coming before "kind" with no
        // whitespace between them.
        var service = await client.GetStringAsync("/v4/" + db + "/");
        foreach (var set in new[] { "customers", "customer_totals", "orders", "order_lines" })
            Assert.Contains("{\"name\":\"" + set + "\",\"kind\":\"EntitySet\"", service);

        // Single fails the test if the metadata holds no schema or more than one.
        var schema = XDocument.Parse(await client.GetStringAsync("/v4/" + db + "/$metadata")).Descendants(Edm + "Schema").Single();
        XElement Type(string name) => schema.Elements(Edm + "EntityType").Single(e => (string)e.Attribute("Name") == name);
        // Key names come back in PropertyRef document order.
        string[] Keys(string name) => Type(name).Descendants(Edm + "PropertyRef").Select(p => (string)p.Attribute("Name")).ToArray();
        // The navigation's Type attribute shows its multiplicity: a bare type for a single entity,
        // Collection(...) for many.
        string Navigation(string name, string property) => (string)Type(name).Elements(Edm + "NavigationProperty").Single(n => (string)n.Attribute("Name") == property).Attribute("Type");

        // Array equality is ordered, so order_id must be declared as the first key part and
        // line_no as the second.
        Assert.Equal(new[] { "order_id", "line_no" }, Keys("order_lines"));
        Assert.Equal(new[] { "customer_id" }, Keys("customers"));
        // customer_totals is the view; its name column must reach the model as a string property.
        Assert.Contains(Type("customer_totals").Elements(Edm + "Property"), p => (string)p.Attribute("Name") == "name" && (string)p.Attribute("Type") == "Edm.String");
        var ns = (string)schema.Attribute("Namespace");
        // The foreign key orders→customers must appear from both ends: a collection on customers,
        // and a single reference on orders.
        Assert.Equal("Collection(" + ns + ".orders)", Navigation("customers", "orders"));
        Assert.Equal(ns + ".customers", Navigation("orders", "customers"));
        Assert.Equal(ns + ".orders", Navigation("order_lines", "orders"));
        return (service, schema);
    }

    static void AssertFunctionImport(string service, XElement schema)
    {
        // The function import must be listed in the service document and declared with an Int32
        // return type, with exactly one import of that name.
        Assert.Contains("{\"name\":\"order_count\",\"kind\":\"FunctionImport\"", service);
        var function = schema.Elements(Edm + "Function").Single(f => (string)f.Attribute("Name") == "order_count");
        Assert.Equal("Edm.Int32", (string)function.Element(Edm + "ReturnType").Attribute("Type"));
        Assert.Single(schema.Descendants(Edm + "FunctionImport"), f => (string)f.Attribute("Name") == "order_count");
    }

    [Fact]
    public async Task MariaDbCatalog()
    {
        var (service, schema) = await LoadAsync("mariadb");
        AssertFunctionImport(service, schema);
        // Only MariaDB is also checked for the customer_orders action import; SQLite gets just the
        // shared checks.
        Assert.Single(schema.Descendants(Edm + "ActionImport"), a => (string)a.Attribute("Name") == "customer_orders");
    }

    [Fact]
    public async Task PostgreSqlCatalog()
    {
        var (service, schema) = await LoadAsync("postgres");
        AssertFunctionImport(service, schema);
    }

    [Fact]
    public async Task SQLiteCatalog()
    {
        await LoadAsync("sqlite");
    }

    /// <summary>
    /// A model read back from CSDL: a base type declared after its derived type, a comment among
    /// enum members, and translations applied to an entity set bound to no database object.
    /// </summary>
    [Fact]
    public void ModelReadFromCsdl()
    {
        // Customer names NS.Party as its base type before Party is declared, so the reader must
        // resolve that forward reference.
        var model = MetadataReader.LoadMetadata(@"<edmx:Edmx Version=""4.0"" xmlns:edmx=""http://docs.oasis-open.org/odata/ns/edmx""><edmx:DataServices>
  <Schema Namespace=""NS"" xmlns=""http://docs.oasis-open.org/odata/ns/edm"">
    <EnumType Name=""Color""><!-- the primary colours --><Member Name=""Red"" Value=""1""/><Member Name=""Blue"" Value=""2""/></EnumType>
    <EntityType Name=""Customer"" BaseType=""NS.Party""/>
    <EntityType Name=""Party""><Key><PropertyRef Name=""id""/></Key><Property Name=""id"" Type=""Edm.Int32"" Nullable=""false""/></EntityType>
    <EntityContainer Name=""Container""><EntitySet Name=""Customers"" EntityType=""NS.Customer""/></EntityContainer>
  </Schema></edmx:DataServices></edmx:Edmx>");

        model.TryGetEntityType("NS.Customer", out var customer);
        model.TryGetEntityType("NS.Party", out var party);
        // Assert.Same requires the resolved parent to be the very instance registered as NS.Party.
        Assert.Same(party, customer.ParentType);
        model.TryGetItem("NS.Color", out var color);
        // The XML comment inside the enum must be skipped, leaving Red then Blue in order.
        Assert.Equal(new[] { "Red", "Blue" }, ((EnumType)color).Members.Select(m => m.Name));

        // Translations hang off the database model, so one is attached before an entry can be
        // added.
        model.DatabaseModel = new DatabaseServerInfo("SQLite");
        model.DatabaseModel.Translations.AddEntry("NS", "Customer", null, "de", "Kunde", null, null);
        model.ApplyTranslations("de");
        // The entry is keyed to the entity type NS.Customer, yet it must show on the container's
        // only member, the Customers set.
        Assert.Equal("Kunde", model.CurrentItem.Members.Single().DisplayName);
    }

    /// <summary>
    /// The lookup lists added to a catalog and the translations exported with it.
    /// </summary>
    [Fact]
    public void CatalogEnrichedAndExported()
    {
        var db = new DatabaseServerInfo("SQLite");
        DbObject Table(string name, params string[] columns)
        {
            // Columns named "name" become varchar and all others int; each ordinal comes from
            // NextColumnPosition.
            var table = new DbObject(db, null, name) { ObjectType = "TABLE" };
            foreach (var column in columns)
                table.AddColumn(new Column(table) { Name = column, DataType = column == "name" ? "varchar" : "int", OrdinalPosition = table.NextColumnPosition });
            db.Objects.Add(table);
            return table;
        }
        // Each key is named fk_<table>_<column> and maps that column, at position 1, to the
        // target's id column.
        void ForeignKey(DbObject table, string column, DbObject target) =>
            table.CreateChildObject(null, "fk_" + table.Name + "_" + column, KeyConstraintKind.ForeignKey, target).AddColumn(column, 1, 0, "id");

        // The city's region_id points to another table than the address's, so it cannot filter the
        // list of cities.
        var region = Table("region", "id", "name");
        var city = Table("city", "id", "region_id", "name");
        ForeignKey(city, "region_id", Table("district", "id", "name"));
        var address = Table("address", "region_id", "note", "city_id");
        ForeignKey(address, "region_id", region);
        ForeignKey(address, "city_id", city);
        ObjectEnricher.AddReferenceHandlers(address);
        // Because the two region_id keys point to different tables, the city list for address gets
        // only the display columns id and name and no region filter.
        Assert.Equal("[id],[name]", db.Handlers.Get("address").Single(h => h.ColumnName == "city_id").HandlerCode);

        // A column that is not to get a list gives a parameter of that name none either.
        var view = new DbObject(db, null, "regions") { ObjectType = "VIEW", UnderlyingTable = region };
        view.AddParameter(new ProcedureParameter(view) { Name = "name", OrdinalPosition = 1 });
        db.Objects.Add(view);
        db.Handlers.Add(null, "regions", new DbEventHandler { EventType = DbEventType.DoNotAddValidation, ColumnName = "name" });
        ObjectEnricher.AddReferenceHandlers(view);
        // The DoNotAddValidation entry on the view's name column must also keep the same-named
        // parameter from getting a value list.
        Assert.Null(db.ValueSelects.Get(null, "regions", "name"));

        // A code-only handler's translation goes out with the object that uses it.
        db.Handlers.Add(null, "region", new DbEventHandler { EventType = DbEventType.Change, HandlerSchema = "code", HandlerName = "check_region", HandlerType = "CODE" });
        db.Translations.AddEntry("code", "check_region", null, "de", "Region prüfen", null, null);
        // Only region is exported, so the handler's translation must be the single Translations
        // row.
        var dataSet = DataSetBuilder.BuildDataSet(db, new HashSet<string> { "region" });
        Assert.Equal("Region prüfen", dataSet.Tables["Translations"].Rows.Cast<DataRow>().Single()["TranslatedName"]);
    }

    /// <summary>
    /// SQLite table definitions and the column type names of other servers.
    /// </summary>
    [Fact]
    public void ConstraintsAndTypeNames()
    {
        var type = SqlConstraintParser.ConstraintType.Unknown;
        string name = null;
        var columns = new List<string>();
        // The type passed in as Unknown is set by the parser; here it becomes Unique with the one
        // column a.
        SqlConstraintParser.ParseConstraintColumns("t", "UNIQUE (a)", ref type, ref name, columns);
        Assert.Equal(SqlConstraintParser.ConstraintType.Unique, type);
        Assert.Equal(new[] { "a" }, columns);

        string table = null;
        columns.Clear();
        var referenced = new List<string>();
        // Quoted names lose their quotes but keep inner spaces, in both the local and the
        // referenced column lists.
        SqlConstraintParser.ParseForeignKey("t", "FOREIGN KEY (a, \"b c\") REFERENCES p (x, \"y z\")", ref name, columns, ref table, referenced);
        Assert.Equal(new[] { "a", "b c" }, columns);
        Assert.Equal(new[] { "x", "y z" }, referenced);

        // BINARY_FLOAT must map to Single both through the Oracle map and through the resolver
        // given the server type.
        Assert.Equal(DbType.Single, new OracleTypeMap().GetDbType("BINARY_FLOAT"));
        Assert.Equal(DbType.Single, DbTypeResolver.ResolveDbType("BINARY_FLOAT", DbModelServerType.Oracle));
        // MySQL tinyint maps to the signed SByte.
        Assert.Equal(DbType.SByte, new MySqlTypeMap().GetDbType("tinyint"));
    }

    /// <summary>
    /// Provider messages and engine failures are reported, not thrown.
    /// </summary>
    [Fact]
    public void ProviderFailuresReported()
    {
        // Args wrapped around a plain EventArgs carry no message, and reading it gives null.
        Assert.Null(new DbMessageEventArgs(EventArgs.Empty).Message);

        // The invariant name resolves to EngineFactory, whose assembly holds SqlCeEngine; its
        // thrown message must come back as the error, with a false result instead of an exception.
        DbProviderFactories.RegisterFactory("Tests.Engine", new EngineFactory());
        Assert.False(DatabaseCreator.TryCreateDatabase("Tests.Engine", "Data Source=/tmp/exists.sdf", out var error));
        Assert.Equal("The database file already exists.", error);
    }

    /// <summary>
    /// The factory adds no members; only the assembly it lives in is used.
    /// </summary>
    class EngineFactory : DbProviderFactory
    {
    }
}

namespace System.Data.SqlServerCe
{
    /// <summary>The engine DatabaseCreator finds in its provider's assembly, for a file that exists.</summary>
    public class SqlCeEngine : IDisposable
    {
        /// <summary>
        /// The connection string is ignored, so no file is touched.
        /// </summary>
        public SqlCeEngine(string connectionString)
        {
        }

        /// <summary>
        /// Every call fails with the message the last fact checks for.
        /// </summary>
        public void CreateDatabase() => throw new IOException("The database file already exists.");

        public void Dispose()
        {
        }
    }
}
