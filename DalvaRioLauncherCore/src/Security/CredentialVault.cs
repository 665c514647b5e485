/*
 * Keeps a login name and password between launcher runs by serializing them to JSON, encrypting
 * the bytes with DPAPI under the current Windows user plus fixed entropy, and writing them to one
 * session file. Saving, loading, checking and clearing all find that file through
 * GetSessionFilePath, which points at the settings directory or, if that fails, a temp-folder
 * file. Loading tries typed deserialization first, then a manual property scan. A file that cannot
 * be decrypted is deleted.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalvaRio.Launcher.Core.Config;

namespace DalvaRio.Launcher.Core.Security
{
    /// <summary>Сессия лаунчера: логин и пароль после входа (для автологина).</summary>
    public sealed class StoredSession
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Binary credential vault protecting session data using the Windows Data Protection API (DPAPI).
    /// Stores credentials with user-scoped encryption, ensuring that persistent credentials
    /// (automatic login) are decrypted ONLY by the Windows user profile that originally saved them.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class CredentialVault
    {
        /// <summary>DPAPI entropy.</summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AAEmu-ClassicRU-DPAPI-Session-Entropy-v1");

        /// <summary>
        /// Case-insensitive names and trailing commas let the loader accept payloads whose casing
        /// or formatting differs from what SaveSession writes with default options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true
        };

        private static string GetSessionFilePath()
        {
            try
            {
                string launcherDataDir = LauncherSettings.DefaultSettingsDirectory;
                // Creating the directory here means the later File.WriteAllBytes in SaveSession
                // has a folder to write into.
                if (!Directory.Exists(launcherDataDir)) Directory.CreateDirectory(launcherDataDir);
                return Path.Combine(launcherDataDir, "session.dat");
            }
            catch
            {
                // Any exception while resolving or creating the directory sends callers to this
                // temp file instead, so a session saved there is only found while the fallback
                // keeps being taken.
                return Path.Combine(Path.GetTempPath(), "aa_session.dat");
            }
        }

        public static bool HasSavedSession()
        {
            try
            {
                string path = GetSessionFilePath();
                // A zero-length file counts as no session, matching TryLoadSession, which returns
                // false for empty content.
                return File.Exists(path) && new FileInfo(path).Length > 0;
            }
            catch { return false; }
        }

        public static void SaveSession(string username, string password, bool staySignedIn = true)
        {
            // Passing false turns the save into a delete, so an earlier session is removed rather
            // than kept.
            if (!staySignedIn)
            {
                ClearSession();
                return;
            }

            // Only the username is trimmed; the password is stored exactly as given.
            var data = new StoredSession
            {
                Username = username.Trim(),
                Password = password,
                CreatedAtUtc = DateTime.UtcNow
            };
            string plainText = JsonSerializer.Serialize(data);

            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            // The same Entropy and CurrentUser scope must be passed to Unprotect, or decryption
            // fails.
            byte[] encrypted = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
            // Replaces any previous file. Exceptions from encryption or writing are not caught
            // here and reach the caller.
            File.WriteAllBytes(GetSessionFilePath(), encrypted);
        }

        public static bool TryLoadSession(out string username, out string password)
        {
            username = string.Empty;
            password = string.Empty;
            string path = GetSessionFilePath();
            if (!File.Exists(path)) return false;

            try
            {
                byte[] encrypted = File.ReadAllBytes(path);
                if (encrypted.Length == 0) return false;

                byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string plainText = Encoding.UTF8.GetString(decrypted);

                try
                {
                    var session = JsonSerializer.Deserialize<StoredSession>(plainText, JsonOpts);
                    // A session counts only with a non-blank username and a non-empty password.
                    // Otherwise control falls through to the manual scan below.
                    if (session is not null && !string.IsNullOrWhiteSpace(session.Username) && !string.IsNullOrEmpty(session.Password))
                    {
                        username = session.Username.Trim();
                        password = session.Password;
                        return true;
                    }
                }
                catch { }

                // If the root is not an object or a value is not a string, the exception reaches
                // the outer catch and the method returns false.
                using var doc = JsonDocument.Parse(plainText);
                var root = doc.RootElement;
                string? userVal = null, passVal = null;
                foreach (var prop in root.EnumerateObject())
                {
                    // Names match case-insensitively, and a later duplicate property overwrites an
                    // earlier one.
                    if (prop.Name.Equals("username", StringComparison.OrdinalIgnoreCase))
                        userVal = prop.Value.GetString();
                    else if (prop.Name.Equals("password", StringComparison.OrdinalIgnoreCase))
                        passVal = prop.Value.GetString();
                }

                if (!string.IsNullOrWhiteSpace(userVal) && !string.IsNullOrEmpty(passVal))
                {
                    username = userVal.Trim();
                    password = passVal;
                    return true;
                }
                return false;
            }
            catch (CryptographicException)
            {
                // An undecryptable file is deleted, for example one written by another Windows
                // user or a damaged one, so later starts do not retry it.
                ClearSession();
                return false;
            }
            catch
            {
                // Other failures, such as an unreadable file or malformed JSON, leave the file in
                // place and report no session.
                return false;
            }
        }

        public static void ClearSession()
        {
            try
            {
                string path = GetSessionFilePath();
                // Deletion errors are swallowed, so the file may still exist after this returns.
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
