// Stand-in for the operator HTTP API server (and its update feed), which cannot be had here: a
// small working replacement, in memory, seeded from the core's DemoData. Only the endpoints that
// OperatorApi and Updater call.
//   dotnet run --project stubs/OperatorApi -- --urls http://127.0.0.1:5080
// Settings (command line --Name value, or environment): SipHost (default 127.0.0.1, this machine)
// and SipPort (5061) for desktop-config; ReleaseVersion (default: the core's own version, empty =
// nothing published); PracticeMaxSeconds (300); OldServer=true answers 404 on
// /api/operator/status and /api/calls/{id}/wrapup, as a server from before them, and serves the
// legacy /api/softphone status endpoints instead.
using ObsaTia.Stubs.OperatorApi;

StandIn.Build(args).Run();

namespace ObsaTia.Stubs.OperatorApi
{
    public static class StandIn
    {
        /// <summary>The stand-in ready to run; tests start it in-process on a free port.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var store = new Store();

            // Every /api call but sign-in carries a token that sign-in issued and sign-out has not
            // revoked.
            app.Use(async (ctx, next) =>
            {
                var p = ctx.Request.Path;
                if (p.StartsWithSegments("/api") && !(p == "/api/desktop/session" && HttpMethods.IsPost(ctx.Request.Method)))
                {
                    var user = store.UserOf(ctx.Request.Headers.Authorization.ToString());
                    if (user is null)
                    {
                        await Store.Fail(401, "unauthorized", "not signed in").ExecuteAsync(ctx);
                        return;
                    }
                    ctx.Items["user"] = user;
                }
                await next();
            });

            SessionApi.Map(app, store);
            CrmApi.Map(app, store);
            CoachApi.Map(app, store);
            Updates.Map(app);
            AgentSocket.Map(app, store);
            return app;
        }
    }
}
