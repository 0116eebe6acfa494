using System;
using System.Collections;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace ValraVik.Game
{
    /// <summary>Pure version helpers: ordering and the remote-manifest contract.</summary>
    public static class FarmVersion
    {
        /// <summary>True when <paramref name="latest"/> is numerically newer than current.</summary>
        public static bool IsNewer(string latest, string current)
        {
            var a = Numbers(latest);
            if (a.Length == 0) return false;
            var b = Numbers(current);
            // A missing segment counts as "", the same as zero, so "1.2" and "1.2.0" are equal and
            // neither is newer.
            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                // Stripping leading zeros and comparing by length, then ordinally, orders segments
                // of any size without integer overflow: "10" beats "9" on length.
                var x = i < a.Length ? a[i].TrimStart('0') : "";
                var y = i < b.Length ? b[i].TrimStart('0') : "";
                var c = x.Length.CompareTo(y.Length);
                if (c == 0) c = string.CompareOrdinal(x, y);
                if (c != 0) return c > 0;
            }
            return false;
        }

        /// <summary>URLs only navigate to our own host, over HTTPS.</summary>
        public static bool SafePage(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme == Uri.UriSchemeHttps
            && string.Equals(u.Host, "updates.example", StringComparison.OrdinalIgnoreCase)
            && u.IsDefaultPort && u.UserInfo.Length == 0;

        static string[] Numbers(string value)
        {
            // Only the leading dotted-number prefix counts, so "1.2-beta" gives ["1", "2"]; null
            // or a non-numeric start gives an empty array.
            var match = Regex.Match(value ?? "", @"^[0-9]+(?:\.[0-9]+)*");
            return match.Success ? match.Value.Split('.') : Array.Empty<string>();
        }
        /// <summary>Parses the remote manifest; false on any malformed part.</summary>
        /// <returns>True when the version and both page URLs are present.</returns>
        public static bool TryParse(string json, out string version, out string pageEs,
            out string pageEn)
        {
            version = pageEs = pageEn = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                var root = JObject.Parse(json);
                var page = root["page"] as JObject;
                // Token types are checked before the casts so that a number or object is rejected
                // rather than converted to text.
                if (root["version"]?.Type != JTokenType.String
                    || page?["es"]?.Type != JTokenType.String
                    || page["en"]?.Type != JTokenType.String) return false;
                var v = (string)root["version"];
                var es = (string)page["es"];
                var en = (string)page["en"];
                if (string.IsNullOrWhiteSpace(v) || string.IsNullOrWhiteSpace(es) || string.IsNullOrWhiteSpace(en))
                    return false;
                // The outputs are set only after every check passes, so a false return always
                // leaves all three null.
                version = v;
                pageEs = es;
                pageEn = en;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

    }

    /// <summary>
    /// Best-effort startup check against the version manifest. Silent on any
    /// failure — no server, no notice.
    /// </summary>
    public sealed class FarmUpdateCheck
    {
        public const string Url = "https://updates.example/rallefen-land/version.json";

        public string Latest, PageEs, PageEn;

        /// <summary>Call from a coroutine after the menu has settled.</summary>
        public IEnumerator Run()
        {
            // Clearing first means a failed check leaves null rather than the previous run's
            // values.
            Latest = PageEs = PageEn = null;
            using (var request = UnityWebRequest.Get(Url))
            {
                request.timeout = 5;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) yield break;
                if (!FarmVersion.TryParse(request.downloadHandler.text,
                        out var version, out var es, out var en)) yield break;
                // If either page fails the host and scheme rule, all three results stay null.
                if (!FarmVersion.SafePage(es) || !FarmVersion.SafePage(en)) yield break;
                Latest = version;
                PageEs = es;
                PageEn = en;
            }
        }
    }
}
