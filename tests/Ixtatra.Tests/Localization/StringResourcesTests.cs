/*
 * Collects every localization key the sources use from two places: Localize markup in .axaml
 * files, and key-shaped string literals plus Strings.Get and Strings.Format calls in .cs files.
 * For each Format call it records how many arguments follow the key. It then compares the keys and
 * counts with each resx file's data names and the placeholder indices of their texts, and gathers
 * all mismatches into one sorted failure message. RepoRoot finds the repository by walking up from
 * the test output folder or this source file.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Ixtatra.Tests.Localization;

/// <summary>
/// Reads the program's sources and resource files from the repository: every key the code uses
/// must be in both resx files, and a format text must take exactly the arguments its callers pass.
/// </summary>
public class StringResourcesTests
{
    [Theory]
    [InlineData("Strings.resx")]
    [InlineData("Strings.de.resx")]
    public void Resources_hold_every_key_the_code_uses_with_fitting_placeholders(string resx)
    {
        var src = Path.Combine(RepoRoot(), "src");
        // Maps each data element's name to its value text; a missing value element counts as empty
        // text.
        var values = XDocument.Load(Path.Combine(src, "Resources", resx)).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string?)d.Element("value") ?? "");
        var used = new HashSet<string>();
        var formatArgs = new Dictionary<string, HashSet<int>>();
        var getOnly = new HashSet<string>();

        foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
        {
            // Build output under obj folders is skipped.
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")) continue;
            var text = File.ReadAllText(file);
            if (file.EndsWith(".axaml"))
            {
                // Matches markup such as {x:Localize Key=Some_Key} or {x:Localize Some_Key}.
                foreach (Match m in Regex.Matches(text, @"\{\w+:Localize\s+(?:Key=)?(\w+)\s*\}"))
                    used.Add(m.Groups[1].Value);
            }
            else if (file.EndsWith(".cs"))
            {
                // Keys handed on as plain literals (column headers, chips, menu items, L(id, key)).
                foreach (Match m in Regex.Matches(text, @"""([A-Z][A-Za-z]*_[A-Za-z0-9_]+)"""))
                    used.Add(m.Groups[1].Value);
                // Group 1 is Get or Format and group 2 the key; only calls whose first argument is
                // a string literal are seen.
                foreach (Match m in Regex.Matches(text, @"Strings\.(Get|Format)\(\s*""(\w+)"""))
                {
                    var key = m.Groups[2].Value;
                    used.Add(key);
                    if (m.Groups[1].Value == "Get") getOnly.Add(key);
                    else
                    {
                        if (!formatArgs.TryGetValue(key, out var counts)) formatArgs[key] = counts = [];
                        // The scan starts just after the key's closing quote, so it counts the
                        // arguments that follow the key.
                        counts.Add(CountArguments(text, m.Index + m.Length));
                    }
                }
            }
        }

        var faults = new List<string>();
        foreach (var key in used.Where(k => !values.ContainsKey(k)))
            faults.Add($"missing: {key}");
        foreach (var (key, counts) in formatArgs.Where(f => values.ContainsKey(f.Key)))
        {
            var placeholders = Placeholders(values[key]);
            // A text is correct only if its placeholder set is exactly 0 to count minus 1. For
            // example, a text with {0} and {2} fails for a caller passing 2 arguments, because
            // {0,2} differs from {0,1}.
            foreach (var count in counts.Where(c => !placeholders.SetEquals(Enumerable.Range(0, c))))
                faults.Add($"{key}: callers pass {count} argument(s), text uses {{{string.Join("},{", placeholders)}}}");
        }
        // Keys also called with Format are left out here, since their placeholders are expected.
        foreach (var key in getOnly.Except(formatArgs.Keys).Where(k => values.ContainsKey(k) && Placeholders(values[k]).Count > 0))
            faults.Add($"{key}: read with Get but holds placeholders");

        // Guards against a scan that silently finds almost nothing, such as when the wrong root is
        // searched.
        Assert.True(used.Count > 300, $"only {used.Count} keys found in src");
        Assert.True(faults.Count == 0, resx + ":\n" + string.Join("\n", faults.Order()));
    }

    /// <summary>
    /// Doubled braces are stripped first so {{0}} is not read as a placeholder. An index followed
    /// by a comma, colon or brace counts, so {0,5} and {1:N2} both yield their index.
    /// </summary>
    private static HashSet<int> Placeholders(string text) =>
        Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{(\d+)[,:}]")
            .Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();

    /// <summary>Counts the arguments after the key up to the call's closing parenthesis.</summary>
    private static int CountArguments(string text, int i)
    {
        // Depth tracks nested parentheses, brackets and braces so commas inside nested calls or
        // collections are not counted. Trace: for , a, f(b, c)) the two top-level commas give 2,
        // and the final ) ends the scan.
        int depth = 0, count = 0;
        for (; i < text.Length; i++)
        {
            var c = text[i];
            // Skips string and char literals, stepping over backslash escapes, so their commas and
            // brackets are ignored.
            if (c is '"' or '\'')
            {
                for (i++; i < text.Length && text[i] != c; i++)
                    if (text[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}')
            {
                // A closer met at depth 0 is the call's own closing parenthesis.
                if (depth-- == 0) break;
            }
            else if (c == ',' && depth == 0) count++;
        }
        return count;
    }

    /// <summary>
    /// CallerFilePath supplies this file's compile-time path, a second starting point when the
    /// output folder lies outside the repository.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string thisFile = "")
    {
        // The root is the first ancestor folder holding src/Localization/Strings.cs, tried from
        // the output directory first.
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(thisFile)! })
        {
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "src", "Localization", "Strings.cs")))
                    return dir.FullName;
        }
        throw new DirectoryNotFoundException("repository root not found");
    }
}
