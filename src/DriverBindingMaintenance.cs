/*
 * Decides whether an installed driver folder belongs to this driver and matches a packaged copy,
 * and carries user bindings from an installed folder into a staging folder before replacement.
 * IsManagedDriver gates both IsCurrent and PreserveBindings. Every relative path passes through
 * SafePath, every JSON file is read through ReadObject, and byte comparison uses SameBytes.
 * PreserveBindings expects staging to already hold the new package, because it reads the staged
 * profile and rewrites it in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DaldeTor
{
    internal static class DriverBindingMaintenance
    {
        /// <summary>
        /// Relative path of the input profile; IsCurrent compares this file by JSON content rather
        /// than bytes, and PreserveBindings rewrites its default_bindings.
        /// </summary>
        private const string Profile = "resources/input/starsvr_profile.json";

        internal static bool IsManagedDriver(string root)
        {
            // Any failure yields false instead of throwing, including a reparse point anywhere
            // under root, a missing or oversized file, or malformed JSON.
            try { RejectLinks(root); return Convert.ToString(ReadObject(SafePath(root, "driver.vrdrivermanifest"))["name"]) == "starsvr" && Convert.ToString(ReadObject(SafePath(root, Profile))["controller_type"]) == "starsvr"; }
            catch { return false; }
        }

        /// <summary>
        /// True only when every packaged file exists under installed with equal content; extra
        /// installed files are never examined, so leftovers do not make it stale.
        /// </summary>
        internal static bool IsCurrent(string installed, string packaged)
        {
            if (!IsManagedDriver(installed)) return false;
            foreach (var source in Directory.GetFiles(packaged, "*", SearchOption.AllDirectories))
            {
                // For packaged "C:\pkg\" and source "C:\pkg\resources\input\x.json", the trimmed
                // root is "C:\pkg", giving "resources/input/x.json".
                var relative = source.Substring(packaged.TrimEnd('\\', '/').Length + 1).Replace('\\', '/');
                var target = SafePath(installed, relative);
                if (!File.Exists(target)) return false;
                if (relative == Profile)
                {
                    var a = ReadObject(target);
                    var b = ReadObject(source);
                    // default_bindings is dropped from both copies because PreserveBindings merges
                    // user entries into it, so only the rest of the profile has to match.
                    a.Remove("default_bindings");
                    b.Remove("default_bindings");
                    if (!JsonEqual(a, b)) return false;
                }
                else if (!SameBytes(source, target)) return false;
            }
            return true;
        }

        /// <summary>
        /// Files copied into staging stay there if a later check throws, because nothing is undone.
        /// </summary>
        internal static void PreserveBindings(string installed, string staging)
        {
            if (!IsManagedDriver(installed)) throw new InvalidDataException("现有驱动身份或输入配置无效，请运行驱动自检或旧驱动转换。");
            var oldInput = SafePath(installed, "resources/input");
            var newInput = SafePath(staging, "resources/input");
            var oldProfile = ReadObject(SafePath(installed, Profile));
            var newProfile = ReadObject(SafePath(staging, Profile));
            var merged = new List<object>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Old entries are processed first so they take precedence, and each one's file
            // overwrites any staged copy of the same name. app_key is compared ordinally;
            // binding_url is compared case-insensitively with slashes normalised.
            foreach (var binding in Entries(oldProfile))
            {
                var key = Convert.ToString(binding["app_key"]);
                var url = Convert.ToString(binding["binding_url"]);
                if (!keys.Add(key) || !urls.Add(url.Replace('\\', '/'))) throw new InvalidDataException("现有驱动默认绑定重复，无法无损更新。");
                var source = SafePath(oldInput, url);
                var target = SafePath(newInput, url);
                if (IsManagedInput(url)) throw new InvalidDataException("默认绑定引用了驱动管理文件。");
                var file = ReadObject(source);
                var category = Convert.ToString(file["category"]);
                // The binding file must name the same controller and app_key as its profile entry
                // and use one of the three accepted categories.
                if (Convert.ToString(file["controller_type"]) != "starsvr" || Convert.ToString(file["app_key"]) != key || category != "legacy" && category != "steamvr_input" && category != "openxr") throw new InvalidDataException("现有驱动绑定身份或类别无效。");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
                merged.Add(binding);
            }
            // Entries from the new package are added only for app_keys the old profile lacked; an
            // unseen key whose URL is already taken stops the update.
            foreach (var binding in Entries(newProfile))
            {
                if (keys.Add(Convert.ToString(binding["app_key"])))
                {
                    var url = Convert.ToString(binding["binding_url"]);
                    if (!urls.Add(url.Replace('\\', '/'))) throw new InvalidDataException("新旧驱动绑定文件名冲突，更新已停止。");
                    merged.Add(binding);
                }
            }
            // Other JSON files under the old input folder are carried over: an identical staged
            // file is accepted, a differing one aborts, and a missing one is parsed as a check and
            // then copied without overwrite. Only top-level names can match IsManagedInput, so a
            // nested file named starsvr_profile.json is still copied.
            foreach (var source in Directory.GetFiles(oldInput, "*.json", SearchOption.AllDirectories))
            {
                var relative = source.Substring(oldInput.Length + 1);
                if (IsManagedInput(relative)) continue;
                var target = SafePath(newInput, relative);
                if (File.Exists(target))
                {
                    if (!SameBytes(source, target)) throw new InvalidDataException("新旧驱动绑定文件名冲突，更新已停止。");
                }
                else
                {
                    ReadObject(source);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(source, target, false);
                }
            }
            // Every other key from the staged profile is kept, and the result is written as UTF-8
            // without a byte order mark.
            newProfile["default_bindings"] = merged.ToArray();
            File.WriteAllText(SafePath(staging, Profile), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(newProfile), new UTF8Encoding(false));
        }

        /// <summary>
        /// Lazy iterator: an invalid entry throws only when enumeration reaches it, after earlier
        /// entries have already been handled.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> Entries(IDictionary<string, object> profile)
        {
            object value;
            if (!profile.TryGetValue("default_bindings", out value) || !(value is object[])) throw new InvalidDataException("驱动 default_bindings 必须是数组。");
            foreach (var item in (object[])value)
            {
                var entry = item as IDictionary<string, object>;
                if (entry == null || !entry.ContainsKey("app_key") || !entry.ContainsKey("binding_url") || string.IsNullOrWhiteSpace(Convert.ToString(entry["app_key"])) || !Convert.ToString(entry["binding_url"]).EndsWith(".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("驱动默认绑定条目无效。");
                yield return entry;
            }
        }

        private static bool IsManagedInput(string relative) { return new[] { "starsvr_profile.json", "starsvr_remapping.json", "legacy_bindings_starsvr.json" }.Contains(relative.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Refuses files over 1 MiB before reading them and requires the top-level JSON value to be
        /// an object, so an array or scalar throws.
        /// </summary>
        private static IDictionary<string, object> ReadObject(string path) { if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("驱动绑定 JSON 超过允许大小。"); var value = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as IDictionary<string, object>; if (value == null) throw new InvalidDataException("驱动绑定必须是 JSON 对象。"); return value; }
        /// <summary>
        /// Validates each segment instead of resolving the final path: "bindings/a.json" becomes
        /// root\bindings\a.json, while "../a.json", "a//b.json", "a./b.json" and "C:x.json" all
        /// throw.
        /// </summary>
        private static string SafePath(string root, string relative) { if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new InvalidDataException("驱动绑定路径无效。"); var parts = relative.Replace('\\', '/').Split('/'); if (parts.Any(p => string.IsNullOrWhiteSpace(p) || p == "." || p == ".." || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new InvalidDataException("驱动绑定路径越界或无效。"); return Path.Combine(root, Path.Combine(parts)); }
        /// <summary>
        /// Recurses through the whole tree, root included, and throws on the first reparse point it
        /// finds.
        /// </summary>
        private static void RejectLinks(string root) { if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("驱动目录不得含重解析点。"); foreach (var entry in Directory.GetFileSystemEntries(root)) { var attributes = File.GetAttributes(entry); if ((attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("驱动目录不得含重解析点。"); if ((attributes & FileAttributes.Directory) != 0) RejectLinks(entry); } }
        /// <summary>
        /// Checks lengths first so that files of different size are never hashed; matching SHA-256
        /// digests count as equal content.
        /// </summary>
        private static bool SameBytes(string left, string right) { if (new FileInfo(left).Length != new FileInfo(right).Length) return false; using (var algorithm = SHA256.Create()) using (var a = File.OpenRead(left)) using (var b = File.OpenRead(right)) return algorithm.ComputeHash(a).SequenceEqual(algorithm.ComputeHash(b)); }
        /// <summary>
        /// Objects match regardless of key order, but arrays must match element by element in the
        /// same order; scalars are compared with object.Equals on the deserialized values.
        /// </summary>
        private static bool JsonEqual(object left, object right) { var a = left as IDictionary<string, object>; var b = right as IDictionary<string, object>; if (a != null && b != null) return a.Count == b.Count && a.All(p => b.ContainsKey(p.Key) && JsonEqual(p.Value, b[p.Key])); var sa = left as object[]; var sb = right as object[]; if (sa != null && sb != null) return sa.Length == sb.Length && sa.Zip(sb, (x, y) => JsonEqual(x, y)).All(e => e); return Equals(left, right); }
    }
}
