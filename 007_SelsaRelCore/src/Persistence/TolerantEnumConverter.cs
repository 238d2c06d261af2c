/*
 * Lets System.Text.Json read every enum through a converter that turns anything it cannot map into
 * a sentinel instead of throwing. The factory answers for any enum type and builds the matching
 * closed TolerantEnumConverter. Reading accepts names regardless of case, and integer numbers.
 * Writing keeps undefined values as numbers, so they survive a round trip.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelsaRel.Core.Persistence;

/// <summary>
/// Constructs a tolerant converter for a given enum type, so that a settings file
/// or change-set written by a later version — or simply carrying a value this
/// version never had — cannot fail the load.
/// </summary>
internal sealed class TolerantEnumConverterFactory : JsonConverterFactory
{
    /// <summary>Checks if the requested type is an enum, to which this factory specializes.</summary>
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    /// <summary>Creates the generic TolerantEnumConverter to wrap the loaded enum.</summary>
    public override JsonConverter CreateConverter(
        Type typeToConvert, JsonSerializerOptions options)
    {
        var converterType = typeof(TolerantEnumConverter<>).MakeGenericType(typeToConvert);
        // The generic converter is built through its parameterless constructor. The constraint T :
        // struct, Enum holds because CanConvert admits only enums.
        return (JsonConverter)Activator.CreateInstance(converterType)!;
    }
}

/// <summary>
/// Intercepts deserialization of an enum to map an unrecognized name, a number that
/// does not fit an int, or any other token to the <c>Unknown</c> sentinel
/// (the value <c>int.MinValue</c>) instead of throwing. Names combined with commas
/// are not accepted.
/// Writing emits a declared member by name and any other value as a number.
/// </summary>
internal sealed class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    /// <summary>The fallback value when a value cannot map to an existing enum member.</summary>
    internal static readonly T Unknown = (T)Enum.ToObject(typeof(T), int.MinValue);

    /// <summary>Reads the string or number token and chains to Enum.TryParse to safely map to the member, falling back to Unknown on failure.</summary>
    public override T Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                var name = reader.GetString();
                // Rejecting commas keeps flag combinations out. Enum.TryParse also accepts numeric
                // strings, which yield that number even when no member has it.
                return name is not null && !name.Contains(',')
                       && Enum.TryParse(name, ignoreCase: true, out T parsed) ? parsed : Unknown;
            case JsonTokenType.Number:
                // A fraction or a value outside the int range gives Unknown; an int that no member
                // has is kept as that number.
                return reader.TryGetInt32(out var number) ? (T)Enum.ToObject(typeof(T), number) : Unknown;
            default:
                // Skip moves past an object or array with all its contents, so the reader ends on
                // this value's last token as the serializer expects.
                reader.Skip();
                return Unknown;
        }
    }

    /// <summary>Writes the enum member as a string name if it is a defined value, otherwise writes it as a number.</summary>
    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Undefined values, including Unknown unless the enum declares int.MinValue, are written
        // as numbers; reading such a number back gives the same value.
        if (Enum.IsDefined(value)) { writer.WriteStringValue(value.ToString()); return; }
        writer.WriteNumberValue(Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture));
    }
}
