namespace Galtario.Data.ODataLib
{
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Request or response of an OData operation, used for a whole request as well as for a single
    /// operation inside a batch.
    /// </summary>
    interface IODataMessage
    {
        /// <summary>
        /// Collection of HTTP Headers
        /// </summary>
        IDictionary<string, string> Headers { get; }

        /// <summary>
        /// Sets the value of an HTTP header
        /// </summary>
        void SetHeader(string headerName, string headerValue);
        /// <summary>
        /// Returns the value of an HTTP header
        /// </summary>
        string GetHeader(string headerName);

        /// <summary>
        /// HTTP verb of the request, such as GET or POST.
        /// </summary>
        string Method { get; set; }

        System.Uri Url { get; set; }

        /// <summary>
        /// Getter and setter for Status Code 
        /// </summary>
        int StatusCode { get; set; }
        /// <summary>
        /// Getter and setter for Status Description
        /// </summary>
        string StatusDescription { get; set; }

        /// <summary>
        /// Raw body stream; GetStreamWriter writes text to that same body.
        /// </summary>
        Stream GetStream();

        StreamWriter GetStreamWriter();

        /// <summary>
        /// Content-ID of the operation in a batch, so that later operations can refer to its
        /// result.
        /// </summary>
        string ContentId { get; set; }

        string Content { get; set; }

        /// <summary>
        /// Writes this message to the writer as one operation of a batch response.
        /// </summary>
        void WriteOperationMessage(StreamWriter sw);
    }
}
