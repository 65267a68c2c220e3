/*
 * Reads the preset array from JSON one element at a time, so a malformed or non-object entry is
 * dropped instead of failing the whole list. It writes the list back as a plain array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObnoTra.Models;

/// <summary>Ayarlardaki TransferPresets dizisi için ÖĞE BAZI toleranslı okuyucu:
/// tek bir bozuk/uyumsuz ön ayar girdisi listenin geri kalanını boşaltmaz.</summary>
public sealed class TolerantPresetListConverter : JsonConverter<List<TransferPreset>>
{
    public override List<TransferPreset> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value from the reader, so the reader ends past the array
        // even when elements are skipped.
        using var doc = JsonDocument.ParseValue(ref reader);
        var list = new List<TransferPreset>();
        // A non-array value, such as null or an object, yields an empty list rather than an error.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            try
            {
                // The same options are passed on, so the converter declared on TransferPreset
                // still applies. A JsonException from one item is caught and only that item is
                // lost.
                var p = JsonSerializer.Deserialize<TransferPreset>(item, options);
                if (p != null) list.Add(p);
            }
            catch (JsonException) { /* bozuk tek öğe - diğerlerini koru */ }
        }
        return list;
    }
    public override void Write(Utf8JsonWriter writer, List<TransferPreset> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // Null entries are left out of the written array.
        foreach (var p in value) if (p != null) JsonSerializer.Serialize(writer, p, options);
        writer.WriteEndArray();
    }
}
