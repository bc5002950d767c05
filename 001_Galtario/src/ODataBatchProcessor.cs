/*
 * Runs OData requests against the database, either one operation or a multipart batch, on a single
 * DbCommand that the connection's ExecuteScalar hands to a callback. HandleBatch and
 * HandleOperation build a processor and pass its ExecuteBatch or ExecuteOperation as that
 * callback. Each request then goes to ExecuteCommand, which dispatches on the HTTP method to the
 * query handler or to the delete, insert or update path. Those paths reuse the same command
 * object, calling PrepareCommand before each statement, and record their outcome as status,
 * headers and body on the response message. In a batch, change-set markers begin and commit a
 * transaction attached to that command, so every statement inside a change set runs in it.
 */
using Galtario.Data.ODataDB;
using Galtario.Data.ODataLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

internal class ODataBatchProcessor
{
	private readonly RequestState _context;
	/// <summary>
	/// The connection that ExecuteScalar is called on; it prepares and traces the shared command
	/// and supplies the server type used to classify errors.
	/// </summary>
	private readonly DatabaseConnector _database;
	private readonly IODataMessage RequestMessage;
	private readonly IODataMessage ResponseMessage;
	/// <summary>
	/// Turns a method, URL and optional body into a ServiceRequest holding the select, insert,
	/// update, delete and last-id commands used below.
	/// </summary>
	private readonly ODataCommandBuilder _commandBuilder;

	internal static void HandleBatch(RequestState context, IODataMessage requestMessage, IODataMessage responseMessage)
	{
        var processor = new ODataBatchProcessor(context, requestMessage, responseMessage);
		// ExecuteScalar gets an empty command text and ExecuteBatch as the callback that receives
		// the command; a false return becomes a 500 carrying the connection's LastError.
		if (!context.Connection.ExecuteScalar(string.Empty, CommandType.Text, false, processor.ExecuteBatch, ref processor))
		{
			throw new HttpStatusException(System.Net.HttpStatusCode.InternalServerError, context.Connection.LastError);
		}
    }

    internal static void HandleOperation(RequestState context, IODataMessage requestMessage, IODataMessage responseMessage)
    {
        var processor = new ODataBatchProcessor(context, requestMessage, responseMessage);
        if (!context.Connection.ExecuteScalar(string.Empty, CommandType.Text, true, processor.ExecuteOperation, ref processor))
        {
            // A status other than 0 or 200 means a failure status was already recorded on the
            // response, so it stands and no 500 is raised; 0 or 200 means nothing was recorded,
            // and LastError is reported as a 500.
            if (responseMessage.StatusCode == 0 || responseMessage.StatusCode == 200)
                throw new HttpStatusException(System.Net.HttpStatusCode.InternalServerError, context.Connection.LastError);
        }
    }

    private ODataBatchProcessor(RequestState context, IODataMessage requestMessage, IODataMessage responseMessage)
    {
        _context = context;
        _database = context.Connection;
        RequestMessage = requestMessage;
        ResponseMessage = responseMessage;
        _commandBuilder = new ODataCommandBuilder(context);
    }

    private void ExecuteOperation<T0>(DbCommand command, ref T0 state)
    {
        // A false result throws with the status and description ExecuteCommand left on the
        // response, for example 409 after a unique-key violation.
        if (!ExecuteCommand(command, RequestMessage, ResponseMessage))
        {
            throw new HttpStatusException((System.Net.HttpStatusCode)ResponseMessage.StatusCode,
                ResponseMessage.StatusDescription);
        }
    }

