// Stand-in for the update feed: the manifest of the version the ReleaseVersion setting names and
// the installer it points to, with its real SHA-256. The installer is a placeholder file made for
// that version, not a setup program. Without a release the manifest answers 404.
using System.Security.Cryptography;
using System.Text;
using ObsaTia.Core.Infra;

namespace ObsaTia.Stubs.OperatorApi;

static class Updates
{
    public static void Map(WebApplication app)
    {
        string? Release() => app.Configuration["ReleaseVersion"] ?? AppInfo.Version;

        app.MapGet("/download/operator/latest.json", (HttpContext ctx) =>
        {
            if (Release() is not { Length: > 0 } v) return Results.NotFound();
            var file = Installer(v);
            return Store.Ok(new UpdateManifest
            {
                Version = v, Url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/download/operator/{FileName(v)}", Size = file.Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(), Notes = "Stand-in release " + v,
            });
        });

        app.MapGet("/download/operator/{name}", (string name) =>
            Release() is { Length: > 0 } v && name == FileName(v) ? Results.File(Installer(v), "application/octet-stream") : Results.NotFound());
    }

    static string FileName(string version) => "setup-" + version + ".exe";

    static byte[] Installer(string version) =>
        Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("ObsaTia stand-in installer " + version + "\n", 2000)));
}
