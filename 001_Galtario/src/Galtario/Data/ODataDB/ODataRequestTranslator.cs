namespace Galtario.Data.ODataDB {
    internal class ODataRequestTranslator {
    }
}
