/*
 * Wraps a remote versioning service's HTTP endpoints in static methods that each post data built
 * from an AlphaVersionInfo and a LoginModel to ApiUri with an endpoint name appended. Every method
 * uses the shared static Login whenever no credentials are passed. The two download methods buffer
 * the response body and write it to a file under an output folder, which defaults to the desktop,
 * then return that file's path. NeedsUpdate builds on GetLatestInfo by comparing version numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using Versioning.NetModel;

namespace Versioning.NetConsumerLib
{
    public class VersioningApi
    {
        /// <summary>
        /// Each method appends an endpoint name directly to this value, so it must end with a
        /// slash.
        /// </summary>
        public static string ApiUri = "https://api.versions.example/versioning/api/version/";

        /// <summary>
        /// Default credentials, used by every method whose Credentials argument is null.
        /// </summary>
        internal static readonly LoginModel Login = new LoginModel()
        {
            Username = "YOUR_USERNAME", Password = "YOUR_PASSWORD",

        };



        public static async Task<IEnumerable<AlphaVersionInfo>> GetVersionsAsync(LoginModel Credentials = null)
        {
            using (WebClient Client = new WebClient())
            {
                Client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // UploadString blocks, so it runs on a pool thread; the request body holds only
                // the login JSON, with no version info.
                var Versions = await Task.Factory.StartNew<string>(() => 
                 Client.UploadString(new Uri(ApiUri + "GetAll"),
                    Credentials == null ? Login.ToJson() : Credentials.ToJson()));
                // A JSON body of "null" yields null here rather than an empty sequence.
                return
                    await Task.Factory.StartNew<IEnumerable<AlphaVersionInfo>>(
                        () => JsonConvert.DeserializeObject<IEnumerable<AlphaVersionInfo>>(Versions));
            }
        }



        public static async Task AddApplicationAsync(AlphaVersionInfo VersionInfo, LoginModel Credentials = null)
        {
            using (WebClient Client = new WebClient())
            {
                Client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                // The anonymous object produces a JSON body with Login and Info properties, and
                // the server's reply is ignored.
                await Client.UploadStringTaskAsync(new Uri(ApiUri + "AddApplication"),
                    new { Login = Credentials ?? Login, Info = VersionInfo }.ToJson());
            }
        }



        public static async Task<string> UploadVersionFilesAsync(AlphaVersionInfo VersionInfo,
                LoginModel Credentials = null, params string[] Files)
        {

            using (MultipartFormDataContent formData = new MultipartFormDataContent())
            {
                formData.AddFiles(Files, "VersionFiles");
                formData.AddJson(VersionInfo, "Info");
                formData.AddJson(Credentials ?? Login, "Login");
                using (HttpClient uploadClient = new HttpClient())
                {
                    var result = await uploadClient.PostAsync(ApiUri + "Upload", formData);
                    // A non-success status throws HttpRequestException, so callers only ever
                    // receive the body of a successful upload.
                    result.EnsureSuccessStatusCode();
                    return await result.Content.ReadAsStringAsync();

                }

            }
        }


        public static async Task<string> UpdateMeAsync(
            AlphaVersionInfo CurrentVersionInfo
            , LoginModel Credentials = null, string OutputFolder = null)
        {
            // A null folder means the current user's desktop.
            OutputFolder = OutputFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            var Request = (HttpWebRequest)WebRequest.Create(ApiUri + "UpdateMe");

            Request.ContentType = "application/json";
            Request.Method = "POST";

            // Disposing the writer flushes and closes the request stream, which has to happen
            // before GetResponse sends the request.
            using (var streamWriter = new StreamWriter(Request.GetRequestStream()))
            {
                await Task.Factory.StartNew(() => streamWriter.Write(
                     new { CurrentVersionInfo, Login = Credentials ?? Login }.ToJson()));
            }



            using (var Resp = Request.GetResponse())
            {
                // ContentDisposition rejects a null value, so a response without this header
                // throws here.
                var Disposition = new ContentDisposition(Resp.Headers["Content-Disposition"]);
                
                // For AppName "Editor", a server file "setup.zip" and a time of 3:04:05 PM, the
                // name is "Editor_setup_030405.zip"; hh is a 12-hour clock.
                var NewName = $"{CurrentVersionInfo.AppName}_{Path.GetFileNameWithoutExtension(Disposition.FileName)}_{DateTime.Now:hhmmss}{Path.GetExtension(Disposition.FileName)}";

                string FileFullName = Path.Combine(OutputFolder,NewName);

                // The whole body is held in memory, so the file is written only once the download
                // has finished.
                var memoryStream = new MemoryStream();
                
                await Task.Factory.StartNew(() => Resp.GetResponseStream().CopyTo(memoryStream));
                
                
                var bytes = memoryStream.ToArray();

                // WriteAllBytes replaces any existing file with the same name.
                File.WriteAllBytes(FileFullName, bytes);

                return FileFullName;
            }
        }





        public static (AlphaVersionInfo Version, string FilePath) DownloadLatest(
            AlphaVersionInfo CurrentVersionInfo
            , LoginModel Credentials = null, string OutputFolder = null)
        {


            OutputFolder = OutputFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // Follows the same request and file steps as UpdateMeAsync, but runs synchronously and
            // also reads version metadata from the response.
            var Request = (HttpWebRequest)WebRequest.Create(ApiUri + "DownloadLatest");

            Request.ContentType = "application/json";
            Request.Method = "POST";

            using (var streamWriter = new StreamWriter(Request.GetRequestStream()))
            {
                var SerializedClass = new { CurrentVersionInfo, Login = Credentials ?? Login }.ToJson();
             
                streamWriter.Write(SerializedClass);   
            }



            using (var Resp = Request.GetResponse())
            {
                var Disposition = new ContentDisposition(Resp.Headers["Content-Disposition"]);

                var fileName = $"{CurrentVersionInfo.AppName}_{Path.GetFileNameWithoutExtension(Disposition.FileName)}_{DateTime.Now:hhmmss}{Path.GetExtension(Disposition.FileName)}";

                string FileFullName = Path.Combine(OutputFolder, fileName);

                var memoryStream = new MemoryStream();
                Resp.GetResponseStream().CopyTo(memoryStream);


                var bytes = memoryStream.ToArray();
                
                File.WriteAllBytes(FileFullName, bytes);

                // The VersionInfo header carries the downloaded version as JSON; when that header
                // is absent, the returned Version is null.
                return (Resp.Headers["VersionInfo"]?.FromJson<AlphaVersionInfo>(), FileFullName);
            }

        }

        public static AlphaVersionInfo GetLatestInfo(AlphaVersionInfo CurrentVersionInfo, LoginModel Credentials = null)
        {

            using (WebClient Client = new WebClient())
            {
                Client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                var LatestJson = Client.UploadString(new Uri(ApiUri + "Latest"),
                    new { Login = Credentials ?? Login, Info = CurrentVersionInfo }.ToJson());

                // A null result means the server does not know the app, and NeedsUpdate depends on
                // that signal.
                return LatestJson?.FromJson<AlphaVersionInfo>();
            }
        }










        /// <summary>
        /// Asks the server for the version marked as latest
        /// and compares it to the current version to determine
        /// if an update is required. If the app is unknown
        /// it throws an Exception
        /// </summary>
        public static bool NeedsUpdate(AlphaVersionInfo CurrentVersionInfo, LoginModel Credentials = null)
        {
            
                var latest = GetLatestInfo(CurrentVersionInfo, Credentials);
                
                if (latest == null)
                    throw new Exception("The app " + CurrentVersionInfo.AppName + " is unknown!");

                // Components are compared numerically, so "1.10.0" is newer than "1.9.5". A
                // missing current number counts as 0.0.0.0. "1.2.3" beats "1.2" because an absent
                // build component counts as -1. A null or malformed latest number throws.
                return new Version(latest.VersionNumber) > new Version(CurrentVersionInfo.VersionNumber ?? "0.0.0.0");
        }

        public static bool NeedsUpdate(string AppName, LoginModel Credentials = null)
        {
            // Wraps the name through the name-only constructor and defers to the overload above.
            return NeedsUpdate(new AlphaVersionInfo(AppName), Credentials);
        }




    }


}
