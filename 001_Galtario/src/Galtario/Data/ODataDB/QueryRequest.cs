namespace Galtario.Data.ODataDB {
    internal class QueryRequest : BatchCommand {
    }
}
