// Stand-in for the log upload server that RemoteSupportUploader sends support packages to:
// GET /upload?action=init&filename=F, GET /upload?action=starting&size=N, then
// POST /upload?action=upload with the file as body, which is written as F into the folder given by
// --upload-dir (default <temp dir>/eldelin-uploads).
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs
{
    public static class UploadStub
    {
        public static void Map(WebApplication app, string[] args)
        {
            int i = Array.IndexOf(args, "--upload-dir");
            string dir = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.Combine(Path.GetTempPath(), "eldelin-uploads");
            Directory.CreateDirectory(dir);
            Console.WriteLine("[upload] files go to " + dir);
            string filename = null;

            app.MapGet("/upload", (string action, HttpRequest req) =>
            {
                if (action == "init")
                {
                    filename = Path.GetFileName((string)req.Query["filename"] ?? "");
                    if (filename == "")
                        return Results.Text("init needs a filename\n", statusCode: 400);
                }
                else if (action != "starting")
                    return Results.Text("unknown action " + action + "\n", statusCode: 400);
                Console.WriteLine("[upload] " + req.QueryString);
                return Results.Text("ok\n");
            });

            app.MapPost("/upload", async (string action, HttpRequest req) =>
            {
                if (action != "upload" || filename == null)
                    return Results.Text("expected action=upload after action=init\n", statusCode: 400);
                string path = Path.Combine(dir, filename);
                using (var f = File.Create(path))
                    await req.Body.CopyToAsync(f);
                Console.WriteLine($"[upload] wrote {path} ({new FileInfo(path).Length} bytes)");
                return Results.Text("ok\n");
            });
        }
    }
}
