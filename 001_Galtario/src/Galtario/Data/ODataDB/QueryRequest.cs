namespace Galtario.Data.ODataDB {
    using System;

    /// <summary>
    /// A read request as ODataRequestTranslator resolves it: the entity set, its type, the
    /// selected columns and the expansions in Children, with the command to
    /// run, the paging of the result, whether it is one entry and the command counting all rows.
    /// </summary>
    internal class QueryRequest : BatchCommand {
        private readonly Uri url;
        private readonly RequestState state;
        private Property navigationSource;
        private bool isCount;
        private bool isRawValue;
        private bool isReference;
        private long top = long.MaxValue;
        private Uri nextLink;
        private bool isSingle;
        private DbCommandInfo countCommand;

        internal QueryRequest(string method, Uri url, string content, RequestState state) {
            this.url = url;
            this.state = state;
        }

        internal Uri Url { get { return url; } }
        internal RequestState State { get { return state; } }
        internal Property NavigationSource { get { return navigationSource; } set { navigationSource = value; } }
        internal bool IsCount { get { return isCount; } set { isCount = value; } }
        internal bool IsRawValue { get { return isRawValue; } set { isRawValue = value; } }
        internal bool IsReference { get { return isReference; } set { isReference = value; } }
        internal long Top { get { return top; } set { top = value; } }
        internal Uri NextLink { get { return nextLink; } set { nextLink = value; } }
        internal bool IsSingle { get { return isSingle; } set { isSingle = value; } }
        internal DbCommandInfo CountCommand { get { return countCommand; } set { countCommand = value; } }
    }
}
