/*
 * Provides shared helpers and end-to-end tests for the WhatsApp client, run against the
 * collection's shared server. WhatsAppTesting hands out phone recipients numbered from one
 * interlocked counter, plus short random tags, so tests on the shared server keep their
 * conversations, keys and template names apart. Its OwnAsync runs a test against a private server
 * started with extra settings and disposes it afterwards. Each WhatsAppTests test builds its own
 * client, drives one area such as sending, templates, sequences, billing or calling, and checks
 * both the returned records and what later reads show.
 */
using System.Text;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>What the WhatsApp tests share: the stand-in's number, new people, private stand-ins.</summary>
internal static class WhatsAppTesting
{
    /// <summary>The number the stand-in starts with unless configured otherwise.</summary>
    public const string Number = "wa_num_1";

    /// <summary>
    /// This is the counter behind Someone. Each call increments it with Interlocked and pads the
    /// value to seven digits after the fixed prefix, so the first call ends in 0000001 and numbers
    /// do not repeat within a run.
    /// </summary>
    private static int _people;

    /// <summary>A phone no other test has written to.</summary>
    public static WhatsAppRecipient Someone() => WhatsAppRecipient.Phone("+1555" + Interlocked.Increment(ref _people).ToString("D7"));

    /// <summary>
    /// Takes eight hex characters from a new GUID, for unique names, prefixes and keys.
    /// </summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>Runs <paramref name="test"/> against a stand-in of its own, for settings the shared one must not have.</summary>
    public static async Task OwnAsync(string[] settings, Func<StandInServer, Task> test)
    {
        var own = await StandInServer.StartAsync(settings);
        try
        {
            await test(own);
        }
        finally
        {
            // Disposal sits in finally, so the private server is shut down even when the test
            // throws.
            await own.DisposeAsync();
        }
    }

    /// <summary>
    /// Creates a video record declared as a 2,048-byte MP4 and returns only its video part; sends
    /// and sample uploads use its id.
    /// </summary>
    public static async Task<RalratecVideo> VideoAsync(this IRalratecClient client) =>
        (await client.Videos.CreateAsync(new RalratecVideoUpload("Tour", "tour.mp4", "video/mp4", 2048))).Video;
}

/// <summary>The WhatsApp surface, through <c>RalratecClient.Create</c> against the stand-in.</summary>
[Collection(StandInCollection.Name)]
public sealed class WhatsAppTests(StandInServer server)
{
    private const string Number = WhatsAppTesting.Number;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own client against the
    /// shared server.
    /// </summary>
    private readonly IRalratecClient _client = server.Client();
    private RalratecWhatsApp WhatsApp => _client.WhatsApp;

    private static WhatsAppRecipient Someone() => WhatsAppTesting.Someone();

    [Fact]
    public Task List_whatsapp_numbers() => WhatsAppTesting.OwnAsync(
        new[] { "--Ralratec:WhatsApp:NumberId=wa_line_9", "--Ralratec:WhatsApp:Phone=+15550100009", "--Ralratec:WhatsApp:Name=Support" },
        async own =>
        {
            // The private server is configured with a different number, so the list holds only
            // that one.
            var whatsApp = own.Client().WhatsApp;

            var numbers = await whatsApp.ListNumbersAsync();
            var one = await whatsApp.GetNumberAsync("wa_line_9");

            Assert.Equal(new WhatsAppNumber("wa_line_9", "+15550100009", "Support", "connected"), Assert.Single(numbers));
            Assert.Equal(numbers[0], one);
            // The default number id does not exist on this private server, which answers 404.
            Assert.Equal(404, (await Assert.ThrowsAsync<RalratecApiException>(() => whatsApp.GetNumberAsync(Number))).Status);
            // An empty id fails with ArgumentException rather than an API error.
            await Assert.ThrowsAsync<ArgumentException>(() => whatsApp.GetNumberAsync(""));
        });

