// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Text.Json.Nodes;

namespace RalratecServer;

public sealed partial class Store
{
    private WhatsAppState? _whatsApp;

    /// <summary>The WhatsApp records, made on first use from <c>Ralratec:WhatsApp:*</c>.</summary>
    public WhatsAppState WhatsApp => _whatsApp ??= new WhatsAppState(this);
}

/// <summary>
/// What the stand-in keeps for WhatsApp: its one number, the wallet, and everything sent to it.
/// None of Meta's own rules (template review, the 24-hour window, quality) are modelled.
/// </summary>
public sealed class WhatsAppState
{
    private readonly Store _store;
    private DateTimeOffset _last;
    private readonly Dictionary<string, (DateTimeOffset Opened, int Count)> _sends = new();

    public WhatsAppState(Store store)
    {
        _store = store;
        var wa = store.Config.GetSection("Ralratec:WhatsApp");
        var number = new WaNumber(wa["NumberId"] ?? "wa_num_1", wa["Phone"] ?? "+15550100001", wa["Name"] ?? "Stand-in line");
        Numbers[number.Id] = number;
        BalanceMicro = wa.GetValue("BalanceMicro", 100_000_000L);
        FeeMicro = wa.GetValue("FeeMicro", 5_000L);
        SendsPerSecond = wa.GetValue("SendsPerSecond", 0);
        RetryAfterSeconds = wa.GetValue("RetryAfterSeconds", 1);
        Currency = wa["Currency"] ?? "USD";
    }

    public Store Store => _store;
    public string Currency { get; }
    public long BalanceMicro { get; private set; }
    public long FeeMicro { get; }

    /// <summary>Sends a number may make in one second; 0 is no limit.</summary>
    public int SendsPerSecond { get; }

    /// <summary>The Retry-After, in seconds, of a send refused for the rate; by default the one-second window.</summary>
    public int RetryAfterSeconds { get; }

    public Dictionary<string, WaNumber> Numbers { get; } = new();
    public Dictionary<string, WaMedia> Media { get; } = new();
    public Dictionary<string, WaMessage> Messages { get; } = new();
    public Dictionary<string, WaConversation> Conversations { get; } = new();
    public Dictionary<string, WaTemplate> Templates { get; } = new();

    /// <summary>Template sample handles: the format and the file or video they stand for.</summary>
    public Dictionary<string, (string Format, string Source)> Samples { get; } = new();
    public Dictionary<string, WaSequence> Sequences { get; } = new();
    public Dictionary<string, WaRun> Runs { get; } = new();
    public Dictionary<string, WaCall> Calls { get; } = new();
    public List<WaCharge> Charges { get; } = new();

    /// <summary>Marketing consent per person (phone or user id): the status, when and where from.</summary>
    public Dictionary<string, (string Status, DateTimeOffset? At, string? Source)> Consent { get; } = new();

