/// <summary>
/// Adds nothing to ConnectionHandlerBase; each of these classes exists only as a distinct type.
/// </summary>
internal class ConnectionHandlerA : ConnectionHandlerBase
{
    public ConnectionHandlerA()
    {
    }
}

internal class ConnectionHandlerB : ConnectionHandlerBase
{
    public ConnectionHandlerB()
    {
    }
}

internal class ConnectionHandlerC : ConnectionHandlerBase
{
    public ConnectionHandlerC()
    {
    }
}

internal class ConnectionHandlerD : ConnectionHandlerBase
{
    public ConnectionHandlerD()
    {
    }
}

internal class ConnectionHandlerE : ConnectionHandlerBase
{
    public ConnectionHandlerE()
    {
    }
}

internal class ConnectionHandlerF : ConnectionHandlerBase
{
    public ConnectionHandlerF()
    {
    }
}

internal class ConnectionHandlerG : ConnectionHandlerBase
{
    public ConnectionHandlerG()
    {
    }
}

internal class ConnectionHandlerH : ConnectionHandlerBase
{
    public ConnectionHandlerH()
    {
    }
}
