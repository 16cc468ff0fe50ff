/*
 * Person input record: phone and nullable name are positional, while email, consent source and a
 * string context map are optional init properties.
 */
namespace Ralratec.Sdk.Models
{
    public sealed record RalratecJourneyPersonInput(
        string Phone,
        string? Name
    )
    {
        public string? Email { get; init; }
        public string? ConsentSource { get; init; }
        public IReadOnlyDictionary<string, string>? Context { get; init; }
    }
}
