/*
 * Reads an update address from a JSON settings file in the application folder, downloads a
 * manifest from that HTTPS address and replaces each listed file under the folder. Run checks the
 * settings and manifest, passes each entry to UpdateFile, then records the manifest version.
 * UpdateFile downloads to a ".part" file, checks size and SHA-256 when given, then moves the file
 * into place. An exception from any file stops the whole run, Main logs it, and the version file
 * is not written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ElneFen.SpeakyPro {
    internal sealed class Manifest { public string version; public List<ManifestFile> files; }
    internal sealed class ManifestFile { public string path; public string url; public string sha256; public long size; }

    internal static class Updater {
        private static string Root { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        private static void Main(string[] args) {
            try { Run(); }
            catch (Exception ex) { Log("Guncelleme hatasi: " + ex.Message); }
        }

        private static void Run() {
            // Sets the process-wide protocol before any WebClient call, so the manifest and every
            // file download use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string settingsPath = Path.Combine(Root, "elnefen-update.json");
            if (!File.Exists(settingsPath)) { Log("Yapilandirma bulunamadi."); return; }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var settings = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(settingsPath));
            object url;
            if (!settings.TryGetValue("updateUrl", out url) || url == null) { Log("Guncelleme adresi yok."); return; }
            string manifestUrl = url.ToString();
            if (!Uri.IsWellFormedUriString(manifestUrl, UriKind.Absolute) || !manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { Log("Guvenli olmayan guncelleme adresi reddedildi."); return; }

            string json;
            using (WebClient client = new WebClient()) {
                client.Headers[HttpRequestHeader.UserAgent] = "ElneFen-SpeakyPro-Updater/1.0";
                json = client.DownloadString(manifestUrl);
            }
            Manifest manifest = serializer.Deserialize<Manifest>(json);
            if (manifest == null || manifest.files == null) { Log("Gecersiz manifest."); return; }
            // A size or hash mismatch throws here and skips the remaining entries, but files
            // already moved stay replaced.
            foreach (ManifestFile item in manifest.files) UpdateFile(item);
            Directory.CreateDirectory(Path.Combine(Root, "updates"));
            // Writes "0" when the manifest has no version.
            File.WriteAllText(Path.Combine(Root, "updates", "installed-version.txt"), (manifest.version ?? "0") + Environment.NewLine);
            Log("Guncelleme denetimi tamamlandi: " + (manifest.version ?? "bilinmiyor"));
        }

        private static void UpdateFile(ManifestFile item) {
            if (item == null || string.IsNullOrWhiteSpace(item.path) || string.IsNullOrWhiteSpace(item.url)) return;
            // Entries must be relative paths with no "..", so they cannot name a drive or climb
            // above Root.
            if (Path.IsPathRooted(item.path) || item.path.Contains("..") || item.path.IndexOf(':') >= 0) { Log("Guvenli olmayan dosya yolu reddedildi."); return; }
            if (!Uri.IsWellFormedUriString(item.url, UriKind.Absolute) || !item.url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { Log("Guvenli olmayan dosya adresi reddedildi: " + item.path); return; }

            string target = Path.GetFullPath(Path.Combine(Root, item.path));
            // The combined path is normalised before the prefix test, e.g. Root "C:\app\" with
            // "sub\a.dll" gives "C:\app\sub\a.dll", which passes.
            if (!target.StartsWith(Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase)) { Log("Klasor disi yazma reddedildi."); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string temp = target + ".part";
            using (WebClient client = new WebClient()) client.DownloadFile(item.url, temp);
            FileInfo info = new FileInfo(temp);
            // A size of zero or less skips this check, and a blank sha256 skips the next one.
            if (item.size > 0 && info.Length != item.size) { File.Delete(temp); throw new InvalidDataException(item.path + " boyutu gecersiz."); }
            if (!string.IsNullOrWhiteSpace(item.sha256) && !Hash(temp).Equals(item.sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(temp); throw new InvalidDataException(item.path + " ozeti gecersiz."); }
            // File.Move fails when the target exists, so the old file is deleted first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
            Log("Guncellendi: " + item.path);
        }

        /// <summary>
        /// Returns the digest as lowercase hex with no dashes.
        /// </summary>
        private static string Hash(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static void Log(string message) {
            try {
                Directory.CreateDirectory(Path.Combine(Root, "logs"));
                // Each line starts with a round-trip ("o") UTC timestamp, and any logging failure
                // is ignored.
                File.AppendAllText(Path.Combine(Root, "logs", "updater.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
            } catch { }
        }
    }
}
