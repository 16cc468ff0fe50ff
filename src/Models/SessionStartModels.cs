using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>Body of a test-session start request.</summary>
public sealed record TestSessionRequest(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("endUser")] EndUser? EndUser = null,
    [property: JsonPropertyName("locale")] string? Locale = null,
    [property: JsonPropertyName("context")] JsonElement? Context = null
);

/// <summary>Resolved agent in a session response.</summary>
public sealed record AgentRef(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name
);

/// <summary>Response to a session start, with optional LiveKit room credentials.</summary>
public sealed record SessionStarted(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("agent")] AgentRef Agent,
    [property: JsonPropertyName("startedAt")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("maxSessionSeconds")] int? MaxSessionSeconds,
    [property: JsonPropertyName("livekitUrl")] string? LivekitUrl = null,
    [property: JsonPropertyName("token")] string? Token = null,
    [property: JsonPropertyName("tokenExpiresAt")] DateTimeOffset? TokenExpiresAt = null,
    [property: JsonPropertyName("participantIdentity")] string? ParticipantIdentity = null,
    [property: JsonPropertyName("greeting")] string? Greeting = null,
    [property: JsonPropertyName("avatar")] SessionAvatar? Avatar = null,
    [property: JsonPropertyName("visemes")] SessionVisemes? Visemes = null
);

/// <summary>A transcript row.</summary>
public sealed record TranscriptEntry(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("at")] DateTimeOffset? At
);

/// <summary>An end-user reference.</summary>
public sealed record EndUserRefInfo(
    [property: JsonPropertyName("ref")] string Ref
);
