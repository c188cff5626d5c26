using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json.Serialization;

namespace ObsaTia.Core.Infra;

public enum UpdateState { UpToDate, Available, NoRelease, Failed }
