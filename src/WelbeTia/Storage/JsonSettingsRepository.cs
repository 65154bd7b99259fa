/*
 * Stores one AppSettings object as an indented camelCase JSON file at a custom path or in the
 * user's application data folder. CreateAsync writes only when no file exists yet, UpsertAsync
 * always overwrites, ReadAsync returns null when the file is absent, and DeleteAsync removes the
 * file if it is present.
 */
using WelbeTia.Models;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelbeTia.Storage
{
    // A repository that stores AppSettings in a JSON file
    public sealed class JsonSettingsRepository : ISettingsRepository
    {
        private readonly string _filePath;

        // Optionally pass a custom path; otherwise it goes to %AppData%\AllatoPeopleCounting\settings.json
        public JsonSettingsRepository(string customPath = null)
        {
            // A custom path is used as given and its directory is not created, so File.Create
            // throws later if that folder is missing.
            if (!string.IsNullOrWhiteSpace(customPath))
            {
                _filePath = customPath;
            }
            else
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var folder = Path.Combine(appData, "AllatoPeopleCounting");

                // ensure directory exists, but do NOT create the file
                Directory.CreateDirectory(folder);
                _filePath = Path.Combine(folder, "settings.json");
            }
        }

        public string GetPath() => _filePath;

        public async Task CreateAsync(AppSettings settings)
        {
            if (File.Exists(_filePath))
                throw new IOException("Settings already exist. Use UpsertAsync to overwrite.");

            // The timestamp is set on the caller's own object before writing, so the caller sees
            // the new value as well.
            settings.LastUpdatedUtc = DateTime.UtcNow;

            await using var fs = File.Create(_filePath);
            await JsonSerializer.SerializeAsync(fs, settings, _opts);
        }

        public async Task<AppSettings> ReadAsync()
        {
            if (!File.Exists(_filePath))
                return null;

            await using var fs = File.OpenRead(_filePath);
            // Reading uses the same camelCase options as writing, so the names written here map
            // back; a file that holds JSON null returns null.
            return await JsonSerializer.DeserializeAsync<AppSettings>(fs, _opts);
        }

        public async Task UpsertAsync(AppSettings settings)
        {
            settings.LastUpdatedUtc = DateTime.UtcNow;
            // File.Create truncates an existing file, so the new JSON fully replaces the old
            // content.
            await using var fs = File.Create(_filePath);
            await JsonSerializer.SerializeAsync(fs, settings, _opts);
        }

        public Task DeleteAsync()
        {
            // Deleting a missing file does nothing, and the returned task is already complete.
            if (File.Exists(_filePath))
                File.Delete(_filePath);
            return Task.CompletedTask;
        }

        private static readonly JsonSerializerOptions _opts = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }
}
