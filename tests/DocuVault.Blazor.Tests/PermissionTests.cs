/*
 * Tests folder sharing on two levels. On the permission manager page it checks input validation,
 * granting View plus Download, editing the flags and revoking. Through the services it checks that
 * a grant on a folder opens that folder and its subfolders' documents to another user only while
 * unexpired and only for the granted flags. AsBob switches to Bob for one block and then back to
 * the admin, so the admin makes every grant between Bob's checks.
 */
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Pages;
using DocuVault.Blazor.Services;

namespace DocuVault.Blazor.Tests;

public class PermissionTests : AppTestContext
{
    private async Task<FolderDto> CreateFolderAsync(string name, int? parentId = null) =>
        (await Service<FolderApiService>().CreateFolderAsync(new CreateFolderRequest { Name = name, ParentFolderId = parentId })).Data!;

    [Fact]
    public async Task PermissionPage_ChecksInput_GrantsWithPreset_EditsToFlags_Revokes()
    {
        await CreateUserAsync("Bob");
        await CreateFolderAsync("HR");
        var cut = Render<PermissionManager>();
        cut.WaitForAssertion(() => Assert.Contains("Only you have access to this folder", cut.Markup));
        AngleSharp.Dom.IElement Button(string text) => cut.FindAll("button").First(b => b.TextContent.Contains(text));
        // Picker options are divs carrying a Blazor click handler; taking the last match picks an
        // inner div over the outer ones that also contain the text.
        IEnumerable<AngleSharp.Dom.IElement> Clickable() => cut.FindAll("div").Where(d => d.HasAttribute("blazor:onclick"));
        AngleSharp.Dom.IElement Chip(string text) => Clickable().Last(d => d.TextContent.Contains(text));

        Button("Add User").Click();
        Button("Grant Access").Click();
        // Granting with no user chosen is refused before any permission is checked.
        Assert.Contains("Please select a user.", cut.Markup);

        cut.Find("input[placeholder='Type name or email...']").Input("Bob");
        cut.WaitForAssertion(() => Assert.Contains("bob@example.com", cut.Markup));
        Chip("bob@example.com").Click();
        // After these clicks no permission is selected, so the grant is refused.
        Chip("View").Click();
        Button("Grant Access").Click();
        Assert.Contains("Please select at least one permission.", cut.Markup);

        // The Download option is matched by its first child's text; the stored flags after
        // granting hold both View and Download.
        Clickable().Single(d => d.FirstElementChild?.TextContent == "Download").Click();
        Button("Grant Access").Click();
        cut.WaitForAssertion(() => Assert.Contains("Bob Tester", cut.Find("tbody").TextContent));
        Assert.Equal(PermissionFlags.View | PermissionFlags.Download, Store.Grants.Single().Permission);

        // The pencil opens the edit form for Bob's grant, whose chips show ✅ for a set flag and ⬜
        // for an unset one.
        Button("✏️").Click();
        Chip("✅ Download").Click();
        Chip("⬜ Edit").Click();
        Button("Update Permission").Click();
        // Turning Download off and Edit on leaves View | Edit, shown as "View, Edit" in the table.
        cut.WaitForAssertion(() => Assert.Contains("View, Edit", cut.Find("tbody").TextContent));
        Assert.Equal(PermissionFlags.View | PermissionFlags.Edit, Store.Grants.Single().Permission);

        Button("🗑️").Click();
        cut.WaitForAssertion(() => Assert.Contains("Only you have access to this folder", cut.Markup));
        Assert.Empty(Store.Grants);
    }

    [Fact]
    public async Task FolderGrant_GivesOtherUserTheFolderAndItsContents_UntilExpiredOrRevoked()
    {
        var bob = await CreateUserAsync("Bob");
        var folders = Service<FolderApiService>();
        var documents = Service<DocumentApiService>();
        var hr = await CreateFolderAsync("HR");
        var doc = await TextFile.UploadAsync(documents, (await CreateFolderAsync("Contracts", hr.Id)).Id, "a.txt", "a");
        var http = Api.CreateClient();

        async Task AsBob(Func<Task> act) { await SignInAsync(bob.Email, UserPassword); await act(); await SignInAsync(); }
        async Task<List<string>> RootNames() => (await folders.GetRootFoldersAsync()).Data!.Select(f => f.Name).ToList();

        await AsBob(async () => Assert.Empty(await RootNames()));
        // The picker sends a date's midnight: a grant is good through that day, not after it.
        await folders.GrantPermissionAsync(hr.Id, bob.Id, PermissionFlags.View, DateTime.UtcNow.Date.AddDays(-1));
        // A grant ending at yesterday's midnight hides the folder from Bob and is reported as
        // expired.
        await AsBob(async () => Assert.Empty(await RootNames()));
        Assert.True((await folders.GetPermissionsAsync(hr.Id)).Data!.Single().IsExpired);

        // Granting again replaces the grant, since Single still holds, and today's midnight still
        // counts as not expired.
        await folders.GrantPermissionAsync(hr.Id, bob.Id, PermissionFlags.View, DateTime.UtcNow.Date);
        Assert.False((await folders.GetPermissionsAsync(hr.Id)).Data!.Single().IsExpired);
        await AsBob(async () =>
        {
            Assert.Equal(["HR"], await RootNames());
            Assert.True((await documents.GetDocumentAsync(doc.Id)).Success);
            // View alone lets Bob read the document's details, but the download answers 403
            // Forbidden.
            Assert.Equal(403, (int)(await http.GetAsync(documents.GetDownloadUrl(doc.Id))).StatusCode);
            Assert.False((await documents.UploadNewVersionAsync(doc.Id, new TextFile("a.txt", "b"), null)).Success);
            // Bob cannot grant on a folder he only has View on.
            Assert.False((await folders.GrantPermissionAsync(hr.Id, bob.Id, 31)).Success);
        });

        await folders.GrantPermissionAsync(hr.Id, bob.Id, PermissionFlags.View | PermissionFlags.Download);
        // Adding Download makes the same URL return the file's content.
        await AsBob(async () => Assert.Equal("a", await http.GetStringAsync(documents.GetDownloadUrl(doc.Id))));

        Assert.True((await folders.RevokePermissionAsync(hr.Id, bob.Id)).Success);
        await AsBob(async () =>
        {
            Assert.Empty(await RootNames());
            // After revoking, even a direct lookup of the document by id fails.
            Assert.False((await documents.GetDocumentAsync(doc.Id)).Success);
        });
    }
}