    [Fact]
    public async Task Send_whatsapp_messages()
    {
        // All six sends go to one fresh person, so they share one conversation whose messages are
        // exactly these.
        var to = Someone();
        var media = await WhatsApp.UploadMediaAsync(new MemoryStream(new byte[] { 1, 2, 3 }), "map.png", "image/png");
        var video = await _client.VideoAsync();
        // Two body values, a header text and a URL button make three components, the count checked
        // on the stored message below.
        var template = WhatsAppTemplateMessage.WithBody("order_shipped", "en", "Ada", "A-1").WithHeaderText("Ada").WithUrlButton(0, "A-1");

        // The sends are awaited one at a time in this order, so the listed messages, oldest first,
        // line up with this array.
        var sent = new[]
        {
            await WhatsApp.SendTemplateAsync(Number, to, template, new WhatsAppSendOptions { ClientRef = "ref-1", TtlSeconds = 60 }),
            await WhatsApp.SendTextAsync(Number, to, "Shipped today."),
            await WhatsApp.SendMediaAsync(Number, to, media.MediaId, "The map"),
            await WhatsApp.SendVideoAsync(Number, to, video.Id, "A tour"),
            await WhatsApp.SendTrackedVideoAsync(Number, to, video.Id, template: template),
            await WhatsApp.SendInteractiveAsync(Number, to, WhatsAppInteractive.Buttons("Pick one", new WhatsAppReplyButton("y", "Yes"))),
        };
        var messages = (await WhatsApp.ListMessagesAsync(sent[0].ConversationId)).Items;

        Assert.Single(sent.Select(s => s.ConversationId).Distinct());
        // ExpiresAt is the estimated send time plus the 60-second TTL.
        Assert.Equal(("ref-1", sent[0].EstimatedSendAt!.Value.AddSeconds(60)), (sent[0].ClientRef, sent[0].ExpiresAt));
        Assert.Equal(sent.Select(s => s.Id), messages.Select(m => m.Id));
        Assert.Equal(new[] { "template", "text", "media", "video", "video", "interactive" }, messages.Select(m => m.Type));
        // The template and the tracked video carry no text; the media and video captions become
        // the message text.
        Assert.Equal(new[] { null, "Shipped today.", "The map", "A tour", null, "Pick one" }, messages.Select(m => m.Text));
        Assert.Equal(("order_shipped", 3), (messages[0].Template!.Name, messages[0].Template!.Components!.Count));
        // The tracked video was sent with the template, so its stored message names that template.
        Assert.Equal(("order_shipped", media.MediaId), (messages[4].Template!.Name, messages[2].Media!.MediaId));
        Assert.Null(sent[3].VideoLink);
        // Only the tracked video gets a link, and its URL ends with the link's token.
        Assert.EndsWith("/" + sent[4].VideoLink!.Token, sent[4].VideoLink!.Url);
        var unknown = await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.SendMediaAsync(Number, to, "wmd_none"));
        // The server refuses an unknown media id with a 400 validation error.
        Assert.Equal((400, "VALIDATION_ERROR"), (unknown.Status, unknown.Code));
    }

    [Fact]
    public async Task Send_templates_in_bulk()
    {
        var template = WhatsAppTemplateMessage.WithBody("weekly_digest", "en", "Ada");
        // Four items, each to a fresh person; their ids b1 to b4 come back as client refs.
        var items = Enumerable.Range(1, 4).Select(i => new WhatsAppBulkTemplate("b" + i, Someone(), template)).ToList();
        // Both calls below share this unique prefix, but their item ids differ, so no key repeats
        // and nothing is replayed.
        var options = new WhatsAppBulkOptions { Concurrency = 2, KeyPrefix = "bulk-" + WhatsAppTesting.Tag() };

        var fromList = await WhatsApp.SendTemplatesAsync(Number, items.Take(2), options).ToListAsync();
        var fromStream = await WhatsApp.SendTemplatesAsync(Number, items.Skip(2).ToAsyncEnumerable(), options).ToListAsync();
        // Concurrency 2 does not fix the order of outcomes, so they are sorted by item id before
        // comparing.
        var outcomes = fromList.Concat(fromStream).OrderBy(o => o.Item.Id).ToList();
        var phones = new List<string>();
        foreach (var outcome in outcomes)
        {
            // Reading each conversation's phone shows that every item reached its own recipient.
            phones.Add((await WhatsApp.GetConversationAsync(outcome.Result!.ConversationId)).Phone);
        }

        Assert.Equal(items.Select(i => i.Id), outcomes.Select(o => o.Result!.ClientRef));
        Assert.Equal(items.Select(i => i.Recipient.To), phones);
        Assert.All(outcomes, o => Assert.False(o.Stopped));
        // The lambda covers both the call and the enumeration, so the ArgumentException for an
        // empty number id is caught wherever it is raised.
        await Assert.ThrowsAsync<ArgumentException>(async () => await WhatsApp.SendTemplatesAsync("", items).ToListAsync());
    }

    [Fact]
    public async Task Handle_whatsapp_media()
    {
        var bytes = Encoding.UTF8.GetBytes("%PDF-1.4 invoice");
        // The upload result records id, content type, file name and byte length, all compared
        // through record equality below.
        var media = await WhatsApp.UploadMediaAsync(new MemoryStream(bytes), "invoice.pdf", "application/pdf");
        var sent = await WhatsApp.SendMediaAsync(Number, Someone(), media.MediaId, "Your invoice");
        var text = await WhatsApp.SendTextAsync(Number, Someone(), "No media here");

        var message = await WhatsApp.GetMessageAsync(sent.Id);
        // Media is downloaded by message id, not by media id.
        var file = await WhatsApp.DownloadMediaAsync(sent.Id);

        Assert.Equal(new WhatsAppMedia(media.MediaId, "application/pdf", "invoice.pdf", bytes.Length), media);
        Assert.Equal((media, "Your invoice", sent.ConversationId), (message.Media, message.Text, message.ConversationId));
        Assert.Equal(("application/pdf", "invoice.pdf"), (file.ContentType, file.FileName));
        Assert.Equal(bytes, file.Content);
        // A text message has no media, so downloading from it returns 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.DownloadMediaAsync(text.Id))).Status);
    }

    [Fact]
    public async Task Manage_whatsapp_templates()
    {
        // The tag keeps the template name unique on the shared server; the capitalized name tried
        // at the end is refused on its name field.
        var name = "receipt_" + WhatsAppTesting.Tag();
        // These sample uploads return handles that rich headers refer to: one from raw image
        // bytes, one from an existing video record.
        var imageHandle = await WhatsApp.UploadTemplateSampleAsync(Number, "image", new MemoryStream(new byte[] { 9 }), "logo.png", "image/png");
        var videoHandle = await WhatsApp.UploadTemplateSampleFromVideoAsync(Number, (await _client.VideoAsync()).Id);
        var input = new WhatsAppTemplateInput
        {
            NumberId = Number, Name = name, Language = "en", RichHeader = WhatsAppTemplateHeader.Image(imageHandle), Body = "Hi {{1}}, paid.",
            Examples = new[] { "Ada" }, Buttons = new[] { WhatsAppTemplateButton.Website("Open", "https://example.com/r/{{1}}", "https://example.com/r/1") },
        };

        // A new template starts pending, and with no category set it comes back as UTILITY.
        var created = await WhatsApp.CreateTemplateAsync(input);
        // The edit swaps the image header for a video one, adds a footer and clears the buttons,
        // which come back as an empty list.
        var edited = await WhatsApp.UpdateTemplateAsync(created.Id!, input with { RichHeader = WhatsAppTemplateHeader.Video(videoHandle), Footer = "Thanks", Buttons = null });
        // Filtering by status pending and this unique name must find only the created template.
        var listed = await WhatsApp.ListTemplatesAsync(Number, "pending", name);
        // Fetched after the edit, the template carries the edit's UpdatedAt, so the update was
        // stored.
        var fetched = await WhatsApp.GetTemplateAsync(created.Id!);
        var library = await WhatsApp.ListTemplateLibraryAsync(new WhatsAppTemplateLibraryQuery { Category = "utility", Industry = "ecommerce" });
        // A template adopted from the library comes back approved, with the library's Spanish body
        // and the URL given for its button.
        var adopted = await WhatsApp.CreateTemplateFromLibraryAsync(new WhatsAppLibraryTemplateInput
        {
            NumberId = Number, Source = "ralratec", LibraryName = "order_shipped", Language = "es", Name = name + "_es",
            Buttons = new[] { new WhatsAppLibraryButtonInput { Url = "https://example.com/t/{{1}}" } },
        });
        // Deletion happens before the asserts; the get near the end then expects 404.
        await WhatsApp.DeleteTemplateAsync(created.Id!);

        Assert.Equal(("pending", "UTILITY", "IMAGE", "Open"), (created.Status, created.Category, created.Header!.Format, created.Buttons![0].Text));
        Assert.Equal(("VIDEO", "Thanks", 0), (edited.Header!.Format, edited.Footer, edited.Buttons!.Count));
        Assert.Equal((created.Id, edited.UpdatedAt), (Assert.Single(listed).Id, fetched.UpdatedAt));
        // Library ids join source, library name and language with colons.
        Assert.Equal(new[] { "ralratec:order_shipped:en", "ralratec:order_shipped:es" }, library.Items.Select(t => t.Id));
        Assert.Equal(("ecommerce", 2, 5), (Assert.Single(library.Facets.Industries).Id, library.Facets.Categories.Single().Count, library.Total));
        Assert.Equal("shipping_update", Assert.Single(Assert.Single(library.Facets.Topics).Usecases!).Id);
        Assert.Equal(("approved", "Hola {{1}}, el pedido {{2}} ha salido.", "https://example.com/t/{{1}}"), (adopted.Status, adopted.Body, adopted.Buttons![0].Url));
        // The test expects 409 when the approved library template is updated.
        Assert.Equal(409, (await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.UpdateTemplateAsync(adopted.Id!, input))).Status);
        Assert.Equal(404, (await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.GetTemplateAsync(created.Id!))).Status);
        var badName = await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.CreateTemplateAsync(input with { Name = "Receipt" }));
        // The error body's extra issues array names the rejected field.
        Assert.Equal((400, "name"), (badName.Status, badName.GetExtra("issues")!.Value[0].GetProperty("field").GetString()));
    }

    [Fact]
    public async Task Run_whatsapp_sequences()
    {
        var draft = new WhatsAppSequenceDefinition
        {
            Start = new WhatsAppSequenceStart("welcome", "en"),
            Steps = new[] { WhatsAppSequenceStep.Message("hi", "Hello"), WhatsAppSequenceStep.End("end") },
        };
        var sequence = await WhatsApp.CreateSequenceAsync("Onboarding", draft, "First week");
        // Starting a sequence before it is published is refused with 409 CONFLICT.
        var unpublished = await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.StartSequenceAsync(sequence.Id, Number, Someone()));
        // Only the name is sent, so the description from creation is kept and no version is
        // published yet.
        var renamed = await WhatsApp.UpdateSequenceAsync(sequence.Id, name: "Onboarding v2");
        // The first publish yields version 1, which the runs below use.
        var published = await WhatsApp.PublishSequenceAsync(sequence.Id);
        var person = Someone();
        // The unique idempotency key makes the second start below return the first run, marked
        // replayed.
        var options = new WhatsAppSequenceRunOptions
        {
            EndUserRef = "learner-1", Variables = new Dictionary<string, string> { ["name"] = "Ada" }, IdempotencyKey = WhatsAppTesting.Tag(),
        };

        var run = await WhatsApp.StartSequenceAsync(sequence.Id, Number, person, options);
        var again = await WhatsApp.StartSequenceAsync(sequence.Id, Number, person, options);
        // This second run, for another person, is cancelled at once; cancelling it again later
        // gives 409.
        var second = await WhatsApp.StartSequenceAsync(sequence.Id, Number, Someone());
        var cancelled = await WhatsApp.CancelSequenceRunAsync(second.Id);
        // Filtered by running status and end-user ref, only the first run matches.
        var running = await WhatsApp.ListSequenceRunsAsync(sequence.Id, status: "running", endUserRef: "learner-1");
        // Runs page newest first. The first page of one holds the second run, and its NextBefore
        // leads to the first run, after which NextBefore is null.
        var page = await WhatsApp.ListSequenceRunsPageAsync(sequence.Id, limit: 1);
        var rest = await WhatsApp.ListSequenceRunsPageAsync(sequence.Id, before: page.NextBefore, limit: 1);
        var fetched = await WhatsApp.GetSequenceRunAsync(run.Id);
        var all = await WhatsApp.ListSequencesAsync();
        var got = await WhatsApp.GetSequenceAsync(sequence.Id);

        Assert.Equal((409, "CONFLICT"), (unpublished.Status, unpublished.Code));
        Assert.Equal(("Onboarding v2", "First week", null, 1), (renamed.Name, renamed.Description, renamed.PublishedVersion, published.PublishedVersion));
        // The stored definition comes back as raw JSON and keeps the step text.
        Assert.Equal("Hello", got.Definition!.Value.GetProperty("steps")[0].GetProperty("text").GetString());
        Assert.Equal(("running", 1, run.Id, true), (run.Status, run.Version, again.Id, again.Replayed));
        Assert.Equal(("Ada", person.To, "learner-1"), (fetched.Variables!["name"].GetString(), fetched.Phone, fetched.EndUserRef));
        Assert.Equal(("cancelled", run.Id), (cancelled.Status, Assert.Single(running).Id));
        Assert.Equal((second.Id, run.Id, null), (Assert.Single(page.Items).Id, Assert.Single(rest.Items).Id, rest.NextBefore));
        // The sequence's run count includes the cancelled run.
        Assert.Equal((2, "Onboarding v2"), (got.Runs, all.Single(s => s.Id == sequence.Id).Name));
        Assert.Equal(409, (await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.CancelSequenceRunAsync(second.Id))).Status);
    }

    [Fact]
    public async Task Work_whatsapp_conversations()
    {
        var person = Someone();
        var tag = WhatsAppTesting.Tag();
        // This recipient is addressed by user id rather than phone, so its conversation has an
        // empty phone.
        var user = WhatsAppRecipient.User("user-" + tag);
        // Only the first and third sends set the end-user ref. The second send joins the first
        // one's conversation without a ref.
        var first = await WhatsApp.SendTextAsync(Number, person, "One", new WhatsAppSendOptions { EndUserRef = tag });
        await WhatsApp.SendTextAsync(Number, person, "Two");
        var other = await WhatsApp.SendTextAsync(Number, user, "Three", new WhatsAppSendOptions { EndUserRef = tag });

        // Conversations come newest first, so the user's conversation leads.
        var listed = await WhatsApp.ListConversationsAsync(new WhatsAppConversationQuery { NumberId = Number, EndUserRef = tag });
        var all = await WhatsApp.ListAllConversationsAsync(new WhatsAppConversationQuery { EndUserRef = tag }).ToListAsync();
        var byPhone = await WhatsApp.FindConversationsAsync(person);
        var byUser = await WhatsApp.FindConversationsAsync(user, limit: 1);
        // With limit 1, the first page holds the oldest message, and the test expects the cursor
        // "1".
        var page = await WhatsApp.ListMessagesAsync(first.ConversationId, limit: 1);
        var messages = await WhatsApp.ListAllMessagesAsync(first.ConversationId).ToListAsync();
        // Handing over puts the conversation in human mode, where the human-mode filter finds it;
        // resuming returns it to automatic.
        var human = await WhatsApp.HandOverAsync(first.ConversationId, "Asked for a person", "billing");
        var humans = await WhatsApp.ListConversationsAsync(new WhatsAppConversationQuery { Mode = "human", EndUserRef = tag });
        var back = await WhatsApp.ResumeAsync(first.ConversationId);
        // The preview shows the last message. The end-user ref set by the first send stays on the
        // conversation after a send without one.
        var fetched = await WhatsApp.GetConversationAsync(first.ConversationId);

        Assert.Equal(new[] { other.ConversationId, first.ConversationId }, listed.Items.Select(c => c.Id));
        Assert.Equal(listed.Items.Select(c => c.Id), all.Select(c => c.Id));
        Assert.Equal((first.ConversationId, person.To), (Assert.Single(byPhone.Items).Id, byPhone.Items[0].Phone));
        Assert.Equal((other.ConversationId, user.UserId, ""), (Assert.Single(byUser.Items).Id, byUser.Items[0].UserId, byUser.Items[0].Phone));
        Assert.Equal(("One", "1"), (Assert.Single(page.Items).Text, page.NextCursor));
        Assert.Equal(new[] { "One", "Two" }, messages.Select(m => m.Text));
        Assert.Equal(("human", first.ConversationId, "automatic"), (human.Mode, Assert.Single(humans.Items).Id, back.Mode));
        Assert.Equal(("Two", tag, false), (fetched.LastMessagePreview, fetched.EndUserRef, fetched.Window.Open));
        // An empty hand-over reason is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => WhatsApp.HandOverAsync(first.ConversationId, ""));
    }

    [Fact]
    public async Task Record_consent_and_erase_a_person()
    {
        var person = Someone();
        // The person gets a text, a template with a client ref and a document, so erasure can be
        // checked on each message type.
        var sent = await WhatsApp.SendTextAsync(Number, person, "Your code is 1234");
        var template = await WhatsApp.SendTemplateAsync(Number, person, WhatsAppTemplateMessage.WithBody("welcome", "en", "Ada"), new WhatsAppSendOptions { ClientRef = "case-9" });
        var passport = await WhatsApp.UploadMediaAsync(new MemoryStream(Encoding.UTF8.GetBytes("passport data")), "passport.txt", "text/plain");
        var document = await WhatsApp.SendMediaAsync(Number, person, passport.MediaId, "My passport");
        // A message to someone else must survive the erasure unchanged.
        var kept = await WhatsApp.SendTextAsync(Number, Someone(), "Someone else's text");

        // Opt-in and opt-out are recorded before erasure; these calls only need to succeed.
        await WhatsApp.SetOptedInAsync(person, new WhatsAppOptIn(DateTimeOffset.UtcNow, "signup-form"));
        await WhatsApp.SetOptedOutAsync(person);
        // Erasure keeps each message record with its type and conversation, but blanks its text,
        // template, client ref and media.
        await WhatsApp.EraseRecipientAsync(person);

        var erased = await WhatsApp.GetMessageAsync(sent.Id);
        var erasedTemplate = await WhatsApp.GetMessageAsync(template.Id);
        var erasedDocument = await WhatsApp.GetMessageAsync(document.Id);
        Assert.Equal((sent.ConversationId, null), (erased.ConversationId, erased.Text));
        Assert.Equal(("template", null, null), (erasedTemplate.Type, erasedTemplate.Template, erasedTemplate.ClientRef));
        Assert.Equal(("media", null, null), (erasedDocument.Type, erasedDocument.Text, erasedDocument.Media));
        // The erased document's file can no longer be downloaded.
        Assert.Equal(404, (await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.DownloadMediaAsync(document.Id))).Status);
        Assert.Equal("Someone else's text", (await WhatsApp.GetMessageAsync(kept.Id)).Text);
        // A recipient with neither a phone nor a user id reaches the server here and gets a 400
        // validation error.
        var nobody = await Assert.ThrowsAsync<RalratecApiException>(() => WhatsApp.SetOptedOutAsync(new WhatsAppRecipient()));
        Assert.Equal((400, "VALIDATION_ERROR"), (nobody.Status, nobody.Code));
    }

    [Fact]
    public Task Follow_whatsapp_billing() => WhatsAppTesting.OwnAsync(
        new[] { "--Ralratec:WhatsApp:BalanceMicro=1000000", "--Ralratec:WhatsApp:FeeMicro=2500" },
        async own =>
        {
            // A private server starting at 1,000,000 micro-units with a 2,500 fee keeps this
            // test's charges apart from every other test's.
            var whatsApp = own.Client().WhatsApp;
            var person = Someone();
            // The template is registered as MARKETING. The usage check below counts its one send
            // under that category and the two texts under SERVICE.
            await whatsApp.CreateTemplateAsync(new WhatsAppTemplateInput { NumberId = Number, Name = "promo", Language = "en", Category = "MARKETING", Body = "Save now" });
            var sent = new[]
            {
                await whatsApp.SendTemplateAsync(Number, person, new WhatsAppTemplateMessage("promo", "en")),
                await whatsApp.SendTextAsync(Number, person, "Hi"),
                await whatsApp.SendTextAsync(Number, person, "Again"),
            };
            // The server's time of the last send: its stamps can run a millisecond past this clock.
            var now = sent[2].EstimatedSendAt!.Value;

            // A one-second window ending at the last send returns that send's charge first.
            var upToNow = await whatsApp.ListChargesAsync(now.AddSeconds(-1), now);
            var balance = await whatsApp.GetBalanceAsync();
            var usage = await whatsApp.GetUsageAsync(now.AddDays(-1), now.AddDays(1));
            // Two charges per page leave a next cursor, which the test expects to be "2".
            var page = await whatsApp.ListChargesAsync(limit: 2);
            // From an hour back, this private server holds exactly the three charges, newest
            // first.
            var all = await whatsApp.ListAllChargesAsync(now.AddHours(-1)).ToListAsync();
            var csv = await whatsApp.ExportChargesCsvAsync();
            using var download = new MemoryStream();
            var written = await whatsApp.DownloadChargesCsvAsync(download);

            // Three charges of 2,500 leave 992,500 in both balance and available funds.
            Assert.Equal((1_000_000 - 3 * 2500L, 1_000_000 - 3 * 2500L), (balance.BalanceMicro, balance.AvailableMicro));
            // Sorted by category: MARKETING has one message at 2,500, and SERVICE has two costing
            // 5,000 in total.
            Assert.Equal(new[] { ("MARKETING", 1, 2500L), ("SERVICE", 2, 5000L) }, usage.OrderBy(l => l.Category).Select(l => (l.Category, l.Messages, l.ChargedMicro)));
            // Usage days are UTC dates formatted as yyyy-MM-dd.
            Assert.Equal(all[0].OccurredAt.UtcDateTime.ToString("yyyy-MM-dd"), usage[0].Day);
            Assert.Equal(sent.Reverse().Select(s => s.Id), all.Select(c => c.MessageId));
            Assert.Equal(sent[2].Id, upToNow.Items[0].MessageId);
            Assert.Equal((2, "2"), (page.Items.Count, page.NextCursor));
            // The CSV uses CRLF line ends; empty entries are dropped, so a final line end adds no
            // line.
            var lines = Encoding.UTF8.GetString(csv.Content).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            // A header and three rows make four lines, and the last row starts with the oldest
            // charge's id.
            Assert.Equal(("text/csv", 4, all[2].Id), (csv.ContentType, lines.Length, lines[3].Split(',')[0]));
            Assert.Equal(csv.Content, download.ToArray());
            // The download writes the same bytes as the export and returns their count.
            Assert.Equal(csv.Content.Length, written);
            await Assert.ThrowsAsync<ArgumentNullException>(() => whatsApp.DownloadChargesCsvAsync(null!));
        });

    [Fact]
    public async Task Whatsapp_business_calling()
    {
        var to = Someone().To!;
        // The unique idempotency key makes the second request return the first request's message,
        // marked replayed.
        var ask = new WhatsAppCallPermissionRequest { Text = "May we call you?", IdempotencyKey = WhatsAppTesting.Tag() };

        var calling = await WhatsApp.GetNumberCallingAsync(Number);
        // Before any request the permission is none and may be requested; afterwards it is pending
        // and may not be requested again.
        var before = await WhatsApp.CheckCallPermissionAsync(Number, to);
        var asked = await WhatsApp.RequestCallPermissionAsync(Number, to, ask);
        var askedAgain = await WhatsApp.RequestCallPermissionAsync(Number, to, ask);
        var after = await WhatsApp.CheckCallPermissionAsync(Number, to);
        // A call-permission template is flagged as such and ends with a CALL_PERMISSION_REQUEST
        // component.
        var template = await WhatsApp.CreateCallPermissionTemplateAsync(Number, new WhatsAppTemplateInput { Name = "call_ok", Language = "en", Body = "Can we call?" });
        // The call joins the same conversation as the permission request and starts ringing, with
        // the agent and context echoed back.
        var call = await WhatsApp.StartCallAsync(Number, to, new WhatsAppCallOptions
        {
            AgentId = "agent-7", ClientRef = "case-1", Context = new Dictionary<string, string> { ["topic"] = "refund" },
        });
        // The phone is fresh, so filtering by its conversation finds only this call.
        var calls = await WhatsApp.ListCallsAsync(new WhatsAppCallQuery { ConversationId = before.ConversationId });
        var ended = await WhatsApp.EndCallAsync(call.Id);
        // A fetch after ending shows the same end time and duration that EndCallAsync returned.
        var fetched = await WhatsApp.GetCallAsync(call.Id);
        // The transcript has two turns, and the first one mentions the phone called.
        var transcript = await WhatsApp.GetCallTranscriptAsync(call.Id);

        Assert.Equal((Number, true, true), (calling.NumberId, calling.Enabled, calling.BusinessInitiated!.Available));
        Assert.Equal(("none", true, "pending", false), (before.Permission.Status, before.Permission.CanRequest, after.Permission.Status, after.Permission.CanRequest));
        Assert.Equal((before.ConversationId, before.ConversationId), (asked.ConversationId, after.ConversationId));
        Assert.Equal((asked.MessageId, true), (askedAgain.MessageId, askedAgain.Replayed));
        Assert.Equal("May we call you?", (await WhatsApp.GetMessageAsync(asked.MessageId)).Text);
        Assert.Equal((true, "CALL_PERMISSION_REQUEST"), (template.CallPermission, template.Components.EnumerateArray().Last().GetProperty("type").GetString()));
        Assert.Equal((before.ConversationId, to, "agent-7", "refund", "ringing"), (call.ConversationId, call.To, call.AgentId, call.Context["topic"], call.Status));
        Assert.Equal(call.Id, Assert.Single(calls.Items).Id);
        Assert.Equal(("ended", ended.EndedAt, ended.DurationSeconds), (fetched.Status, fetched.EndedAt, fetched.DurationSeconds));
        Assert.True(ended.EndedAt > call.CreatedAt);
        Assert.Equal(2, transcript.Turns.Count);
        Assert.Contains(to, transcript.Turns[0].Text);
        // A request that gives both text and a template is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => WhatsApp.RequestCallPermissionAsync(
            Number, to, new WhatsAppCallPermissionRequest { Text = "Call?", Template = new WhatsAppTemplateMessage("call_ok", "en") }));
    }
}
