using System.Text.Json;
using System.Text.Json.Serialization;

namespace VUGoStreamController;

/// <summary>
/// One received message: id and type must be present, and value may be any JSON.
/// </summary>
public class GoStreamMessage
{
    [JsonPropertyName("id")]
    public required string Id { get; set; }     // Üzenet azonosítója

    [JsonPropertyName("type")]
    public required string Type { get; set; }   // Üzenet típusa

    /// <summary>
    /// When value is absent, Value stays a default JsonElement of Undefined kind, so every accessor
    /// below returns null or empty.
    /// </summary>
    [JsonPropertyName("value")]
    public JsonElement Value { get; set; }      // Üzenet értéke, JSON forma kompatibilisen


    // az érték visszaadása double-ként
    public double? AsNumber()
    {
        if (Value.ValueKind == JsonValueKind.Number)
            return Value.GetDouble();

        return null;
    }

    // az érték  tömbként viszato
    public double[] AsNumberArray()
    {
        if (Value.ValueKind == JsonValueKind.Array)
        {
            // Non-numeric elements are skipped, so [1, "x", 3] gives [1, 3] and the indices shift.
            return Value.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.Number)
                        .Select(e => e.GetDouble())
                        .ToArray();
        }

        return Array.Empty<double>();
    }

    // Ha lista van, csak az elsõ értéket adom végül vissza
    public double? FirstNumber()
    {
        if (Value.ValueKind == JsonValueKind.Array)
        {
            // An empty array yields a default element whose kind is not Number, so null is
            // returned.
            var first = Value.EnumerateArray().FirstOrDefault();
            if (first.ValueKind == JsonValueKind.Number)
                return first.GetDouble();
        }

        return null;
    }

    // az érték  stringge alakítv visszaadjuk
    public string? AsString()
    {
        return (Value.ValueKind == JsonValueKind.String)
           ? Value.GetString()
           : null;
    }

    // az érték  boolként viszato
    public bool? AsBool()
    {
        if (Value.ValueKind == JsonValueKind.True) return true;
        if (Value.ValueKind == JsonValueKind.False) return false;
        return null;
    }

    // tömörített (egy soros) JSON – a Value értékét adjuk vissza
    private static readonly JsonSerializerOptions CompactOptions =
        new JsonSerializerOptions { WriteIndented = false };

    public string CompactValue => JsonSerializer.Serialize(Value, CompactOptions);


    public override string ToString()
    {
        return $"Id={Id}, Type={Type}, Value={CompactValue}";
    }
}
