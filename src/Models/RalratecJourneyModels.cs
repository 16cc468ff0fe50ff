using System;
using System.Collections.Generic;

namespace Ralratec.Sdk.Models;

public sealed record RalratecJourneyAddResult(int Added, int Skipped, IReadOnlyList<RalratecJourneyAddRow> Results);

public sealed record RalratecJourneyAddRow(int Row, string Status, string? Reason, string? CustomerId);

/// <summary>
/// Record equality compares the Steps list by reference, so people with matching but separate
/// step lists are unequal.
/// </summary>
public sealed record RalratecJourneyPerson(string CustomerId, string? JobId, string Name, string? Phone, bool OptedOut, string? Status, string? Outcome, int Attempts, DateTimeOffset? NextCallAt, string? Note, DateTimeOffset? AddedAt, string? Source, RalratecJourneyLastCall? LastCall, RalratecCallResults? Results, IReadOnlyList<RalratecJourneyStep> Steps);
public sealed record RalratecJourneyLastCall(string? Id, DateTimeOffset At, bool Reached);
public sealed record RalratecJourneyStep(string Action, string Status, string? Detail);
