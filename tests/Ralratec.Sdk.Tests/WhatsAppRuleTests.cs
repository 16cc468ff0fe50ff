/*
 * Exercises the rules the WhatsApp client applies and the request bodies it writes. Most tests run
 * against the collection's shared server; those needing other server settings start a private one
 * through WhatsAppTesting.OwnAsync. The bulk tests check waiting out a 429, ending a run on a stop
 * code, and per-item failures with prefix-based idempotency keys. The pure tests compare
 * request-body JSON, written with the library's serializer options, against exact strings. The
 * last tests check recipient validation and the ListAll loops that follow cursors page by page.
 */
using System.Diagnostics;
using System.Text.Json;
using Ralratec.Sdk.Models;

namespace Ralratec.Sdk.Tests;

/// <summary>The rules WhatsApp messaging rests on: the bulk run, request bodies, the recipient rule and the page loops.</summary>
[Collection(StandInCollection.Name)]
public sealed class WhatsAppRuleTests(StandInServer server)
{
    private const string Number = WhatsAppTesting.Number;

    /// <summary>
    /// Uses the library's serializer options, so the expected strings show the exact property names
    /// and null handling the client sends.
    /// </summary>
    private static string Json(object? value) => JsonSerializer.Serialize(value, RalratecJson.Options);

    /// <summary>
    /// Each id is both the bulk item id and the template's single body value. Each item goes to a
    /// fresh phone, so no two items share a conversation.
    /// </summary>
    private static List<WhatsAppBulkTemplate> Items(params string[] ids) =>
        ids.Select(id => new WhatsAppBulkTemplate(id, WhatsAppTesting.Someone(), WhatsAppTemplateMessage.WithBody("reminder", "en", id))).ToList();

