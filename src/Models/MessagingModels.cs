/*
 * Immutable records that carry outgoing message text and a reply together with a flag saying
 * whether the session ended.
 */
namespace Ralratec.Sdk.Models;

public sealed record SendMessageRequest(string Text);

public sealed record ReplyMessage(string MessageId, string Text);

public sealed record MessageResult(ReplyMessage Reply, bool SessionEnded);
