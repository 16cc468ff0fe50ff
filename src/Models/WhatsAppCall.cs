/*
 * Immutable record of one call with nineteen values set through the constructor and two more,
 * Replayed and Ending, that only an object initializer or a with expression can set. Deconstruct
 * returns the same nineteen values in constructor order, so a change to the parameter list has to
 * be made in both places. The compiler-generated equality and ToString cover all twenty-one
 * properties, including the two that the constructor leaves out.
 */
using System;
using System.Collections.Generic;
namespace Ralratec.Sdk.Models {
    public sealed record WhatsAppCall
    {
        /// <summary>
        /// No argument is checked, so null strings or a null Context are stored as passed, and
        /// DurationSeconds is kept as given rather than worked out from AnsweredAt and EndedAt.
        /// </summary>
        public WhatsAppCall(string Id, string NumberId, string ConversationId, string Direction, string Status, string From, string To, string AgentId, string StartedBy, IReadOnlyDictionary<string, string> Context, string ClientRef, string EndUserRef, DateTimeOffset CreatedAt, DateTimeOffset? AnsweredAt, DateTimeOffset? EndedAt, int? DurationSeconds, string EndReason, RalratecCallResults Results, bool Test)
        {
            this.Id = Id;
            this.NumberId = NumberId;
            this.ConversationId = ConversationId;
            this.Direction = Direction;
            this.Status = Status;
            this.From = From;
            this.To = To;
            this.AgentId = AgentId;
            this.StartedBy = StartedBy;
            this.Context = Context;
            this.ClientRef = ClientRef;
            this.EndUserRef = EndUserRef;
            this.CreatedAt = CreatedAt;
            this.AnsweredAt = AnsweredAt;
            this.EndedAt = EndedAt;
            this.DurationSeconds = DurationSeconds;
            this.EndReason = EndReason;
            this.Results = Results;
            this.Test = Test;
        }
        public string Id { get; init; }
        public string NumberId { get; init; }
        public string ConversationId { get; init; }
        public string Direction { get; init; }
        public string Status { get; init; }
        public string From { get; init; }
        public string To { get; init; }
        public string AgentId { get; init; }
        public string StartedBy { get; init; }
        /// <summary>
        /// Record equality compares this dictionary by reference, so two calls whose Context maps
        /// hold the same entries are unequal unless they share one instance.
        /// </summary>
        public IReadOnlyDictionary<string, string> Context { get; init; }
        public string ClientRef { get; init; }
        public string EndUserRef { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        /// <summary>
        /// AnsweredAt, EndedAt and DurationSeconds are nullable, and nothing here makes them agree
        /// with each other.
        /// </summary>
        public DateTimeOffset? AnsweredAt { get; init; }
        public DateTimeOffset? EndedAt { get; init; }
        public int? DurationSeconds { get; init; }
        public string EndReason { get; init; }
        public RalratecCallResults Results { get; init; }
        public bool Test { get; init; }
        /// <summary>
        /// Replayed and Ending default to null, and a with expression copies them from the source
        /// record unless it sets them.
        /// </summary>
        public bool? Replayed { get; init; }
        public bool? Ending { get; init; }
        /// <summary>
        /// Leaves out Replayed and Ending, so deconstruction into a tuple or a positional pattern
        /// cannot read them.
        /// </summary>
        public void Deconstruct(out string Id, out string NumberId, out string ConversationId, out string Direction, out string Status, out string From, out string To, out string AgentId, out string StartedBy, out IReadOnlyDictionary<string, string> Context, out string ClientRef, out string EndUserRef, out DateTimeOffset CreatedAt, out DateTimeOffset? AnsweredAt, out DateTimeOffset? EndedAt, out int? DurationSeconds, out string EndReason, out RalratecCallResults Results, out bool Test)
        {
            Id = this.Id;
            NumberId = this.NumberId;
            ConversationId = this.ConversationId;
            Direction = this.Direction;
            Status = this.Status;
            From = this.From;
            To = this.To;
            AgentId = this.AgentId;
            StartedBy = this.StartedBy;
            Context = this.Context;
            ClientRef = this.ClientRef;
            EndUserRef = this.EndUserRef;
            CreatedAt = this.CreatedAt;
            AnsweredAt = this.AnsweredAt;
            EndedAt = this.EndedAt;
            DurationSeconds = this.DurationSeconds;
            EndReason = this.EndReason;
            Results = this.Results;
            Test = this.Test;
        }
    }
}
