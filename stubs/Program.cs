// Stand-in for the backend server, which drives the cutting machines and is not in this repository;
// the real backend replaces it. It listens on 127.0.0.1 on a free port, prints "PORT:<port>" and then
// "READY" for the desktop shell, serves one page that asks the shell for its file and folder dialogs,
// loads a project file by path (POST api/project/load) and offers the loaded file as a download.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace BackendStandIn
{
    public static class Program
    {
        private static string? _projectPath;

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // Port 0 lets the system pick a free port; the shell learns it from the PORT line.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();

            app.Lifetime.ApplicationStarted.Register(() =>
            {
                Console.WriteLine("PORT:" + new Uri(app.Urls.First()).Port);
                Console.WriteLine("READY");
            });

            app.MapGet("/", () => Results.Content(Page(), "text/html; charset=utf-8"));

            app.MapPost("/api/project/load", (LoadRequest request) =>
            {
                if (string.IsNullOrEmpty(request.Path))
                {
                    return Results.Text("No project file path was given.", statusCode: 400);
                }
                if (!File.Exists(request.Path))
                {
                    return Results.Text($"No file at \"{request.Path}\".", statusCode: 404);
                }
                _projectPath = request.Path;
                return Results.Ok();
            });

            app.MapGet("/project/download", () => _projectPath == null
                ? Results.Text("No project is loaded.", statusCode: 404)
                : Results.File(_projectPath, "application/octet-stream", Path.GetFileName(_projectPath)));

            app.Run();
        }

        private static string Page()
        {
            string project = "No project is loaded.";
            if (_projectPath != null)
            {
                project = $"Project: {WebUtility.HtmlEncode(Path.GetFileName(_projectPath))} ({new FileInfo(_projectPath).Length} bytes) "
                    + "<a href=\"project/download\">Download</a>";
            }
            return $$"""
                <!DOCTYPE html>
                <html>
                <head><meta charset="utf-8"><title>Backend stand-in</title></head>
                <body>
                <p>{{project}}</p>
                <button onclick="send({type: 'pick-file', purpose: 'load', title: 'Open Project'})">Open project</button>
                <button onclick="send({type: 'pick-file', purpose: 'save', title: 'Save Project As'})">Save project as</button>
                <button onclick="send({type: 'pick-folder', title: 'Choose Folder'})">Choose folder</button>
                <p id="picked"></p>
                <script>
                function send(message) { window.chrome.webview.postMessage(message); }
                window.chrome.webview.addEventListener('message', async event => {
                    const answer = event.data;
                    const picked = document.getElementById('picked');
                    picked.textContent = answer.type + ': ' + (answer.path || 'none picked');
                    if (answer.type === 'file-picked' && answer.purpose === 'load' && answer.path) {
                        const response = await fetch('api/project/load', {
                            method: 'POST',
                            headers: {'Content-Type': 'application/json'},
                            body: JSON.stringify({path: answer.path})
                        });
                        if (response.ok) location.reload();
                        else picked.textContent = 'Failed to load project: ' + await response.text();
                    }
                });
                </script>
                </body>
                </html>
                """;
        }

        private record LoadRequest(string? Path);
    }
}
