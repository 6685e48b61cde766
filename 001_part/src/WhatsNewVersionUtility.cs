/*
 * Compares and increments version strings by parsing them as System.Version after trimming and
 * dropping any suffix that begins with '-'. When either side fails to parse, Compare falls back to
 * ordinal, case-insensitive text comparison, so "1.10" sorts below "1.9" as text but above it as
 * versions.
 */
using System;

public class WhatsNewVersionUtility
{
    public int Compare(string a, string b)
    {
        if (TryParse(a, out Version versionA) && TryParse(b, out Version versionB))
        {
            return versionA.CompareTo(versionB);
        }

        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public string GetNextPatchVersion(string currentVersion)
    {
        if (TryParse(currentVersion, out Version version) == false)
        {
            return currentVersion;
        }

        int build = version.Build >= 0 ? version.Build : 0;

        return $"{version.Major}.{version.Minor}.{build + 1}";
    }

    private bool TryParse(string value, out Version version)
    {
        version = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string sanitized = value.Trim();
        // Cuts at the first '-', so "2.0.1-beta" parses as 2.0.1; Version.TryParse still needs two
        // to four numeric parts.
        int suffixIndex = sanitized.IndexOf('-');

        if (suffixIndex >= 0)
        {
            sanitized = sanitized.Substring(0, suffixIndex);
        }

        return Version.TryParse(sanitized, out version);
    }
}
