/*
 * Holds one HTTP request or response of an OData exchange, with its method, URL, status, headers
 * and body. It can be built from a live HttpWebResponse, from header and body parts, from an
 * exception, or by parsing raw message text. The body is kept as text until GetStream or
 * GetStreamWriter creates a MemoryStream, and from then on that stream wins for both Content and
 * WriteOperationMessage. WriteOperationMessage writes a request line when Url is set and a status
 * line otherwise, then the headers, a blank line and the body.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Galtario.Data.ODataLib;

internal class ODataResponseMessage : IDisposable, IODataMessage
{
    /// <summary>
    /// Header names match without regard to case, so "Content-Type" and "content-type" share one
    /// entry and the later value wins.
    /// </summary>
    private readonly IDictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    protected MemoryStream bodyStream;
    protected StreamWriter streamWriter;
    private string _method;
    private Uri _requestUriValue;
    private int _statusCode;
    private string _statusDescription;
    private string _contentType;
    private string _contentId;
    /// <summary>
    /// Body text, used only while no body stream exists.
    /// </summary>
    private string _text;

    internal ODataResponseMessage()
    {
    }

    internal ODataResponseMessage(string method, Uri url)
    {
        _method = method;
        _requestUriValue = url;
    }

    /// <summary>
    /// The body stream is read to its end here and left open.
    /// </summary>
    internal ODataResponseMessage(string method, Uri url, NameValueCollection headers, Stream body)
    {
        _method = method;
        _requestUriValue = url;
        SetHeaders(headers, _headers);
        _text = ReadAllText(body);
    }

    internal ODataResponseMessage(string method, Uri url, IDictionary<string, string> headers, string body)
    {
        _method = method;
        _requestUriValue = url;
        foreach (var header in headers)
            _headers[header.Key] = header.Value;
        _text = body;
    }

    internal ODataResponseMessage(HttpWebResponse response)
    {
        _statusCode = (int) response.StatusCode;
        _statusDescription = response.StatusDescription;
        SetHeaders(response.Headers, _headers);
        _text = ReadAllText(response.GetResponseStream());
    }

    internal ODataResponseMessage(HttpStatusCode status, string description, NameValueCollection headers, Stream body)
    {
        _statusCode = (int)status;
        _statusDescription = description;
        SetHeaders(headers, _headers);
        _text = ReadAllText(body);
    }

    internal ODataResponseMessage(string str)
    {
        SetFromString(str);
    }

    internal ODataResponseMessage(string str, string contentId)
    {
        _contentId = contentId;
        SetFromString(str);
    }

    /// <summary>
    /// An AggregateException with exactly one inner exception is unwrapped, so a failed task
    /// carrying one HttpStatusException keeps its status; any other exception becomes 500.
    /// </summary>
    internal ODataResponseMessage(Exception exception)
    {
        if (exception is AggregateException aggregateException && aggregateException.InnerExceptions.Count == 1)
            exception = aggregateException.InnerExceptions[0];
        if (exception is HttpStatusException httpStatusException)
            _statusCode = (int) httpStatusException.StatusCode;
        else
            _statusCode = 500;
        string description = exception.Message;
        SetHeader("Content-type", "text/xml");
        if (_statusCode == (int) HttpStatusCode.Unauthorized)
        {
            // For a 401 the exception message becomes the Basic realm, and the body is fixed text
            // that does not include the message.
            SetHeader("WWW-Authenticate", "Basic realm=\"" + description + "\"");
            _text = "<StatusDescription>Unauthorized</StatusDescription>";
            return;
        }
        // Strips a fixed driver prefix from the message before it is placed in the body.
        description = description.Replace("[Microsoft][ODBC Driver 17 for SQL Server][SQL Server]", "");
        // An empty message leaves _text null, so the response is sent with no body.
        if (!string.IsNullOrEmpty(description))
            _text = "<StatusDescription><![CDATA[" + description + "]]></StatusDescription>";
    }

    public string Method
    {
        get => _method;
        set => _method = value;
    }

    public Uri Url
    {
        get => _requestUriValue;
        set => _requestUriValue = value;
    }

    public int StatusCode
    {
        get => _statusCode;
        set => _statusCode = value;
    }

    public string StatusDescription
    {
        get => _statusDescription;
        set => _statusDescription = value;
    }

    public string ContentId
    {
        get => _contentId;
        set => _contentId = value;
    }

    public string ContentType
    {
        get => _contentType;
        set => _contentType = value;
    }

    public string Content
    {
        get
        {
            // The stream is rewound so the whole body is read, and ReadAllText leaves the stream
            // open so it can be read again.
            if (bodyStream != null)
            {
                bodyStream.Seek(0, SeekOrigin.Begin);
                return ReadAllText(bodyStream);
            }
            return _text;
        }
        // The setter changes _text only, which the getter ignores once a body stream exists.
        set => _text = value;
    }

    public IDictionary<string, string> Headers => _headers;

    /// <summary>
    /// Returns null for a missing header instead of throwing.
    /// </summary>
    public string GetHeader(string headerName)
    {
        if (_headers.TryGetValue(headerName, out var header))
            return header;
        return null;
    }

    public void SetHeader(string headerName, string headerValue)
    {
        _headers[headerName] = headerValue;
    }

    public Stream GetStream()
    {
        if (bodyStream == null)
            bodyStream = new MemoryStream();
        return bodyStream;
    }

    /// <summary>
    /// The writer is created once over GetStream's buffer with a UTF-8 encoding that writes no
    /// byte-order mark.
    /// </summary>
    public StreamWriter GetStreamWriter()
    {
        // Lines of a multipart message end in CRLF on every platform.
        if (streamWriter == null)
            streamWriter = new StreamWriter(GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n" };
        return streamWriter;
    }

    /// <summary>
    /// The NameValueCollection indexer joins repeated values for one key with commas, so each name
    /// ends up with one entry.
    /// </summary>
    private static void SetHeaders(NameValueCollection collection, IDictionary<string, string> headers)
    {
        for (var index = 0; index < collection.Count; index++)
        {
            headers[collection.GetKey(index)] = collection[index];
        }
    }

    protected static string ReadAllText(Stream stream)
    {
        // The reader detects a byte-order mark and leaves the stream open (the last argument), so
        // bodyStream stays usable afterwards.
        using var reader = new StreamReader(stream, null, true, -1, true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Example: "HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n\r\nbody" gives status 404,
    /// description "Not Found", one header and body "body".
    /// </summary>
    private void SetFromString(string str)
    {
        if (string.IsNullOrEmpty(str))
            return;
        int pos = str.IndexOf("\r\n", StringComparison.Ordinal);
        // Text with no CRLF has no start line or headers, so all of it becomes the body.
        if (pos < 0)
        {
            _text = str;
            return;
        }
        var line = str.Substring(0, pos).TrimStart();
        // A status description may hold spaces, so a status line is split into three parts at most.
        var parts = line.Split(' ', line.StartsWith("HTTP/1", StringComparison.Ordinal) ? 3 : int.MaxValue);
        int index = 0;
        // A request line such as "GET /x HTTP/1.1" also has three parts; new Uri needs an absolute
        // URI and throws on a relative one.
        if (parts.Length == 3)
        {
            if (parts[0].StartsWith("HTTP/1", StringComparison.Ordinal))
            {
                if (int.TryParse(parts[1], out int code))
                    _statusCode = code;
                _statusDescription = parts[2];
                index = pos + 2;
            }
            else
            {
                // A three-word first line with an unlisted verb leaves index at 0, so that line is
                // parsed as a header.
                switch (parts[0])
                {
                    case "GET":
                    case "POST":
                    case "PUT":
                    case "PATCH":
                    case "MERGE":
                    case "DELETE":
                    case "HEAD":
                        _method = parts[0];
                        _requestUriValue = new Uri(parts[1]);
                        index = pos + 2;
                        break;
                }
            }
        }
        else if (parts.Length == 2 && parts[0].StartsWith("HTTP/1", StringComparison.Ordinal))
        {
            // A two-part status line such as "HTTP/1.1 200" sets the code and leaves the
            // description unchanged.
            if (int.TryParse(parts[1], out int code))
                _statusCode = code;
            index = pos + 2;
        }

        // The search starts after any start line, so the headers run from there to the first blank
        // line.
        int endHeader = str.IndexOf("\r\n\r\n", index, StringComparison.Ordinal);
        if (endHeader < 0)
        {
            _text = str.Substring(index);
            return;
        }
        // Splitting on both CR and LF yields empty entries between them, which are dropped.
        var headers = str.Substring(index, endHeader - index).Split(new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var header in headers)
        {
            // Splits on the first colon only, so values such as URLs keep theirs; a line with no
            // colon makes parts[1] throw.
            parts = header.Split(':', 2);
            _headers[parts[0]] = parts[1].Trim();
        }

        // The four characters of the blank line are skipped to reach the body.
        _text = str.Substring(endHeader + 4);
    }

    /// <summary>
    /// The writer is flushed around the direct copy into BaseStream because the copy bypasses the
    /// writer's buffer; without the flushes, text and body bytes could come out in the wrong order.
    /// </summary>
    public void WriteOperationMessage(StreamWriter sw)
    {
        sw.Flush();
        if (Url != null)
        {
            sw.Write(Method);
            sw.Write(" ");
            sw.Write(Url.ToString());
            sw.WriteLine(" HTTP/1.1");
        }
        else
        {
            sw.Write("HTTP/1.1 ");
            sw.Write(_statusCode);
            sw.Write(" ");
            sw.WriteLine(StatusDescription);
        }
        foreach (var header in _headers)
        {
            sw.WriteLine(header.Key + ": " + header.Value);
        }
        sw.WriteLine();
        // Headers must reach BaseStream before the raw body bytes copied below.
        sw.Flush();
        if (bodyStream != null)
        {
            // Rewinding makes sure the whole body is copied, even after earlier writes or reads
            // moved the position.
            bodyStream.Seek(0, SeekOrigin.Begin);
            bodyStream.CopyTo(sw.BaseStream);
        }
        else if (!string.IsNullOrEmpty(Content))
            sw.Write(Content);
        sw.Flush();
    }

    /// <summary>
    /// Disposing the writer also closes the MemoryStream under it, so that stream is only dropped.
    /// In both cases a later GetStream call starts a fresh buffer.
    /// </summary>
    public void Dispose()
    {
        if (streamWriter != null)
        {
            streamWriter.Dispose();
            streamWriter = null;
            bodyStream = null;
        }
        else if (bodyStream != null)
        {
            bodyStream.Dispose();
            bodyStream = null;
        }
    }
}
