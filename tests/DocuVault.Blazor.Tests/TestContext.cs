extern alias api;
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ApiStore = api::DocuVault.Api.Store;
using Stub = api::DocuVault.Api;

namespace DocuVault.Blazor.Tests;

/// <summary>
/// A bUnit context whose services are registered as Program.cs registers them, with every
/// HttpClient sent to a fresh in-process API stand-in.
/// </summary>
public abstract class AppTestContext : BunitContext
{
    public const string AdminEmail = "admin@docuvault.local";
    public const string AdminPassword = "Admin#2026";
    public const string UserPassword = "User#2026x";

    protected readonly WebApplicationFactory<ApiStore> Api = new();

    protected AppTestContext()
    {
        // The first calls start the in-process stand-in, which takes more than bUnit's one second on a busy machine.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ApiBaseUrl"] = "http://localhost/" })
            .Build();
        // bUnit's stand-in authorization service would otherwise keep the real one out.
        Services.RemoveAll<IAuthorizationService>();
        Program.AddDocuVaultServices(Services, config);
        Services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => Api.Server.CreateHandler()));
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    protected ApiStore Store => Api.Services.GetRequiredService<ApiStore>();

    protected T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    protected async Task SignInAsync(string email = AdminEmail, string password = AdminPassword)
    {
        var result = await Service<AuthApiService>().LoginAsync(new LoginRequest { Email = email, Password = password });
        Assert.True(result.Success, result.Message);
    }

    /// <summary>Creates an internal user as the admin and leaves the admin signed in.</summary>
    protected async Task<UserDto> CreateUserAsync(string firstName, string role = "InternalUser")
    {
        await SignInAsync();
        var result = await Service<UserApiService>().CreateUserAsync(new CreateUserRequest
        {
            FirstName = firstName,
            LastName = "Tester",
            Email = $"{firstName.ToLowerInvariant()}@example.com",
            UserType = 1,
            Role = role,
            Password = UserPassword
        });
        Assert.True(result.Success, result.Message);
        return result.Data!;
    }

    protected static readonly byte[] Pdf = "%PDF-1.4 test"u8.ToArray();

    /// <summary>Puts a PDF owned by the admin into the stand-in's folder "Contracts".</summary>
    protected Stub.Document AddDocument(string name)
    {
        lock (Store.Sync)
        {
            var adminId = Store.Users[0].Id;
            var folder = Store.Folders.FirstOrDefault(f => f.Name == "Contracts");
            if (folder == null) Store.Folders.Add(folder = new Stub.Folder { Id = Store.NextId(), Name = "Contracts", CreatedById = adminId });
            var doc = new Stub.Document { Id = Store.NextId(), Name = name, FolderId = folder.Id, CreatedById = adminId, CurrentVersion = 1 };
            doc.Versions.Add(new Stub.DocumentVersion { Number = 1, Content = Pdf, FileName = name, UploadedById = adminId });
            Store.Documents.Add(doc);
            return doc;
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        await Api.DisposeAsync();
    }
}
