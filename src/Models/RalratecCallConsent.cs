using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>
/// Operator-confirmed consent to place recorded calls.
/// </summary>
/// <param name="Basis">Consent-basis key.</param>
/// <param name="CapturedAt">When the operator confirmed placing the call. Serialized in UTC form.</param>
/// <param name="Source">Where consent was captured.</param>
public sealed record RalratecCallConsent(
    string Basis,
    [property: JsonConverter(typeof(RalratecUtcTimeConverter))] DateTimeOffset CapturedAt,
    string Source);
