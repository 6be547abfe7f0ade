using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LantaTix.Tests.App
{
    /// <summary>
    /// The cloud server stand-in, started in-process on a free loopback port before any test runs
    /// (and so before LanviVex reads its addresses), with the app pointed at it.
    /// </summary>
    static class CloudServer
    {
        /// <summary>The path and body of each request the server got.</summary>
        internal static readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        [ModuleInitializer]
        internal static void Start()
        {
            var server = LantaTix.Server.Program.Create(new[] { "--urls", "http://127.0.0.1:0" });
            server.Use(async (context, next) =>
            {
                context.Request.EnableBuffering();
                using (var body = new StreamReader(context.Request.Body, leaveOpen: true))
                    Requests.Enqueue(context.Request.Path + " " + await body.ReadToEndAsync());
                context.Request.Body.Position = 0;
                await next();
            });
            server.StartAsync().GetAwaiter().GetResult();
            foreach (var setting in new[] { "LANTATIX_APPS_BASE", "LANTATIX_AUTH_BASE" })
                Environment.SetEnvironmentVariable(setting, server.Urls.Single() + "/");
        }
    }
}
