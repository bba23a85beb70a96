/*
 * Self-update: asks the service for the newest release, downloads its setup into the settings
 * folder, checks the SHA-256 the service gave, and starts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BotamiOverlay {
    /// <summary>
    /// Carries the service's offer from CheckAsync to DownloadAsync and then to Apply, so the three
    /// must be called in that order. Apply depends on FilePath being set.
    /// </summary>
    public class UpdatePlan {
        public string Version { get; set; }
        public string SetupUrl { get; set; }
        public string Sha256 { get; set; }
        /// <summary>Set by DownloadAsync once the setup is on disk and its checksum matched.</summary>
        public string FilePath { get; set; }
        public bool HasSetup { get { return !string.IsNullOrEmpty(SetupUrl); } }
    }

    static class Updater {
        /// <summary>
        /// Each call builds and disposes its own client. The five-minute timeout also covers the
        /// setup download, and the User-Agent reports the running version.
        /// </summary>
        static HttpClient NewClient(string currentVersion) {
            HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BotamiOverlay/" + currentVersion);
            return http;
        }

        /// <summary>Returns a plan only for a version newer than currentVersion; 204 means none.</summary>
        public static async Task<UpdatePlan> CheckAsync(string baseUrl, string currentVersion) {
            using (HttpClient http = NewClient(currentVersion))
            using (HttpResponseMessage response = await http.GetAsync(baseUrl + "/api/app/update?version=" + Uri.EscapeDataString(currentVersion))) {
                // A 204 counts as success here, so it passes this check and the next line turns it
                // into "no update". Any non-2xx status throws instead.
                response.EnsureSuccessStatusCode();
                if (response.StatusCode == HttpStatusCode.NoContent) {
                    return null;
                }
                Dictionary<string, object> offer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    await response.Content.ReadAsStringAsync());
                object version, setup, sha256;
                // System.Version compares components as numbers. For example, "1.10.0" beats
                // "1.9.0" because 10 > 9, so it counts as newer, while an equal version gives
                // null. A version string that does not parse makes the Version constructor throw.
                if (!offer.TryGetValue("version", out version) || new Version(Convert.ToString(version)) <= new Version(currentVersion)) {
                    return null;
                }
                // Both keys are optional. A missing or non-string value becomes null, and a null
                // SetupUrl makes HasSetup false, so DownloadAsync then refuses.
                offer.TryGetValue("setup", out setup);
                offer.TryGetValue("sha256", out sha256);
                return new UpdatePlan { Version = Convert.ToString(version), SetupUrl = setup as string, Sha256 = sha256 as string };
            }
        }

        /// <summary>False without a setup address or when the file's SHA-256 differs; a mismatched file is deleted.</summary>
        public static async Task<bool> DownloadAsync(UpdatePlan plan, string baseUrl, string currentVersion) {
            if (!plan.HasSetup) {
                return false;
            }
            // The trailing slash keeps the base's last path segment when the setup address is
            // relative without a leading slash. Without it, that segment would be replaced rather
            // than extended.
            Uri address = new Uri(new Uri(baseUrl + "/"), plan.SetupUrl);
            string folder = Path.Combine(AppSettings.Folder, "update");
            Directory.CreateDirectory(folder);
            // The local name is the last segment of the setup address, so a second download with
            // the same name overwrites the first.
            string path = Path.Combine(folder, Path.GetFileName(address.LocalPath));
            byte[] setup;
            using (HttpClient http = NewClient(currentVersion)) {
                setup = await http.GetByteArrayAsync(address);
            }
            // The file is written before it is checked, which is why a mismatch below has to
            // delete it.
            File.WriteAllBytes(path, setup);
            string actual;
            using (SHA256 sha = SHA256.Create()) {
                // ComputeHash gives uppercase hex with dashes, which are removed here. The
                // comparison below ignores case, so lowercase hex from the service still matches,
                // but a null Sha256 never does.
                actual = BitConverter.ToString(sha.ComputeHash(setup)).Replace("-", "");
            }
            if (!string.Equals(actual, plan.Sha256, StringComparison.OrdinalIgnoreCase)) {
                File.Delete(path);
                return false;
            }
            plan.FilePath = path;
            return true;
        }

        /// <summary>
        /// Starts the verified setup through the shell and returns without waiting for it. FilePath
        /// must already be set by a successful DownloadAsync.
        /// </summary>
        public static void Apply(UpdatePlan plan) {
            Process.Start(new ProcessStartInfo { FileName = plan.FilePath, UseShellExecute = true });
        }
    }
}
