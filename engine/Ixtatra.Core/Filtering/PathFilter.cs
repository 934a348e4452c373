using System.Text;
using System.Text.RegularExpressions;
using Ixtatra.Core.Configuration;

namespace Ixtatra.Core.Filtering;

/// <summary>
/// Decides which relative paths ('/'-separated, case-insensitive) the exclusion rules remove.
/// A path rule excludes that path and everything under it; a glob without '/' matches any name
/// along the path (a matching folder excludes its subtree), a glob with '/' matches the relative
/// path or one of its folders (<c>build/**</c>); a regex matches anywhere in the relative path.
/// Disabled and invalid rules exclude nothing.
/// </summary>
public sealed class PathFilter
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    private readonly string[] _paths;
    private readonly Regex[] _nameGlobs;
    private readonly Regex[] _pathGlobs;
    private readonly Regex[] _regexes;

    private PathFilter(IEnumerable<ExclusionRule> rules)
    {
        var valid = rules.Where(r => r.Enabled && IsValidPattern(r.Kind, r.Pattern)).ToList();
        _paths = valid.Where(r => r.Kind == ExclusionKind.Path).Select(r => Normalize(r.Pattern)).ToArray();
        var globs = valid.Where(r => r.Kind == ExclusionKind.GlobPattern).Select(r => Normalize(r.Pattern)).ToList();
        _nameGlobs = globs.Where(g => !g.Contains('/')).Select(GlobToRegex).ToArray();
        _pathGlobs = globs.Where(g => g.Contains('/')).Select(GlobToRegex).ToArray();
        _regexes = valid.Where(r => r.Kind == ExclusionKind.Regex).Select(r => TryRegex(r.Pattern)!).ToArray();
    }

    public static PathFilter Create(IEnumerable<ExclusionRule> rules) => new(rules);

    /// <summary>Whether the pattern is usable for its kind (non-blank; a regex must compile).</summary>
    public static bool IsValidPattern(ExclusionKind kind, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        if (kind == ExclusionKind.Path) return Normalize(pattern).Length > 0;
        if (kind != ExclusionKind.Regex) return true;
        return TryRegex(pattern) is not null;
    }

    /// <summary>The compiled regex rule, or null when the pattern does not compile.</summary>
    private static Regex? TryRegex(string pattern)
    {
        try { return new Regex(pattern, Options, MatchTimeout); }
        catch (ArgumentException) { return null; }
    }

    public bool IsExcluded(string relativePath)
    {
        var path = Normalize(relativePath);
        if (path.Length == 0) return false;
        foreach (var p in _paths)
            if (path.Equals(p, StringComparison.OrdinalIgnoreCase)
                || (path.Length > p.Length && path[p.Length] == '/' && path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return true;
        foreach (var r in _regexes)
            if (r.IsMatch(path)) return true;
        if (_nameGlobs.Length == 0 && _pathGlobs.Length == 0) return false;

        // Each folder along the path and the path itself: a match on a folder excludes what is under it.
        for (var end = path.IndexOf('/'); ; end = path.IndexOf('/', end + 1))
        {
            var prefix = end < 0 ? path : path[..end];
            var name = prefix[(prefix.LastIndexOf('/') + 1)..];
            if (_nameGlobs.Any(g => g.IsMatch(name)) || _pathGlobs.Any(g => g.IsMatch(prefix))) return true;
            if (end < 0) return false;
        }
    }

    private static string Normalize(string path)
    {
        var p = path.Trim().Replace('\\', '/');
        while (p.StartsWith("./", StringComparison.Ordinal)) p = p[2..];
        return p.Trim('/');
    }

    /// <summary><c>**</c> spans folders, <c>*</c> and <c>?</c> stay within one name.</summary>
    private static Regex GlobToRegex(string glob)
    {
        var sb = new StringBuilder("^");
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            if (c == '*' && i + 1 < glob.Length && glob[i + 1] == '*')
            {
                i++;
                if (i + 1 < glob.Length && glob[i + 1] == '/') { i++; sb.Append("(?:.*/)?"); }
                else sb.Append(".*");
            }
            else if (c == '*') sb.Append("[^/]*");
            else if (c == '?') sb.Append("[^/]");
            else sb.Append(Regex.Escape(c.ToString()));
        }
        return new Regex(sb.Append('$').ToString(), Options, MatchTimeout);
    }
}
