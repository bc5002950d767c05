/// <summary>Base of the per-server connection handlers.</summary>
internal class ConnectionHandlerBase
{
}
