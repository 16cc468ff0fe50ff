// Part of the plain in-memory stand-in for the Ralratec API (see Program.cs), not the platform.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalratecServer;

/// <summary>The WhatsApp surface: numbers, messages, media, templates, sequences, conversations, billing and calling.</summary>
public static class WhatsAppRoutes
{
    private static readonly Regex TemplateName = new("^[a-z0-9_]+$");

    /// <summary>The kinds of content a message carries; a send gives exactly one.</summary>
    private static readonly string[] Contents = { "template", "text", "media", "video", "interactive" };

    public static void MapWhatsAppRoutes(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("whatsapp");
        MapMessages(group);
        MapTemplates(group);
        MapSequences(group);
        MapConversations(group);
        MapBilling(group);
        MapCalling(group);
    }

    private static void MapMessages(RouteGroupBuilder group)
    {
        group.MapGet("numbers", (Store store) => new { items = store.WhatsApp.Numbers.Values.Select(n => n.View()) });
        group.MapGet("numbers/{id}", (Store store, string id) => store.WhatsApp.NumberOf(id).View());
        group.MapGet("numbers/{id}/calling", (Store store, string id) => store.WhatsApp.NumberOf(id).Calling());

        group.MapPost("media", async (Store store, HttpRequest request) =>
        {
            var (_, file) = await FormFileAsync(request);
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            var media = new WaMedia(store.NewId("wmd"), file.ContentType ?? "application/octet-stream", file.FileName, bytes.ToArray());
            store.WhatsApp.Media[media.Id] = media;
            return Results.Created("whatsapp/media/" + media.Id, media.View());
        });

        group.MapPost("messages", async (Store store, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var body = await request.BodyAsync();
            var number = wa.NumberOf(body.Str("numberId"));
            var issues = new Issues();
            var (to, userId) = WhatsAppState.Person(body, issues);
            var given = Contents.Where(c => body[c] is not null).ToList();
            if (given.Count != 1)
            {
                issues.Add("content", "Give exactly one of " + string.Join(", ", Contents) + ".");
            }

            var kind = given.FirstOrDefault() ?? "";
            var content = body[kind];
            var (text, template, media, tracked) = ((string?)null, (JsonNode?)null, (WaMedia?)null, false);
            switch (kind)
            {
                case "text":
                    text = issues.Require(body.Str("text"), "text");
                    break;
                case "template":
                    template = TemplateOf(content, issues, "template");
                    break;
                case "media":
                    text = content.Str("caption");
                    media = wa.Media.GetValueOrDefault(content.Str("mediaId") ?? "");
                    if (media is null)
                    {
                        issues.Add("media.mediaId", "media.mediaId must be the id of an uploaded media.");
                    }

                    break;
                case "video":
                    text = content.Str("caption");
                    tracked = content.Bool("tracked") ?? false;
                    template = content?["template"] is { } carried ? TemplateOf(carried, issues, "video.template") : null;
                    if (!store.Videos.ContainsKey(content.Str("videoId") ?? ""))
                    {
                        issues.Add("video.videoId", "video.videoId must be the id of a registered video.");
                    }

                    break;
                case "interactive":
                    text = issues.Require(content.Str("body"), "interactive.body");
                    if (content.Str("type") is not ("buttons" or "list"))
                    {
                        issues.Add("interactive.type", "interactive.type is buttons or list.");
                    }

                    break;
            }

            issues.ThrowIfAny();
            var message = wa.Send(number.Id, to, userId, body.Str("endUserRef"), new WaMessage
            {
                Type = kind, Text = text, Template = template, Media = media, ClientRef = body.Str("clientRef"), TtlSeconds = (int?)body.Long("ttlSeconds"),
            }, template is null ? "SERVICE" : CategoryOf(wa, number.Id, template));
            if (body["optIn"] is JsonObject optIn)
            {
                wa.Consent[to ?? userId!] = ("opted_in", Wire.When(optIn.Str("at")), optIn.Str("source"));
            }

            var token = tracked ? store.NewId("wvl") : null;
            return new
            {
                id = message.Id, status = "accepted", conversationId = message.ConversationId, estimatedSendAt = message.At,
                expiresAt = message.ExpiresAt, clientRef = message.ClientRef, replayed = false,
                videoLink = token is null ? null : new { token, url = request.Scheme + "://" + request.Host + "/v/" + token },
            };
        });

        group.MapGet("messages/{id}", (Store store, string id) => Wire.Of(store.WhatsApp.Messages, id, "Message").View());

        group.MapGet("messages/{id}/media", (Store store, string id) =>
            Wire.Of(store.WhatsApp.Messages, id, "Message").Media is { } media
                ? Results.File(media.Content, media.Mime, media.Filename)
                : throw ApiError.NotFound("Media of message " + id));
    }

