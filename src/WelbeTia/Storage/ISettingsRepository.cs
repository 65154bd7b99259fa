/*
 * Declares create, read, upsert and delete of the stored AppSettings, and reports its storage
 * path.
 */
using System.Threading.Tasks;
using WelbeTia.Models;

namespace WelbeTia.Storage
{
    public interface ISettingsRepository
    {
        Task CreateAsync(AppSettings settings);
        Task<AppSettings> ReadAsync();
        Task UpsertAsync(AppSettings settings);
        Task DeleteAsync();
        string GetPath();
    }
}
