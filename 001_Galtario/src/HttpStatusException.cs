/*
 * An exception that carries an HTTP status code alongside its message. It derives from
 * InvalidOperationException, so handlers for that type also catch it. The code survives binary
 * serialization: GetObjectData writes it under the "StatusCode" key, and the protected constructor
 * reads it back as an int.
 */
using System.Net;
using System;

[Serializable]
public class HttpStatusException : InvalidOperationException
{
    public HttpStatusException()
    {
        
    }

    public HttpStatusException(string message) : base(message)
    {
        
    }

    public HttpStatusException(string message, Exception ex) : base(message, ex)
    {
        
    }

    /// <summary>
    /// When only a status code is given, its enum name becomes the message, so NotFound gives the
    /// message "NotFound".
    /// </summary>
    public HttpStatusException(HttpStatusCode httpStatusCode) : base(httpStatusCode.ToString())
    {
        StatusCode = httpStatusCode;
    }

    public HttpStatusException(HttpStatusCode httpStatusCode, string message) : base(message)
    {
        StatusCode = httpStatusCode;
    }

    protected HttpStatusException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
        StatusCode = (HttpStatusCode) info.GetInt32("StatusCode");
    }

    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue("StatusCode", StatusCode);
    }

    HttpStatusCode _statusCode;
    public HttpStatusCode StatusCode
    {
        get { return _statusCode; }
        set { _statusCode = value; }
    }
}