    private void ExecuteBatch<T0>(DbCommand command, ref T0 state)
    {
        // The writer is disposed in the finally block on every exit, including a thrown error and
        // the early return on an Exception state.
        var responseWriter = new BatchWriter(ResponseMessage);
        try
        {
            var requestReader = new BatchReader(RequestMessage);
            while (requestReader.ReadNext())
            {
                switch (requestReader.GetState())
                {
                    case BatchState.Operation:
                        // Each part gets its own response message that echoes the part's
                        // ContentType and ContentId.
                        using (var requestMessage = requestReader.GetContentReader())
                        using (var responseMessage = new ODataResponseMessage { ContentType = requestMessage.ContentType, ContentId = requestMessage.ContentId })
                        {
                            // With ContinueOnError the failed part is still written with its error
                            // status and reading goes on; without it the first failure throws out
                            // of the batch.
                            if (!ExecuteCommand(command, requestMessage, responseMessage))
                            {
                                if (!_context.Options.ContinueOnError)
                                    throw new HttpStatusException((System.Net.HttpStatusCode)responseMessage.StatusCode,
                                        responseMessage.StatusDescription);
                            }

                            responseWriter.WriteOperation(responseMessage);
                        }
                        break;
                    case BatchState.ChangeSetStart:
                        // The transaction is set on the shared command, so every operation until
                        // ChangeSetEnd runs inside it at ReadCommitted.
                        command.Transaction = command.Connection.BeginTransaction(IsolationLevel.ReadCommitted);
                        responseWriter.BeginChangeset();
                        break;
                    case BatchState.ChangeSetEnd:
                        // The null-conditional commit tolerates an end marker with no open
                        // transaction, and clearing the property keeps later operations out of the
                        // committed transaction.
                        command.Transaction?.Commit();
                        command.Transaction = null;
                        responseWriter.EndChangeset();
                        break;
                    case BatchState.Completed:
                        break;
                    case BatchState.Exception:
                        // An Exception state stops reading; the open transaction is rolled back
                        // only when ContinueOnError is off.
                        if (!_context.Options.ContinueOnError)
                            command.Transaction?.Rollback();
                        return;
                }
            }
        }
        finally
        {
            responseWriter?.Dispose();
        }
    }

    /// <summary>
    /// Returns true when the request was handled, even when the handler chose 404 or 400, and false
    /// when it failed; on false the response status, and any description, hold the reason.
    /// </summary>
    private bool ExecuteCommand(DbCommand command, IODataMessage requestMessage, IODataMessage responseMessage)
    {
        ServiceRequest commands = null;
        // allowUpdate and ifMatchMissing only change for update verbs. Delete and insert always
        // build with true and false.
        bool allowUpdate = true, result = false, ifMatchMissing = false;

        try
        {
            switch (requestMessage.Method)
            {
                case "GET":
                    // A read in a batch is answered as a read outside one, on the batch's
                    // connection.
                    ODataRequestProcessor.HandleQuery(_context, requestMessage, responseMessage);
                    result = true;
                    break;
                case "DELETE":
                    // A delete has no body, so null is passed as the message; a null build result
                    // becomes 404 in ExecuteDeleteCommand.
                    commands = _commandBuilder.BuildOperationCommands(requestMessage.Method, requestMessage.Url, null, true, false);
                    result = ExecuteDeleteCommand(command, commands, responseMessage);
                    break;
                case "POST":
                    commands = _commandBuilder.BuildOperationCommands(requestMessage.Method, requestMessage.Url, requestMessage, true, false);
                    result = ExecuteInsertCommand(command, commands, responseMessage);
                    break;
                case "PUT":
                case "PATCH":
                case "MERGE":
                    // An If-None-Match of exactly "*" (ordinal match) clears allowUpdate. Any
                    // other value, or no header, leaves it true.
                    allowUpdate = !string.Equals(requestMessage.GetHeader("If-None-Match"), "*", StringComparison.Ordinal);
                    ifMatchMissing = string.IsNullOrEmpty(requestMessage.GetHeader("If-Match"));
                    commands = _commandBuilder.BuildOperationCommands(requestMessage.Method, requestMessage.Url, requestMessage, allowUpdate, ifMatchMissing);
                    // A null build result for an update verb is answered with 400 here, so it
                    // never reaches ExecuteUpdateCommand.
                    if (commands == null)
                    {
                        responseMessage.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                        result = false;
                        break;
                    }
                    result = ExecuteUpdateCommand(command, commands, responseMessage);
                    break;
                // Any other verb, HEAD or OPTIONS included, is refused with 400.
                default:
                    responseMessage.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                    result = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from every branch, database errors included, land here: a unique-key
            // violation as judged for this server type gives 409, anything else 500, with the
            // exception message as description.
            responseMessage.StatusCode = (int)(SqlDialect.IsUniqueViolation(ex, _database.Descriptor.ServerType)
                ? System.Net.HttpStatusCode.Conflict : System.Net.HttpStatusCode.InternalServerError);
            responseMessage.StatusDescription = ex.Message;
            result = false;
        }

        return result;
    }

    private bool ExecuteSelectCommand(DbCommand command, ServiceRequest commands, IODataMessage responseMessage)
    {
        var writer = new ODataJsonWriter(responseMessage);
        // The doubled braces leave a literal {0} placeholder: with a ServiceRoot of "api/" and
        // entity set "Orders" the path is "api/Orders({0})", passed to ReadRows.
        var resourcePath = $"{_context.ServiceRoot}{commands.EntitySet.Name}({{0}})";
        _database.PrepareCommand(command, commands.SelectCommand.CommandText, commands.SelectCommand.CommandType, commands.SelectCommand.Parameters);
        _database.BeginTrace(command);
        // ReadRows consumes the rows and the reader is released before the JSON is flushed to the
        // message and the trace is closed.
        var reader = command.ExecuteReader(CommandBehavior.Default);
        try
        {
            ODataRequestProcessor.ReadRows(reader, writer, commands.EntityType, commands.Changes, resourcePath);
        }
        finally
        {
            reader?.Dispose();
        }
        writer.FlushToMessage();
        _database.EndTrace(command);
        return true;
    }

    private bool ExecuteDeleteCommand(DbCommand command, ServiceRequest commands, IODataMessage responseMessage)
    {
        if (commands == null)
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            return false;
        }

        // A built request with no delete text is a 500 rather than an attempt to run an empty
        // command.
        if (string.IsNullOrEmpty(commands.DeleteCommand.CommandText))
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
            responseMessage.StatusDescription = "DeleteCommand is null";
            return false;
        }

