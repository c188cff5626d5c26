namespace ObsaTia.Core.Infra;

/// <summary>Globals that work while the operator is in another app.</summary>
public sealed class HotkeySettings
{
    public bool Enabled { get; set; } = true;

    // WinForms key names "Add"/"Subtract"/"Multiply"/"Divide".
    public string Answer { get; set; } = "Add"; // +
    public string Hangup { get; set; } = "Subtract"; // −
    public string Mute { get; set; } = "Multiply"; // *
    public string Hold { get; set; } = "Divide"; // /
}
