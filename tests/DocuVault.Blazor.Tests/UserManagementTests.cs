/*
 * Tests the user management page and the user and auth API services against the shared test
 * context's store. Each test seeds users with CreateUserAsync, optionally switches identity with
 * SignInAsync, then drives the rendered page through its search box, filters, modal and row
 * buttons. Tests confirm results in the markup, in Store and by calling services directly,
 * including later sign-in attempts. The helpers wait for asynchronous renders and find rows by
 * display name.
 */
using AngleSharp.Dom;
using DocuVault.Blazor.Pages;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components;

namespace DocuVault.Blazor.Tests;

public class UserManagementTests : AppTestContext
{
    /// <summary>
    /// Renders the page and blocks until the table appears, so later FindAll calls see loaded rows
    /// rather than an empty first render.
    /// </summary>
    private IRenderedComponent<UserManagement> RenderPage()
    {
        var cut = Render<UserManagement>();
        cut.WaitForState(() => cut.FindAll(".users-table").Count == 1);
        return cut;
    }

    /// <summary>
    /// Single throws if no row or more than one row shows the name, so a missing or duplicated user
    /// fails the calling test here.
    /// </summary>
    private static IElement Row(IRenderedComponent<UserManagement> cut, string name) =>
        cut.FindAll("tbody tr").Single(r => r.QuerySelector(".user-name")!.TextContent == name);

    /// <summary>
    /// Fills the modal's inputs by position as first name, last name and email; the last name is
    /// always "Example", so created users show as "First Example".
    /// </summary>
    private static void FillModal(IRenderedComponent<UserManagement> cut, string first, string email)
    {
        // The inputs are queried again before each Change because a change can re-render the modal
        // and replace the earlier elements.
        cut.FindAll(".modal-body input")[0].Change(first);
        cut.FindAll(".modal-body input")[1].Change("Example");
        cut.FindAll(".modal-body input")[2].Change(email);
    }

