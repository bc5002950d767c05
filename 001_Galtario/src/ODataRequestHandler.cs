internal class ODataRequestHandler : GatewayBase
{
}
