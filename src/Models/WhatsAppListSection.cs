using System.Collections.Generic;

namespace Ralratec.Sdk.Models;

/// <summary>Section grouping one or more rows for a WhatsApp Business list picker.</summary>
public sealed record WhatsAppListSection(string Title, IReadOnlyList<WhatsAppListRow> Rows);
