/*
 * Builds an OData JSON response as text in a StringBuilder, then writes it to the message stream.
 * Callers open scopes with WriteFeedStart, WriteEntry and WriteLinkStart, and close each one with
 * CloseScope in reverse order. The scope stack decides what CloseScope appends, and whether a feed
 * is a top-level object or the bare array of an expanded link. FlushToMessage sets the JSON
 * content type, writes the buffered text and empties the buffer. WritePlainText skips the buffer
 * and writes text straight to the stream.
 */
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Galtario.Data.ODataLib;

class ODataJsonWriter
{
    internal ODataJsonWriter(IODataMessage message)
    {
        Message = message;
    }

    internal void FlushToMessage()
    {
        Message.SetHeader("Content-Type", "application/json;charset=utf-8");
        // Passing false to UTF8Encoding writes no byte-order mark, -1 picks the default buffer
        // size, and true leaves the message stream open after the writer is disposed.
        using (var writer = new StreamWriter(Message.GetStream(), new UTF8Encoding(false), -1, true))
        {
            writer.Write(buffer.ToString());
            writer.Flush();
        }
        // Only the text is cleared here, so the scope stack stays as it was after a flush.
        buffer.Clear();
    }

    /// <summary>
    /// Pops the innermost scope, so it needs at least one open scope. Closing with an empty stack
    /// throws.
    /// </summary>
    internal void CloseScope()
    {
        var top = scopes[scopes.Count - 1];
        scopes.RemoveAt(scopes.Count - 1);

        if (top is FeedEntry)
        {
            // An entry has only its own brace to close. A link writes nothing on close, because
            // its value is the entry or array nested inside it.
            buffer.Append("}");
            return;
        }
        else if (top is NamedUri)
        {
            return;
        }

        var feed = top as FeedPage;
        if (feed != null)
        {
            buffer.AppendLine();
            buffer.Append("]");
            // An expanded feed is the array value of its link and has no object of its own.
            if (scopes.Count > 0 && scopes[scopes.Count - 1] is NamedUri)
            {
                return;
            }
            // For a top-level feed, the next-page link comes after the closed array and inside the
            // feed object, as in "],"@odata.nextLink":"...".
            if (feed.NextLink != null)
            {
                buffer.Append(",\"@odata.nextLink\":\"");
                buffer.Append(feed.NextLink);
                buffer.Append("\"");
            }
            buffer.AppendLine("}");
        }
    }

    internal void WriteFeedStart(FeedPage feed)
    {
        // The parent scope is checked before the push: a feed opened directly under a link becomes
        // that link's array value.
        bool expanded = scopes.Count > 0 && scopes[scopes.Count - 1] is NamedUri;
        scopes.Add(feed);

        if (expanded)
        {
            buffer.AppendLine("[");
            return;
        }
        buffer.Append("{");
        if (feed.ContextLink != null)
        {
            buffer.Append("\"@odata.context\":\"");
            buffer.Append(feed.ContextLink.ToString());
            buffer.Append("\",");
        }
        if (feed.Count.HasValue)
        {
            buffer.Append("\"@odata.count\":");
            WriteValue(feed.Count.Value);
            buffer.Append(",");
        }
        buffer.AppendLine("\"value\":[");
        // Each entry's opening brace is preceded by this prefix, which is reset to empty for every
        // top-level feed.
        entryPrefix = "";
    }

    internal void WriteEntry(FeedEntry entry)
    {
        scopes.Add(entry);

        // Entries after the first of their feed, the only ones that follow a closed entry, are
        // separated by a comma and a line break.
        if (buffer.Length > 0 && buffer[buffer.Length - 1] == '}')
        {
            buffer.AppendLine(",");
        }

        buffer.Append(entryPrefix);
        buffer.Append("{");

        // Every property is followed by a comma, and the last one is removed below. An entry with
        // no properties and no edit link stays as a lone "{".
        if (entry.Properties != null)
        {
            foreach (var property in entry.Properties)
            {
                WriteProperty(property);
                buffer.Append(",");
            }
        }
        else if (entry.EditLink != null)
        {
            // An entry read as a reference has only its address.
            buffer.Append("\"@odata.id\":");
            WriteValue(entry.EditLink.ToString());
        }

        // The buffer always holds at least the "{" appended above, so this index is in range.
        if (buffer[buffer.Length - 1] == ',')
        {
            buffer.Remove(buffer.Length - 1, 1);
        }
    }

    internal void WriteLinkStart(NamedUri link)
    {
        scopes.Add(link);
        // The link is a property of the open entry, named after the navigation property.
        if (buffer[buffer.Length - 1] != '{')
        {
            // A link that follows a property or a closed nested value needs a comma first. This
            // reads the last character, so an empty buffer throws.
            buffer.Append(",");
        }
        buffer.Append("\"");
        buffer.Append(link.Name);
        buffer.Append("\":");
    }

    internal void WriteProperty(ODataProperty property)
    {
        buffer.Append("\"");
        buffer.Append(property.Name);
        buffer.Append("\":");
        WriteValue(property.Value);
    }

    internal void WriteValue(object value)
    {
        if (value == null)
        {
            buffer.Append("null");
            return;
        }
        else if (value is string)
        {
            // Serializing the string gives a quoted JSON literal with quotes and control
            // characters escaped.
            buffer.Append(JsonSerializer.Serialize<object>(value));
        }
        else if (value is System.DateTime)
        {
            System.DateTime date = (System.DateTime)value;
            buffer.Append("\"");
            // Written to whole seconds with no offset, so fractions of a second are dropped.
            buffer.Append(date.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            buffer.Append("\"");
        }
        else if (value is System.DateOnly)
        {
            buffer.Append("\"");
            buffer.Append(((System.DateOnly)value).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            buffer.Append("\"");
        }
        else if (value is System.DateTimeOffset)
        {
            System.DateTimeOffset date = (System.DateTimeOffset)value;
            buffer.Append("\"");
            // The zzz specifier adds the offset in the form +hh:mm.
            buffer.Append(date.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture));
            buffer.Append("\"");
        }
        else if (value is byte || value is ushort || value is uint || value is ulong || value is sbyte || value is short || value is int || value is long || value is double || value is float || value is decimal)
        {
            // The invariant culture keeps a decimal point, so 1.5 is never written as 1,5.
            buffer.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
        }
        else if (value is bool)
        {
            buffer.Append(true.Equals(value) ? "true" : "false");
        }
        else
        {
            // Any other type, such as a Guid or an enum, is written as its ToString text quoted as
            // a JSON string.
            buffer.Append(JsonSerializer.Serialize(value.ToString()));
        }
    }

    internal void WritePlainText(object text)
    {
        // Uses the same stream settings as FlushToMessage but a plain-text content type.
        Message.SetHeader("Content-Type", "text/plain;charset=utf-8");
        using (var writer = new StreamWriter(Message.GetStream(), new UTF8Encoding(false), -1, true))
        {
            writer.Write(text);
            writer.Flush();
        }
    }

    readonly IODataMessage Message;
    StringBuilder buffer = new StringBuilder();
    /// <summary>
    /// Stack of open FeedPage, FeedEntry and NamedUri scopes, innermost last.
    /// </summary>
    List<object> scopes = new List<object>();
    string entryPrefix = "";
}
