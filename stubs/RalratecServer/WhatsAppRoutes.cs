namespace RalratecServer;

/// <summary>The WhatsApp surface: numbers, messages, media, templates, sequences, conversations, billing and calling.</summary>
public static class WhatsAppRoutes
{
    public static void MapWhatsAppRoutes(this RouteGroupBuilder api)
    {
    }
}
