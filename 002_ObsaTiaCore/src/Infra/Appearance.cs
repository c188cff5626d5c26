using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ObsaTia.Core.Infra;

public enum Appearance { Auto, Dark, Light, TwoTone }
