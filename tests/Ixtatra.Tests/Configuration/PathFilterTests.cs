/*
 * Checks which relative paths PathFilter excludes for each rule kind. It also checks that
 * PathFilter.IsValidPattern rejects broken patterns and that the filter ignores them while its
 * other rules stay active. Finally it checks that a disabled rule has no effect.
 */
using Ixtatra.Core.Configuration;
using Ixtatra.Core.Filtering;

namespace Ixtatra.Tests.Configuration;

public sealed class PathFilterTests
{
    [Theory]
    [InlineData(ExclusionKind.Path, "docs/old", "docs/old", true)]
    [InlineData(ExclusionKind.Path, "docs/old", "Docs/Old/a/b.txt", true)]
    [InlineData(ExclusionKind.Path, "docs/old/", "docs/older.txt", false)]
    [InlineData(ExclusionKind.GlobPattern, "*.tmp", "a/b/c.TMP", true)]
    [InlineData(ExclusionKind.GlobPattern, "*.tmp", "a/b/c.tmp.txt", false)]
    [InlineData(ExclusionKind.GlobPattern, "node_modules", "web/node_modules/x/index.js", true)]
    [InlineData(ExclusionKind.GlobPattern, "build/**", "build/obj/x.o", true)]
    [InlineData(ExclusionKind.GlobPattern, "build/**", "src/build/x.o", false)]
    [InlineData(ExclusionKind.GlobPattern, "src/*.log", "src/a.log", true)]
    [InlineData(ExclusionKind.GlobPattern, "src/*.log", "src/sub/a.log", false)]
    [InlineData(ExclusionKind.Regex, @"^logs/.*\.log$", "logs/2024/app.log", true)]
    [InlineData(ExclusionKind.Regex, @"^logs/.*\.log$", "app/logs/app.log", false)]
    public void RuleExcludesWhatItMatches(ExclusionKind kind, string pattern, string path, bool excluded)
    {
        Assert.True(PathFilter.IsValidPattern(kind, pattern));
        Assert.Equal(excluded, PathFilter.Create([new ExclusionRule(kind, pattern, true)]).IsExcluded(path));
    }

    [Theory]
    [InlineData(ExclusionKind.Regex, "([a-")]
    [InlineData(ExclusionKind.Path, "  ")]
    [InlineData(ExclusionKind.GlobPattern, "")]
    public void InvalidRuleExcludesNothing(ExclusionKind kind, string pattern)
    {
        Assert.False(PathFilter.IsValidPattern(kind, pattern));
        // The valid keep rule must still exclude its paths, proving an invalid rule is skipped on
        // its own rather than breaking the filter.
        var filter = PathFilter.Create([new ExclusionRule(kind, pattern, true), new ExclusionRule(ExclusionKind.Path, "keep", true)]);
        Assert.False(filter.IsExcluded("a/b.txt"));
        Assert.True(filter.IsExcluded("keep/b.txt"));
    }

    [Fact]
    public void DisabledRuleExcludesNothing()
    {
        var filter = PathFilter.Create([new ExclusionRule(ExclusionKind.GlobPattern, "*.txt", false)]);
        Assert.False(filter.IsExcluded("a/b.txt"));
    }
}
