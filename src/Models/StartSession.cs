namespace Ralratec.Sdk.Models;

/// <summary>Who the agent is talking to.</summary>
public sealed record EndUser(string Ref, string? DisplayName = null);

/// <summary>Body for starting a session. Send AgentId or Placement. One, not both.</summary>
public sealed record StartSessionRequest(
	string? AgentId,
	string Mode,
	EndUser? EndUser = null,
	string? Locale = null,
	System.Text.Json.JsonElement? Context = null,
	string? Placement = null)
{
	/// <summary>Start a session against a placement.</summary>
	public static StartSessionRequest ForPlacement(string placement, string mode,
		EndUser? endUser = null, string? locale = null, System.Text.Json.JsonElement? context = null)
		=> new(AgentId: null, Mode: mode, EndUser: endUser, Locale: locale, Context: context, Placement: placement);

	/// <summary>Check locally that exactly one of AgentId or Placement is set.</summary>
	public void Validate()
	{
		var hasAgent = !string.IsNullOrEmpty(AgentId);
		var hasPlacement = !string.IsNullOrEmpty(Placement);
		// Equal flags mean both are set or neither is, and an empty string counts as unset.
		if (hasAgent == hasPlacement)
		{
			throw new ArgumentException(hasAgent
				? "Set either AgentId or Placement on StartSessionRequest, not both."
				: "StartSessionRequest needs an AgentId or a Placement.");
		}
	}
}

/// <summary>Typed helpers for the practice context a session carries.</summary>
public static class PracticeContext
{
	/// <summary>Build a practice context object. An explicit session or resume argument wins over a <paramref name="values"/> entry of the same key.</summary>
	public static System.Text.Json.JsonElement Create(
		int? session = null, bool? resume = null,
		IReadOnlyDictionary<string, object?>? values = null)
	{
		// A null session skips this check, and only a given value below 1, such as 0, throws.
		if (session is < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(session), "The session number starts at 1.");
		}

		// With ordinal keys, "Session" and "session" stay separate entries, and only the exact
		// "session" and "resume" keys get overridden.
		var map = new Dictionary<string, object?>(StringComparer.Ordinal);
		if (values != null)
		{
			foreach (var kv in values)
			{
				map[kv.Key] = kv.Value;
			}
		}
		// This runs after the copy from values, so an explicit argument overwrites an entry with
		// the same key.
		if (session.HasValue)
		{
			map["session"] = session.Value;
		}
		if (resume.HasValue)
		{
			map["resume"] = resume.Value;
		}

		return System.Text.Json.JsonSerializer.SerializeToElement(map);
	}
}
