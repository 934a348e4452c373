namespace Ixtatra.Core.Configuration;

public sealed record CompressionSettings(CompressionAlgorithm Algorithm, int Level)
{
    /// <summary>The level actually applied: the stored one within the algorithm's range.</summary>
    public int EffectiveLevel => CompressionRange.For(Algorithm).Clamp(Level);

    /// <summary>From the job-wide level 0..9 of older jobs: 0 stores, 1..9 deflates at that level.</summary>
    public static CompressionSettings FromLegacyLevel(int jobLevel)
    {
        var level = Math.Clamp(jobLevel, 0, 9);
        return level == 0 ? new(CompressionAlgorithm.Store, 0) : new(CompressionAlgorithm.Deflate, level);
    }
}

/// <summary>The levels an algorithm accepts.</summary>
public readonly record struct CompressionRange(int Min, int Max, int Default)
{
    /// <summary>False for algorithms without a settable strength.</summary>
    public bool HasLevels => Max > Min;

    public int Clamp(int level) => Math.Clamp(level, Min, Max);

    public static CompressionRange For(CompressionAlgorithm algorithm) => algorithm == CompressionAlgorithm.Store
        ? new(0, 0, 0)
        : new(0, 9, 6);
}
