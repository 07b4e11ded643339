using Milavo.Offline.Services.SignalR.Hubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Milavo.Offline.Services.SignalR
{
    public static class Extensions
    {
        /// <summary>
        /// Must run after routing is set up, since UseEndpoints attaches the hub and the landing
        /// page to the routes already matched. The path given to clients has to stay "/authhub" to
        /// match this mapping.
        /// </summary>
        public static IApplicationBuilder AddHubs(this IApplicationBuilder app)
        {
            // Map the Hub to a specific endpoint
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapHub<AuthHub>("/authhub"); // "/authhub" is the SignalR endpoint

                // Add a default endpoint
                endpoints.MapGet("/", async context =>
                {
                    await context.Response.WriteAsync("SignalR endpoints are available at /authhub");
                });
            });
            return app;
        }
    }
}