    /// <summary>
    /// The time now, in whole milliseconds and later than every earlier stamp, so time cursors
    /// (which the client sends back with millisecond precision) never skip or repeat a record.
    /// </summary>
    public DateTimeOffset Now()
    {
        var now = DateTimeOffset.UtcNow;
        now = new DateTimeOffset(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
        return _last = now > _last ? now : _last.AddMilliseconds(1);
    }

    public WaNumber NumberOf(string? id) => Wire.Of(Numbers, id, "Number");

    /// <summary>The person a body names: exactly one of <c>to</c> and <c>userId</c>.</summary>
    public static (string? To, string? UserId) Person(JsonNode body, Issues issues)
    {
        var to = body.Str("to") is { Length: > 0 } t ? t : null;
        var userId = body.Str("userId") is { Length: > 0 } u ? u : null;
        if ((to is null) == (userId is null))
        {
            issues.Add("to", "Give exactly one of to and userId.");
        }

        return (to, userId);
    }

    /// <summary>The conversation of the number with the person, made when there is none yet.</summary>
    public WaConversation ConversationFor(string numberId, string? to, string? userId, string? endUserRef)
    {
        var conversation = Conversations.Values.FirstOrDefault(c => c.NumberId == numberId && c.Is(to, userId));
        if (conversation is null)
        {
            conversation = new WaConversation { Id = _store.NewId("wcv"), NumberId = numberId, Phone = to ?? "", UserId = userId, CreatedAt = Now() };
            Conversations[conversation.Id] = conversation;
        }

        conversation.EndUserRef = endUserRef ?? conversation.EndUserRef;
        return conversation;
    }

    /// <summary>
    /// Stores an outbound message to the person once the number's send rate and the wallet allow
    /// it, and charges the fee for it. A refused send leaves nothing behind, not even a conversation.
    /// </summary>
    public WaMessage Send(string numberId, string? to, string? userId, string? endUserRef, WaMessage message, string category)
    {
        // A fixed one-second window per number, opened by the first send after the last one
        // closed: a burst over the rate is always refused, and a wait of Retry-After always ends it.
        var now = DateTimeOffset.UtcNow;
        var (opened, count) = _sends.GetValueOrDefault(numberId);
        (opened, count) = now - opened >= TimeSpan.FromSeconds(1) ? (now, 0) : (opened, count);
        if (SendsPerSecond > 0 && count >= SendsPerSecond)
        {
            throw new ApiError(429, "RATE_LIMITED", "The number sends at most " + SendsPerSecond + " messages a second.") { RetryAfterSeconds = RetryAfterSeconds };
        }

        if (BalanceMicro < FeeMicro)
        {
            throw new ApiError(402, "INSUFFICIENT_BALANCE", "The wallet holds " + BalanceMicro + " micro units; a message costs " + FeeMicro + ".");
        }

        _sends[numberId] = (opened, count + 1);
        BalanceMicro -= FeeMicro;
        var conversation = ConversationFor(numberId, to, userId, endUserRef);
        message.Id = _store.NewId("wam");
        message.ConversationId = conversation.Id;
        message.At = Now();
        Messages[message.Id] = message;
        conversation.Messages.Add(message);
        Charges.Add(new WaCharge(_store.NewId("chg"), message.Id, numberId, category, FeeMicro, message.At));
        return message;
    }
}

public sealed record WaNumber(string Id, string Phone, string Name)
{
    public object View() => new { id = Id, phone = Phone, name = Name, status = "connected" };

    /// <summary>The number's calling state: the stand-in's number always takes and places calls.</summary>
    public object Calling() => new
    {
        numberId = Id, enabled = true, state = "enabled", reason = (string?)null, offered = true, agentId = (string?)null,
        businessInitiated = new { available = true, reason = (string?)null },
    };
}

public sealed record WaMedia(string Id, string Mime, string Filename, byte[] Content)
{
    public object View() => new { mediaId = Id, mime = Mime, filename = Filename, bytes = Content.LongLength };
}

public sealed class WaMessage
{
    public string Id { get; set; } = "";
    public string ConversationId { get; set; } = "";
    public required string Type { get; init; }
    public string? Text { get; set; }
    public JsonNode? Template { get; set; }
    public WaMedia? Media { get; set; }
    public string? ClientRef { get; set; }
    public int? TtlSeconds { get; init; }
    public DateTimeOffset At { get; set; }

    public string Preview => Text ?? "[" + Type + "]";
    public DateTimeOffset? ExpiresAt => TtlSeconds is { } ttl ? At.AddSeconds(ttl) : null;

    /// <summary>Drops what the person was sent (text or caption, template values, media, client ref); id, type, time and status stay.</summary>
    public void Erase() => (Text, Template, Media, ClientRef) = (null, null, null, null);

