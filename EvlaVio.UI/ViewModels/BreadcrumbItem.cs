/*
 * Immutable breadcrumb entry: a display name plus an optional folder path.
 */
namespace EvlaVio.UI.ViewModels;

public sealed class BreadcrumbItem
{
    public string Name       { get; init; } = "";
    public string? FolderPath { get; init; }
}
