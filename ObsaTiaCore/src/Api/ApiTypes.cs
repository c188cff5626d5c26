/*
 * Plain data types that the client sends to and receives from its server API, serialized with
 * System.Text.Json; they hold coaching briefs, practice sessions, notifications, login, desktop
 * phone settings, calls with their recordings and analyses, CRM contacts, tasks, deals and
 * pipelines, campaigns, and coach results, events and leaderboards. The types nest, so one
 * response arrives as one object graph: a CallDto carries RecordingDto, CallAnalysisDto and
 * CallWrapUpDto, and a CoachBrief carries strengths, improvements and objections. Non-nullable
 * strings, lists and nested objects start as empty values or fixed defaults, so a field missing
 * from the JSON leaves that default in place rather than null. The types hold no shared state and
 * need no call order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObsaTia.Core.Api;

// ------------------------------------------------------------ coaching

public sealed class CoachImprove
{
    public string Skill { get; set; } = "";
    public string Why { get; set; } = "";
    /// <summary>
    /// Each example is a CoachMoment, the same type PracticeFeedback.Moments uses, so an
    /// improvement point can link to a call and a second within its recording.
    /// </summary>
    public List<CoachMoment> Examples { get; set; } = new();
    public string Drill { get; set; } = "";
}

public sealed class CoachBestAnswer
{
    /// <summary>
    /// Nullable, so a best answer can arrive without a link to a call.
    /// </summary>
    public string? CallId { get; set; }
    public string Text { get; set; } = "";
    public string By { get; set; } = "";
}

public sealed class CoachObjection
{
    public string Objection { get; set; } = "";
    public int Count { get; set; }
    public string Tip { get; set; } = "";
    /// <summary>
    /// Null when the server sends no best answer for this objection; Count and Tip are still
    /// filled.
    /// </summary>
    public CoachBestAnswer? BestAnswer { get; set; }
}

public sealed class CoachNote
{
    public DateTimeOffset At { get; set; }
    public string Text { get; set; } = "";
    public string By { get; set; } = "";
}

/// <summary>
/// One coaching summary for a user over PeriodFrom to PeriodTo; Status and Error report its
/// progress, and DoneAt and Note stay null until the server sends them.
/// </summary>
public sealed class CoachBrief
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTimeOffset PeriodFrom { get; set; }
    public DateTimeOffset PeriodTo { get; set; }
    public int Calls { get; set; }
    public string Status { get; set; } = "";
    public string Trigger { get; set; } = "";
    /// <summary>
    /// "uz" applies only when the JSON has no language field; a sent value replaces it.
    /// </summary>
    public string Language { get; set; } = "uz";
    public string Headline { get; set; } = "";
    public string Focus { get; set; } = "";
    public List<CoachStrength> Strengths { get; set; } = new();
    public List<CoachImprove> Improve { get; set; } = new();
    public List<CoachObjection> Objections { get; set; } = new();
    public CoachNote? Note { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DoneAt { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Pairs the current brief, which may be null, with whether a new one may be requested; Reason
/// carries the server's explanation when it may not.
/// </summary>
public sealed class CoachBriefState
{
    public CoachBrief? Brief { get; set; }
    public bool CanRequest { get; set; }
    public string? Reason { get; set; }
}

// ------------------------------------------------------------ practice

public sealed class PracticeScenario
{
    public string Key { get; set; } = "";
    public int RealLines { get; set; }
}

/// <summary>
/// Enabled and Reason gate practice as a whole; the minute counts and MaxSeconds are plain numbers
/// from the server and nothing in this type computes a remaining amount from them.
/// </summary>
public sealed class PracticeState
{
    public bool Enabled { get; set; }
    public string? Reason { get; set; }
    public bool Scoring { get; set; }
    public int UsedMinutes { get; set; }
    public int DailyMinutes { get; set; }
    public int MaxSeconds { get; set; }
    public List<PracticeScenario> Scenarios { get; set; } = new();
    public List<PracticeSummary> Sessions { get; set; } = new();
}

/// <summary>
/// What the client gets back when a practice session starts: a signed URL and a string-to-string
/// map of variables, with the persona and first message for that session.
/// </summary>
public sealed class PracticeStartDto
{
    public string Id { get; set; } = "";
    public string SignedUrl { get; set; } = "";
    public Dictionary<string, string> DynamicVariables { get; set; } = new();
    public string FirstMessage { get; set; } = "";
    public string Language { get; set; } = "uz";
    public string Scenario { get; set; } = "";
    public int MaxSeconds { get; set; }
    /// <summary>
    /// Starts as an empty persona, so code reading Persona.Name gets "" rather than a null
    /// reference when the field is absent.
    /// </summary>
    public PracticePersona Persona { get; set; } = new();
}

public sealed class PracticeFeedback
{
    public string Summary { get; set; } = "";
    public List<string> Strengths { get; set; } = new();
    public List<CoachMoment> Moments { get; set; } = new();
    public string Tip { get; set; } = "";
}

public sealed class PracticeSessionDto
{
    public string Id { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string Language { get; set; } = "uz";
    public DateTimeOffset StartedAt { get; set; }
    public int Seconds { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// Null while the session is unscored; Criteria, Feedback and Transcript start empty for the
    /// same case.
    /// </summary>
    public int? Score { get; set; }
    public List<CriterionScore> Criteria { get; set; } = new();
    public PracticeFeedback Feedback { get; set; } = new();
    public List<TranscriptTurn> Transcript { get; set; } = new();
    public PracticePersona Persona { get; set; } = new();
    public string? Error { get; set; }
}

/// <summary>
/// One batch of notifications with the unread count; Next is null when the server sends no further
/// timestamp.
/// </summary>
public sealed class NotificationList
{
    public List<NotificationDto> Items { get; set; } = new();
    public int Unread { get; set; }
    public DateTimeOffset? Next { get; set; }
}

public sealed class NotificationUnread
{
    public int Unread { get; set; }
    public DateTimeOffset? Latest { get; set; }
}

/// <summary>
/// Login body; Device starts as an empty DeviceInfo, so a device object is serialized even when no
/// field of it was set.
/// </summary>
public sealed class SessionRequest
{
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
    public DeviceInfo Device { get; set; } = new();
}

public sealed class CompanyInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// Token, member and company come back together from one login; Member and Company default to empty
/// objects rather than null.
/// </summary>
public sealed class SessionResponse
{
    public string Token { get; set; } = "";
    public MemberInfo Member { get; set; } = new();
    public CompanyInfo Company { get; set; } = new();
}

public sealed class StatusDto
{
    /// <summary>
    /// "offline" is the value when the server omits a status; Since is null when no start time is
    /// sent.
    /// </summary>
    public string Status { get; set; } = "offline";
    public string? Reason { get; set; }
    public DateTimeOffset? Since { get; set; }
}

public sealed class RecordingPolicy
{
    public bool Enabled { get; set; }
    public bool Notice { get; set; }
}

public sealed class TransferPolicy
{
    public bool Blind { get; set; }
    public bool Attended { get; set; }
    /// <summary>
    /// "q" is used only when the server sends no prefix.
    /// </summary>
    public string QueuePrefix { get; set; } = "q";
}

/// <summary>
/// Settings the desktop app needs to register its phone lines, with the SIP account, media
/// security, codecs, recording and transfer policies.
/// </summary>
public sealed class DesktopConfigDto
{
    public string SipHost { get; set; } = "";
    /// <summary>
    /// 5061 is the standard port for SIP over TLS, which matches the "tls" default of Transport
    /// below.
    /// </summary>
    public int Port { get; set; } = 5061;
    public string Transport { get; set; } = "tls";
    public string Srtp { get; set; } = "mandatory";
    public string AuthUser { get; set; } = "";
    public string Password { get; set; } = "";
    public string Realm { get; set; } = "";
    public string? CallerId { get; set; }
    public string DisplayName { get; set; } = "";
    public string Extension { get; set; } = "";
    public string UserId { get; set; } = "";
    public List<string> Codecs { get; set; } = new();
    public List<PhoneLine> Lines { get; set; } = new();
    public RecordingPolicy Recording { get; set; } = new();
    public TransferPolicy Transfer { get; set; } = new();
    /// <summary>
    /// Holds a fixed header name as a fallback, used only when the config response leaves this
    /// field out.
    /// </summary>
    public string CallHeader { get; set; } = "X-TalbeRix-Call";
}

public sealed class RecordingDto
{
    public string Name { get; set; } = "";
    public string? OperatorId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Null when the server sends no end time; Deleted is a separate flag and does not clear the
    /// times.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
    public bool Deleted { get; set; }
}

public sealed class CallAnalysisDto
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// Null while the analysis has no score; Status tells the state of the analysis itself.
    /// </summary>
    public int? Score { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Strengths { get; set; } = new();
    public List<CallMistake> Mistakes { get; set; } = new();
    public string Tip { get; set; } = "";
    public List<TranscriptTurn> Transcript { get; set; } = new();
    public List<CriterionScore> Criteria { get; set; } = new();
    public string? OperatorId { get; set; }
    public string? Recording { get; set; }
    /// <summary>
    /// Whole seconds of audio, unlike CallDto.TalkSeconds, which is a double.
    /// </summary>
    public int AudioSeconds { get; set; }
}

public sealed class CallMistake
{
    public string Quote { get; set; } = "";
    public string Fix { get; set; } = "";
}

public sealed class CallWrapUpDto
{
    public string Outcome { get; set; } = "";
    public string? Note { get; set; }
    public DateTimeOffset At { get; set; }
    public string? ByName { get; set; }
}

/// <summary>
/// One call as the server reports it; the three properties at the end are computed on the client.
/// </summary>
public sealed class CallDto
{
    public string Id { get; set; } = "";
    public string? Direction { get; set; }
    public string Caller { get; set; } = "";
    public string Dialed { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string? OperatorId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? AnsweredAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? Outcome { get; set; }
    public string? ContactId { get; set; }
    public bool Missed { get; set; }
    public DateTimeOffset? CalledBackAt { get; set; }
    public int? Score { get; set; }
    public string? CampaignId { get; set; }
    /// <summary>
    /// Unlike most lists here, Recordings and Analyses have no initializer, so they are null when
    /// the JSON leaves them out and callers must check before iterating.
    /// </summary>
    public List<RecordingDto>? Recordings { get; set; }
    public List<CallAnalysisDto>? Analyses { get; set; }
    public CallWrapUpDto? Wrapup { get; set; }

    /// <summary>
    /// JsonIgnore keeps these computed values out of serialized JSON and out of deserialization;
    /// they are recomputed from the stored fields on each read.
    /// </summary>
    [JsonIgnore]
    public bool Outbound => Direction == "outbound";

    /// <summary>
    /// Picks the far-end number: for Direction "outbound" it returns Dialed, otherwise Caller, so a
    /// call with a null or unknown direction shows the caller. Outbound compares with ordinal ==,
    /// so "Outbound" with a capital letter does not count.
    /// </summary>
    [JsonIgnore]
    public string OtherNumber => Outbound ? Dialed : Caller;

    /// <summary>
    /// Null unless both AnsweredAt and EndedAt are set, so a missed call with no answer time gives
    /// null; answered at 10:00:05 and ended at 10:02:35 gives 150.0.
    /// </summary>
    [JsonIgnore]
    public double? TalkSeconds =>
        AnsweredAt is { } a && EndedAt is { } e ? (e - a).TotalSeconds : null;
}

/// <summary>
/// Total arrives separately from Items, so it is not derived from Items.Count.
/// </summary>
public sealed class ContactPage
{
    public List<ContactDto> Items { get; set; } = new();
    public int Total { get; set; }
}

public sealed class NoteDto
{
    public string Id { get; set; } = "";
    public string ContactId { get; set; } = "";
    public string Body { get; set; } = "";
    public string? AuthorId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class TaskDto
{
    public string Id { get; set; } = "";
    public string? ContactId { get; set; }
    public string ContactName { get; set; } = "";
    public string? ContactPhone { get; set; }
    public string? CallId { get; set; }
    public string Kind { get; set; } = "task";
    public string Title { get; set; } = "";
    public DateTimeOffset? DueAt { get; set; }
    public string? AssigneeId { get; set; }
    public DateTimeOffset? DoneAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class TaskInput
{
    public string Title { get; set; } = "";
    public string? ContactId { get; set; }
    public DateTimeOffset? DueAt { get; set; }
    public string? AssigneeId { get; set; }
}

/// <summary>
/// Which of Call, Note or Task is filled goes with Kind; the other two stay null.
/// </summary>
public sealed class ActivityDto
{
    public DateTimeOffset At { get; set; }
    public string Kind { get; set; } = "";   // call | note | task
    public CallDto? Call { get; set; }
    public NoteDto? Note { get; set; }
    public TaskDto? Task { get; set; }
}

public sealed class DealDto
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Number is a long separate from the string Id.
    /// </summary>
    public long Number { get; set; }
    public string PipelineId { get; set; } = "";
    public string StageId { get; set; } = "";
    /// <summary>
    /// Takes the same values as PipelineStageDto.Kind; "open" applies when the field is absent.
    /// </summary>
    public string StageKind { get; set; } = "open";
    public string Title { get; set; } = "";
    public string? ContactId { get; set; }
    public string ContactName { get; set; } = "";
    /// <summary>
    /// Amount is a whole number in the deal's Currency, held as a long so large sums do not
    /// overflow an int.
    /// </summary>
    public long Amount { get; set; }
    public string Currency { get; set; } = "UZS";
    public string? OwnerId { get; set; }
    public string OwnerName { get; set; } = "";
    public DateTimeOffset? ClosedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// Carries only the stage; StageId is nullable, so an empty patch has no stage set.
/// </summary>
public sealed class DealPatch
{
    public string? StageId { get; set; }
}

public sealed class CampaignStatsDto
{
    /// <summary>
    /// Total is sent by the server alongside the three state counts and is not computed from them
    /// here.
    /// </summary>
    public int Total { get; set; }
    public int Pending { get; set; }
    public int Calling { get; set; }
    public int Done { get; set; }
}

public sealed class CampaignList
{
    public List<CampaignDto> Items { get; set; } = new();
}

public sealed class WrapupTask
{
    public string Title { get; set; } = "";
    /// <summary>
    /// Non-nullable here, unlike TaskInput.DueAt, so a task made at wrap-up always has a due time.
    /// </summary>
    public DateTimeOffset DueAt { get; set; }
}

/// <summary>
/// Sent when a call is wrapped up; besides the outcome, it may add a note, create a follow-up task
/// and move a deal stage, each left out when null.
/// </summary>
public sealed class WrapupRequest
{
    public string Outcome { get; set; } = "";
    public string? Note { get; set; }
    public WrapupTask? Task { get; set; }
    public string? DealStageId { get; set; }
}

/// <summary>
/// Error body shape with a code and a human-readable message.
/// </summary>
public sealed class ApiErrorDto
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

// ------------------------------------------------------------ session

public sealed class DeviceInfo
{
    public string Name { get; set; } = "";
    public string Os { get; set; } = "";
    public string AppVersion { get; set; } = "";
}

public sealed class MemberInfo
{
    /// <summary>
    /// The user id; an operator row points back to it through OperatorDto.UserId.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Name and Role are plain strings from the server; Ext may be null as its comment notes.
    /// </summary>
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// The extension; empty for an account that takes no calls.
    /// </summary>
    public string? Ext { get; set; }
}

public sealed class PhoneLine
{
}

// ------------------------------------------------------------ crm

public sealed class ContactDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string? Company { get; set; }
    public string Stage { get; set; } = "";
    /// <summary>
    /// An operator row id or a user id; both resolve through Workspace.OperatorNames.
    /// </summary>
    public string? OwnerId { get; set; }
    public int Calls { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastActivityAt { get; set; }
    public string Source { get; set; } = "";
}

public sealed class ContactInput
{
    /// <summary>
    /// Only name and phone are sent when a contact is created through this type.
    /// </summary>
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
}

public sealed class PipelineStageDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// open | won | lost.
    /// </summary>
    public string Kind { get; set; } = "open";
    public string Color { get; set; } = "";
    /// <summary>
    /// Position is an int carried with each stage; this type does not sort the Stages list by it.
    /// </summary>
    public int Position { get; set; }
}

public sealed class PipelineDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<PipelineStageDto> Stages { get; set; } = new();
}

public sealed class ConversationDto
{
    public string Id { get; set; } = "";
    public string ChannelKind { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// HandledBy is a non-nullable string, while AssigneeName may be null.
    /// </summary>
    public string HandledBy { get; set; } = "";
    public string? AssigneeName { get; set; }
    public string LastMessage { get; set; } = "";
    public DateTimeOffset LastMessageAt { get; set; }
}

public sealed class CampaignDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string CallerKind { get; set; } = "";
    public string Status { get; set; } = "";
    public CampaignStatsDto Stats { get; set; } = new();
}

public sealed class OperatorDto
{
    /// <summary>
    /// The operator row id; UserId is the member behind it.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// UserId links the operator row to a MemberInfo.Id.
    /// </summary>
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Extension { get; set; } = "";
    /// <summary>
    /// Active, Online, Busy and Paused are separate flags next to the Status string; this type does
    /// not derive one from the others.
    /// </summary>
    public bool Active { get; set; }
    public bool Online { get; set; }
    public bool Busy { get; set; }
    public bool Paused { get; set; }
    public string Status { get; set; } = "offline";
}

public sealed class NotificationDto
{
    /// <summary>
    /// A single notification as listed in NotificationList.Items; UpdatedAt is null when no time is
    /// sent.
    /// </summary>
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public bool Read { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}

// ------------------------------------------------------------ coaching parts

public sealed class CoachMoment
{
    /// <summary>
    /// The quoted customer and operator lines and a suggested better line, as plain text.
    /// </summary>
    public string Customer { get; set; } = "";
    public string Operator { get; set; } = "";
    public string Better { get; set; } = "";
    /// <summary>
    /// The real call the moment comes from; null when there is nothing to listen to.
    /// </summary>
    public string? CallId { get; set; }
    /// <summary>
    /// Second in the recording.
    /// </summary>
    public int At { get; set; }
}

public sealed class CoachStrength
{
    /// <summary>
    /// A strength as a short title with detail text.
    /// </summary>
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>
/// Shared by call analyses and practice sessions, so one criterion view can show both.
/// </summary>
public sealed class CriterionScore
{
    public string Name { get; set; } = "";
    public int Score { get; set; }
    public string Note { get; set; } = "";
}

public sealed class TranscriptTurn
{
    /// <summary>
    /// "operator" for the agent; anything else is the customer.
    /// </summary>
    public string Role { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Seconds from the start of the recording.
    /// </summary>
    public double At { get; set; }
}

public sealed class PracticePersona
{
    /// <summary>
    /// Shared by the practice start response and the session record.
    /// </summary>
    public string Name { get; set; } = "";
    public string Brief { get; set; } = "";
}

public sealed class PracticeSummary
{
    /// <summary>
    /// A short row for the practice history in PracticeState.Sessions; Score is null when the
    /// session has no score.
    /// </summary>
    public string Id { get; set; } = "";
    public string Scenario { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public int? Score { get; set; }
}

// ------------------------------------------------------------ results

/// <summary>
/// One period's figures; a null percentage or score means there was nothing to measure.
/// </summary>
public sealed class CoachStats
{
    public int Calls { get; set; }
    public int Inbound { get; set; }
    public int Outbound { get; set; }
    /// <summary>
    /// Whole seconds as an int, unlike the double CallDto.TalkSeconds.
    /// </summary>
    public int TalkSec { get; set; }
    public int Offered { get; set; }
    public int Connected { get; set; }
    public int? AnsweredPct { get; set; }
    public int Conversions { get; set; }
    /// <summary>
    /// Revenue is a long in the currency named by CoachResults.Currency.
    /// </summary>
    public long Revenue { get; set; }
    public int? AvgScore { get; set; }
    public int Scored { get; set; }
}

public sealed class CoachGoalProgress
{
    /// <summary>
    /// calls | conversions | revenue | score.
    /// </summary>
    public string Metric { get; set; } = "";
    /// <summary>
    /// day | week.
    /// </summary>
    public string Period { get; set; } = "";
    /// <summary>
    /// Value and Target are longs so a revenue goal fits; for a count goal such as 30 calls with 24
    /// made, Value is 24 and Target is 30.
    /// </summary>
    public long Value { get; set; }
    public long Target { get; set; }
    /// <summary>
    /// May pass 100 once the goal is beaten.
    /// </summary>
    public int Pct { get; set; }
    /// <summary>
    /// Sent by the server next to Pct rather than derived from it here.
    /// </summary>
    public bool Done { get; set; }
}

public sealed class CoachStreak
{
    /// <summary>
    /// Current streak length; the best streak lives in CoachRecords.BestStreak.
    /// </summary>
    public int Current { get; set; }
}

public sealed class CoachRecord
{
    /// <summary>
    /// A single record value, a long so revenue-sized values fit.
    /// </summary>
    public long Value { get; set; }
}

public sealed class CoachRecords
{
    public int BestStreak { get; set; }
    /// <summary>
    /// Each record is null when the server sends none for it.
    /// </summary>
    public CoachRecord? DayCalls { get; set; }
    public CoachRecord? DayConversions { get; set; }
    public CoachRecord? WeekConversions { get; set; }
}

public sealed class CoachRank
{
    /// <summary>
    /// Position counts within Of, so 3 and 12 read as third of twelve; CoachResults.Rank is null
    /// when there is no rank.
    /// </summary>
    public int Position { get; set; }
    public int Of { get; set; }
}

public sealed class CoachBadge
{
    public string Code { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// LastDay is kept as the string the server sends and is not parsed into a date here.
    /// </summary>
    public string LastDay { get; set; } = "";
}

public sealed class CoachResults
{
    /// <summary>
    /// The newest coach event at the time of this summary; the event loop starts after it.
    /// </summary>
    public long LastEventId { get; set; }
    /// <summary>
    /// "UZS" applies only when the field is absent.
    /// </summary>
    public string Currency { get; set; } = "UZS";
    public CoachStats Today { get; set; } = new();
    public CoachStats Week { get; set; } = new();
    public CoachStats Month { get; set; } = new();
    public List<CoachGoalProgress> Goals { get; set; } = new();
    public CoachStreak? Streak { get; set; }
    public CoachRecords Records { get; set; } = new();
    public CoachRank? Rank { get; set; }
    /// <summary>
    /// Badges and RecentBadges use the same type; each entry carries its own Count.
    /// </summary>
    public List<CoachBadge> Badges { get; set; } = new();
    public List<CoachBadge> RecentBadges { get; set; } = new();
}

public sealed class CoachEventDetail
{
    public string Code { get; set; } = "";
    /// <summary>
    /// Amount, Title and Currency are each nullable and are filled only when the server sends them
    /// for the event's Kind.
    /// </summary>
    public long? Amount { get; set; }
    public string? Title { get; set; }
    public string? Currency { get; set; }
}

public sealed class CoachEvent
{
    /// <summary>
    /// sale | deal_won | badge | goal | record.
    /// </summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// Mine and Celebrate are separate flags sent by the server.
    /// </summary>
    public bool Mine { get; set; }
    public bool Celebrate { get; set; }
    public CoachEventDetail Detail { get; set; } = new();
}

public sealed class CoachEvents
{
    /// <summary>
    /// The cursor for the next poll; 0 when the server reports no position.
    /// </summary>
    public long Last { get; set; }
    /// <summary>
    /// Events in one poll response; Last is read for the next poll.
    /// </summary>
    public List<CoachEvent> Events { get; set; } = new();
}

public sealed class CoachLeaderRow
{
    public int Rank { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Me marks the row of the signed-in user.
    /// </summary>
    public bool Me { get; set; }
    public int Conversions { get; set; }
    public int Calls { get; set; }
    public long Revenue { get; set; }
}

public sealed class CoachLeaderboard
{
    /// <summary>
    /// False when the team's names are hidden from operators.
    /// </summary>
    public bool Names { get; set; }
    /// <summary>
    /// Of is sent separately from Rows, so it can exceed Rows.Count.
    /// </summary>
    public int Of { get; set; }
    public List<CoachLeaderRow> Rows { get; set; } = new();
}
