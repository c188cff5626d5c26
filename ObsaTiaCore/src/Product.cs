/*
 * Holds fixed product identifiers: window title, key, executable and scheduled-task names, data
 * folder parts, URL scheme, and the API base address, from which the update manifest and installer
 * download addresses are built by concatenation.
 */
namespace ObsaTia.Core;

public static class Product
{
    public const string Title = "TalbeRix Operator";
    public const string Key = "TalbeRix";
    public const string ExeName = "ObsaTia.exe";
    public const string DataCompany = "TalbeRix";
    public const string DataFolder = "Operator";
    public const string TaskName = "TalbeRix Operator";
    public const string ApiBase = "https://app.talberix.example";
    public const string UpdateManifestUrl = ApiBase + "/download/operator/latest.json";
    public const string DownloadUrl = ApiBase + "/download/talberix-operator-setup.exe";
    public const string Scheme = "talberix";
}