    private static void MapTemplates(RouteGroupBuilder group)
    {
        group.MapGet("templates", (Store store, string? numberId, string? status, string? name) => new
        {
            items = store.WhatsApp.Templates.Values
                .Where(t => (numberId is null || t.NumberId == numberId) && (status is null || t.Status == status) && (name is null || t.Name == name))
                .Select(t => t.View()),
        });

        group.MapGet("templates/{id}", (Store store, string id) => Wire.Of(store.WhatsApp.Templates, id, "Template").View());

        group.MapPost("templates", async (Store store, HttpRequest request) =>
        {
            var template = NewTemplate(store.WhatsApp, await request.BodyAsync(), callPermission: false);
            return Results.Created("whatsapp/templates/" + template.Id, template.View());
        });

        // Review is not modelled: a template stays pending until deleted, unless it came from the
        // library, whose entries are already reviewed.
        group.MapPatch("templates/{id}", async (Store store, string id, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var template = Wire.Of(wa.Templates, id, "Template");
            if (template.Status == "approved")
            {
                throw ApiError.Conflict("Template " + id + " is approved and can no longer be edited.");
            }

            Apply(wa, template, await request.BodyAsync(), new Issues());
            template.Status = "pending";
            return template.View();
        });

        group.MapDelete("templates/{id}", (Store store, string id) =>
            store.WhatsApp.Templates.Remove(id) ? Results.NoContent() : throw ApiError.NotFound("Template " + id));

        group.MapPost("templates/samples", async (Store store, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            string? numberId, format, source;
            if (request.HasFormContentType)
            {
                var (form, file) = await FormFileAsync(request);
                (numberId, format, source) = (form["numberId"].FirstOrDefault(), form["format"].FirstOrDefault()?.ToUpperInvariant(), file.FileName);
                if (format is not ("IMAGE" or "VIDEO" or "DOCUMENT"))
                {
                    throw ApiError.Invalid("format", "format is IMAGE, VIDEO or DOCUMENT.");
                }
            }
            else
            {
                var body = await request.BodyAsync();
                (numberId, format, source) = (body.Str("numberId"), body.Str("format"), body.Str("videoId"));
                if (format != "VIDEO" || !store.Videos.ContainsKey(source ?? ""))
                {
                    throw ApiError.Invalid("videoId", "A JSON sample is format VIDEO with the id of a registered video.");
                }
            }

            wa.NumberOf(numberId);
            var handle = store.NewId("smp");
            wa.Samples[handle] = (format, source ?? "");
            return new { handle };
        });

        group.MapGet("templates/library", (Store store, string? numberId, string? language, string? category, string? industry,
            string? topic, string? usecase, string? search, string? source) =>
        {
            if (numberId is not null)
            {
                store.WhatsApp.NumberOf(numberId);
            }

            return WhatsAppLibrary.List(language, category, industry, topic, usecase, search, source);
        });

        group.MapPost("templates/library", async (Store store, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var body = await request.BodyAsync();
            var number = wa.NumberOf(body.Str("numberId"));
            var entry = WhatsAppLibrary.Entries.FirstOrDefault(e => string.Equals(e.Source, body.Str("source"), StringComparison.OrdinalIgnoreCase)
                    && e.LibraryName == body.Str("libraryName") && e.Language == body.Str("language"))
                ?? throw ApiError.NotFound("Library template " + body.Str("source") + "/" + body.Str("libraryName") + "/" + body.Str("language"));
            var issues = new Issues();
            var name = NameOf(body, issues);
            var inputs = body["buttons"] as JsonArray;
            var buttons = new JsonArray();
            foreach (var (button, i) in entry.Buttons.Select((b, i) => (b, i)))
            {
                var input = inputs?.ElementAtOrDefault(i);
                var value = button.Needs switch { "url" => input.Str("url"), "phone_number" => input.Str("phoneNumber"), _ => null };
                if (button.Needs is not null && string.IsNullOrEmpty(value))
                {
                    issues.Add("buttons", "Button " + (i + 1) + " (" + button.Text + ") needs its " + button.Needs + ".");
                }

                buttons.Add(new JsonObject
                {
                    ["type"] = button.Type, ["text"] = button.Text, ["url"] = button.Needs == "url" ? value : null,
                    ["example"] = input.Str("urlExample"), ["phoneNumber"] = button.Needs == "phone_number" ? value : null,
                });
            }

            issues.ThrowIfAny();
            var template = new WaTemplate
            {
                Id = store.NewId("wat"), NumberId = number.Id, Name = name, Language = entry.Language, Category = entry.Category,
                Status = "approved", Body = entry.Body, Footer = entry.Footer, Buttons = buttons, UpdatedAt = wa.Now(),
                Header = entry.Header is null ? null : new JsonObject { ["format"] = "TEXT", ["text"] = entry.Header },
                Examples = new JsonArray(entry.Examples.Select(e => (JsonNode?)e).ToArray()),
            };
            wa.Templates[template.Id] = template;
            return Results.Created("whatsapp/templates/" + template.Id, template.View());
        });
    }

