/*
 * Writes a multipart/mixed batch body into one message. The constructor sets the boundary header,
 * each WriteOperation emits an application/http part, and Dispose writes the closing delimiter.
 * Between BeginChangeset and EndChangeset, operations are buffered in a separate message under
 * their own boundary, each with a Content-ID. EndChangeset then copies that buffer into the batch
 * as one nested multipart part. EndChangeset must run before Dispose, or the buffered operations
 * are disposed without being written.
 */
using System;
using System.IO;
using Galtario.Data.ODataLib;

internal class BatchWriter : IDisposable
{
    internal BatchWriter(IODataMessage message)
    {
        this.BatchMessage = message;
        // A new GUID per writer makes it unlikely that the boundary appears inside the operation
        // bodies it separates.
        this.batchBoundary = "batch_" + Guid.NewGuid().ToString();
        message.SetHeader("Content-Type", "multipart/mixed; boundary=" + this.batchBoundary);
    }

    /// <summary>
    /// The closing delimiter is the boundary wrapped in two extra hyphens, such as
    /// "--batch_&lt;guid&gt;--", and it ends the whole multipart body.
    /// </summary>
    private void WriteBatchEnd()
    {
        StreamWriter streamWriter = this.BatchMessage.GetStreamWriter();
        streamWriter.WriteLine();
        streamWriter.Write("--");
        streamWriter.Write(this.batchBoundary);
        streamWriter.WriteLine("--");
        streamWriter.Flush();
    }

    internal void BeginChangeset()
    {
        // A non-null changeset message marks a changeset as open and buffers its parts until
        // EndChangeset.
        this.changesetMessage = new ODataResponseMessage();
        this.changesetBoundary = "changeset_" + Guid.NewGuid().ToString();
    }

    internal void EndChangeset()
    {
        if (this.changesetMessage != null)
        {
            StreamWriter streamWriter = this.BatchMessage.GetStreamWriter();
            // A delimiter starts on a line of its own, after the body written before it.
            streamWriter.WriteLine();
            streamWriter.Write("--");
            streamWriter.WriteLine(this.batchBoundary);
            streamWriter.WriteLine("Content-Type: multipart/mixed; boundary=" + this.changesetBoundary);
            streamWriter.WriteLine();
            // The header text must reach the stream before the buffer is copied straight onto the
            // base stream; without this flush the copied parts would land ahead of their headers.
            streamWriter.Flush();
            Stream stream = this.changesetMessage.GetStream();
            // Writing the parts left the buffer's position at its end, so it is rewound, or
            // nothing would be copied.
            stream.Seek(0L, SeekOrigin.Begin);
            stream.CopyTo(streamWriter.BaseStream);
            streamWriter.Flush();
            streamWriter.WriteLine();
            streamWriter.Write("--");
            streamWriter.Write(this.changesetBoundary);
            streamWriter.WriteLine("--");
            streamWriter.Flush();
            // Clearing both fields sends later operations straight into the batch again.
            this.changesetBoundary = null;
            this.changesetMessage = null;
        }
    }

    internal void WriteOperation(IODataMessage operationMessage)
    {
        if (this.changesetMessage == null)
        {
            StreamWriter streamWriter = this.BatchMessage.GetStreamWriter();
            // A delimiter starts on a line of its own, after the body written before it.
            streamWriter.WriteLine();
            streamWriter.Write("--");
            streamWriter.WriteLine(this.batchBoundary);
            streamWriter.WriteLine("Content-Type: application/http");
            streamWriter.WriteLine("Content-Transfer-Encoding: binary");
            streamWriter.WriteLine();
            streamWriter.Flush();
            operationMessage.WriteOperationMessage(streamWriter);
        }
        else
        {
            // Inside a changeset each part is written to the buffer, under the changeset boundary,
            // and carries the operation's Content-ID.
            StreamWriter streamWriter = this.changesetMessage.GetStreamWriter();
            streamWriter.WriteLine();
            streamWriter.Write("--");
            streamWriter.WriteLine(this.changesetBoundary);
            streamWriter.WriteLine("Content-Type: application/http");
            streamWriter.WriteLine("Content-Transfer-Encoding: binary");
            streamWriter.Write("Content-ID: ");
            streamWriter.WriteLine(operationMessage.ContentId);
            streamWriter.WriteLine();
            streamWriter.Flush();
            operationMessage.WriteOperationMessage(streamWriter);
        }
    }

    public void Dispose()
    {
        this.WriteBatchEnd();
        if (this.changesetMessage != null)
        {
            this.changesetMessage.Dispose();
        }
    }

    private readonly IODataMessage BatchMessage;

    private ODataResponseMessage changesetMessage;

    private readonly string batchBoundary;

    private string changesetBoundary;
}
