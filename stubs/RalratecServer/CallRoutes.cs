namespace RalratecServer;

/// <summary>Outbound phone calls, the do-not-call list and call journeys.</summary>
public static class CallRoutes
{
    public static void MapCallRoutes(this RouteGroupBuilder api)
    {
    }
}
