// Stand-in for the licence server: every request (account/token, account/refreshtoken, Subscription/Authorize, the events hub) is refused with 401.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:44980");

var app = builder.Build();
app.Run(context =>
{
    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    return Task.CompletedTask;
});
app.Run();
