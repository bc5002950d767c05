/*
 * Walks a multipart batch message one part at a time and reports what it found as a BatchState.
 * The constructor takes the boundary from the Content-Type header. ReadNext advances the outer
 * reader, or a nested reader while a change set is open, and sets the state. GetContentReader
 * wraps the current segment of whichever reader is active, so it belongs after a ReadNext call
 * that returned true.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Galtario.Data.ODataLib;

internal class BatchReader
{
	private MultipartReader _currentPart;
	private MultipartReader _currentSubpart;
	private BatchState _state;

	internal BatchReader(IODataMessage message)
	{
		this.OpenMultipartReader(message.Content, message.GetHeader("Content-Type"));
	}

	private void OpenMultipartReader(string content, string contentType)
	{
		var boundary = GetMultipartBoundaryValue(contentType);
		if (string.IsNullOrEmpty(boundary))
		{
			// Without a boundary, _currentPart stays null, and ReadNext returns false at its
			// Exception check before it reaches that null reader.
			this._state = BatchState.Exception;
			return;
		}

		this._currentPart = new MultipartReader(content, boundary);
	}
	
	private static string GetMultipartBoundaryValue(string contentType)
	{
		const string marker = "boundary=";
		if (string.IsNullOrEmpty(contentType))
		{
			return null;
		}

		var index = contentType.IndexOf(marker, StringComparison.Ordinal);
		if (index < 0)
		{
			return null;
		}
		
		// Everything after the marker is returned, so "multipart/mixed; boundary=b1" yields "b1".
		return contentType.Substring(index + marker.Length);
	}

	internal BatchState GetState()
	{
		return this._state;
	}

	internal bool ReadNext()
	{
		if (this._state == BatchState.Completed)
		{
			return false;
		}
		
		if (this._state == BatchState.Exception)
		{
			return false;
		}

		// Inside a change set each call yields the next nested operation. Once the nested reader
		// runs out, ChangeSetEnd is reported once and the nested reader is dropped, so the next
		// call goes back to the outer batch.
		if (this._currentSubpart != null)
		{
			if (this._currentSubpart.TryAdvanceToNextPart())
			{
				this._state = BatchState.Operation;
				return true;
			}

			this._state = BatchState.ChangeSetEnd;
			this._currentSubpart = null;
			return true;
		}

		if (!this._currentPart.TryAdvanceToNextPart())
		{
			this._state = BatchState.Completed;
			return false;
		}
		
		var currentPartContent = this._currentPart.ReadSegment();

		using (var currentPart = new ODataResponseMessage(currentPartContent))
		{
			var contentType = currentPart.GetHeader("Content-Type");
			// A nested multipart part opens a change set; any other part is an operation of its own.
			if (contentType.StartsWith("multipart/mixed", StringComparison.Ordinal))
			{
				var nestedBoundary = GetMultipartBoundaryValue(contentType);
				this._currentSubpart = new MultipartReader(currentPart.Content, nestedBoundary);
				this._state = BatchState.ChangeSetStart;
				return true;
			}
		}

		this._state = BatchState.Operation;
		return true;
	}

	internal ODataResponseMessage GetContentReader()
	{
		if (this._currentSubpart != null)
		{
			using (var subPart = new ODataResponseMessage(this._currentSubpart.ReadSegment()))
			{
				// The Content-ID header is carried into the returned message so callers can tell
				// operations apart.
				return new ODataResponseMessage(subPart.Content, subPart.GetHeader("Content-ID"));
			}
		}

		using (var part = new ODataResponseMessage(this._currentPart.ReadSegment()))
		{
			return new ODataResponseMessage(part.Content, part.GetHeader("Content-ID"));
		}
	}
}
