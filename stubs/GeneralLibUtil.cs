// Stand-in for the maker's separate utility library Alpha.UtilidadesCalnonix.GeneralLIb.Util, which no
// registry serves: only the four members VersioningApi calls, written from their callers.
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;

namespace Alpha.UtilidadesCalnonix.GeneralLIb.Util
{
    public static class Extensions
    {
        public static string ToJson(this object Value)
        {
            return JsonConvert.SerializeObject(Value);
        }

        public static T FromJson<T>(this string Json)
        {
            return JsonConvert.DeserializeObject<T>(Json);
        }

        public static void AddFiles(this MultipartFormDataContent Content, string[] Files, string Name)
        {
            foreach (var FilePath in Files)
            {
                Content.Add(new ByteArrayContent(File.ReadAllBytes(FilePath)), Name, Path.GetFileName(FilePath));
            }
        }

        public static void AddJson(this MultipartFormDataContent Content, object Value, string Name)
        {
            Content.Add(new StringContent(Value.ToJson()), Name);
        }
    }
}
