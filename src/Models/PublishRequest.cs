/*
 * Publish request record whose single optional label defaults to null.
 */
namespace Ralratec.Sdk.Models;

public sealed record PublishRequest(
    string? Label = null)
{
}
