/*
 * Enums for teammate presence, the operator's own status, and queue kinds.
 */
namespace ObsaTia.Core.Logic;

public enum MateState { Free, Busy, Break, Offline }

/// <summary>
/// Only Break keeps a reason when the status is set.
/// </summary>
public enum OperatorStatus { Available, Break, Offline }

public enum QueueKind { Missed, Task, Campaign, Callback }
