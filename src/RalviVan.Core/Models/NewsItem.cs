/*
 * An immutable news post whose text fields default to empty strings.
 */
namespace RalviVan.Core.Models;

public sealed record NewsItem
{
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// The only optional field; null means the post has no date.
    /// </summary>
    public DateOnly? Date { get; init; }

    public string Category { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Url { get; init; } = string.Empty;
}