    private static void MapSequences(RouteGroupBuilder group)
    {
        group.MapGet("sequences", (Store store) => new { items = store.WhatsApp.Sequences.Values.Select(s => s.View(store.WhatsApp.Runs.Values)) });
        group.MapGet("sequences/{id}", (Store store, string id) => SequenceOf(store, id).View(store.WhatsApp.Runs.Values));

        group.MapPost("sequences", async (Store store, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var body = await request.BodyAsync();
            var issues = new Issues();
            var name = issues.Require(body.Str("name"), "name");
            if (body["draft"] is not JsonObject draft)
            {
                throw issues.Add("draft", "draft is required.").Error();
            }

            issues.ThrowIfAny();
            var now = wa.Now();
            var sequence = new WaSequence
            {
                Id = store.NewId("seq"), Name = name, Description = body.Str("description") ?? "", Draft = draft.DeepClone(), CreatedAt = now, UpdatedAt = now,
            };
            wa.Sequences[sequence.Id] = sequence;
            return Results.Created("whatsapp/sequences/" + sequence.Id, sequence.View(wa.Runs.Values));
        });

        group.MapPatch("sequences/{id}", async (Store store, string id, HttpRequest request) =>
        {
            var sequence = SequenceOf(store, id);
            var body = await request.BodyAsync();
            if (body["name"] is not null && string.IsNullOrWhiteSpace(body.Str("name")))
            {
                throw ApiError.Invalid("name", "name may not be blank.");
            }

            if (body["draft"] is { } draft && draft is not JsonObject)
            {
                throw ApiError.Invalid("draft", "draft must be an object.");
            }

            sequence.Name = body.Str("name") ?? sequence.Name;
            sequence.Description = body.Str("description") ?? sequence.Description;
            sequence.Draft = body["draft"]?.DeepClone() ?? sequence.Draft;
            sequence.UpdatedAt = store.WhatsApp.Now();
            return sequence.View(store.WhatsApp.Runs.Values);
        });

        group.MapPost("sequences/{id}/publish", (Store store, string id) =>
        {
            var sequence = SequenceOf(store, id);
            sequence.PublishedVersion = (sequence.PublishedVersion ?? 0) + 1;
            sequence.Definition = sequence.Draft.DeepClone();
            sequence.UpdatedAt = store.WhatsApp.Now();
            return sequence.View(store.WhatsApp.Runs.Values);
        });

        group.MapPost("sequences/{id}/runs", async (Store store, string id, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var sequence = SequenceOf(store, id);
            var body = await request.BodyAsync();
            var number = wa.NumberOf(body.Str("numberId"));
            var issues = new Issues();
            var (to, userId) = WhatsAppState.Person(body, issues);
            issues.ThrowIfAny();
            var version = sequence.PublishedVersion ?? throw ApiError.Conflict("Sequence " + id + " has no published version to run.");
            var run = new WaRun
            {
                Id = store.NewId("run"), SequenceId = id, Version = version, ClientRef = body.Str("clientRef"), EndUserRef = body.Str("endUserRef"),
                Conversation = wa.ConversationFor(number.Id, to, userId, body.Str("endUserRef")), Variables = body["variables"]?.DeepClone(), StartedAt = wa.Now(),
            };
            wa.Runs[run.Id] = run;
            return Results.Created("whatsapp/sequence-runs/" + run.Id, run.View());
        });

        // One answer serves both the list and its page form: newest first, `before` a start time
        // the client sends back from `nextBefore`.
        group.MapGet("sequences/{id}/runs", (Store store, string id, string? status, string? endUserRef, string? before, int? limit) =>
        {
            SequenceOf(store, id);
            var cut = Wire.When(before);
            var all = store.WhatsApp.Runs.Values
                .Where(r => r.SequenceId == id && (status is null || r.Status == status) && (endUserRef is null || r.EndUserRef == endUserRef) && (cut is null || r.StartedAt < cut))
                .OrderByDescending(r => r.StartedAt).ToList();
            var page = all.Take(Math.Clamp(limit ?? 50, 1, 1000)).ToList();
            return new { items = page.Select(r => r.View()), nextBefore = all.Count > page.Count ? page[^1].StartedAt : (DateTimeOffset?)null };
        });

        group.MapGet("sequence-runs/{id}", (Store store, string id) => Wire.Of(store.WhatsApp.Runs, id, "Run").View());

        group.MapPost("sequence-runs/{id}/cancel", (Store store, string id) =>
        {
            var run = Wire.Of(store.WhatsApp.Runs, id, "Run");
            if (run.Status != "running")
            {
                throw ApiError.Conflict("Run " + id + " is already " + run.Status + ".");
            }

            run.Status = "cancelled";
            run.FinishedAt = store.WhatsApp.Now();
            return run.View();
        });
    }

