// Stand-in for the 3D Warehouse server that WarehouseData (002_Assets/src/Assets/DialogWarehouse.cs) asks, which
// can't be had: the models are the files of a folder, each with an optional PNG thumbnail beside it (NAME.png).
//
//  /wh/suggestions?q=Q          the names of the models matching Q, one a line
//  /wh/search?q=Q&page=N        page N of the models matching Q, as WarehouseData.SearchResult.SResults (JSON)
//  /wh/files/FILE               a model file or a thumbnail
//
// A model matches when its name (the file name without extension) holds every word of the query, in any case.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace CloudServer
{
    public class Warehouse
    {
        readonly string dir;
        readonly int page_size;

        public Warehouse(string dir, int page_size)
        {
            this.dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
            this.page_size = page_size;
        }

        /* answers a GET of 'path' (with its query) if it is one of the warehouse's; 'base_url' is the server's own */
        public bool Serve(Stream stream, string path, string base_url)
        {
            if (path == null || !path.StartsWith("/wh/"))
                return false;
            int question = path.IndexOf('?');
            string route = question < 0 ? path : path.Substring(0, question);
            var query = HttpUtility.ParseQueryString(question < 0 ? "" : path.Substring(question));
            var models = Matching(query["q"] ?? "");
            if (route == "/wh/suggestions")
                Reply(stream, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(string.Join("\n", models.Select(Path.GetFileNameWithoutExtension))));
            else if (route == "/wh/search")
            {
                int page = int.TryParse(query["page"], out int p) ? p : 0;
                var results = models.Skip(page * page_size).Take(page_size).Select(f => new
                {
                    name = Path.GetFileNameWithoutExtension(f),
                    author = Path.GetFileName(dir),
                    size = new FileInfo(Path.Combine(dir, f)).Length,
                    t = File.Exists(Path.Combine(dir, Path.ChangeExtension(f, ".png"))) ? FileUrl(base_url, Path.ChangeExtension(f, ".png")) : null,
                    s = FileUrl(base_url, f),
                });
                Reply(stream, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { results })));
            }
            else
            {
                string file = route.StartsWith("/wh/files/") ? Uri.UnescapeDataString(route.Substring(10)) : "";
                if (file == "" || file != Path.GetFileName(file) || !File.Exists(Path.Combine(dir, file)))
                    Reply(stream, null, null);
                else
                    Reply(stream, "application/octet-stream", File.ReadAllBytes(Path.Combine(dir, file)));
            }
            return true;
        }

        /* the model files whose names match 'q', by name */
        string[] Matching(string q)
        {
            var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Directory.GetFiles(dir).Select(Path.GetFileName)
                            .Where(f => !f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                            .Where(f => words.All(w => Path.GetFileNameWithoutExtension(f).Contains(w, StringComparison.OrdinalIgnoreCase)))
                            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        static string FileUrl(string base_url, string file) => base_url + "/wh/files/" + Uri.EscapeDataString(file);

        /* 'body' null: 404 */
        static void Reply(Stream stream, string content_type, byte[] body)
        {
            string head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"
                        : "HTTP/1.1 200 OK\r\nContent-Type: " + content_type + "\r\nContent-Length: " + body.Length + "\r\n";
            stream.Write(Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n"));
            if (body != null)
                stream.Write(body);
        }
    }
}
