/*
 * A simulated phone command with a name, an optional line id and an optional argument.
 */
namespace ObsaTia.Core.Telephony;

public sealed record FakePhoneCommand(string Name, int? LineId = null, string? Arg = null);