    private static void MapConversations(RouteGroupBuilder group)
    {
        group.MapGet("conversations", (Store store, string? numberId, string? mode, string? endUserRef, int? limit, string? cursor) =>
            Wire.PageResult(store.WhatsApp.Conversations.Values
                .Where(c => (numberId is null || c.NumberId == numberId) && (mode is null || c.Mode == mode) && (endUserRef is null || c.EndUserRef == endUserRef))
                .OrderByDescending(c => c.Latest).Select(c => c.View()), limit, cursor));

        group.MapPost("conversations/search", async (Store store, HttpRequest request, int? limit, string? cursor) =>
        {
            var issues = new Issues();
            var (to, userId) = WhatsAppState.Person(await request.BodyAsync(), issues);
            issues.ThrowIfAny();
            return Wire.PageResult(store.WhatsApp.Conversations.Values.Where(c => c.Is(to, userId))
                .OrderByDescending(c => c.Latest).Select(c => c.View()), limit, cursor);
        });

        group.MapGet("conversations/{id}", (Store store, string id) => ConversationOf(store, id).View());

        group.MapGet("conversations/{id}/messages", (Store store, string id, int? limit, string? cursor) =>
            Wire.PageResult(ConversationOf(store, id).Messages.Select(m => m.View()), limit, cursor));

        group.MapPost("conversations/{id}/handover", async (Store store, string id, HttpRequest request) =>
        {
            var conversation = ConversationOf(store, id);
            var body = await request.BodyAsync();
            var issues = new Issues();
            var reason = issues.Require(body.Str("reason"), "reason");
            issues.ThrowIfAny();
            (conversation.Mode, conversation.HandoverReason, conversation.HandoverTeam) = ("human", reason, body.Str("team"));
            return conversation.View();
        });

        group.MapPost("conversations/{id}/resume", (Store store, string id) =>
        {
            var conversation = ConversationOf(store, id);
            (conversation.Mode, conversation.HandoverReason, conversation.HandoverTeam) = ("automatic", null, null);
            return conversation.View();
        });

        group.MapPut("recipients/consent", async (Store store, HttpRequest request) =>
        {
            var body = await request.BodyAsync();
            var issues = new Issues();
            var (to, userId) = WhatsAppState.Person(body, issues);
            var status = body.Str("status");
            var at = Wire.When(body.Str("at"));
            if (status is not ("opted_in" or "opted_out"))
            {
                issues.Add("status", "status is opted_in or opted_out.");
            }
            else if (status == "opted_in" && (at is null || string.IsNullOrWhiteSpace(body.Str("source"))))
            {
                issues.Add("at", "An opt-in needs its time (at) and its source.");
            }

            issues.ThrowIfAny();
            store.WhatsApp.Consent[to ?? userId!] = (status!, at, body.Str("source"));
            return Results.NoContent();
        });

        group.MapPost("recipients/erase", async (Store store, HttpRequest request) =>
        {
            var issues = new Issues();
            var (to, userId) = WhatsAppState.Person(await request.BodyAsync(), issues);
            issues.ThrowIfAny();
            foreach (var message in store.WhatsApp.Conversations.Values.Where(c => c.Is(to, userId)).SelectMany(c => c.Messages))
            {
                message.Erase();
            }

            return Results.NoContent();
        });
    }

