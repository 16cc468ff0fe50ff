// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
namespace RalratecServer;

/// <summary>A button of a library template; <c>Needs</c> names the value an adopter must give (url, phone_number).</summary>
public sealed record LibraryButton(string Type, string Text, string? Needs = null);

/// <summary>One template of the stand-in's small library catalogue.</summary>
public sealed record LibraryEntry(
    string Source, string LibraryName, string Language, string Category, string[] Industries, string Topic, string? Usecase,
    string? Header, string Body, string? Footer, LibraryButton[] Buttons, string[] Examples)
{
    public string Id => Source + ":" + LibraryName + ":" + Language;

    public object View() => new
    {
        id = Id, source = Source, libraryName = LibraryName, language = Language, category = Category, industries = Industries,
        topic = Topic, topicLabel = WhatsAppLibrary.Label(Topic), usecase = Usecase, header = Header, body = Body, footer = Footer,
        buttons = Buttons.Select(b => new { type = b.Type, text = b.Text, needs = b.Needs }), parameterFormat = "positional",
        examples = Examples, editable = Source == "ralratec",
    };
}

/// <summary>The library catalogue kept with the stand-in, and its filter and facet counts.</summary>
public static class WhatsAppLibrary
{
    public static readonly LibraryEntry[] Entries =
    {
        new("ralratec", "order_shipped", "en", "UTILITY", new[] { "ecommerce" }, "order_management", "shipping_update",
            "Your order is on its way", "Hi {{1}}, order {{2}} has shipped.", null,
            new[] { new LibraryButton("URL", "Track order", "url") }, new[] { "Ada", "A-1001" }),
        new("ralratec", "order_shipped", "es", "UTILITY", new[] { "ecommerce" }, "order_management", "shipping_update",
            "Tu pedido está en camino", "Hola {{1}}, el pedido {{2}} ha salido.", null,
            new[] { new LibraryButton("URL", "Seguir pedido", "url") }, new[] { "Ada", "A-1001" }),
        new("whatsapp", "payment_due_reminder", "en", "UTILITY", new[] { "financial_services" }, "payments", "payment_due",
            null, "Hi {{1}}, your payment of {{2}} is due on {{3}}.", null,
            new[] { new LibraryButton("PHONE_NUMBER", "Call us", "phone_number") }, new[] { "Ada", "$20", "1 May" }),
        new("whatsapp", "appointment_reminder", "en", "UTILITY", new[] { "healthcare", "education" }, "reminders", "appointment_reminder",
            null, "Reminder: your appointment is on {{1}} at {{2}}.", null,
            new[] { new LibraryButton("QUICK_REPLY", "Confirm"), new LibraryButton("QUICK_REPLY", "Reschedule") }, new[] { "1 May", "10:00" }),
        new("ralratec", "course_offer", "en", "MARKETING", new[] { "education" }, "promotions", "seasonal_offer",
            null, "{{1}}, enrol this week and save {{2}}.", "Reply STOP to opt out.",
            new[] { new LibraryButton("QUICK_REPLY", "Stop promotions") }, new[] { "Ada", "20%" }),
    };

    /// <summary>"order_management" → "Order management".</summary>
    public static string Label(string id) => char.ToUpperInvariant(id[0]) + id[1..].Replace('_', ' ').ToLowerInvariant();

    /// <summary>The entries that pass every given filter, the facets counted over them, and the catalogue's size.</summary>
    public static object List(string? language, string? category, string? industry, string? topic, string? usecase, string? search, string? source)
    {
        static bool Same(string? wanted, string? value) => wanted is null || string.Equals(wanted, value, StringComparison.OrdinalIgnoreCase);
        var items = Entries.Where(e => Same(language, e.Language) && Same(category, e.Category) && Same(topic, e.Topic)
                && Same(usecase, e.Usecase) && Same(source, e.Source) && (industry is null || e.Industries.Any(i => Same(industry, i)))
                && (search is null || (e.LibraryName + " " + e.Body).Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        static IEnumerable<object> Count(IEnumerable<string> ids) =>
            ids.GroupBy(id => id).Select(g => new { id = g.Key, label = Label(g.Key), count = g.Count() });

        return new
        {
            items = items.Select(e => e.View()),
            facets = new
            {
                categories = Count(items.Select(e => e.Category)),
                industries = Count(items.SelectMany(e => e.Industries)),
                topics = items.GroupBy(e => e.Topic).Select(g => new
                {
                    id = g.Key, label = Label(g.Key), count = g.Count(),
                    usecases = Count(g.Where(e => e.Usecase is not null).Select(e => e.Usecase!)),
                }),
            },
            total = Entries.Length,
            _sources = new { ralratec = "ok", whatsapp = "ok" },
        };
    }
}
