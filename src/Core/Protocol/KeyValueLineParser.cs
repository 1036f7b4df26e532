/*
 * Splits one protocol line on semicolons into a tag and a case-insensitive key/value map, and
 * reads 0/1 flags from such a map.
 */
using System;
using System.Collections.Generic;

namespace SkySwitchPro_V1.Core.Protocol;

// Lines of the SkySwitch link: TAG;key=value;key=value
public static class KeyValueLineParser
{
    public static bool TryParse(string line, out string tag, out Dictionary<string, string> kv)
    {
        kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parts = line.Split(';', StringSplitOptions.TrimEntries);
        tag = parts[0];
        if (tag.Length == 0) return false;

        for (int i = 1; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;

            int eq = parts[i].IndexOf('=');
            // A segment without '=' or with an empty key fails the whole line, so 'STATUS;x'
            // returns false. Empty segments, such as one left by a trailing ';', are skipped, and
            // a repeated key keeps its last value.
            if (eq <= 0) return false;

            kv[parts[i][..eq].Trim()] = parts[i][(eq + 1)..].Trim();
        }

        return true;
    }

    public static bool TryGetBool01(IReadOnlyDictionary<string, string> kv, string key, out bool value)
    {
        // Returns true only for exactly '1' or '0'; a missing key or any other text returns false
        // and leaves value false.
        value = false;
        if (!kv.TryGetValue(key, out var s)) return false;

        if (s == "1") value = true;
        else if (s != "0") return false;

        return true;
    }
}
