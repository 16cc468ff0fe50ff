using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models
{
    /// <summary>
    /// Each property is redeclared to carry its wire name. A same-name declaration replaces the
    /// generated property and is initialised from the constructor argument.
    /// </summary>
    public sealed record WhatsAppBulkTemplate(string Id, WhatsAppRecipient Recipient, WhatsAppTemplateMessage Template)
    {
        /// <summary>
        /// These three have no ignore condition, so they are always written, even when null.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; init; } = Id;

        [JsonPropertyName("recipient")]
        public WhatsAppRecipient Recipient { get; init; } = Recipient;

        [JsonPropertyName("template")]
        public WhatsAppTemplateMessage Template { get; init; } = Template;

        /// <summary>Optional correlation ref, omitted from the wire when null.</summary>
        [JsonPropertyName("client_ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ClientRef { get; init; }

        /// <summary>Optional end-user attribution, omitted from the wire when null.</summary>
        [JsonPropertyName("end_user_ref"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? EndUserRef { get; init; }

        /// <summary>Maximum number of seconds this item's message may stay queued, omitted from the wire when null.</summary>
        [JsonPropertyName("ttl_seconds"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? TtlSeconds { get; init; }

        /// <summary>Per-item consent field, omitted from the wire when null.</summary>
        [JsonPropertyName("opt_in"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public WhatsAppOptIn? OptIn { get; init; }
    }
}
