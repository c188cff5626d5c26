using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using ObsaTia.Core.Api;
using ObsaTia.Core.Infra;
using ObsaTia.Core.Session;
using ObsaTia.Core.Telephony;
using ObsaTia.Stubs.OperatorApi;

namespace ObsaTia.Core.Tests;

/// <summary>
/// The tests' logs and files go to a data folder of their own, not the user's (LocalApplicationData
/// follows XDG_DATA_HOME off Windows).
/// </summary>
static class TestDataFolder
{
    [ModuleInitializer]
    internal static void Use() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obsatia-tests")).FullName);
}

/// <summary>The operator API stand-in, in-process on a free loopback port, for one test.</summary>
sealed class StandInServer : IAsyncDisposable
{
    private readonly object _post = new();

    private StandInServer(WebApplication app) => App = app;

    public WebApplication App { get; }
    public string Url => App.Urls.First();
    public FakePhone Phone { get; } = new();

    public static async Task<StandInServer> StartAsync(params string[] settings)
    {
        var app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning", .. settings]);
        await app.StartAsync();
        return new StandInServer(app);
    }

    public OperatorApi Api(string? token = null) => new(new ApiClient(Url, AppInfo.UserAgent) { Token = token });

    /// <summary>A workspace as the app builds it; its posts run one at a time, like a UI thread.</summary>
    public Workspace Workspace(ITokenStore? tokens = null, Action<Action>? post = null) =>
        new(Api(), tokens ?? new MemoryTokenStore(), Phone, new AppSettings { Transient = true }, a => (post ?? (b => b()))(() => { lock (_post) a(); }));

    public async Task<Workspace> SignedInAsync(ITokenStore? tokens = null, Action<Action>? post = null)
    {
        var ws = Workspace(tokens, post);
        await ws.SignInAsync("demo.operator", "operator-pass-1", tokens != null);
        return ws;
    }

    public async ValueTask DisposeAsync()
    {
        Phone.Dispose();
        await App.DisposeAsync();
    }
}

static class Wait
{
    public static Task<T> For<T>(Action<Action<T>> subscribe)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => tcs.TrySetResult(v));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
