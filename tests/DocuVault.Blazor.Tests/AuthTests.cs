using AngleSharp.Dom;
using DocuVault.Blazor.Pages;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components;

namespace DocuVault.Blazor.Tests;

public class AuthTests : AppTestContext
{
    [Fact]
    public void Login_WithGoodPassword_StoresUserAndGoesHome()
    {
        var cut = Render<Login>();
        cut.Find("input[type=email]").Change(AdminEmail);
        cut.Find("input[type=password]").Change(AdminPassword);
        cut.Find("button").Click();

        var auth = Service<AppAuthStateProvider>();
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
}
