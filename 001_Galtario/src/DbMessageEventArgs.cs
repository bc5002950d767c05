/*
 * Carries message text, either given directly or pulled by reflection from a database driver's
 * info or notice event. The way the text is read is chosen from the event's runtime type name.
 */
using System;
using System.Text;

internal class DbMessageEventArgs : EventArgs {
	private readonly string message;

	public string Message {
		get {
			return message;
		}
	}

	public DbMessageEventArgs(string text) {
		message = text;
	}

	/// <summary>
	/// A null source leaves Message null. So does an ArgumentException or MissingMemberException
	/// during reflection.
	/// </summary>
	public DbMessageEventArgs(EventArgs source) {
		if (source == null) {
			return;
		}

		try {
			Type type = source.GetType();
			var typeName = type.ToString();
			switch (typeName) {
				// Each entry of the 'errors' array adds its Message on its own line. An empty
				// array leaves Message null.
				case "MySql.Data.MySqlClient.MySqlInfoMessageEventArgs":
					var errorsProperty = type.GetProperty("errors");
					var errors = (object[])errorsProperty.GetValue(source);
					if (errors.Length == 0) {
						return;
					}
					var messageProperty = errors[0].GetType().GetProperty("Message");
					var builder = new StringBuilder();
					for (int index = 0; index < errors.Length; index++) {
						builder.AppendLine((string)messageProperty.GetValue(errors[index]));
					}
					message = builder.ToString();
					break;
				case "Npgsql.NpgsqlNoticeEventArgs":
					var noticeProperty = type.GetProperty("Notice");
					var notice = noticeProperty.GetValue(source);
					if (notice == null) {
						break;
					}
					var textProperty = notice.GetType().GetProperty("MessageText");
					message = (string)textProperty.GetValue(notice);
					break;
				// Other event types use their Message property, if they have one, with known SQL
				// Server driver prefixes removed.
				default:
					var property = type.GetProperty("Message");
					message = (string)property?.GetValue(source);
					message = StripDriverPrefix(Message);
					break;
			}
		} catch (ArgumentException) {
		} catch (MissingMemberException) {
		}
	}

	public static string StripDriverPrefix(string text) {
		string[] prefixes;

		if (string.IsNullOrEmpty(text)) {
			return text;
		}

		// Only text that contains '[SQL Server]' after its first character is changed. Each listed
		// prefix is removed wherever it occurs.
		if (text.IndexOf("[SQL Server]", StringComparison.Ordinal) <= 0) {
			return text;
		}

		prefixes = new[] {
			"[Microsoft][ODBC Driver 13 for SQL Server][SQL Server]",
			"[Microsoft][ODBC Driver 17 for SQL Server][SQL Server]",
			"[Microsoft][ODBC SQL Server Driver][SQL Server]",
			"[Microsoft][SQL Server Native Client 11.0][SQL Server]",
			"[Microsoft][SQL Server Native Client 10.0][SQL Server]"
		};

		for (var index = 0; index < prefixes.Length; index++) {
			text = text.Replace(prefixes[index], "");
		}

		return text;
	}
}
