// Creates an agent, talks to it in a session (one plain message, one streamed), ends the session
// and prints the scorecard.
//
//   dotnet run --project examples/Quickstart -- http://127.0.0.1:5080 rk_test_local
using Ralratec.Sdk;
using Ralratec.Sdk.Models;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Quickstart <base-url> <api-key> [signing-secret]");
    return 2;
}

IRalratecClient client = RalratecClient.Create(new RalratecOptions
{
    BaseUrl = args[0],
    ApiKey = args[1],
    SigningSecret = args.Length > 2 ? args[2] : null,
});

var agent = await client.CreateAgentAsync(new AgentSpecInput
{
    Name = "Quickstart coach",
    Purpose = "Practise a discovery call",
    OpeningLine = "Hello! What would you like to know about our plans?",
    Experience = new AgentExperience(Modes: new[] { "chat" }, DefaultMode: "chat"),
    Scoring = new AgentScoring(true, PassMark: 50, Rubric: new[]
    {
        new ScoringCriterion("budget", 2, "Asks about the budget."),
        new ScoringCriterion("timeline", 1, "Asks about the timeline."),
    }),
});
Console.WriteLine($"Agent {agent.Id}: {agent.Name}");

const string learner = "learner-1";
var session = await client.StartSessionAsync(new StartSessionRequest(agent.Id, "chat", new EndUser(learner, "Sam")));
Console.WriteLine($"Session {session.SessionId} started. Agent: {session.Greeting}");

var reply = await client.SendMessageAsync(session.SessionId, learner, "What budget do most teams start with?");
Console.WriteLine("Agent: " + reply.Reply.Text);

Console.Write("Agent (streamed):");
await foreach (var evt in client.StreamMessageAsync(session.SessionId, learner, "And how long does the rollout take?"))
{
    if (evt.Event == RalratecStreamEvent.Delta)
    {
        Console.Write(evt.GetData<StreamDelta>()!.Text);
    }
}

Console.WriteLine();
var ended = await client.EndSessionAsync(session.SessionId, learner);
Console.WriteLine($"Session {ended.Status} after {ended.DurationSeconds:0.0} s.");

var scorecard = await client.GetScorecardAsync(session.SessionId, learner);
Console.WriteLine($"Scorecard: {scorecard.Status}, overall {scorecard.Overall}, passed {scorecard.Passed}");
foreach (var criterion in scorecard.Criteria ?? Array.Empty<ScorecardCriterion>())
{
    Console.WriteLine($"  {criterion.Name}: {criterion.Score}/{criterion.Max} {criterion.Suggestion}");
}

return 0;
