// Stand-in of the versioning server that VersioningApi talks to, for the example and the tests on this
// machine: one account given at its start (--Username, --Password), apps and versions kept in memory.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Alpha.UtilidadesCalnonix.GeneralLIb.Util;
using Versioning.NetModel;

namespace Versioning.Server
{
    public class VersioningServer
    {
        public static void Main(string[] Args)
        {
            Create(Args).Run();
        }

        public static WebApplication Create(string[] Args)
        {
            var App = WebApplication.CreateBuilder(Args).Build();
            var Apps = new HashSet<string>();
            var Versions = new List<(AlphaVersionInfo Info, byte[] Zip)>();

            App.MapPost("/versioning/api/version/{Route}", async (string Route, HttpRequest Request, HttpResponse Response) =>
            {
                var Form = Request.HasFormContentType ? await Request.ReadFormAsync() : null;
                var Body = Form == null ? JToken.Parse(await new StreamReader(Request.Body).ReadToEndAsync()) : null;
                var Login = (Form != null ? JToken.Parse(Form["Login"]) : Route == "GetAll" ? Body : Body["Login"]).ToObject<LoginModel>();
                if (Login.Username != App.Configuration["Username"] || Login.Password != App.Configuration["Password"])
                {
                    return Results.Unauthorized();
                }

                var Info = (Form != null ? JToken.Parse(Form["Info"]) : Body["Info"] ?? Body["CurrentVersionInfo"])?.ToObject<AlphaVersionInfo>();
                var Latest = Versions.LastOrDefault(Version => Version.Info.AppName == Info?.AppName);
                switch (Route)
                {
                    case "AddApplication":
                        Apps.Add(Info.AppName);
                        return Results.Ok();
                    case "Upload":
                        if (!Apps.Contains(Info.AppName))
                        {
                            return Results.NotFound();
                        }

                        var Zip = new MemoryStream();
                        using (var Archive = new ZipArchive(Zip, ZipArchiveMode.Create))
                        {
                            foreach (var Upload in Form.Files)
                            {
                                using (var Entry = Archive.CreateEntry(Upload.FileName).Open())
                                {
                                    Upload.CopyTo(Entry);
                                }
                            }
                        }

                        Versions.Add((Info, Zip.ToArray()));
                        return Results.Text($"Stored {Form.Files.Count} files as {Info.AppName} {Info.VersionNumber}");
                    case "GetAll":
                        return Results.Text(Versions.Select(Version => Version.Info).ToJson(), "application/json");
                    case "Latest":
                        return Results.Text(Latest.Info?.ToJson() ?? "", "application/json");
                    case "UpdateMe":
                    case "DownloadLatest":
                        if (Latest.Info == null)
                        {
                            return Results.NotFound();
                        }

                        if (Route == "DownloadLatest")
                        {
                            Response.Headers["VersionInfo"] = Latest.Info.ToJson();
                        }

                        return Results.File(Latest.Zip, "application/zip", Latest.Info.VersionNumber + ".zip");
                }

                return Results.NotFound();
            });
            return App;
        }
    }
}
