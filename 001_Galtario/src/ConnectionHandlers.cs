/// <summary>
/// Declares eight connection handler types, one per database server kind, each deriving from the
/// empty ConnectionHandlerBase and having only an empty public parameterless constructor. With no
/// members of their own or inherited, the types differ only in identity, and creating one does
/// nothing beyond allocation.
/// </summary>
internal class SqlServerConnectionHandler : ConnectionHandlerBase
{
    public SqlServerConnectionHandler()
    {
    }
}

internal class SqlServerCeConnectionHandler : ConnectionHandlerBase
{
    public SqlServerCeConnectionHandler()
    {
    }
}

internal class SQLiteConnectionHandler : ConnectionHandlerBase
{
    public SQLiteConnectionHandler()
    {
    }
}

internal class OracleConnectionHandler : ConnectionHandlerBase
{
    public OracleConnectionHandler()
    {
    }
}

internal class Db2ConnectionHandler : ConnectionHandlerBase
{
    public Db2ConnectionHandler()
    {
    }
}

internal class MySqlConnectionHandler : ConnectionHandlerBase
{
    public MySqlConnectionHandler()
    {
    }
}

internal class NuoDbConnectionHandler : ConnectionHandlerBase
{
    public NuoDbConnectionHandler()
    {
    }
}

internal class PostgreSqlConnectionHandler : ConnectionHandlerBase
{
    public PostgreSqlConnectionHandler()
    {
    }
}
