namespace ObsaTia.Core.Coach;

public sealed record PracticeStartInfo(
    string SignedUrl,
    IReadOnlyDictionary<string, string> DynamicVariables,
    string FirstMessage,
    int MaxSeconds,
    string? Language = null);

public sealed record PracticeLine(PracticeRole Role, string Text, double At, bool Correction = false)
{
    /// <summary>
    /// The operator is labelled "operator" and the AI customer "customer".
    /// </summary>
    public string RoleKey => Role == PracticeRole.Operator ? "operator" : "customer";
}
public sealed record PracticeEnded(PracticeEndReason Reason, string? ConversationId, double Seconds, string? Error);
