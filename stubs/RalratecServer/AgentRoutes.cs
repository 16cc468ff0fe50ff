// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalratecServer;

/// <summary>Agents, their knowledge and their placements.</summary>
public static class AgentRoutes
{
    private static readonly Regex PlacementKey = new("^[a-z0-9][a-z0-9-]{1,62}$");

    public static void MapAgentRoutes(this RouteGroupBuilder api)
    {
        api.MapGet("agents", (Store store, string? status, string? q, int? limit, string? cursor) =>
            Wire.PageResult(store.Agents.Values
                .Where(a => status is null || a.Status == status)
                .Where(a => q is null || a.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.View()), limit, cursor));

        api.MapPost("agents", async (Store store, HttpRequest request) =>
        {
            var spec = await request.BodyAsync();
            var issues = new Issues();
            issues.Require(spec.Str("name"), "name");
            foreach (var key in spec.Strings("placements").Where(k => !PlacementKey.IsMatch(k)))
            {
                issues.Add("placements", "Placement key '" + key + "' has the wrong shape.");
            }

            issues.ThrowIfAny();
            var agent = new Agent { Id = store.NewId("agt"), Spec = spec };
            store.Agents[agent.Id] = agent;
            return Results.Created("agents/" + agent.Id, agent.View());
        });

        api.MapGet("agents/{id}", (Store store, string id) => store.AgentOf(id).View());

        api.MapPatch("agents/{id}", async (Store store, string id, HttpRequest request) =>
        {
            var agent = store.AgentOf(id);
            foreach (var (name, value) in await request.BodyAsync())
            {
                if (value is not null)
                {
                    agent.Spec[name] = value.DeepClone();
                }
            }

            agent.UpdatedAt = DateTimeOffset.UtcNow;
            return agent.View();
        });

        api.MapDelete("agents/{id}", (Store store, string id) =>
        {
            store.AgentOf(id);
            store.Agents.Remove(id);
            foreach (var document in store.Documents.Values)
            {
                document.AgentIds.Remove(id);
            }

            return Results.NoContent();
        });

        api.MapPost("agents/{id}/publish", async (Store store, string id, HttpRequest request) =>
        {
            var agent = store.AgentOf(id);
            agent.PublishedVersion = (agent.PublishedVersion ?? 0) + 1;
            agent.Status = "published";
            agent.PublishedAt = DateTimeOffset.UtcNow;
            agent.Label = (await request.BodyAsync()).Str("label") ?? agent.Label;
            return new { agent = agent.View(), version = agent.PublishedVersion };
        });

        api.MapPut("agents/{id}/knowledge", async (Store store, string id, HttpRequest request) =>
        {
            var agent = store.AgentOf(id);
            var ids = (await request.BodyAsync()).Strings("documentIds").ToList();
            var issues = new Issues();
            foreach (var missing in ids.Where(d => !store.Documents.ContainsKey(d)))
            {
                issues.Add("documentIds", "Document " + missing + " does not exist.");
            }

            issues.ThrowIfAny();
            foreach (var document in store.Documents.Values)
            {
                document.AgentIds.Remove(id);
                if (ids.Contains(document.Id))
                {
                    document.AgentIds.Add(id);
                }
            }

            agent.Spec["knowledge"] = new JsonObject { ["documentIds"] = new JsonArray(ids.Select(d => (JsonNode?)d).ToArray()) };
            agent.UpdatedAt = DateTimeOffset.UtcNow;
            return agent.View();
        });

        api.MapGet("placements/{key}", (Store store, string key) =>
        {
            if (!PlacementKey.IsMatch(key))
            {
                throw ApiError.Invalid("key", "A placement key is 2 to 63 lowercase letters, digits or hyphens.");
            }

            var agent = store.Agents.Values.FirstOrDefault(a => a.Spec.Strings("placements").Contains(key))
                ?? throw ApiError.NotFound("Placement " + key);
            var scoring = agent.Spec["scoring"];
            return new
            {
                key,
                agent = new { id = agent.Id, name = agent.Name },
                modes = agent.Modes,
                defaultMode = agent.DefaultMode,
                avatar = agent.Spec["experience"]?["avatar"] is JsonObject avatar
                    ? new { id = avatar.Str("avatarId"), background = avatar.Str("background"), framing = avatar.Str("framing") }
                    : null,
                scoring = scoring is null ? null : new { enabled = scoring.Bool("enabled") ?? false, passMark = scoring.Long("passMark") },
                maxMinutes = agent.Spec["session"].Long("maxMinutes"),
            };
        });
    }
}
