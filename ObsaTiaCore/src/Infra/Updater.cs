/*
 * Checks a JSON manifest for a newer version, downloads its installer, verifies the SHA-256 and
 * launches the installer silently. CheckAsync stores a usable manifest in Latest and compares it
 * with AppInfo.Version through IsNewer. DownloadAsync takes a manifest, usually Latest, and
 * returns the verified file path or null. RunInstaller then starts that file, so the calls run
 * check, download, run.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace ObsaTia.Core.Infra;

/// <summary>Manifest of the newest published version. Versions are compared numerically
/// (1.0.2 > 1.0.1); a higher one installs over this.</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = ""; // full URL to the installer exe
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Mandatory { get; set; }
    public DateTimeOffset? Date { get; set; }
}

/// <summary>Тихое автообновление: проверка манифеста → скачивание → сверка SHA-256 →
/// запуск установщика /VERYSILENT с автоперезапуском.</summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly string _manifestUrl;

    /// <summary>Не задали http — плейн-клиент.</summary>
    public Updater(HttpClient? http = null, string? manifestUrl = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _manifestUrl = manifestUrl ?? "https://updates.example/download/operator/latest.json";
    }

    /// <summary>Последний корректный манифест, полученный CheckAsync.</summary>
    public UpdateManifest? Latest { get; private set; }

    /// <summary>Номерное сравнение: «1.0.3» > «1.0.2», «1.10.0» > «1.9.4». «1,0,0» отвергается,
    /// равные версии «не новее».</summary>
    public static bool IsNewer(string candidate, string current)
    {
        var a = Parse(candidate);
        var b = Parse(current);
        // If either side fails to parse, the result is false, so a malformed manifest version
        // never reports Available; "1.10.0" vs "1.9.4" compares (1,10,0,0) with (1,9,4,0).
        return a is not null && b is not null && a > b;
    }

    /// <summary>Разбор «X.Y.Z[.R]» (допускается префикс «v»). До четырёх чисел, недостающие — 0;
    /// любое нечисловое звено — null.</summary>
    private static Version? Parse(string v)
    {
        var nums = (v ?? "").Trim().TrimStart('v', 'V').Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (nums.Length is 0 or > 4)
            return null;
        var pad = new int[4];
        for (var i = 0; i < nums.Length; i++)
            if (!int.TryParse(nums[i], out pad[i]) || pad[i] < 0)
                return null;
        return new Version(pad[0], pad[1], pad[2], pad[3]);
    }

    public async Task<UpdateState> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The changing timestamp query makes each request URL unique, so a cached copy of the
            // manifest is not reused.
            using var res = await _http.GetAsync(_manifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ct).ConfigureAwait(false);
            // 404 = nothing published yet — not a failure.
            if (res.StatusCode == HttpStatusCode.NotFound)
                return UpdateState.NoRelease;
            res.EnsureSuccessStatusCode();
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var m = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(body, Api.ApiClient.Json);
            // A manifest without version or URL counts as nothing published and leaves Latest as
            // it was.
            if (m is null || m.Version.Length == 0 || m.Url.Length == 0)
                return UpdateState.NoRelease;
            // Latest is set even when the version is not newer.
            Latest = m;
            return IsNewer(m.Version, AppInfo.Version) ? UpdateState.Available : UpdateState.UpToDate;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Warn("update: check failed: " + ex.Message);
            return UpdateState.Failed;
        }
    }

    /// <summary>Скачивает установщик в папку updates внутри AppPaths.DataRoot, сверяет SHA-256.
    /// При несовпадении или отсутствии хэша файл удаляется и возвращается null.</summary>
    public async Task<string?> DownloadAsync(UpdateManifest m, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // A missing checksum is refused before anything is downloaded.
        if (Parse(m.Version) is null || m.Sha256.Length == 0)
        {
            Log.Warn("update: manifest without valid version or checksum");
            return null;
        }

        var dir = Path.Combine(AppPaths.DataRoot, "updates");
        Directory.CreateDirectory(dir);
        var fullDir = Path.GetFullPath(dir);
        var file = Path.Combine(dir, "TalbeRix-Operator-Setup-" + m.Version + ".exe");
        var fullFile = Path.GetFullPath(file);
        // Compares the resolved parent folder with the updates folder, so a version string that
        // would place the file elsewhere returns null.
        if (!string.Equals(Path.GetDirectoryName(fullFile), fullDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn("update: invalid installer name");
            return null;
        }

        // Network and HTTP errors here are not caught and reach the caller, unlike in CheckAsync.
        using (var res = await _http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            res.EnsureSuccessStatusCode();
            // Falls back to the manifest Size when there is no Content-Length; if both are 0, no
            // progress is reported.
            var total = res.Content.Headers.ContentLength ?? m.Size;
            await using var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // File.Create overwrites an earlier download of the same version; the inner block
            // closes the file before it is hashed.
            await using (var dst = File.Create(file))
            {
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    done += n;
                    if (total > 0)
                        progress?.Report((double)done / total);
                }
            }
        }

        // Sha256Of returns lowercase hex, and the ignore-case comparison also accepts an uppercase
        // checksum in the manifest.
        if (!string.Equals(Sha256Of(file), m.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn("update: checksum mismatch, deleted");
            // A failed delete is ignored, and null is still returned.
            try
            {
                File.Delete(file);
            }
            catch
            {
            }

            return null;
        }
        return file;
    }

    public static string Sha256Of(string file)
    {
        using var fs = File.OpenRead(file);
        // Gives 64 lowercase hex characters for the whole file.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>Запуск установщика: /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS
    /// /RESTARTAPPLICATIONS /SP- — setup закроет и поднимет приложение сам.</summary>
    public static void RunInstaller(string file)
    {
        Log.Info("update: running " + Path.GetFileName(file));
        // UseShellExecute set to true lets the shell start the exe.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file,
            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS /SP-")
        { UseShellExecute = true });
    }
}
