/*
 * Declares appending a FeedbackRecord, reading records by skip and take, counting them, and
 * seeding headers.
 */
using BriroLix.Models;

namespace BriroLix.Services
{
    public interface IGoogleSheetsService
    {
        Task AppendAsync(FeedbackRecord record, CancellationToken ct = default);

        Task<IReadOnlyList<FeedbackRecord>> ReadAsync(int skip = 0, int take = 100);

        Task<int> CountAsync();

        Task SeedHeadersAsync();
    }
}
