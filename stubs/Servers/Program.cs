// Stand-in for the outside services that 002_Eldelin talks to and that can't be had here: the push
// manager and connector, the version 1 push server, the log upload server, the remote support
// server and an NTP server. Each part is in its own file. Listens on 127.0.0.1 only.
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Stubs
{
    public static class StubServers
    {
        /// <summary>
        /// Starts every part; the tests call this in their own process.
        /// </summary>
        public static WebApplication Start(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (!args.Contains("--urls"))
                builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            app.UseWebSockets();
            PushStub.Map(app, args);
            UploadStub.Map(app, args);
            SupportStub.Map(app, args);
            NtpStub.Start(args);
            app.Start();
            return app;
        }

        public static void Main(string[] args)
        {
            Start(args).WaitForShutdown();
        }
    }
}
