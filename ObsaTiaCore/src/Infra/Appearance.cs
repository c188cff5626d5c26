/*
 * Lists the appearance choices: automatic, dark, light and two-tone.
 */
namespace ObsaTia.Core.Infra;

public enum Appearance { Auto, Dark, Light, TwoTone }
