namespace ObsaTia.Core.Coach;

public enum PracticeEndReason
{
    AgentClosed, UserEnded, MaxDuration, Error
}

public sealed record PracticeStartInfo(
    string SignedUrl,
    IReadOnlyDictionary<string, string> DynamicVariables,
    string FirstMessage,
    int MaxSeconds,
    string? Language = null);

public enum PracticeRole { Agent, User }
public sealed record PracticeLine(PracticeRole Role, string Text, double At, bool Correction = false)
{
    /// <summary>
    /// The agent is labelled "operator" and the user is labelled "customer".
    /// </summary>
    public string RoleKey => Role == PracticeRole.Agent ? "operator" : "customer";
}
public sealed record PracticeEnded(PracticeEndReason Reason, string? ConversationId, double Seconds, string? Error);
