/*
 * Starts the Blazor Server front end. It registers Razor Pages, the Blazor hub and the DocuVault
 * auth and API services, then serves static files and routes every path that matches nothing else
 * to the _Host page.
 */
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components.Authorization;

var builder = WebApplication.CreateBuilder(args);

// Serves the framework's blazor.server.js from the build output in every environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();
Program.AddDocuVaultServices(builder.Services, builder.Configuration);

var app = builder.Build();

// The error page applies only outside Development, where the framework's detailed exception page
// is shown instead.
if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
}

app.UseStaticFiles();
app.UseRouting();

app.MapBlazorHub();
app.MapFallbackToPage("/_Host");

app.Run();

public partial class Program
{
    /// <summary>The auth state and every API service, each with an HttpClient on the configured API.</summary>
    public static void AddDocuVaultServices(IServiceCollection services, IConfiguration configuration)
    {
        // A missing ApiBaseUrl falls back to the local address, and a value that is not an
        // absolute URI makes new Uri throw at startup. Keep the trailing slash: the services pass
        // relative paths such as api/annotations, and a base without it would lose its last path
        // segment.
        var apiBase = new Uri(configuration["ApiBaseUrl"] ?? "http://localhost:5080/");

        services.AddHttpContextAccessor();
        services.AddAuthorizationCore();
        services.AddScoped<AppAuthStateProvider>();
        // Both registrations resolve to one instance per scope, so anything asking for
        // AuthenticationStateProvider sees the same state that AppAuthStateProvider holds.
        services.AddScoped<AuthenticationStateProvider>(sp => sp.GetRequiredService<AppAuthStateProvider>());

        services.AddHttpClient<AuthApiService>(c => c.BaseAddress = apiBase);
        services.AddHttpClient<UserApiService>(c => c.BaseAddress = apiBase);
        services.AddHttpClient<FolderApiService>(c => c.BaseAddress = apiBase);
        services.AddHttpClient<DocumentApiService>(c => c.BaseAddress = apiBase);
        services.AddHttpClient<SignatureApiService>(c => c.BaseAddress = apiBase);
        services.AddHttpClient<AnnotationApiService>(c => c.BaseAddress = apiBase);
    }
}
