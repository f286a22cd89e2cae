using System.Text.Json;

namespace VibeLink.Windows;

/// <summary>
/// Looks values up by name anywhere in a hook payload: the payload's own properties first, then
/// those of the objects and arrays nested in it, level by level.
/// </summary>
internal static class JsonPayloadReader
{
    /// <summary>
    /// The first non-blank string (or number, as written) under any of the names.
    /// </summary>
    public static string? FindNestedString(JsonElement payload, params string[] names)
    {
        return NestedValues(payload, names)
            .Select(value => value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                _ => null
            })
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
    }

    public static JsonElement? FirstNestedValue(JsonElement payload, params string[] names)
    {
        foreach (var value in NestedValues(payload, names))
        {
            return value;
        }

        return null;
    }

    public static string RawText(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Undefined ? "" : element.GetRawText();
    }

    private static IEnumerable<JsonElement> NestedValues(JsonElement payload, string[] names)
    {
        var pending = new Queue<JsonElement>();
        pending.Enqueue(payload);
        while (pending.TryDequeue(out var element))
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in names)
                {
                    if (element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null)
                    {
                        yield return value;
                    }
                }

                foreach (var property in element.EnumerateObject())
                {
                    pending.Enqueue(property.Value);
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    pending.Enqueue(item);
                }
            }
        }
    }
}
