// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Text.Json.Nodes;

namespace RalratecServer;

/// <summary>Everything the stand-in was sent, in memory, for as long as it runs.</summary>
public sealed partial class Store(IConfiguration config)
{
    /// <summary>Lets one request at a time touch the store.</summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>The first success answered to each POST path and Idempotency-Key.</summary>
    public Dictionary<string, (int Status, string? ContentType, byte[] Body)> Replays { get; } = new();

    public IConfiguration Config => config;

    public string OrganizationId => config["Ralratec:OrganizationId"] ?? "org_local";

    public Dictionary<string, Agent> Agents { get; } = new();
    public Dictionary<string, Session> Sessions { get; } = new();
    public Dictionary<string, Document> Documents { get; } = new();
    public Dictionary<string, Avatar> Avatars { get; } = new();
    public Dictionary<string, AvatarUpload> AvatarUploads { get; } = new();
    public Dictionary<string, Video> Videos { get; } = new();

    private long _next;

    /// <summary>A new id, unique for this run: the prefix, an underscore and a counter.</summary>
    public string NewId(string prefix) => prefix + "_" + (++_next).ToString("D5");

    public Agent AgentOf(string id) => Wire.Of(Agents, id, "Agent");

    /// <summary>The session, when it belongs to the end user named in the request.</summary>
    public Session SessionOf(string id, HttpRequest request) =>
        Sessions.TryGetValue(id, out var s) && s.EndUserRef == request.Headers["X-Ralratec-End-User"].FirstOrDefault()
            ? s : throw ApiError.NotFound("Session " + id);
}

public sealed class Agent
{
    public required string Id { get; init; }
    /// <summary>The agent's definition as sent: name, persona, experience, scoring and the rest.</summary>
    public required JsonObject Spec { get; set; }
    public string Status { get; set; } = "draft";
    public int? PublishedVersion { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public string? Label { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public string Name => Spec.Str("name") ?? Id;
    public List<string> Modes => Spec["experience"].Strings("modes").ToList() is { Count: > 0 } m ? m : new() { "chat" };
    public string DefaultMode => Spec["experience"].Str("defaultMode") ?? Modes[0];

    public JsonObject View()
    {
        var view = (JsonObject)Spec.DeepClone();
        view["id"] = Id;
        view["status"] = Status;
        view["publishedVersion"] = PublishedVersion;
        view["publishedAt"] = PublishedAt;
        view["advanced"] = false;
        view["createdAt"] = CreatedAt;
        view["updatedAt"] = UpdatedAt;
        return view;
    }
}

public sealed record Turn(string Role, string Text, DateTimeOffset At);

public sealed class Session
{
    public required string Id { get; init; }
    public required Agent Agent { get; init; }
    public required string Mode { get; init; }
    public required string EndUserRef { get; init; }
    public string? DisplayName { get; init; }
    public string? SubOrg { get; init; }
    public JsonNode? Context { get; init; }
    public bool Test { get; init; }
    public string Status { get; set; } = "active";
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? EndedAt { get; set; }
    public List<Turn> Transcript { get; } = new();

    public double DurationSeconds => ((EndedAt ?? DateTimeOffset.UtcNow) - StartedAt).TotalSeconds;

    public object View() => new
    {
        sessionId = Id,
        mode = Mode,
        status = Status,
        agent = new { id = Agent.Id, name = Agent.Name },
        startedAt = StartedAt,
        endedAt = EndedAt,
        durationSeconds = EndedAt is null ? (double?)null : DurationSeconds,
        endUser = new { @ref = EndUserRef },
        transcript = Transcript.Select(t => new { role = t.Role, text = t.Text, at = t.At }),
        test = Test,
        context = Context,
    };
}

public sealed class Document
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? ContentType { get; init; }
    public long SizeBytes { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public List<string> AgentIds { get; } = new();

    public object View() => new
    {
        id = Id, name = Name, sizeBytes = SizeBytes, contentType = ContentType,
        chunkCount = (int)Math.Max(1, (SizeBytes + 999) / 1000), createdAt = CreatedAt, agentIds = AgentIds, status = "ready",
    };
}

public sealed class Avatar
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Type { get; init; }
    public long SizeBytes { get; init; }
    public string? PreviewUrl { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;

    public object View() => new
    {
        id = Id, name = Name, source = "custom", type = Type, status = "ready", error = (string?)null,
        lipSync = "visemes", report = new { originalBytes = SizeBytes }, files = new { model = "/media/avatars/" + Id + "/model" },
        previewUrl = PreviewUrl, sizeBytes = SizeBytes, createdAt = CreatedAt,
    };
}

public sealed class AvatarUpload
{
    public required string Id { get; init; }
    public required string FileName { get; init; }
    public string? Name { get; init; }
    public long Size { get; init; }
    public int PartSize { get; init; }
    public int PartCount => (int)((Size + PartSize - 1) / PartSize);
    public SortedSet<int> Received { get; } = new();
    public string? AvatarId { get; set; }
    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddDays(1);

    public object View() => new
    {
        uploadId = Id, status = AvatarId is null ? "uploading" : "complete", partSize = PartSize, partCount = PartCount,
        sizeBytes = Size, received = Received, avatarId = AvatarId, expiresAt = ExpiresAt,
    };
}

public sealed class Video
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string? Description { get; init; }
    public required string Filename { get; init; }
    public required string MimeType { get; init; }
    public long Bytes { get; init; }
    public bool SharedWithSubOrgs { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;

    public object View() => new
    {
        id = Id, title = Title, description = Description ?? "", status = "UPLOADING", failure = (string?)null,
        sharedWithSubAccounts = SharedWithSubOrgs, shared = SharedWithSubOrgs, filename = Filename,
        durationSeconds = (double?)null, width = (int?)null, height = (int?)null, sourceBytes = Bytes, storedBytes = 0L,
        whatsappReady = false, posterUrl = (string?)null, thumbUrl = (string?)null, previewUrl = (string?)null,
        createdAt = CreatedAt, readyAt = (DateTimeOffset?)null,
    };
}
