/*
 * Holds a confirmation entry's name, description and optional exception, each set once at
 * construction.
 */
namespace GardeVo.QuareVik.App.ViewModels.Dialogs;

public class ConfirmationItem(string? name, string? description, Exception? exception)
{
    public string? Description { get; } = description;
    public string? Name { get; } = name;
    public Exception? Exception { get; } = exception;
}