        _database.PrepareCommand(command, commands.DeleteCommand.CommandText, commands.DeleteCommand.CommandType, commands.DeleteCommand.Parameters);
        _database.BeginTrace(command);
        var count = command.ExecuteNonQuery();
        _database.EndTrace(command);
        // Zero affected rows is a 404 that still returns true, so a batch without ContinueOnError
        // does not stop on it.
        if (count == 0)
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            return true;
        }
        responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NoContent;
        return true;
    }

    private bool ExecuteInsertCommand(DbCommand command, ServiceRequest commands, IODataMessage responseMessage)
    {
        if (commands == null)
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            return false;
        }

        if (string.IsNullOrEmpty(commands.InsertCommand.CommandText))
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
            responseMessage.StatusDescription = "InsertCommand is null";
            return false;
        }

        _database.PrepareCommand(command, commands.InsertCommand.CommandText, commands.InsertCommand.CommandType, commands.InsertCommand.Parameters);

        // With content, the insert command itself yields the new key through ExecuteScalar; a
        // DBNull key is a 400 that still returns true.
        if (commands.HasContent)
        {
            _database.BeginTrace(command);
            var recordId = command.ExecuteScalar();
            _database.EndTrace(command);

            if (recordId is DBNull)
            {
                responseMessage.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                return true;
            }

            commands.Argument = recordId;
        }
        else
        {
            _database.BeginTrace(command);
            var count = command.ExecuteNonQuery();
            _database.EndTrace(command);

            // A procedure reports the rows of its last statement, none for one that ends in a
            // query, so only a plain insert of no row is refused.
            if (count == 0 && commands.InsertCommand.CommandType != CommandType.StoredProcedure)
            {
                responseMessage.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                return true;
            }

            // A non-empty LastIdCommand fetches the generated key in a second statement on the
            // same command, prepared as plain text.
            if (!string.IsNullOrEmpty(commands.LastIdCommand.CommandText))
            {
                _database.PrepareCommand(command, commands.LastIdCommand.CommandText, CommandType.Text, commands.LastIdCommand.Parameters);
                _database.BeginTrace(command);
                var value = command.ExecuteScalar();
                _database.EndTrace(command);
                if (value is DBNull)
                {
                    responseMessage.StatusCode = (int)System.Net.HttpStatusCode.BadRequest;
                    return true;
                }

                commands.Argument = value;
            }
        }

        // Without a formatted entity address there is no Location to set, so the reply is 204 with
        // no body.
        if (commands.FormattedText == null)
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NoContent;
            return true;
        }

        responseMessage.SetHeader("Location", commands.FormattedText);

        return ReturnEntityRepresentation(command, commands, responseMessage, System.Net.HttpStatusCode.Created);
    }

    /// <summary>
    /// With ReturnMinimal the status becomes 204 whatever statusCode was asked for, and
    /// OData-EntityID is set only for a 201 that has an address; otherwise statusCode is kept and
    /// the row is selected and written as JSON. Returns true on every path.
    /// </summary>
    private bool ReturnEntityRepresentation(DbCommand command, ServiceRequest commands,
        IODataMessage responseMessage, System.Net.HttpStatusCode statusCode)
    {
        if (_context.Options.ReturnMinimal)
        {
            if (commands.FormattedText != null && statusCode == System.Net.HttpStatusCode.Created)
                responseMessage.SetHeader("OData-EntityID", commands.FormattedText);

            responseMessage.SetHeader("Preference-Applied", "return=minimal");
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NoContent;
            return true;
        }

        responseMessage.StatusCode = (int)statusCode;

        // ReturnContent only adds the header; the row is read back whether or not it is set.
        if (_context.Options.ReturnContent)
        {
            responseMessage.SetHeader("Preference-Applied", "return=representation");
        }

        if (!ExecuteSelectCommand(command, commands, responseMessage))
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.InternalServerError;
        }

        return true;
    }

    /// <summary>
    /// Handles PUT, PATCH and MERGE as update, insert or upsert. Example: AllowUpdate and
    /// AllowInsert true, update touches 0 rows, FromEnd null on the type and its parent, insert
    /// text set; the first pass skips the insert block, passes the checks and loops, and the second
    /// pass calls ExecuteInsertCommand. With AllowUpdate false (If-None-Match of "*") the insert
    /// runs on the first pass.
    /// </summary>
    private bool ExecuteUpdateCommand(DbCommand command, ServiceRequest commands, IODataMessage responseMessage)
    {
        if (commands == null)
        {
            responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
            return false;
        }

        var updateFailed = false;
        if (commands.AllowUpdate)
        {
            // The update command's affected-row count decides between representation, 404 and
            // upsert.
            _database.PrepareCommand(command, commands.UpdateCommand.CommandText, commands.UpdateCommand.CommandType, commands.UpdateCommand.Parameters);
            _database.BeginTrace(command);
            var recordCount = command.ExecuteNonQuery();
            _database.EndTrace(command);

            if (recordCount > 0)
                return ReturnEntityRepresentation(command, commands, responseMessage, System.Net.HttpStatusCode.OK);

            // No row updated and no AllowInsert gives 404. Otherwise the flow falls through to
            // the insert/lookup logic below.
            if (!commands.AllowInsert)
            {
                responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                return true;
            }

            updateFailed = true;
        }

        // The loop ends within two passes: the first pass continues only when AllowInsert is true
        // and the insert text is non-empty, and the second pass then returns through the insert.
        while (true)
        {
            if (!updateFailed)
            {
                // This branch is reached only when no update ran. Without AllowInsert there is
                // nothing to do, so 204.
                if (!commands.AllowInsert)
                {
                    responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NoContent;
                    return true;
                }

                if (!string.IsNullOrEmpty(commands.InsertCommand.CommandText))
                    return ExecuteInsertCommand(command, commands, responseMessage);
            }

            // Cleared so that the next pass goes through the insert block.
            updateFailed = false;

            // An entity type with FromEnd set, directly or through its parent type, is answered
            // with 404 instead of being inserted.
            if (commands.EntityType.FromEnd != null)
            {
                responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                return true;
            }

            if (commands.EntityType.ParentType != null && commands.EntityType.ParentType.FromEnd != null)
            {
                responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                return true;
            }

            // Without an insert command the next pass has nothing left to try, so no row was found.
            if (string.IsNullOrEmpty(commands.InsertCommand.CommandText))
            {
                responseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                return true;
            }
        }
    }
}