    public object View() => new
    {
        id = Id, conversationId = ConversationId, direction = "outbound", type = Type, text = Text, sender = "api",
        status = "accepted", error = (object?)null, template = Template, media = Media?.View(), clientRef = ClientRef,
        replyTo = (string?)null, at = At, sentAt = (DateTimeOffset?)null, deliveredAt = (DateTimeOffset?)null,
        readAt = (DateTimeOffset?)null, expiresAt = ExpiresAt,
    };
}

public sealed class WaConversation
{
    public required string Id { get; init; }
    public required string NumberId { get; init; }
    public required string Phone { get; init; }
    public string? UserId { get; init; }
    public string? EndUserRef { get; set; }
    public string Mode { get; set; } = "automatic";
    public string? HandoverReason { get; set; }
    public string? HandoverTeam { get; set; }

    /// <summary>The call permission asked of the person: <c>none</c> until a request is sent.</summary>
    public string Permission { get; set; } = "none";
    public DateTimeOffset CreatedAt { get; init; }
    public List<WaMessage> Messages { get; } = new();

    public DateTimeOffset Latest => Messages.Count > 0 ? Messages[^1].At : CreatedAt;

    public bool Is(string? to, string? userId) => to is not null ? Phone == to : UserId == userId;

    /// <summary>The stand-in receives no inbound messages, so the reply window is never open.</summary>
    public static object Window => new { open = false, closesAt = (DateTimeOffset?)null };

    public object View() => new
    {
        id = Id, numberId = NumberId, phone = Phone, userId = UserId, name = (string?)null, endUserRef = EndUserRef, mode = Mode,
        window = Window, lastMessageAt = Messages.Count > 0 ? Latest : (DateTimeOffset?)null,
        lastMessagePreview = Messages.LastOrDefault()?.Preview, createdAt = CreatedAt,
    };

    public object PermissionView() => new
    {
        status = Permission, permanent = false, expiresAt = (DateTimeOffset?)null, nextRequestAt = (DateTimeOffset?)null,
        canRequest = Permission == "none", canCall = Permission == "approved", callLimitUntil = (DateTimeOffset?)null,
    };
}

public sealed class WaTemplate
{
    public required string Id { get; init; }
    public required string NumberId { get; init; }
    public required string Name { get; init; }
    public required string Language { get; init; }
    public string Category { get; set; } = "UTILITY";
    public string Status { get; set; } = "pending";
    public string ParameterFormat { get; set; } = "positional";

    /// <summary>The header as <c>{format, text, example, handle}</c>, or null for none.</summary>
    public JsonObject? Header { get; set; }
    public string Body { get; set; } = "";
    public string? Footer { get; set; }
    public JsonNode? Examples { get; set; }

    /// <summary>Each button as <c>{type, text, url, example, phoneNumber}</c>.</summary>
    public JsonArray Buttons { get; set; } = new();
    public bool CallPermission { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>The template's components in the HEADER, BODY, FOOTER, BUTTONS order of its parts.</summary>
    public JsonArray Components()
    {
        var parts = new JsonArray();
        if (Header?.DeepClone() is JsonObject header)
        {
            header["type"] = "HEADER";
            parts.Add(header);
        }

        parts.Add(new JsonObject { ["type"] = "BODY", ["text"] = Body, ["example"] = Examples?.DeepClone() });
        if (Footer is not null)
        {
            parts.Add(new JsonObject { ["type"] = "FOOTER", ["text"] = Footer });
        }

        if (Buttons.Count > 0)
        {
            parts.Add(new JsonObject { ["type"] = "BUTTONS", ["buttons"] = Buttons.DeepClone() });
        }

        if (CallPermission)
        {
            parts.Add(new JsonObject { ["type"] = "CALL_PERMISSION_REQUEST" });
        }

        return parts;
    }

    public object View() => new
    {
        id = Id, numberId = NumberId, name = Name, language = Language, category = Category, status = Status, body = Body,
        components = Components(), parameterFormat = ParameterFormat, rejectedReason = (string?)null, quality = (string?)null,
        updatedAt = UpdatedAt, header = Header is null ? null : new { format = Header.Str("format"), text = Header.Str("text") },
        footer = Footer, previousCategory = (string?)null, editable = Status != "approved", callPermission = CallPermission,
        buttons = Buttons.Select(b => new { type = b.Str("type"), text = b.Str("text"), url = b.Str("url"), phoneNumber = b.Str("phoneNumber") }),
    };
}

public sealed class WaSequence
{
    public required string Id { get; init; }
    public required string Name { get; set; }
    public string Description { get; set; } = "";
    public required JsonNode Draft { get; set; }

