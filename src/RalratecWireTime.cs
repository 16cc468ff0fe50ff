/*
 * Formats DateTimeOffset values as UTC text with milliseconds and a literal Z, and supplies
 * nullable and non-nullable System.Text.Json converters that write through that formatter but read
 * with the reader's own ISO-8601 parsing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralratec.Sdk;

internal static class RalratecWireTime
{
    internal const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    internal static string ToWire(DateTimeOffset value)
    {
        // Converting first makes the literal Z correct: 10:00:00.1234 at +02:00 becomes
        // 08:00:00.123Z, truncating sub-millisecond digits.
        return value.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture);
    }
}

internal sealed class RalratecUtcTimeConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.GetDateTimeOffset();

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        => writer.WriteStringValue(RalratecWireTime.ToWire(value));
}

internal sealed class RalratecNullableUtcTimeConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? null : reader.GetDateTimeOffset();

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is null) { writer.WriteNullValue(); return; }
        writer.WriteStringValue(RalratecWireTime.ToWire(value.Value));
    }
}