    private static void MapBilling(RouteGroupBuilder group)
    {
        group.MapGet("balance", (Store store) => new
        {
            currency = store.WhatsApp.Currency, balanceMicro = store.WhatsApp.BalanceMicro, heldMicro = 0L, creditLimitMicro = 0L,
            availableMicro = store.WhatsApp.BalanceMicro, lowBalanceMicro = 100 * store.WhatsApp.FeeMicro,
        });

        group.MapGet("usage", (Store store, string? from, string? to) =>
        {
            var (first, last) = (Wire.When(from)?.UtcDateTime.Date, Wire.When(to)?.UtcDateTime.Date);
            return new
            {
                items = store.WhatsApp.Charges
                    .Where(c => (first is null || c.At.UtcDateTime.Date >= first) && (last is null || c.At.UtcDateTime.Date <= last))
                    .GroupBy(c => (Day: c.At.ToString("yyyy-MM-dd"), c.NumberId, c.Category))
                    .Select(g => new
                    {
                        day = g.Key.Day, organizationId = store.OrganizationId, numberId = g.Key.NumberId, category = g.Key.Category,
                        currency = store.WhatsApp.Currency, messages = g.Count(), feeMicro = g.Sum(c => c.FeeMicro), chargedMicro = g.Sum(c => c.FeeMicro),
                    }),
            };
        });

        group.MapGet("charges", (Store store, string? from, string? to, int? limit, string? cursor, string? format) =>
        {
            var (first, last) = (Wire.When(from), Wire.Until(to));
            var rows = store.WhatsApp.Charges.Where(c => (first is null || c.At >= first) && (last is null || c.At <= last)).OrderByDescending(c => c.At);
            return format == "csv"
                ? Wire.Csv("whatsapp-charges.csv", new[] { "id", "occurredAt", "numberId", "messageId", "category", "feeMicro", "chargedMicro", "currency" },
                    rows.Select(c => new object?[] { c.Id, c.At.ToString("O"), c.NumberId, c.MessageId, c.Category, c.FeeMicro, c.FeeMicro, store.WhatsApp.Currency }))
                : Wire.PageResult(rows.Select(c => c.View(store, store.WhatsApp.Currency)), limit, cursor);
        });
    }

