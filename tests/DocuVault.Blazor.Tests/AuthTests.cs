/*
 * Drives the login page, the main layout and AuthApiService to check four flows. Signing in stores
 * the user and navigates home, while a bad password leaves the user signed out with an alert.
 * Signing out, or holding a session the API no longer knows, clears the user and routes to /login.
 * Changing the password checks the current password, the match and the strength rule before the
 * new one works. The last test starts the whole app in a WebApplicationFactory and reads the
 * server-rendered /Error page.
 */
using AngleSharp.Dom;
using DocuVault.Blazor.Pages;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;

namespace DocuVault.Blazor.Tests;

public class AuthTests : AppTestContext
{
    [Fact]
    public void Login_WithGoodPassword_StoresUserAndGoesHome()
    {
        var cut = Render<Login>();
        // Change raises the input's change event, so the page's bound model receives the value as
        // if typed.
        cut.Find("input[type=email]").Change(AdminEmail);
        cut.Find("input[type=password]").Change(AdminPassword);
        cut.Find("button").Click();

        var auth = Service<AppAuthStateProvider>();
        // Login finishes asynchronously, so this is retried until IsLoggedIn turns true; the URI
        // and role checks after it run only once that has happened.
        cut.WaitForAssertion(() => Assert.True(auth.IsLoggedIn));
        Assert.Equal("http://localhost/", Service<NavigationManager>().Uri);
        Assert.True(auth.CurrentUser!.IsSuperAdmin);
    }

    [Fact]
    public void Login_WithWrongPassword_ShowsMessage()
    {
        var cut = Render<Login>();
        cut.Find("input[type=email]").Change(AdminEmail);
        cut.Find("input[type=password]").Change("wrong");
        cut.Find("button").Click();

        cut.WaitForAssertion(() => Assert.Contains("Invalid email or password.", cut.Find(".alert").TextContent));
        Assert.False(Service<AppAuthStateProvider>().IsLoggedIn);
    }

    [Fact]
    public async Task SignOut_ClearsUserAndGoesToLogin()
    {
        await SignInAsync();
        var cut = Render<DocuVault.Blazor.Shared.MainLayout>();
        cut.Find(".user-box button").Click();

        var auth = Service<AppAuthStateProvider>();
        cut.WaitForAssertion(() => Assert.False(auth.IsLoggedIn));
        Assert.Equal("http://localhost/login", Service<NavigationManager>().Uri);
        // An empty Sessions collection shows that sign-out also ended the session on the API side,
        // not only in the client state.
        Assert.Empty(Store.Sessions);
    }

    [Fact]
    public async Task ExpiredToken_OnGet_SendsUserToLogin()
    {
        await SignInAsync();
        // Clearing the server's sessions leaves the client holding a token the API no longer
        // accepts, which is how an expired session arises here.
        Store.Sessions.Clear();

        // GetMeAsync must turn the rejected token into a failed result, sign the user out and
        // navigate to /login rather than throw.
        var result = await Service<AuthApiService>().GetMeAsync();

        Assert.False(result.Success);
        Assert.Equal("Session expired.", result.Message);
        Assert.False(Service<AppAuthStateProvider>().IsLoggedIn);
        Assert.Equal("http://localhost/login", Service<NavigationManager>().Uri);
    }

    [Fact]
    public async Task ChangePassword_ChecksCurrentMatchAndRule()
    {
        await SignInAsync();
        var auth = Service<AuthApiService>();
        Assert.Equal(AdminEmail, (await auth.GetMeAsync()).Data!.Email);

        Assert.Equal("The current password is wrong.", (await auth.ChangePasswordAsync("nope", "N3w#Passw", "N3w#Passw")).Message);
        Assert.Equal("The new passwords do not match.", (await auth.ChangePasswordAsync(AdminPassword, "N3w#Passw", "N3w#Passx")).Message);
        // The two entries match and contain a digit and a symbol but no upper-case letter, so only
        // the strength rule can refuse them.
        Assert.False((await auth.ChangePasswordAsync(AdminPassword, "alllowercase1!", "alllowercase1!")).Success);
        Assert.True((await auth.ChangePasswordAsync(AdminPassword, "N3w#Passw", "N3w#Passw")).Success);

        // Signing in again with the new password checks that the change reached the account.
        await SignInAsync(AdminEmail, "N3w#Passw");
    }

    [Fact]
    public async Task ErrorPage_Renders()
    {
        // Built from Program, so the real request pipeline renders the error page over HTTP.
        await using var app = new WebApplicationFactory<Program>();
        var html = await app.CreateClient().GetStringAsync("/Error");
        Assert.Contains("An error occurred while processing your request.", html);
        Assert.Contains("Request ID:", html);
    }
}
