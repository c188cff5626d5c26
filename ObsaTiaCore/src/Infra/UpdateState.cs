/*
 * Lists update check outcomes: up to date, available, no release, failed.
 */
namespace ObsaTia.Core.Infra;

public enum UpdateState { UpToDate, Available, NoRelease, Failed }
