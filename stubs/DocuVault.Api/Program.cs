// Stand-in for the document vault's REST API, which is not part of this repository. It serves the
// endpoints the front end's services call, in memory: data lives while the process runs, and mail
// goes to the console (Mailer).
using DocuVault.Api;
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Authorization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.Services.AddSingleton<Mailer>();
builder.Services.AddCors();

var app = builder.Build();

app.UseCors(p => p.WithOrigins(app.Configuration["AppBaseUrl"]!).AllowAnyHeader().AllowAnyMethod());

// Signs the caller in from "Authorization: Bearer <token>" or "?access_token=<token>". Every
// endpoint not marked AllowAnonymous answers 401 without a known token.
app.Use(async (context, next) =>
{
    var store = context.RequestServices.GetRequiredService<Store>();
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header[7..] : context.Request.Query["access_token"].ToString();
    User? user;
    lock (store.Sync)
        user = store.Sessions.TryGetValue(token, out var userId) ? store.FindUser(userId) : null;

    if (user is { IsActive: true })
        context.Items[Api.UserKey] = user;
    else if (context.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() == null)
    {
        await Api.Fail(401, "Sign in first.").ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapAuthEndpoints();
app.MapUserEndpoints();
app.MapFolderEndpoints();
app.MapDocumentEndpoints();
app.MapSignatureEndpoints();
app.MapAnnotationEndpoints();

app.Run();
