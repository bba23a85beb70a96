/*
 * Loads and saves the overlay's user settings as JSON in a per-user local folder, and wraps the
 * login token with DPAPI so only encrypted text reaches disk. Callers get an instance from Load,
 * change properties or call SetToken, then call Save to write the whole object back; GetToken
 * decrypts on demand. Load and Save both swallow file errors, so callers never see an exception
 * from the file layer, and a failed decrypt yields null instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BotamiOverlay
{
    // Local settings persisted to %LOCALAPPDATA%\BotamiOverlay\settings.json.
    // The bot token is never stored in plain form: it is encrypted with
    // DPAPI (CurrentUser scope), so the file below does not reveal it and
    // another Windows user cannot decrypt it.
    public class AppSettings
    {
        public string Mode { get; set; } = "full";          // "full" | "mini"
        public double Opacity { get; set; } = 0.92;
        public bool Sound { get; set; } = true;
        public bool ShowActor { get; set; } = true;
        public bool ShowLoot { get; set; } = true;
        public int AlertMinutes { get; set; } = 5;          // highlight timers finishing soon

        public string TokenProtected { get; set; }          // base64 DPAPI blob
        public string GuildId { get; set; }

        public int[] FullBounds { get; set; }               // [x, y, w, h], null = default
        public int[] MiniBounds { get; set; }
        public int MiniCount { get; set; }                  // timers shown in mini (0 = auto by height)
        public bool FullTopMost { get; set; }
        public bool MiniLocked { get; set; }                // move only with Alt held

        public static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BotamiOverlay");
            }
        }

        private static string FilePath { get { return Path.Combine(Folder, "settings.json"); } }

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // JavaScriptSerializer sets only the properties present in the JSON, so keys
                    // missing from an older file keep the initializer defaults above; a file
                    // containing a literal null deserializes to null and is replaced by a fresh
                    // instance.
                    return new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(FilePath, Encoding.UTF8))
                           ?? new AppSettings();
                }
            }
            catch (Exception)
            {
                // Corrupt settings must not break startup — fall back to defaults.
            }
            return new AppSettings();
        }

        public void Save()
        {
            // Best-effort: if the save fails (full disk, read-only folder) the
            // app keeps running with this session's settings — a transient
            // save error must not bring the timer overlay down. Written via a
            // temp file + move so a crash mid-write cannot leave a truncated
            // settings.json that Load() would silently reset to defaults.
            try
            {
                Directory.CreateDirectory(Folder);
                string tmp = FilePath + ".tmp";
                // UTF8Encoding(false) writes no byte-order mark, so the file holds plain JSON
                // text.
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
                // File.Move throws when the destination already exists, so the previous
                // settings.json is removed before the temp file takes its name.
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// The same bytes are passed to both Protect and Unprotect; changing them makes every
        /// previously stored token undecryptable, which GetToken then reports as null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("botami-overlay-token");

        public string GetToken()
        {
            if (string.IsNullOrEmpty(TokenProtected)) return null;
            try
            {
                // FromBase64String throws on malformed text and Unprotect throws on a blob made by
                // another user or with other entropy; the catch below turns both into null.
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(TokenProtected), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return null; // unreadable (other user/machine) — DPAPI-CurrentUser forces re-login
            }
        }

        public void SetToken(string token)
        {
            // A null or empty token clears the stored value, so GetToken returns null afterwards;
            // the change reaches disk only on the next Save.
            TokenProtected = string.IsNullOrEmpty(token)
                ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
        }
    }
}
