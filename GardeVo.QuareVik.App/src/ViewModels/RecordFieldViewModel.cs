/*
 * Holds one named field value for display, using the raw name when no display name is given.
 */
namespace GardeVo.QuareVik.App.ViewModels;

public sealed class RecordFieldViewModel
{
    public RecordFieldViewModel(string name, string value, bool isPii, string? displayName = null)
    {
        Name = name;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName;
        Value = value;
        IsPii = isPii;
        // Only absolute http or https URIs count, e.g. "mailto:" values and relative paths give
        // false.
        IsUrl = Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public string Name { get; }

    public string DisplayName { get; }

    public string Value { get; }

    public bool IsPii { get; }

    public bool IsUrl { get; }
}
