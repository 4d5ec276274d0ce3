using System.Text.Json;
using GardeVo.QuareVik.Core.Configuration;

namespace GardeVo.QuareVik.App.Services;

/// <summary>
/// One saved search; Order is its place in the saved list.
/// </summary>
public sealed record SavedSearchItem(string Label, string Query, bool IsPinned, int Order);

/// <summary>
/// Searches is null when a document was built without a list.
/// </summary>
public sealed record SavedSearchesDocument(IReadOnlyList<SavedSearchItem>? Searches)
{
    private static readonly JsonSerializerOptions ManifestOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The saved-search share file: {"type":"quarevik-saved-searches","version":1,"searches":[...]}
    /// with each search's name, query, isPinned and order, which SavedSearchJsonService reads back.
    /// </summary>
    public string ToManifestJson()
    {
        return JsonSerializer.Serialize(
            new
            {
                Type = "quarevik-saved-searches",
                Version = 1,
                Searches = (Searches ?? []).Select(search => new { Name = search.Label, search.Query, search.IsPinned, search.Order })
            },
            ManifestOptions);
    }
}

public static class SavedSearchesService
{
    /// <summary>
    /// The searches saved in saved-searches.json in the program's data folder (see AppDataPaths);
    /// with no file the document is empty.
    /// </summary>
    public static SavedSearchesDocument Load()
    {
        var path = Path.Combine(AppDataPaths.FromEnvironment().Root, "saved-searches.json");
        return File.Exists(path) ? SavedSearchJsonService.ParseOrDefault(File.ReadAllText(path)) : new SavedSearchesDocument([]);
    }
}

public static class SavedSearchJsonService
{
    /// <summary>
    /// Reads the saved-search store (a JSON array) or a share file (an object with a "searches"
    /// array). A search's label is its "label" or "name", and its order its "order" or else its
    /// position; property names match in any case. Anything else, or malformed JSON, gives an empty
    /// document.
    /// </summary>
    public static SavedSearchesDocument ParseOrDefault(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var list = document.RootElement.ValueKind == JsonValueKind.Object
                ? Property(document.RootElement, "searches") ?? default
                : document.RootElement;
            if (list.ValueKind != JsonValueKind.Array)
            {
                return new SavedSearchesDocument([]);
            }

            return new SavedSearchesDocument(list.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.Object)
                .Select((item, index) => new SavedSearchItem(
                    Text(Property(item, "label")) is { Length: > 0 } label ? label : Text(Property(item, "name")),
                    Text(Property(item, "query")),
                    Property(item, "isPinned")?.ValueKind == JsonValueKind.True,
                    Property(item, "order") is { ValueKind: JsonValueKind.Number } order && order.TryGetInt32(out var value) ? value : index))
                .ToList());
        }
        catch (JsonException)
        {
            return new SavedSearchesDocument([]);
        }
    }

    private static JsonElement? Property(JsonElement element, string name)
    {
        return element.EnumerateObject()
            .Where(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(property => (JsonElement?)property.Value)
            .FirstOrDefault();
    }

    private static string Text(JsonElement? element)
    {
        return element?.ValueKind == JsonValueKind.String ? element.Value.GetString() ?? "" : "";
    }
}
