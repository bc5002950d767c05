using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class ParserTests
    {
        [Fact]
        public void CommandTypeReadsQuotedSourceOfSelect()
        {
            string type = null;
            string name = SqlParser.ParseCommandType("SELECT a, b FROM [dbo].[My.Table] WHERE a = 1", ref type);
            Assert.Equal("[dbo].[My.Table]", name);
            Assert.Equal("VIEW", type);
        }

        [Fact]
        public void StatementReadsWhereValues()
        {
            var values = new Dictionary<string, string>();
            SqlParser.ParseStatement("SELECT * FROM t -- all\nWHERE x >= 3.14 AND y = 'it''s' AND z IN (1, 2)", values);
            Assert.Equal(">=3.14", values["x"]);
            Assert.Equal("'it''s'", values["y"]);
            Assert.Equal("(1,2)", values["z"]);
        }
    }
}
