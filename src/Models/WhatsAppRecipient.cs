using System.Text.Json.Serialization;

namespace Ralratec.Sdk.Models;

/// <summary>
/// A WhatsApp send target, addressed either by phone number (<c>To</c>) or by profile
/// identity (<c>UserId</c>).
/// </summary>
public sealed record WhatsAppRecipient
{
    // phone-number fallback; null when sending by userId
    /// <summary>Gets the phone number.</summary>
    public string? To { get; init; }

    // stable Ralratec profile identity; null when sending by phone fallback
    /// <summary>Gets the user id.</summary>
    public string? UserId { get; init; }

    /// <summary>Creates a recipient addressed by phone number.</summary>
    /// <param name="to">The phone number.</param>
    /// <returns>The recipient.</returns>
    public static WhatsAppRecipient Phone(string to) => new() { To = to };

    /// <summary>Creates a recipient addressed by user id.</summary>
    /// <param name="userId">The user id.</param>
    /// <returns>The recipient.</returns>
    public static WhatsAppRecipient User(string userId) => new() { UserId = userId };
}

/// <summary>
/// Explicit WhatsApp marketing opt-in: when it was given (<see cref="At"/>) and where it came
/// from (<see cref="Source"/>).
/// </summary>
public sealed record WhatsAppOptIn(
    [property: JsonConverter(typeof(RalratecUtcTimeConverter))]
        DateTimeOffset At,
    string Source);