    private static void MapCalling(RouteGroupBuilder group)
    {
        group.MapPost("call-permissions/check", async (Store store, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var (number, to, _) = CallTarget(wa, await request.BodyAsync());
            var conversation = wa.ConversationFor(number.Id, to, null, null);
            return new { calling = number.Calling(), conversationId = conversation.Id, window = WaConversation.Window, permission = conversation.PermissionView() };
        });

        group.MapPost("call-permissions", async (Store store, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var body = await request.BodyAsync();
            var (number, to, issues) = CallTarget(wa, body, throwNow: false);
            if (body["text"] is not null && body["template"] is not null)
            {
                issues.Add("text", "Give text or template, not both.");
            }

            var template = body["template"] is { } given ? TemplateOf(given, issues, "template") : null;
            issues.ThrowIfAny();
            var message = wa.Send(number.Id, to, null, body.Str("endUserRef"), new WaMessage
            {
                Type = "call_permission_request", Text = body.Str("text"), Template = template, ClientRef = body.Str("clientRef"),
            }, template is null ? "SERVICE" : CategoryOf(wa, number.Id, template));
            var conversation = wa.Conversations[message.ConversationId];
            conversation.Permission = "pending";
            return new
            {
                status = "accepted", conversationId = conversation.Id, messageId = message.Id, permission = conversation.PermissionView(), replayed = false, test = false,
            };
        });

        group.MapPost("call-permission-templates", async (Store store, HttpRequest request) =>
        {
            var template = NewTemplate(store.WhatsApp, await request.BodyAsync(), callPermission: true);
            return Results.Created("whatsapp/templates/" + template.Id, template.View());
        });

        group.MapPost("calls", async (Store store, HttpRequest request) =>
        {
            var wa = store.WhatsApp;
            var body = await request.BodyAsync();
            var (number, to, issues) = CallTarget(wa, body, throwNow: false);
            if (body["context"] is { } context && context is not JsonObject)
            {
                issues.Add("context", "context is an object of strings.");
            }

            issues.ThrowIfAny();
            var call = new WaCall
            {
                Id = store.NewId("wcl"), Number = number, Conversation = wa.ConversationFor(number.Id, to, null, body.Str("endUserRef")),
                AgentId = body.Str("agentId") ?? "", Context = body["context"]?.DeepClone(), ClientRef = body.Str("clientRef") ?? "",
                EndUserRef = body.Str("endUserRef") ?? "", CreatedAt = wa.Now(),
            };
            call.Turns.Add(new Turn("system", "Call placed from " + number.Phone + " to " + to + ".", call.CreatedAt));
            wa.Calls[call.Id] = call;
            return Results.Created("whatsapp/calls/" + call.Id, call.View());
        });

        group.MapGet("calls", (Store store, string? numberId, string? direction, string? conversationId, string? endUserRef, int? limit, string? cursor) =>
            Wire.PageResult(store.WhatsApp.Calls.Values
                .Where(c => (numberId is null || c.Number.Id == numberId) && (direction is null || direction == "business_initiated")
                    && (conversationId is null || c.Conversation.Id == conversationId) && (endUserRef is null || c.EndUserRef == endUserRef))
                .OrderByDescending(c => c.CreatedAt).Select(c => c.View()), limit, cursor));

        group.MapGet("calls/{id}", (Store store, string id) => Wire.Of(store.WhatsApp.Calls, id, "Call").View());

        group.MapGet("calls/{id}/transcript", (Store store, string id) => new
        {
            callId = id, turns = Wire.Of(store.WhatsApp.Calls, id, "Call").Turns.Select(t => new { role = t.Role, text = t.Text, at = t.At }),
        });

        group.MapPost("calls/{id}/end", (Store store, string id) =>
        {
            var call = Wire.Of(store.WhatsApp.Calls, id, "Call");
            if (call.EndedAt is not null)
            {
                throw ApiError.Conflict("Call " + id + " has already ended.");
            }

            (call.Status, call.EndedAt) = ("ended", store.WhatsApp.Now());
            call.Turns.Add(new Turn("system", "Call ended after " + call.DurationSeconds + " s.", call.EndedAt.Value));
            return call.View();
        });
    }

    /// <summary>The number and the phone a calling request names; the issues found, thrown at once unless asked not to.</summary>
    private static (WaNumber Number, string To, Issues Issues) CallTarget(WhatsAppState wa, JsonObject body, bool throwNow = true)
    {
        var number = wa.NumberOf(body.Str("numberId"));
        var issues = new Issues();
        var to = issues.Require(body.Str("to"), "to");
        if (throwNow)
        {
            issues.ThrowIfAny();
        }

        return (number, to, issues);
    }

