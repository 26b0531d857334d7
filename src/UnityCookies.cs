using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reads the cookies a web response set.
/// </summary>
public static class UnityCookies
{
    /// <summary>
    /// Name and value of each cookie in the SET-COOKIE header, one cookie per line; the
    /// attributes after the first ';' are dropped.
    /// </summary>
    public static Dictionary<string, string> ParseCookies(WWW www)
    {
        Dictionary<string, string> cookies = new Dictionary<string, string>();
        string header;
        if (www.responseHeaders == null || !www.responseHeaders.TryGetValue("SET-COOKIE", out header))
            return cookies;

        foreach (string line in header.Split('\n'))
        {
            string pair = line.Split(';')[0];
            int equals = pair.IndexOf('=');
            if (equals > 0)
                cookies[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
        }
        return cookies;
    }
}
