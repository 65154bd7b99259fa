/*
 * Stores one user's name and email as indented JSON in a fixed file under the local
 * application-data folder, with helpers to save, load and delete it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelbeTia.Services
{
    public class UserSettings
    {
        public string Username { get; set; }
        public string Email { get; set; }
    }

    public static class UserSettingsManager
    {
        private static readonly string FilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllatoPeopledata",
                "user_settings.json"
            );

        public static async Task SaveAsync(UserSettings settings)
        {
            // Creates the folder if needed and does nothing when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(settings, options);
            await File.WriteAllTextAsync(FilePath, json);
        }

        /// <summary>
        /// Returns null when no file exists. Malformed JSON throws from Deserialize, and a file
        /// holding the JSON literal null also yields null.
        /// </summary>
        public static UserSettings Load()
        {
            if (!File.Exists(FilePath))
                return null;

            var json = File.ReadAllText(FilePath);
            return JsonSerializer.Deserialize<UserSettings>(json);
        }


        public static void Delete()
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }


    }
}
