/*
 * Unit tests for the SQL text helpers, called directly with no server or database: statement
 * parsing, placeholder collection, NULL comparison rewriting, column list parsing, building SQL
 * from parse results, subquery formatting and table script generation.
 */
using System.Collections.Generic;
using System.Data;
using Galtario.Data.DatabaseConnect;
using Galtario.Data.DbModel;
using Xunit;

namespace Tests
{
    public class ParserTests
    {
        [Fact]
        public void CommandTypeReadsQuotedSourceOfSelect()
        {
            string type = null;
            // The source keeps its brackets, and the dot inside brackets is not read as a
            // separator. A plain SELECT source is reported as VIEW.
            string name = SqlParser.ParseCommandType("SELECT a, b FROM [dbo].[My.Table] WHERE a = 1", ref type);
            Assert.Equal("[dbo].[My.Table]", name);
            Assert.Equal("VIEW", type);
        }

        [Fact]
        public void CommandTypeReadsTableFunctionWithInList()
        {
            string type = null;
            // FROM TABLE(fn(...)) yields the inner name and FUNCTION, and the parentheses of the
            // later IN list do not interfere.
            Assert.Equal("fn", SqlParser.ParseCommandType("SELECT * FROM TABLE(fn(1)) WHERE a IN (1, 2)", ref type));
            Assert.Equal("FUNCTION", type);
        }

        [Fact]
        public void StatementReadsWhereValues()
        {
            var values = new Dictionary<string, string>();
            // The line comment is skipped up to its newline. An operator other than = is kept in
            // front of the value, while = is dropped. The doubled quote survives, and spaces
            // inside the IN list are removed.
            SqlParser.ParseStatement("SELECT * FROM t -- all\nWHERE x >= 3.14 AND y = 'it''s' AND z IN (1, 2)", values);
            Assert.Equal(">=3.14", values["x"]);
            Assert.Equal("'it''s'", values["y"]);
            Assert.Equal("(1,2)", values["z"]);
        }

        [Fact]
        public void BraceMarkersGiveNameAndDefault()
        {
            var names = new List<string>();
            var values = new Dictionary<string, string>();
            // {a=5} gives name a with default 5, and {b} gives a name only.
            SqlParser.CollectParameterNames("x = {a=5} AND y = {b}", TemplateFormatter.PlaceholderPattern, names, values);
            Assert.Equal(new[] { "a", "b" }, names);
            Assert.Equal("5", values["a"]);
            // A name repeated with and without a default is listed once.
            Assert.Single(SqlParser.GetParameterNames("{a=5} {a}", TemplateFormatter.PlaceholderPattern));
        }

        [Fact]
        public void NullComparisonKeepsFunctionStartingWithNull() =>
            Assert.Equal("SELECT * FROM t WHERE a = NULLIF(b, 0)", SqlParser.NormalizeNullComparisons("SELECT * FROM t WHERE a = NULLIF(b, 0)"));

        [Theory]
        [InlineData(";a")]
        [InlineData("a; ;b")]
        [InlineData("[a];;b")]
        public void ColumnListWithEmptyItemIsRejected(string text)
        {
            // Lists with an empty item between semicolons still return true but yield no columns.
            Assert.True(ColumnListParser.ParseColumns(text, out var columns, out var groups, out var orders));
            Assert.Empty(columns);
        }

        [Fact]
        public void ParseResultListsEveryCandidateAndToleratesUnevenScopes()
        {
            var result = new ParseResult { IsParsed = true };
            var scope = new QueryScope();
            scope.Columns.Add(new ColumnRef { Table = "t1", Column = "a" });
            scope.Columns.Add(new ColumnRef { Table = "t2", Column = "a" });
            scope.Projections.Add(new ProjectionItem { RawName = "a" });
            result.Statements.Add(new QueryContext());
            result.Statements[0].Scopes.Add(scope);
            result.ProcessStatements();
            // Column a comes from two tables, so both qualified candidates are listed together.
            Assert.Contains("t1.a, t2.a", result.BuildSql());

            result = new ParseResult { IsParsed = true, ExecCommand = "SELECT a FROM t" };
            // Two statements whose scopes have 1 and 2 projections. BuildSql must cope with the
            // uneven counts and emit no Output columns section.
            for (int count = 1; count <= 2; count++)
            {
                scope = new QueryScope();
                for (int index = 0; index < count; index++)
                    scope.Projections.Add(new ProjectionItem { RawName = "c" + index });
                result.Statements.Add(new QueryContext());
                result.Statements[count - 1].Scopes.Add(scope);
            }
            result.ProcessStatements();
            Assert.DoesNotContain("Output columns", result.BuildSql());
        }

        [Fact]
        public void SubqueryTakesArgumentsInPlace() =>
            Assert.Equal("( SELECT a, RowNum = ROW_NUMBER() OVER(PARTITION BY p ORDER BY o) FROM t ) x",
                SqlDialect.GetInstance(DbServerType.SqlServer).FormatSubquery("a", "p", "ORDER BY o", "t", "x"));

        [Fact]
        public void TableScripts()
        {
            var id = new Column(null) { Name = "id", DataType = "INTEGER", IsPrimaryKey = true };
            var name = new Column(null) { Name = "name", DataType = "TEXT" };
            // The last column line ends without a comma before the closing parenthesis. \r is
            // stripped so the check holds with either line ending.
            Assert.Contains("    [name] TEXT NULL\n);", TableScriptBuilder.BuildTableScript(DbModelServerType.SQLite, null, "t", false, true, true, new[] { id, name }, 1).Replace("\r", ""));

            var guid = new Column(null) { Name = "id", DataType = "uniqueidentifier", IsPrimaryKey = true, DbType = DbType.Guid };
            // For a uniqueidentifier primary key on SQL Server, the key is added through a
            // separate ALTER TABLE ADD CONSTRAINT.
            Assert.Contains("ALTER TABLE [t] ADD CONSTRAINT", TableScriptBuilder.BuildTableScript(DbModelServerType.SqlServer, null, "t", false, true, true, new[] { guid }, 1));
        }
    }
}
