/*
 * Immutable set of optional values, where each property is init-only and stays null unless an
 * object initializer sets it.
 */
namespace Ralratec.Sdk.Models {
    public sealed record WhatsAppCallQuery
    {
        public string NumberId { get; init; }
        public string Direction { get; init; }
        public string ConversationId { get; init; }
        public string EndUserRef { get; init; }
        public int? Limit { get; init; }
        public string Cursor { get; init; }
    }
}
