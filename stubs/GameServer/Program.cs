// Stand-in for the game's server: a SignalR hub at /hubs/long-bg that runs the shared rules on
// games held in memory.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSignalR();
            builder.Services.AddSingleton<IUserIdProvider, AccessTokenUserIdProvider>();
            builder.Services.AddSingleton<Games>();
            var app = builder.Build();
            app.MapHub<LongBackgammonHub>("/hubs/long-bg");
            return app;
        }
    }

    /// <summary>
    /// A user is its access token, sent in the query (WebSockets) or as a bearer header.
    /// </summary>
    public class AccessTokenUserIdProvider : IUserIdProvider
    {
        public string GetUserId(HubConnectionContext connection)
        {
            var request = connection.GetHttpContext().Request;
            string token = request.Query["access_token"];
            if (string.IsNullOrEmpty(token))
            {
                token = request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty);
            }
            return long.TryParse(token, out var id) ? id.ToString() : null;
        }
    }
}