    /// <summary>The draft as it was when last published.</summary>
    public JsonNode? Definition { get; set; }
    public int? PublishedVersion { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }

    public object View(IEnumerable<WaRun> runs) => new
    {
        id = Id, name = Name, description = Description, publishedVersion = PublishedVersion, draft = Draft, archived = false,
        createdAt = CreatedAt, updatedAt = UpdatedAt, definition = Definition, runs = runs.Count(r => r.SequenceId == Id),
        completed = runs.Count(r => r.SequenceId == Id && r.Status == "completed"), averageScore = (int?)null,
    };
}

public sealed class WaRun
{
    public required string Id { get; init; }
    public required string SequenceId { get; init; }
    public int Version { get; init; }
    public string Status { get; set; } = "running";
    public required WaConversation Conversation { get; init; }
    public string? ClientRef { get; init; }
    public string? EndUserRef { get; init; }
    public JsonNode? Variables { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; set; }

    public object View() => new
    {
        id = Id, sequenceId = SequenceId, version = Version, status = Status, numberId = Conversation.NumberId,
        conversationId = Conversation.Id, clientRef = ClientRef, endUserRef = EndUserRef, answers = Array.Empty<object>(),
        points = (double?)null, maxPoints = (double?)null, score = (int?)null, passed = (bool?)null, failure = (string?)null,
        startedAt = StartedAt, finishedAt = FinishedAt, replayed = false, test = false, variables = Variables ?? new JsonObject(),
        phone = Conversation.Phone, name = (string?)null,
    };
}

public sealed record WaCharge(string Id, string MessageId, string NumberId, string Category, long FeeMicro, DateTimeOffset At)
{
    public object View(Store store, string currency) => new
    {
        id = Id, kind = "message", organizationId = store.OrganizationId, billingOrganizationId = store.OrganizationId,
        messageId = MessageId, numberId = NumberId, recipientCountry = "", category = Category, pricingType = "regular",
        pricingModel = "per_message", billable = true, sender = "api", feeMicro = FeeMicro, whatsappCostMicro = (long?)null,
        chargedMicro = FeeMicro, currency, whatsappBilling = "none", occurredAt = At, createdAt = At,
    };
}

public sealed class WaCall
{
    public required string Id { get; init; }
    public required WaNumber Number { get; init; }
    public required WaConversation Conversation { get; init; }
    public string AgentId { get; init; } = "";
    public JsonNode? Context { get; init; }
    public string ClientRef { get; init; } = "";
    public string EndUserRef { get; init; } = "";
    public string Status { get; set; } = "ringing";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? EndedAt { get; set; }

    /// <summary>What the stand-in noted on the call: it has no audio, so only its own events.</summary>
    public List<Turn> Turns { get; } = new();

    public int? DurationSeconds => EndedAt is { } end ? (int)Math.Ceiling((end - CreatedAt).TotalSeconds) : null;

    public object View() => new
    {
        id = Id, numberId = Number.Id, conversationId = Conversation.Id, direction = "business_initiated", status = Status,
        from = Number.Phone, to = Conversation.Phone, agentId = AgentId, startedBy = "BUSINESS", context = Context ?? new JsonObject(),
        clientRef = ClientRef, endUserRef = EndUserRef, createdAt = CreatedAt, answeredAt = (DateTimeOffset?)null, endedAt = EndedAt,
        durationSeconds = DurationSeconds, endReason = EndedAt is null ? "" : "ended",
        results = new { status = "none", reason = (string?)null, outcome = (object?)null, fields = Array.Empty<object>(), summary = (string?)null, source = (string?)null },
        test = false, replayed = false, ending = false,
    };
}
