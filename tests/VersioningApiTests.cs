/*
 * Integration tests that run VersioningApi against the in-memory server. ServerFixture starts one
 * server for the test class and points the static ApiUri at it before any test runs. The server
 * keeps apps and versions for its whole life, so each test publishes under its own app name and
 * queries only that name. Publish is the shared setup: it registers the app, then uploads one
 * app.txt whose text is the app name followed by the version number, and ZippedText reads that
 * text back from a downloaded zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;
using Versioning.NetConsumerLib;
using Versioning.NetModel;
using Versioning.Server;

namespace Versioning.Tests
{
    // Starts the server stand-in on a free loopback port with the built-in Login's account.
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. The --Username and --Password pairs become
        /// configuration keys that the server compares with each request's Login.
        /// </summary>
        private readonly WebApplication App = VersioningServer.Create(
            new[] { "--urls", "http://127.0.0.1:0", "--Username", "YOUR_USERNAME", "--Password", "YOUR_PASSWORD" });

        public ServerFixture()
        {
            App.StartAsync().Wait();
            // Urls is read after StartAsync, when it holds the address with the port actually
            // bound.
            VersioningApi.ApiUri = App.Urls.First() + "/versioning/api/version/";
        }

        public void Dispose()
        {
            App.StopAsync().Wait();
        }
    }

    public class VersioningApiTests : IClassFixture<ServerFixture>
    {
        private static async Task Publish(string AppName, string VersionNumber)
        {
            var Info = new AlphaVersionInfo(AppName) { VersionNumber = VersionNumber };
            await VersioningApi.AddApplicationAsync(Info);
            // A fresh temp subfolder per call lets every upload use the same name, app.txt, which
            // ZippedText then looks up as the zip entry.
            var FilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app.txt");
            File.WriteAllText(FilePath, AppName + VersionNumber);
            await VersioningApi.UploadVersionFilesAsync(Info, null, FilePath);
        }

        private static string ZippedText(string ZipPath)
        {
            return new StreamReader(ZipFile.OpenRead(ZipPath).GetEntry("app.txt").Open()).ReadToEnd();
        }

        [Fact]
        public async Task UploadNeedsTheAppAdded()
        {
            var Info = new AlphaVersionInfo("Unregistered");
            // The server answers Upload with 404 until AddApplication has named the app, and the
            // test expects that to surface as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => VersioningApi.UploadVersionFilesAsync(Info));
            await VersioningApi.AddApplicationAsync(Info);
            Assert.NotEmpty(await VersioningApi.UploadVersionFilesAsync(Info));
        }

        [Fact]
        public async Task UploadMakesTheVersionLatest()
        {
            await Publish("Uploaded", "1.0.0.0");
            await Publish("Uploaded", "1.1.0.0");
            // The server takes as latest the last version stored under the name, which here is
            // 1.1.0.0.
            Assert.Equal("1.1.0.0", VersioningApi.GetLatestInfo(new AlphaVersionInfo("Uploaded")).VersionNumber);
        }

        [Fact]
        public async Task GetVersionsListsEveryUpload()
        {
            await Publish("Listed", "1.0.0.0");
            await Publish("Listed", "2.0.0.0");
            // Other tests' uploads share the server, so the list is filtered to this name. The
            // server lists versions in upload order.
            var Versions = (await VersioningApi.GetVersionsAsync()).Where(Version => Version.AppName == "Listed");
            Assert.Equal(new[] { "1.0.0.0", "2.0.0.0" }, Versions.Select(Version => Version.VersionNumber));
        }

        [Fact]
        public async Task GetLatestInfoIsNullForAnUnknownApp()
        {
            await Publish("Known", "3.0.0.0");
            Assert.Equal("Known", VersioningApi.GetLatestInfo(new AlphaVersionInfo("Known")).AppName);
            // For a name with no versions, the server's Latest reply is an empty body, which must
            // give null.
            Assert.Null(VersioningApi.GetLatestInfo(new AlphaVersionInfo("Unknown")));
        }

        [Fact]
        public async Task NeedsUpdateComparesVersionNumbers()
        {
            await Publish("Compared", "1.10.0.0");
            Assert.True(VersioningApi.NeedsUpdate(new AlphaVersionInfo("Compared") { VersionNumber = "1.9.0.0" }));
            Assert.False(VersioningApi.NeedsUpdate(new AlphaVersionInfo("Compared") { VersionNumber = "1.10.0.0" }));
        }

        [Fact]
        public async Task UpdateMeWritesTheLatestFiles()
        {
            await Publish("Updated", "2.0.0.0");
            var ZipPath = await VersioningApi.UpdateMeAsync(new AlphaVersionInfo("Updated"), null, Path.GetTempPath());
            Assert.StartsWith(Path.GetTempPath() + "Updated_2.0.0.0_", ZipPath);
            Assert.Equal("Updated2.0.0.0", ZippedText(ZipPath));
        }

        [Fact]
        public async Task DownloadLatestGivesInfoAndFiles()
        {
            await Publish("Downloaded", "4.0.0.0");
            var (Info, ZipPath) = VersioningApi.DownloadLatest(new AlphaVersionInfo("Downloaded"), null, Path.GetTempPath());
            Assert.Equal("4.0.0.0", Info.VersionNumber);
            Assert.Equal("Downloaded4.0.0.0", ZippedText(ZipPath));
        }

        [Fact]
        public async Task ErrorPaths()
        {
            var Error = Assert.Throws<Exception>(() => VersioningApi.NeedsUpdate("NeverAdded"));
            Assert.Contains("NeverAdded", Error.Message);

            var Wrong = new LoginModel { Username = "YOUR_USERNAME", Password = "wrong" };
            // With a wrong password the server returns 401 Unauthorized before reading Info. Here
            // that must arrive as a WebException whose message names the code.
            Assert.Contains("401", (await Assert.ThrowsAsync<WebException>(() => VersioningApi.GetVersionsAsync(Wrong))).Message);

            await Publish("NoVersion", "0.0.0.1");
            // Once a version exists, the check by name alone must answer true.
            Assert.True(VersioningApi.NeedsUpdate("NoVersion"));
        }
    }
}
