/*
 * Pairs a call identifier with its list of turns, and Deconstruct returns both in constructor
 * order.
 */
using System.Collections.Generic;
namespace Ralratec.Sdk.Models {
    public sealed record WhatsAppCallTranscript
    {
        public WhatsAppCallTranscript(string CallId, IReadOnlyList<WhatsAppCallTurn> Turns)
        {
            this.CallId = CallId;
            this.Turns = Turns;
        }
        public string CallId { get; init; }
        /// <summary>
        /// Equality compares this list by reference, not by the turns it holds.
        /// </summary>
        public IReadOnlyList<WhatsAppCallTurn> Turns { get; init; }
        public void Deconstruct(out string CallId, out IReadOnlyList<WhatsAppCallTurn> Turns)
        {
            CallId = this.CallId;
            Turns = this.Turns;
        }
    }
}
