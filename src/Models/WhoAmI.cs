namespace Ralratec.Sdk.Models;

/// <summary>Which organization an API key acts for, and the scopes it carries — used to verify wiring.</summary>
public sealed record WhoAmI(
    string OrganizationId,
    string KeyOrganizationId,
    string Environment,
    IReadOnlyList<string> Scopes,
    DateTimeOffset ServerTime);
