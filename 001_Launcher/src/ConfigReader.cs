using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Launcher
{
    // Reads all settings from text files:
    // - config files: RemoteT\설정\basic.txt
    // - identity manifest: RemoteT.exe same-version current release, manifest.json > identity.json > legacy template_identity.json
    public static class ConfigReader
    {
        public const string CanonicalClientExeName = "RemoteT.exe";
        private const string SettingsFolderName = "설정";
        private const string ConfigFileName = "basic.txt";
        private const string IdentityFileName = "manifest.json";
        private const string LegacyIdentityFileName = "template_identity.json";
        private const string LegacyPackageIdentityFileName = "identity.json";
        private const string HandoffHoldFileName = "template_handoff_hold.txt";
        private static readonly TimeSpan HandoffHoldDuration = TimeSpan.FromMinutes(1);

        public static bool IsSecurityModeEnabled(string remoteTDirectory)
        {
            return ReadConfigFlag(remoteTDirectory, "securityMode");
        }

        public static bool IsChangeRndNameEnabled(string remoteTDirectory)
        {
            return ReadConfigFlag(remoteTDirectory, "changeRndName");
        }

        public static bool IsSecureTemplateAllowed(string remoteTDirectory)
        {
            return ReadConfigFlag(remoteTDirectory, "secureTemplateAllowed");
        }

        // Returns the random executable name from the config file, or null if not present
        public static string GetRandomExecutableName(string remoteTDirectory)
        {
            try
            {
                string path = ConfigPath(remoteTDirectory);
                if (!File.Exists(path)) return null;
                string content = File.ReadAllText(path);
                Match m = Regex.Match(content, "\"randomExecutableName\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (!m.Success) return null;
                string value = m.Groups[1].Value;
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch { return null; }
        }

        /// <summary>
        /// Manifests are tried in EnumerateIdentityPaths order, and the first one naming a safe exe
        /// that exists is used. The path is returned without any hash check;
        /// IsTemplateClientMetadataValid does that.
        /// </summary>
        public static string GetTemplateClientPath(string remoteTDirectory)
        {
            foreach (string identityPath in EnumerateIdentityPaths(remoteTDirectory))
            {
                string verifiedPath = TryGetTemplateClientPathFromIdentity(remoteTDirectory, identityPath);
                if (!string.IsNullOrWhiteSpace(verifiedPath))
                    return verifiedPath;
            }

            return null;
        }

        public static string GetTemplateClientExeName(string remoteTDirectory)
        {
            string templatePath = GetTemplateClientPath(remoteTDirectory);
            return string.IsNullOrWhiteSpace(templatePath) ? null : Path.GetFileName(templatePath);
        }

        /// <summary>
        /// Rejects the canonical client name and legacy RT_ names so that a template can never be
        /// taken for either. The base name must be ASCII letters, digits, '_' or '-', which also
        /// rules out spaces and path characters.
        /// </summary>
        public static bool IsSafeTemplateExeName(string exeName)
        {
            string normalized = NormalizeExeName(exeName);
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            if (!normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(normalized, CanonicalClientExeName, StringComparison.OrdinalIgnoreCase)) return false;
            if (normalized.StartsWith("RT_", StringComparison.OrdinalIgnoreCase)) return false;
            string baseName = Path.GetFileNameWithoutExtension(normalized);
            foreach (char c in baseName)
            {
                bool ok = (c >= 'a' && c <= 'z')
                    || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9')
                    || c == '_'
                    || c == '-';
                if (!ok) return false;
            }
            return true;
        }

        public static bool IsLegacyRandomExeName(string exeName)
        {
            string normalized = NormalizeExeName(exeName);
            return !string.IsNullOrWhiteSpace(normalized)
                && normalized.StartsWith("RT_", StringComparison.OrdinalIgnoreCase)
                && normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the template file against the first identity manifest whose clientExeName matches
        /// it: the SHA-256 must be present and equal, and the version must match when one is known.
        /// The reason text is set on every path, including exception messages.
        /// </summary>
        public static bool IsTemplateClientMetadataValid(string remoteTDirectory, string templatePath, out string reason)
        {
            reason = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
                {
                    reason = "template missing";
                    return false;
                }

                string templateExe = Path.GetFileName(templatePath);
                string identity = null;
                foreach (string identityPath in EnumerateIdentityPaths(remoteTDirectory))
                {
                    identity = TryReadMatchingIdentity(identityPath, templateExe);
                    if (!string.IsNullOrWhiteSpace(identity)) break;
                }

                if (string.IsNullOrWhiteSpace(identity))
                {
                    reason = "identity missing";
                    return false;
                }

                string expectedHash = JsonStringValue(identity, "sha256");
                if (string.IsNullOrWhiteSpace(expectedHash))
                {
                    reason = "hash missing";
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(expectedHash))
                {
                    string actualHash = ComputeSha256(templatePath);
                    // ComputeSha256 returns uppercase hex without separators, so the comparison
                    // ignores case to accept lowercase manifest hashes.
                    if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "hash mismatch";
                        return false;
                    }
                }

                // The version of the canonical client installed beside it takes precedence over
                // the manifest's version, so a template built for an older client fails after the
                // client is updated. If neither is known, the version check is skipped.
                string expectedVersion = FirstNonEmpty(
                    GetCurrentCanonicalClientVersion(remoteTDirectory),
                    JsonStringValue(identity, "version"));
                if (!string.IsNullOrWhiteSpace(expectedVersion))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(templatePath);
                    string actualVersion = FirstNonEmpty(info.FileVersion, info.ProductVersion);
                    if (!string.Equals(actualVersion, expectedVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "version mismatch";
                        return false;
                    }
                }

                reason = "metadata ok";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// An unparseable marker counts as no hold, but it is left on disk. An expired marker is
        /// deleted, and any error also means no hold.
        /// </summary>
        public static bool IsHandoffHoldActive(string remoteTDirectory, out string reason)
        {
            reason = string.Empty;
            try
            {
                string holdPath = HandoffHoldPath(remoteTDirectory);
                if (!File.Exists(holdPath)) return false;

                string raw = File.ReadAllText(holdPath).Trim();
                DateTime until;
                // RoundtripKind keeps the UTC kind written by MarkHandoffHold's "o" format, so the
                // comparison with UtcNow is not shifted by the local offset.
                if (!DateTime.TryParse(raw, null, DateTimeStyles.RoundtripKind, out until))
                {
                    reason = "invalid hold marker";
                    return false;
                }

                DateTime now = DateTime.UtcNow;
                if (until > now)
                {
                    reason = "hold active until " + until.ToString("o");
                    return true;
                }

                TryDeleteFile(holdPath);
                return false;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        public static void MarkHandoffHold(string remoteTDirectory)
        {
            try
            {
                string settingsDir = Path.Combine(remoteTDirectory, SettingsFolderName);
                Directory.CreateDirectory(settingsDir);
                string holdPath = HandoffHoldPath(remoteTDirectory);
                // Holds for one minute from now. For example, a marker written at 10:00:00Z is
                // active until 10:01:00Z.
                DateTime until = DateTime.UtcNow.Add(HandoffHoldDuration);
                File.WriteAllText(holdPath, until.ToString("o"), Encoding.UTF8);
            }
            catch { }
        }

        public static void ClearHandoffHold(string remoteTDirectory)
        {
            TryDeleteFile(HandoffHoldPath(remoteTDirectory));
        }

        /// <summary>
        /// Strips any directory part and appends ".exe" when it is missing, so "foo" and
        /// "dir\foo.exe" both give "foo.exe". Blank or invalid input gives null.
        /// </summary>
        public static string NormalizeExeName(string value)
        {
            try
            {
                string normalized = Path.GetFileName((value ?? string.Empty).Trim());
                if (string.IsNullOrWhiteSpace(normalized)) return null;
                if (!normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    normalized += ".exe";
                return normalized;
            }
            catch { return null; }
        }

        // Legacy RT_random compatibility.
        public static void SetRandomExecutableName(string remoteTDirectory, string randomName)
        {
            try
            {
                string path = ConfigPath(remoteTDirectory);
                if (!File.Exists(path)) return;
                string content = File.ReadAllText(path);
                // This match is case-sensitive, unlike the read in GetRandomExecutableName.
                Match m = Regex.Match(content, "\"randomExecutableName\"\\s*:\\s*\"[^\"]*\"");
                if (m.Success)
                {
                    content = Regex.Replace(content, "\"randomExecutableName\"\\s*:\\s*\"[^\"]*\"",
                        "\"randomExecutableName\": \"" + randomName + "\"");
                }
                else
                {
                    // Insert after securityMode
                    content = Regex.Replace(content, "(\"securityMode\"\\s*:\\s*(?:true|false))",
                        "$1,\r\n  \"randomExecutableName\": \"" + randomName + "\"");
                }
                File.WriteAllText(path, content);
            }
            catch { }
        }

        /// <summary>
        /// Reads the first "name": true/false pair in the file, ignoring case. A missing file, a
        /// missing key, a non-boolean value or an error all give false.
        /// </summary>
        private static bool ReadConfigFlag(string remoteTDirectory, string flagName)
        {
            try
            {
                string path = ConfigPath(remoteTDirectory);
                if (!File.Exists(path)) return false;
                string content = File.ReadAllText(path);
                Match m = Regex.Match(content,
                    "\"" + Regex.Escape(flagName) + "\"\\s*:\\s*(true|false)",
                    RegexOptions.IgnoreCase);
                if (!m.Success) return false;
                return string.Equals(m.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string ConfigPath(string remoteTDirectory)
        {
            return Path.Combine(remoteTDirectory, SettingsFolderName, ConfigFileName);
        }

        private static string HandoffHoldPath(string remoteTDirectory)
        {
            return Path.Combine(remoteTDirectory, SettingsFolderName, HandoffHoldFileNameForCurrentUser());
        }

        /// <summary>
        /// One marker per Windows user, so holds by different users of a shared install do not
        /// block each other. If the user name cannot be read, "unknown" is used.
        /// </summary>
        private static string HandoffHoldFileNameForCurrentUser()
        {
            string name = "unknown";
            try { name = Environment.UserName; } catch { }

            return Path.GetFileNameWithoutExtension(HandoffHoldFileName)
                + "_" + SanitizeFileName(name)
                + Path.GetExtension(HandoffHoldFileName);
        }

        /// <summary>
        /// Every character outside ASCII letters, digits, '_' and '-' becomes '_'. For example, "Jo
        /// Kim" gives "Jo_Kim".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "unknown";

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                bool ok = (c >= 'a' && c <= 'z')
                    || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9')
                    || c == '_'
                    || c == '-';
                sb.Append(ok ? c : '_');
            }

            return sb.Length == 0 ? "unknown" : sb.ToString();
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// The order sets precedence: settings-folder manifest, then root, then the legacy names,
        /// then anything under "multi" in filesystem order. If "multi" cannot be read, only the
        /// fixed candidates remain.
        /// </summary>
        private static string[] EnumerateIdentityPaths(string remoteTDirectory)
        {
            List<string> paths = new List<string>();
            paths.Add(Path.Combine(remoteTDirectory, SettingsFolderName, IdentityFileName));
            paths.Add(Path.Combine(remoteTDirectory, IdentityFileName));
            paths.Add(Path.Combine(remoteTDirectory, SettingsFolderName, LegacyIdentityFileName));
            paths.Add(Path.Combine(remoteTDirectory, LegacyPackageIdentityFileName));
            paths.Add(Path.Combine(remoteTDirectory, LegacyIdentityFileName));
            try
            {
                string multiDir = Path.Combine(remoteTDirectory, "multi");
                if (Directory.Exists(multiDir))
                {
                    paths.AddRange(Directory.GetFiles(multiDir, IdentityFileName, SearchOption.AllDirectories));
                    paths.AddRange(Directory.GetFiles(multiDir, LegacyPackageIdentityFileName, SearchOption.AllDirectories));
                    paths.AddRange(Directory.GetFiles(multiDir, LegacyIdentityFileName, SearchOption.AllDirectories));
                }
            }
            catch { }
            return paths.ToArray();
        }

        private static string TryGetTemplateClientPathFromIdentity(string remoteTDirectory, string identityPath)
        {
            try
            {
                if (!File.Exists(identityPath)) return null;
                string json = File.ReadAllText(identityPath);
                Match m = Regex.Match(json, "\"clientExeName\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (!m.Success) return null;

                string exeName = NormalizeExeName(m.Groups[1].Value);
                if (!IsSafeTemplateExeName(exeName)) return null;

                // The install directory is checked before the manifest's own folder, so a copy
                // next to the canonical client shadows one inside a multi package.
                string direct = Path.Combine(remoteTDirectory, exeName);
                if (File.Exists(direct)) return direct;

                string packageDir = Path.GetDirectoryName(identityPath);
                string paired = Path.Combine(packageDir ?? remoteTDirectory, exeName);
                if (File.Exists(paired)) return paired;
            }
            catch { }

            return null;
        }

        private static string TryReadMatchingIdentity(string identityPath, string templateExeName)
        {
            try
            {
                if (!File.Exists(identityPath)) return null;
                string json = File.ReadAllText(identityPath);
                string identityExe = NormalizeExeName(JsonStringValue(json, "clientExeName"));
                if (!string.Equals(identityExe, templateExeName, StringComparison.OrdinalIgnoreCase)) return null;
                return json;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// A regex lookup rather than a JSON parser: it takes the first matching key anywhere in
        /// the text, whatever its nesting, and gives an empty string when the key is absent.
        /// </summary>
        private static string JsonStringValue(string jsonContent, string fieldName)
        {
            Match m = Regex.Match(jsonContent ?? string.Empty,
                "\"" + Regex.Escape(fieldName) + "\"\\s*:\\s*\"([^\"]*)\"",
                RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        private static string ComputeSha256(string path)
        {
            // Sharing is allowed so the hash can be computed while another process has the file
            // open.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(fs);
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        private static string GetCurrentCanonicalClientVersion(string remoteTDirectory)
        {
            try
            {
                string exePath = Path.Combine(remoteTDirectory, CanonicalClientExeName);
                if (!File.Exists(exePath)) return string.Empty;
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
                return FirstNonEmpty(info.FileVersion, info.ProductVersion);
            }
            catch { return string.Empty; }
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }
    }
}
