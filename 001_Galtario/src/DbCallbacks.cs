/// <param name="dataReader">Results of execution not yet read.</param>
delegate void DataReaderCallback<T>(System.Data.Common.DbDataReader dataReader, ref T context);

/// <summary>
/// Lets the caller work on the command before it runs, with context passed by ref.
/// </summary>
delegate void DbCommandCallback<T>(System.Data.Common.DbCommand command, ref T context);
