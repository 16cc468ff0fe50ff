/*
 * Pairs one bulk item with its send result or error and a stopped flag.
 */
using System;
using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models
{
    /// <summary>
    /// Ok depends only on Error, never on Result or Stopped.
    /// </summary>
    public sealed record WhatsAppBulkOutcome(WhatsAppBulkTemplate Item, WhatsAppSendResult? Result, Exception? Error, bool Stopped)
    {
        /// <summary><c>false</c> exactly when
        /// <see cref="Error"/> is non-null.</summary>
        [JsonIgnore]
        public bool Ok => Error is null;
    }
}