    [Fact]
    public async Task Search_And_RoleFilter_NarrowTheList()
    {
        await CreateUserAsync("Alice");
        await CreateUserAsync("Bob", "Viewer");
        var cut = RenderPage();
        // Two seeded users plus one existing row give three rows; that existing row is the "Super
        // Admin" row used later.
        Assert.Equal(3, cut.FindAll("tbody tr").Count);

        // "alice@" matches only the start of Alice's email, so exactly one row should remain.
        cut.Find("input.search-input").Input("alice@");
        cut.WaitForAssertion(() => Assert.Equal("Alice Tester", Assert.Single(cut.FindAll("tbody tr .user-name")).TextContent));

        // The search is cleared first so the role filter is checked on its own rather than
        // combined with the text search.
        cut.Find("input.search-input").Input("");
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("tbody tr").Count));
        cut.Find("select.role-filter").Change("Viewer");
        cut.WaitForAssertion(() => Assert.Equal("Bob Tester", Assert.Single(cut.FindAll("tbody tr .user-name")).TextContent));
    }

    [Fact]
    public async Task Create_InternalUser_RefusesWeakPassword_ThenCreates()
    {
        await SignInAsync();
        var cut = RenderPage();
        cut.Find(".page-header button").Click();
        cut.WaitForElement(".modal-body");
        FillModal(cut, "Carol", "carol@example.com");
        cut.Find("input[type=password]").Change("weakpass");
        cut.Find(".modal-footer .btn-primary").Click();
        cut.WaitForAssertion(() => Assert.Contains("at least 8 characters", cut.Find(".toast-error").TextContent));
        // The refused attempt must leave nothing in the store, not just show a toast.
        Assert.DoesNotContain(Store.Users, u => u.Email == "carol@example.com");

        cut.Find("input[type=password]").Change("Str0ng#Pass");
        cut.Find(".modal-footer .btn-primary").Click();
        cut.WaitForAssertion(() => Assert.Equal("Internal", Row(cut, "Carol Example").QuerySelector(".badge-info")!.TextContent));

        // Signing in with the new password proves the user was stored with that password, not just
        // listed.
        var result = await Service<AuthApiService>().LoginAsync(new() { Email = "carol@example.com", Password = "Str0ng#Pass" });
        Assert.True(result.Success);
    }

    [Fact]
    public async Task Create_ExternalUser_SendsInvite_AndResendWorks()
    {
        await SignInAsync();
        var cut = RenderPage();
        cut.Find(".page-header button").Click();
        cut.WaitForElement(".modal-body");
        FillModal(cut, "Dan", "dan@client.com");
        // These type and role choices should bring up the invite notice and, once saved, the
        // External badge instead of a password-based user.
        cut.FindAll(".modal-body select")[0].Change("2");
        cut.FindAll(".modal-body select")[1].Change("ExternalUser");
        Assert.Contains("invite email", cut.Find(".modal-body .alert-info").TextContent);
        cut.Find(".modal-footer .btn-primary").Click();
        cut.WaitForAssertion(() => Assert.Equal("External", Row(cut, "Dan Example").QuerySelector(".badge-secondary")!.TextContent));

        Row(cut, "Dan Example").QuerySelector("button[title='Resend Invite']")!.Click();
        cut.WaitForAssertion(() => Assert.Equal("Invite sent!", cut.Find(".toast-success").TextContent));
    }

    [Fact]
    public async Task Create_DuplicateEmail_IsRefused()
    {
        await CreateUserAsync("Erin");
        // The email differs from the existing one only by case, so the duplicate check must ignore
        // case.
        var result = await Service<UserApiService>().CreateUserAsync(new()
        {
            FirstName = "Erin", Email = "ERIN@example.com", UserType = 1, Role = "InternalUser", Password = UserPassword
        });
        Assert.False(result.Success);
        Assert.Equal("A user with this email already exists.", result.Message);
    }

    [Fact]
    public async Task Edit_ChangesTheUser()
    {
        await CreateUserAsync("Fay");
        var cut = RenderPage();
        Row(cut, "Fay Tester").QuerySelector("button[title=Edit]")!.Click();
        Assert.True(cut.WaitForElement("input[type=email]").HasAttribute("disabled"));
        cut.FindAll(".modal-body input")[0].Change("Faye");
        cut.Find(".modal-footer .btn-primary").Click();
        cut.WaitForAssertion(() => Assert.Equal("fay@example.com", Row(cut, "Faye Tester").QuerySelector(".user-email")!.TextContent));
        Assert.Equal("User updated successfully.", cut.Find(".toast-success").TextContent);
    }

    [Fact]
    public async Task DeactivateThenActivate_BySuperAdmin_BlocksThenRestoresSignIn()
    {
        await CreateUserAsync("Gil");
        var cut = RenderPage();
        // The Super Admin row must offer no Deactivate button.
        Assert.Empty(Row(cut, "Super Admin").QuerySelectorAll("button[title=Deactivate]"));
        Row(cut, "Gil Tester").QuerySelector("button[title=Deactivate]")!.Click();
        cut.WaitForAssertion(() => Assert.Equal("Inactive", Row(cut, "Gil Tester").QuerySelector(".badge-danger")!.TextContent));

        var result = await Service<AuthApiService>().LoginAsync(new() { Email = "gil@example.com", Password = UserPassword });
        Assert.False(result.Success);
        Assert.Equal("This account has been deactivated.", result.Message);

        Row(cut, "Gil Tester").QuerySelector("button[title=Activate]")!.Click();
        cut.WaitForAssertion(() => Assert.Equal("Active", Row(cut, "Gil Tester").QuerySelector(".badge-success")!.TextContent));
        Assert.Equal("User activated.", cut.Find(".toast-success").TextContent);
        Assert.True((await Service<AuthApiService>().LoginAsync(new() { Email = "gil@example.com", Password = UserPassword })).Success);
    }

    [Fact]
    public async Task ManagingUsers_NeedsAnAdmin_AndAssignRoleChangesTheRole()
    {
        var hal = await CreateUserAsync("Hal");
        var users = Service<UserApiService>();
        // This call runs before any sign-in as Hal, under the context's default identity, and it
        // succeeds.
        Assert.True((await users.AssignRoleAsync(hal.Id, "Viewer")).Success);
        Assert.Equal(["Viewer"], (await users.GetUserAsync(hal.Id)).Data!.Roles);

        // After signing in as Hal, now only a Viewer, the same service refuses both role changes
        // and deactivation.
        await SignInAsync("hal@example.com", UserPassword);
        var refused = await users.AssignRoleAsync(hal.Id, "Admin");
        Assert.False(refused.Success);
        Assert.Equal("You do not have permission to do this.", refused.Message);
        Assert.False((await users.DeactivateUserAsync(hal.Id)).Success);
    }

    [Fact]
    public async Task AdminUsersRoute_KeepsOutNonAdmins()
    {
        await CreateUserAsync("Ivy");
        // Navigation is set before App renders, so the router starts on the admin users route.
        Service<NavigationManager>().NavigateTo("/admin/users");
        var cut = Render<App>();
        // Under the starting identity the page title shows; after Ivy signs in, the same render
        // must switch to the authorization message.
        cut.WaitForAssertion(() => Assert.Contains("User Management", cut.Markup));

        await SignInAsync("ivy@example.com", UserPassword);
        cut.WaitForAssertion(() => Assert.Contains("You are not authorized to view this page.", cut.Markup));
        Assert.DoesNotContain("User Management", cut.Markup);
    }
}