    /// <summary>A template to send: its name, language and components as given.</summary>
    private static JsonNode? TemplateOf(JsonNode? node, Issues issues, string field)
    {
        issues.Require(node.Str("name"), field + ".name");
        issues.Require(node.Str("language"), field + ".language");
        return node?.DeepClone();
    }

    /// <summary>The category a template send is charged under: the stored template's, else UTILITY.</summary>
    private static string CategoryOf(WhatsAppState wa, string numberId, JsonNode template) =>
        wa.Templates.Values.FirstOrDefault(t => t.NumberId == numberId && t.Name == template.Str("name") && t.Language == template.Str("language"))?.Category
        ?? "UTILITY";

    private static string NameOf(JsonNode body, Issues issues)
    {
        var name = body.Str("name") ?? "";
        if (!TemplateName.IsMatch(name))
        {
            issues.Add("name", "name is lowercase letters, digits and underscores.");
        }

        return name;
    }

    private static WaTemplate NewTemplate(WhatsAppState wa, JsonObject body, bool callPermission)
    {
        var number = wa.NumberOf(body.Str("numberId"));
        var issues = new Issues();
        var template = new WaTemplate
        {
            Id = wa.Store.NewId("wat"), NumberId = number.Id, Name = NameOf(body, issues), Language = issues.Require(body.Str("language"), "language"),
            CallPermission = callPermission,
        };
        Apply(wa, template, body, issues);
        wa.Templates[template.Id] = template;
        return template;
    }

    /// <summary>
    /// Checks the content fields of a create or an edit and then sets them all: an edit sends the
    /// whole content, so a part it leaves out (header, footer, buttons) is gone. Only the category
    /// is kept when not sent.
    /// </summary>
    private static void Apply(WhatsAppState wa, WaTemplate template, JsonObject body, Issues issues)
    {
        var text = issues.Require(body.Str("body"), "body");
        var format = body.Str("parameterFormat") ?? "positional";
        if (format is not ("positional" or "named"))
        {
            issues.Add("parameterFormat", "parameterFormat is positional or named.");
        }

        var header = body["header"] switch
        {
            null => null,
            JsonObject rich => (JsonObject)rich.DeepClone(),
            var line => new JsonObject { ["format"] = "TEXT", ["text"] = line.DeepClone() },
        };
        var kind = header.Str("format")?.ToUpperInvariant();
        if (kind is "IMAGE" or "VIDEO" or "DOCUMENT"
            ? !(wa.Samples.TryGetValue(header.Str("handle") ?? "", out var sample) && sample.Format == kind)
            : header is not null && kind is not ("TEXT" or "LOCATION"))
        {
            issues.Add("header", "A header is TEXT or LOCATION, or IMAGE, VIDEO or DOCUMENT with the handle of a sample of that format.");
        }

        issues.ThrowIfAny();
        template.Category = body.Str("category") ?? template.Category;
        (template.ParameterFormat, template.Header, template.Body, template.Footer) = (format, header, text, body.Str("footer"));
        template.Examples = body["examples"]?.DeepClone();
        template.Buttons = body["buttons"] is JsonArray buttons ? (JsonArray)buttons.DeepClone() : new JsonArray();
        template.UpdatedAt = wa.Now();
    }

    private static WaSequence SequenceOf(Store store, string id) => Wire.Of(store.WhatsApp.Sequences, id, "Sequence");

    private static WaConversation ConversationOf(Store store, string id) => Wire.Of(store.WhatsApp.Conversations, id, "Conversation");

    /// <summary>The form of a multipart upload and its non-empty <c>file</c> part.</summary>
    private static async Task<(IFormCollection Form, IFormFile File)> FormFileAsync(HttpRequest request)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : throw ApiError.Invalid("file", "Send the file as multipart/form-data.");
        return (form, form.Files["file"] is { Length: > 0 } file ? file : throw ApiError.Invalid("file", "file is required and may not be empty."));
    }
}