    [Fact]
    public async Task A_bulk_run_waits_out_a_429_and_then_sends()
    {
        // Compiles the send path in this process first, so that its first run cannot take the
        // timed run below past its total timeout.
        await server.Client().WhatsApp.SendTemplatesAsync(Number, Items("warm-up")).ToListAsync();
        // These settings give the private server a limit of one send per second and a three-second
        // Retry-After on each 429.
        await WhatsAppTesting.OwnAsync(new[] { "--Ralratec:WhatsApp:SendsPerSecond=1", "--Ralratec:WhatsApp:RetryAfterSeconds=3" }, async own =>
        {
            // A client with the usual timeouts makes a new stand-in's slow first request. Within a
            // total of two seconds the retry handler cannot wait a three-second Retry-After, so
            // the 429 reaches the bulk run, which has to wait it out itself. At one send a second,
            // four sends span at least three seconds however slowly the machine runs, and each of
            // the three 429s a fast machine meets is waited out for three to 3.6 seconds.
            var before = await own.Client().WhatsApp.GetBalanceAsync();
            var options = own.Options();
            options.TotalTimeout = TimeSpan.FromSeconds(2);
            // This client uses the two-second total timeout; the client above keeps the usual
            // timeouts.
            var whatsApp = ((IRalratecClient)RalratecClient.Create(options)).WhatsApp;
            var clock = Stopwatch.StartNew();

            var outcomes = await whatsApp.SendTemplatesAsync(Number, Items("1", "2", "3", "4"), new WhatsAppBulkOptions { Concurrency = 4 }).ToListAsync();

            // No outcome may carry an error: every 429 has to end in a successful send.
            Assert.All(outcomes, o => Assert.Null(o.Error));
            Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15));
            // The test expects a fee of 5,000 micro-units per send, so the four sends lower the
            // balance by exactly 20,000, and the waited-out retries add nothing.
            Assert.Equal(before.BalanceMicro - 4 * 5_000, (await whatsApp.GetBalanceAsync()).BalanceMicro);
        });
    }

    [Fact]
    public Task A_bulk_stop_code_ends_the_run() => WhatsAppTesting.OwnAsync(
        new[] { "--Ralratec:WhatsApp:BalanceMicro=10000", "--Ralratec:WhatsApp:FeeMicro=5000" },
        async own =>
        {
            var whatsApp = own.Client().WhatsApp;

            // With a balance of 10,000 and a fee of 5,000, sends 1 and 2 take the balance to 5,000
            // and then 0. Send 3 gets 402 insufficient balance, which ends the run, so items 4 and
            // 5 yield no outcome. Concurrency 1 keeps that order fixed.
            var outcomes = await whatsApp.SendTemplatesAsync(Number, Items("1", "2", "3", "4", "5"), new WhatsAppBulkOptions { Concurrency = 1 }).ToListAsync();

            // Only the item that met the stop code is marked Stopped.
            Assert.Equal(new[] { ("1", false), ("2", false), ("3", true) }, outcomes.Select(o => (o.Item.Id, o.Stopped)));
            var stop = Assert.IsType<RalratecApiException>(outcomes[2].Error);
            Assert.Equal((402, RalratecErrors.InsufficientBalance), (stop.Status, stop.Code));
            // The refused send leaves the balance at exactly zero.
            Assert.Equal(0, (await whatsApp.GetBalanceAsync()).BalanceMicro);
        });

    [Fact]
    public async Task A_bulk_item_without_an_id_fails_alone_and_keys_are_prefix_colon_id()
    {
        var whatsApp = server.Client().WhatsApp;
        // The empty id in the middle must fail on its own, without stopping items a and b.
        var items = Items("a", "", "b");
        // The tag makes the prefix unique, so no other send on the shared server holds these keys.
        var options = new WhatsAppBulkOptions { KeyPrefix = "spring-" + WhatsAppTesting.Tag() };

        var first = (await whatsApp.SendTemplatesAsync(Number, items, options).ToListAsync()).ToDictionary(o => o.Item.Id);
        // The same items and prefix produce the same keys, so the rerun should get the first run's
        // results back, marked as replayed.
        var rerun = (await whatsApp.SendTemplatesAsync(Number, items, options).ToListAsync()).ToDictionary(o => o.Item.Id);
        // A single send whose key is written by hand as prefix, colon and item id replays item b's
        // result, which pins down the key format.
        var direct = await whatsApp.SendTemplateAsync(Number, items[2].Recipient, items[2].Template, new WhatsAppSendOptions { IdempotencyKey = options.KeyPrefix + ":b" });

        Assert.IsType<ArgumentException>(first[""].Error);
        Assert.False(first[""].Stopped);
        // ClientRef carries the item id, and the first pass is not a replay.
        Assert.Equal((true, "a", false), (first["b"].Ok, first["a"].Result!.ClientRef, first["a"].Result!.Replayed));
        Assert.Equal((first["a"].Result!.Id, true), (rerun["a"].Result!.Id, rerun["a"].Result!.Replayed));
        Assert.Equal((first["b"].Result!.Id, true), (direct.Id, direct.Replayed));
    }

    [Fact]
    public void Template_input_body_on_create_and_on_edit()
    {
        // On create, ToBody(false) writes the unset category as UTILITY and adds numberId, name
        // and language. On edit, these last three are left out.
        var input = new WhatsAppTemplateInput
        {
            NumberId = "n", Name = "t", Language = "en", Header = "Hi", Body = "B {{1}}", Examples = new[] { "x" },
            Buttons = new[]
            {
                WhatsAppTemplateButton.QuickReply("Q"), WhatsAppTemplateButton.Website("W", "https://e/{{1}}", "https://e/1"),
                WhatsAppTemplateButton.Phone("P", "15550100"), WhatsAppTemplateButton.CopyCode("C0DE"), WhatsAppTemplateButton.WhatsAppCall(),
            },
        };
        // The copy swaps the plain header for a rich one, which is written as an object, and drops
        // the buttons. It also turns on named variables, which sets parameterFormat to named and
        // writes NamedExamples in place of Examples.
        var edit = input with
        {
            RichHeader = WhatsAppTemplateHeader.Line("Hi {{1}}", "Ada"), Footer = "F", Buttons = null,
            NamedVariables = true, NamedExamples = new Dictionary<string, string> { ["n"] = "Ada" },
        };

        Assert.Equal(
            """{"category":"UTILITY","parameterFormat":"positional","header":"Hi","body":"B {{1}}","examples":["x"],"buttons":[{"type":"QUICK_REPLY","text":"Q"},"""
            + """{"type":"URL","text":"W","url":"https://e/{{1}}","example":"https://e/1"},{"type":"PHONE_NUMBER","text":"P","phoneNumber":"15550100"},"""
            + """{"type":"COPY_CODE","example":"C0DE"},{"type":"VOICE_CALL"}],"numberId":"n","name":"t","language":"en"}""",
            Json(input.ToBody(false)));
        Assert.Equal(
            """{"parameterFormat":"named","header":{"format":"TEXT","text":"Hi {{1}}","example":"Ada"},"body":"B {{1}}","footer":"F","examples":{"n":"Ada"}}""",
            Json(edit.ToBody(true)));
        // Here a category set to MARKETING is sent on edit, and a location header carries no text.
        // Null Examples becomes an empty array, while null Buttons is left out.
        Assert.Equal(
            """{"category":"MARKETING","parameterFormat":"positional","header":{"format":"LOCATION"},"body":"B {{1}}","examples":[]}""",
            Json((input with { Category = "MARKETING", RichHeader = WhatsAppTemplateHeader.Location(), Examples = null, Buttons = null }).ToBody(true)));
    }

    [Fact]
    public void Template_message_builders_append_components_in_call_order()
    {
        var plain = WhatsAppTemplateMessage.WithBody("t", "en", "Ada", "A-1");

        // Each builder call appends one component in call order, even a second and third header,
        // and returns a new message.
        var built = plain.WithHeaderMedia("VIDEO", "https://e/v.mp4").WithHeaderVideo("vid_1").WithHeaderText("Hi").WithUrlButton(0, "A-1").WithCopyCode(1, "SAVE10");

        Assert.Equal(
            """[{"type":"body","parameters":[{"type":"text","text":"Ada"},{"type":"text","text":"A-1"}]},"""
            + """{"type":"header","parameters":[{"type":"video","video":{"link":"https://e/v.mp4"}}]},"""
            + """{"type":"header","parameters":[{"type":"video","video":{"id":"vid_1"}}]},{"type":"header","parameters":[{"type":"text","text":"Hi"}]},"""
            + """{"type":"button","sub_type":"url","index":0,"parameters":[{"type":"text","text":"A-1"}]},"""
            + """{"type":"button","sub_type":"copy_code","index":1,"parameters":[{"type":"coupon_code","coupon_code":"SAVE10"}]}]""",
            Json(built.Components));
        // The chain leaves the original message with only its body component.
        Assert.Single(plain.Components!);
        Assert.Equal(
            """[{"type":"body","parameters":[{"type":"text","parameter_name":"name","text":"Ada"}]}]""",
            Json(WhatsAppTemplateMessage.WithNamedBody("t", "en", new Dictionary<string, string> { ["name"] = "Ada" }).Components));
        // The test expects ArgumentException for an audio media header and for an empty video id.
        Assert.Throws<ArgumentException>(() => plain.WithHeaderMedia("audio", "https://e/a.mp3"));
        Assert.Throws<ArgumentException>(() => plain.WithHeaderVideo(""));
    }

    [Fact]
    public void Interactive_bodies_for_buttons_and_lists()
    {
        var buttons = WhatsAppInteractive.Buttons("Pick", new WhatsAppReplyButton("y", "Yes"), new WhatsAppReplyButton("n", "No")) with { Footer = "F" };
        var rows = WhatsAppInteractive.List("When?", "Dates", new WhatsAppListRow("d1", "Mon"), new WhatsAppListRow("d2", "Tue", "Late"));
        var sections = WhatsAppInteractive.List("Where?", "Branches", new[] { new WhatsAppListSection("North", new[] { new WhatsAppListRow("n1", "Leeds") }) });

        // Interactive bodies write an unset header, footer, title or description as null instead
        // of leaving it out.
        Assert.Equal(
            """{"type":"buttons","body":"Pick","header":null,"footer":"F","buttons":[{"id":"y","title":"Yes"},{"id":"n","title":"No"}]}""",
            Json(buttons.ToBody()));
        // Rows passed straight to List are wrapped in a single section whose title is null.
        Assert.Equal(
            """{"type":"list","body":"When?","header":null,"footer":null,"button":"Dates","sections":[{"title":null,"rows":[{"id":"d1","title":"Mon","description":null},"""
            + """{"id":"d2","title":"Tue","description":"Late"}]}]}""",
            Json(rows.ToBody()));
        // Only the sections fragment is checked here; the explicitly built section keeps its
        // title.
        Assert.Contains("""
            "sections":[{"title":"North","rows":[{"id":"n1","title":"Leeds","description":null}]}]
            """, Json(sections.ToBody()));
    }

    [Fact]
    public void Sequence_definition_and_step_bodies()
    {
        var full = new WhatsAppSequenceDefinition
        {
            Start = new WhatsAppSequenceStart("welcome", "en") { Values = new[] { "unused" }, NamedValues = new Dictionary<string, string> { ["name"] = "Ada" }, LaterButton = "Later" },
            Steps = new[]
            {
                WhatsAppSequenceStep.Choice("q1", "Pick", new[] { new WhatsAppSequenceOption("a", "A"), new WhatsAppSequenceOption("b", "B", "Bee") }, correct: new[] { "b" }, points: 2),
                WhatsAppSequenceStep.Text("name", "Your name?", "name", "name"),
                WhatsAppSequenceStep.Branch("br", new[] { new WhatsAppSequenceRule("score", "gte", 2, "end") }, otherwise: "q1"),
                WhatsAppSequenceStep.Video("v", "vid_1"),
                WhatsAppSequenceStep.End("end"),
            },
            Grading = new WhatsAppSequenceGrading(PassMark: 50),
            ExpireHours = 48,
        };

        // An empty definition still writes a start with a null template and an empty steps list.
        Assert.Equal("""{"start":{"template":null},"steps":[]}""", Json(new WhatsAppSequenceDefinition().ToBody()));
        // A start with no values writes an empty values list and the default start button text.
        Assert.Equal("""{"template":{"name":"w","language":"en","values":[]},"startButton":"Start"}""", Json(new WhatsAppSequenceStart("w", "en").ToBody()));
        // In the full definition, the named values replace the positional ones, so the unused
        // value never appears. The otherwise target is written as else. A pass mark alone turns
        // grading on, with review true and a null result text.
        Assert.Equal(
            """{"start":{"template":{"name":"welcome","language":"en","values":{"name":"Ada"}},"startButton":"Start","laterButton":"Later"},"steps":["""
            + """{"id":"q1","type":"ask_choice","text":"Pick","options":[{"id":"a","label":"A"},{"id":"b","label":"B","description":"Bee"}],"correct":["b"],"points":2},"""
            + """{"id":"name","type":"ask_text","text":"Your name?","save":"name","kind":"name"},"""
            + """{"id":"br","type":"branch","rules":[{"var":"score","op":"gte","value":2,"goto":"end"}],"else":"q1"},"""
            + """{"id":"v","type":"video","videoId":"vid_1"},{"id":"end","type":"end"}],"grading":{"enabled":true,"passMark":50,"review":true,"resultText":null},"expireHours":48}""",
            Json(full.ToBody()));
    }

    [Fact]
    public async Task A_recipient_is_exactly_one_of_to_and_user_id()
    {
        var whatsApp = server.Client().WhatsApp;
        // One recipient sets both a phone and a user id; the other sets an empty phone and no user
        // id. Neither is exactly one of the two.
        foreach (var bad in new[] { new WhatsAppRecipient { To = "+15550100999", UserId = "u" }, new WhatsAppRecipient { To = "" } })
        {
            var calls = new Func<Task>[]
            {
                () => whatsApp.SendTextAsync(Number, bad, "x"),
                () => whatsApp.StartSequenceAsync("seq_1", Number, bad),
                () => whatsApp.FindConversationsAsync(bad),
                () => whatsApp.EraseRecipientAsync(bad),
            };
            foreach (var call in calls)
            {
                // Sending, starting a sequence, finding conversations and erasing all apply the
                // same check and name the same parameter.
                Assert.Equal("recipient", (await Assert.ThrowsAsync<ArgumentException>(call)).ParamName);
            }
        }
    }

    [Fact]
    public Task ListAll_loops_follow_the_cursor_to_the_last_page() => WhatsAppTesting.OwnAsync(
        Array.Empty<string>(),
        async own =>
        {
            // A private server holds only this test's records, so the full lists below can be
            // compared exactly.
            var whatsApp = own.Client().WhatsApp;
            var (a, b) = (WhatsAppTesting.Someone(), WhatsAppTesting.Someone());
            var sent = new List<WhatsAppSendResult>();
            // Person a receives three messages and person b receives two, each in a separate
            // conversation.
            foreach (var (person, text) in new[] { (a, "1"), (a, "2"), (a, "3"), (b, "4"), (b, "5") })
            {
                sent.Add(await whatsApp.SendTextAsync(Number, person, text));
            }

            // Small pages force several requests. Limit 1 gives one conversation per page; page
            // size 2 splits a's three messages into 2 and 1, and the five charges into 2, 2 and 1.
            var conversations = await whatsApp.ListAllConversationsAsync(new WhatsAppConversationQuery { Limit = 1 }).ToListAsync();
            var messages = await whatsApp.ListAllMessagesAsync(sent[0].ConversationId, pageSize: 2).ToListAsync();
            var charges = await whatsApp.ListAllChargesAsync(pageSize: 2).ToListAsync();

            // Conversations and charges come newest first, so b's conversation leads and charges
            // run in reverse send order. Messages within a conversation come oldest first.
            Assert.Equal(new[] { sent[3].ConversationId, sent[0].ConversationId }, conversations.Select(c => c.Id));
            Assert.Equal(new[] { "1", "2", "3" }, messages.Select(m => m.Text));
            Assert.Equal(sent.Select(s => s.Id).Reverse(), charges.Select(c => c.MessageId));
        });
}
