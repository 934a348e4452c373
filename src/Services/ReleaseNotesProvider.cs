/*
 * Builds the release notes for a version by reading a markdown changelog and extracting that
 * version's section. The changelog is read first from an embedded resource and then from several
 * files on disk. Within the section, "###" headings set the category, and bullets with a bold
 * title become entries, with the lines that follow folded into the description. When no changelog
 * is found, or the section yields no entries, a built-in list of entries is returned instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Ixtatra.Core;

namespace Ixtatra.App.Services;

/// <summary>
/// One changelog bullet. Category is the nearest preceding "###" heading, or "Allgemein" before any
/// such heading.
/// </summary>
public sealed record ReleaseNoteEntry(string Category, string Title, string Description);

/// <summary>
/// RawMarkdown holds the section's lines as read, heading included, and stays empty for the
/// built-in fallback.
/// </summary>
public sealed record ReleaseNotesModel(
    string Version,
    string Date,
    string ProductUrl,
    string WebsiteUrl,
    IReadOnlyList<ReleaseNoteEntry> Entries,
    string RawMarkdown
);

public static class ReleaseNotesProvider
{
    public const string ProductUrl = "https://vendor.example/ixtatra";
    public const string WebsiteUrl = "https://vendor.example";

    /// <summary>
    /// Defaults to the running version from VersionInfo. The comparison with changelog headings
    /// ignores case.
    /// </summary>
    public static ReleaseNotesModel GetReleaseNotes(string? targetVersion = null)
    {
        var version = targetVersion ?? VersionInfo.Version;
        var markdown = LoadChangelogMarkdown();

        if (string.IsNullOrWhiteSpace(markdown))
        {
            return CreateFallback(version);
        }

        // A version with no heading, or a heading with no well-formed bullets, comes back from
        // here with zero entries.
        var result = ParseVersionNotes(markdown, version);
        
        // Fallback if parsing failed or returned no entries
        if (result.Entries.Count == 0)
        {
            return CreateFallback(version);
        }

        return result;
    }

    /// <summary>
    /// Sources are tried in a fixed order and the first one found wins. Any exception is swallowed
    /// so the next source is tried, and an empty string means none could be read.
    /// </summary>
    private static string LoadChangelogMarkdown()
    {
        // 1. Try loading from embedded resource in assembly
        try
        {
            var assembly = typeof(ReleaseNotesProvider).Assembly;
            using var stream = assembly.GetManifestResourceStream("Ixtatra.App.Assets.Changes.md");
            if (stream is not null)
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }
        catch
        {
        }

        // 2. Try loading from physical filesystem mappings
        var candidatePaths = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Changes.md"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Changes.md"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "Changes.md"),
            Path.Combine(Environment.CurrentDirectory, "Changes.md")
        };

        // Candidates are the application base directory, four and five levels above it, and the
        // current working directory.
        foreach (var path in candidatePaths)
        {
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllText(path, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        return string.Empty;
    }

    private static ReleaseNotesModel ParseVersionNotes(string markdown, string version)
    {
        // Splitting on all three line-ending styles lets any line ending be parsed. Empty entries
        // are kept because a blank line ends a bullet's continuation.
        var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        bool found = false;
        string date = string.Empty;
        string currentCategory = "Allgemein";
        var parsedEntries = new List<ReleaseNoteEntry>();
        var rawLines = new List<string>();

        // Matches "## [version]" with an optional date token after a hyphen or en dash. For
        // example, "## [2.1.0] - x" yields ver "2.1.0" and date "x"; date stays empty when absent.
        var headingRegex = new Regex(@"^##\s+\[(?<ver>[^\]]+)\](?:\s+[–-]\s+(?<date>\S+))?", RegexOptions.Compiled);
        var categoryRegex = new Regex(@"^###\s+(?<cat>.+)$", RegexOptions.Compiled);
        // Only bullets shaped like "- **Title**: text" become entries. Any other bullet is kept in
        // the raw text but produces no entry.
        var bulletRegex = new Regex(@"^-\s+\*\*(?<title>[^*]+)\*\*:\s*(?<desc>.*)$", RegexOptions.Compiled);

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd();
            var headingMatch = headingRegex.Match(line);

            if (headingMatch.Success)
            {
                var v = headingMatch.Groups["ver"].Value.Trim();
                if (string.Equals(v, version, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                    date = headingMatch.Groups["date"].Value.Trim();
                    rawLines.Add(line);
                    continue;
                }
                else if (found)
                {
                    // A heading for another version ends the section. A repeated heading for the
                    // same version takes the branch above and keeps collecting.
                    break; // We reached the next version section
                }
            }

            if (found)
            {
                rawLines.Add(line);
                var catMatch = categoryRegex.Match(line);
                if (catMatch.Success)
                {
                    currentCategory = catMatch.Groups["cat"].Value.Trim();
                    continue;
                }

                var bulletMatch = bulletRegex.Match(line);
                if (bulletMatch.Success)
                {
                    var title = bulletMatch.Groups["title"].Value.Trim();
                    var firstLineDesc = bulletMatch.Groups["desc"].Value.Trim();
                    var descBuilder = new StringBuilder(firstLineDesc);

                    // Consume indented or subsequent continuation lines
                    while (i + 1 < lines.Length)
                    {
                        var nextLine = lines[i + 1];
                        // A continuation ends at a blank line, a line starting with "#", or a line
                        // whose first non-space character is a dash. For example, "- **A**: one"
                        // followed by "  two" gives the description "one two".
                        if (string.IsNullOrWhiteSpace(nextLine) || nextLine.StartsWith("#") || nextLine.TrimStart().StartsWith("-"))
                            break;

                        i++;
                        rawLines.Add(lines[i]);
                        var trimmed = lines[i].Trim();
                        if (trimmed.Length > 0)
                        {
                            descBuilder.Append(' ').Append(trimmed);
                        }
                    }

                    parsedEntries.Add(new ReleaseNoteEntry(currentCategory, title, descBuilder.ToString()));
                }
            }
        }

        return new ReleaseNotesModel(
            version,
            date,
            ProductUrl,
            WebsiteUrl,
            parsedEntries,
            string.Join(Environment.NewLine, rawLines)
        );
    }

    /// <summary>
    /// Fixed entries and date used when the changelog supplies no notes. The requested version is
    /// still passed through, so this list appears under whatever version was asked for.
    /// </summary>
    private static ReleaseNotesModel CreateFallback(string version)
    {
        var content = new List<ReleaseNoteEntry>
        {
            new("Behoben", "Manifest-Vollständigkeit bei Bestandszielen", "Unveränderte Zieldateien gehen beim Speichern des Metadaten-Manifests nicht mehr verloren, wodurch Bestandsbackups nicht mehr irrtümlich komplett neu gesichert werden."),
            new("Behoben", "Manifest-Sicherung bei abgebrochenem Backup", "Bricht ein Sicherungslauf ab, werden die bis dahin geschriebenen Dateien trotzdem im Manifest erfasst."),
            new("Behoben", "Keine Schein-Löschungen von .ixtatra und Recycle-Bin", "Metadaten und der Papierkorb werden bei Ziel-Scans vollständig ignoriert. Dadurch tauchen nie wieder interne Backup-Dateien als zu löschen im Diff auf."),
            new("Behoben", "Keine unnötigen Duplikate im Papierkorb", "Dateien mit identischem Zeitstempel werden vor dem Überschreiben nicht mehr in den Papierkorb verschoben."),
            new("Neu", "Papierkorb leeren", "Neue Schaltfläche im Reiter Status, um den Papierkorb eines Ziels sofort vollständig zu leeren und Speicherplatz freizugeben."),
            new("Neu", "Zielspezifische Manifest-Reparatur", "Kontextmenü und Schaltfläche an der Zielliste, um die Reparatur gezielt auf ein einzelnes Ziel anzuwenden."),
            new("Behoben", "Start-Verzögerung behoben", "Ermittlung von Papierkorb-Größe und Manifest-Statistiken läuft nun im Hintergrund. Das Anwendungsfenster öffnet sofort."),
            new("Behoben", "Thread-Sicherheit in der Simulation", "Avalonia-Fehler beim Übernehmen der Simulationsergebnisse behoben.")
        };

        return new ReleaseNotesModel(
            version,
            "08.09.2026",
            ProductUrl,
            WebsiteUrl,
            content,
            string.Empty
        );
    }
}
