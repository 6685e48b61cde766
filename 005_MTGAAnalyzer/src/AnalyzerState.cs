/// <summary>
/// Serializable scanner state: two position maps and optional pre-match info.
/// </summary>
public class AnalyzerState
{
    public Dictionary<string, long> FilePositions { get; set; } = new();
    public Dictionary<string, long> BytePositions { get; set; } = new();
    public PreMatchInfo? PreMatchInfo { get; set; }
}
