/*
 * Loads the site's news and opens a news item's link.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface INewsService
{
    Task<IReadOnlyList<NewsItem>> LoadAsync(CancellationToken cancellationToken);

    Task<bool> OpenAsync(NewsItem item, CancellationToken cancellationToken);
}
