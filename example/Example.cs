#:project ../src/Versioning.NetConsumerLib.csproj
// Runs each job once against the server stand-in started as the README says.
using Versioning.NetConsumerLib;
using Versioning.NetModel;

VersioningApi.ApiUri = "http://127.0.0.1:5080/versioning/api/version/";
var Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "versioning-example")).FullName;
var Files = new[] { Path.Combine(Folder, "app.exe"), Path.Combine(Folder, "app.config") };
// Each file's text is its own full path.
Array.ForEach(Files, FilePath => File.WriteAllText(FilePath, FilePath));
var Info = new AlphaVersionInfo("DemoApp") { VersionNumber = "1.0.0.0" };

await VersioningApi.AddApplicationAsync(Info);
Console.WriteLine("Upload: " + await VersioningApi.UploadVersionFilesAsync(Info, null, Files));
foreach (var Version in await VersioningApi.GetVersionsAsync())
{
    Console.WriteLine($"Stored: {Version.AppName} {Version.VersionNumber}");
}

Console.WriteLine("Latest: " + VersioningApi.GetLatestInfo(Info).VersionNumber);
Console.WriteLine("NeedsUpdate from 0.9.0.0: " + VersioningApi.NeedsUpdate(new AlphaVersionInfo("DemoApp") { VersionNumber = "0.9.0.0" }));
Console.WriteLine("NeedsUpdate from 1.0.0.0: " + VersioningApi.NeedsUpdate(Info));
Console.WriteLine("UpdateMe wrote " + await VersioningApi.UpdateMeAsync(Info, null, Folder));
var (Latest, FilePath) = VersioningApi.DownloadLatest(Info, null, Folder);
Console.WriteLine($"DownloadLatest: {Latest.VersionNumber} wrote {FilePath}");
try
{
    // The thrown message is printed, so the run finishes instead of stopping on this error.
    VersioningApi.NeedsUpdate("NeverAdded");
}
catch (Exception Error)
{
    Console.WriteLine("NeedsUpdate for NeverAdded: " + Error.Message);
}
