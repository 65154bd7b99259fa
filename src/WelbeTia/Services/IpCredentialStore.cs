using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace WelbeTia.Services
{
    public static class IpCredentialStore
    {
        private static string NormalizeKey(string ipOrEndpoint)
        {
            if (string.IsNullOrWhiteSpace(ipOrEndpoint)) return string.Empty;
            var s = ipOrEndpoint.Trim();
            // Without a scheme, Uri would read the part before the first colon as the scheme, so
            // one is added before parsing.
            if (!s.Contains("://", StringComparison.Ordinal))
                s = "http://" + s;
            if (Uri.TryCreate(s, UriKind.Absolute, out var uri))
                return uri.Host;
            // Fallback when parsing fails: drops everything from the last colon of the untrimmed
            // input, so "a b:80" gives "a b". Input with no colon is returned unchanged.
            var i = ipOrEndpoint.LastIndexOf(':');
            return i > -1 ? ipOrEndpoint[..i] : ipOrEndpoint;
        }

        private static readonly string JsonFilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WelbeTia",
                "ip_credentials.json"
            );

        /// <summary>
        /// Ties each ciphertext to its host, so decryption must pass the same normalized host that
        /// was used when encrypting. A value copied under another host fails to decrypt.
        /// </summary>
        private static byte[] EntropyFor(string ip) => Encoding.UTF8.GetBytes("IP::" + ip);

        /// <summary>
        /// A missing, blank, unreadable or malformed file gives an empty list, so the next save
        /// overwrites malformed content. For a save, a file that cannot be read throws instead, so
        /// the stored logins are not overwritten.
        /// </summary>
        private static List<Entry> LoadRaw(bool forSave = false)
        {
            try
            {
                // A missing file also creates its folder, so even a read has this side effect.
                if (!File.Exists(JsonFilePath))
                {
                    var dir = Path.GetDirectoryName(JsonFilePath);
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    return new List<Entry>();
                }

                var json = File.ReadAllText(JsonFilePath);
                if (string.IsNullOrWhiteSpace(json))
                    return new List<Entry>();

                return JsonSerializer.Deserialize<List<Entry>>(json) ?? new List<Entry>();
            }
            catch (Exception ex) when (!forSave || ex is JsonException)
            {
                return new List<Entry>();
            }
        }

        private static void SaveRaw(List<Entry> list)
        {
            try
            {
                var dir = Path.GetDirectoryName(JsonFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Sorting by host gives a stable file order, whatever order entries were added or
                // replaced in.
                var json = JsonSerializer.Serialize(list.OrderBy(e => e.Ip),
                    new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(JsonFilePath, json);
            }
            catch (Exception ex)
            {
                // Failures are reported here and not rethrown, so SaveOrUpdate and Remove return
                // normally after a failed write.
                MessageBox.Show("Error saving credentials: " + ex.Message);
            }
        }

        public static void SaveOrUpdate(string ipOrEndpoint, string username, string password)
        {
            string ip = NormalizeKey(ipOrEndpoint);
            if (string.IsNullOrWhiteSpace(ip)) return;

            // A null password is stored as the encryption of an empty string. The result is Base64
            // so it fits in a JSON string field.
            string enc = Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(password ?? string.Empty),
                    EntropyFor(ip),
                    DataProtectionScope.CurrentUser
                )
            );

            List<Entry> list;
            try
            {
                // forSave makes an unreadable file throw, so the save is abandoned instead of
                // replacing the file with a one-entry list.
                list = LoadRaw(forSave: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving credentials: " + ex.Message);
                return;
            }
            var existing = list.FirstOrDefault(e => e.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                list.Add(new Entry(ip, username ?? string.Empty, enc));
            }
            else
            {
                // The match is case-insensitive, so an entry stored as "DEVICE" is replaced and
                // the new casing is kept. List position does not matter because SaveRaw sorts.
                list.Remove(existing);
                list.Add(new Entry(ip, username ?? string.Empty, enc));
            }

            SaveRaw(list);
        }

        public static bool TryGet(string ipOrEndpoint, out string username, out string password)
        {
            string ip = NormalizeKey(ipOrEndpoint);
            // Both outputs stay empty on every false return, including when Base64 decoding or
            // DPAPI decryption fails, because they are set only after Unprotect succeeds.
            username = string.Empty;
            password = string.Empty;
            if (string.IsNullOrWhiteSpace(ip)) return false;

            var e = LoadRaw().FirstOrDefault(x =>
                x.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase));
            if (e is null) return false;

            try
            {
                var pwd = ProtectedData.Unprotect(
                    Convert.FromBase64String(e.PasswordEnc),
                    EntropyFor(ip),
                    DataProtectionScope.CurrentUser
                );

                username = e.Username ?? string.Empty;
                password = Encoding.UTF8.GetString(pwd);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static Tuple<string, string>? Get(string ipOrEndpoint)
        {
            return TryGet(ipOrEndpoint, out var u, out var p) ? Tuple.Create(u, p) : null;
        }

        public static bool Remove(string ipOrEndpoint)
        {
            string ip = NormalizeKey(ipOrEndpoint);
            // Not loaded forSave, so an unreadable file gives an empty list. Nothing then matches,
            // false is returned, and the file is left as it is.
            var list = LoadRaw();
            // Removes every entry for the host, including entries that differ only in case.
            int removed = list.RemoveAll(e => e.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                SaveRaw(list);
                return true;
            }
            return false;
        }

        public static Dictionary<string, (string Username, string Password)> GetAll()
        {
            // Case-insensitive keys mean entries differing only in case collapse to one, and the
            // one later in the file wins.
            var result = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in LoadRaw())
            {
                try
                {
                    var pwd = ProtectedData.Unprotect(
                        Convert.FromBase64String(entry.PasswordEnc),
                        EntropyFor(entry.Ip),
                        DataProtectionScope.CurrentUser
                    );

                    result[entry.Ip] = (entry.Username ?? "", Encoding.UTF8.GetString(pwd));
                }
                catch
                {
                    // Skip entries that fail to decrypt
                }
            }

            return result;
        }

        public static void DeleteAll()
        {
            try
            {
                // After deletion the next load finds no file and returns an empty list.
                if (File.Exists(JsonFilePath))
                    File.Delete(JsonFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting all credentials: " + ex.Message);
            }
        }

        public static string GetJsonFilePath() => JsonFilePath;

        /// <summary>
        /// Property names become the JSON keys. PasswordEnc holds the Base64 DPAPI ciphertext
        /// written by SaveOrUpdate.
        /// </summary>
        private record Entry(string Ip, string Username, string PasswordEnc);
    }
}
