/*
 * Covers folders and documents: the dashboard counts and folder cards, creating folders at the
 * root and inside another folder from the file browser, and uploading, versioning, restoring,
 * downloading, moving and deleting. TextFile feeds text to the service upload calls as an
 * IBrowserFile, while the page tests upload through the InputFile component. Each test signs in
 * first, builds folders through FolderApiService, then reads the shared Store to confirm what the
 * API kept.
 */
extern alias api;
using System.Text;
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Pages;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components.Forms;
using ApiSignatureRequest = api::DocuVault.Api.SignatureRequest;

namespace DocuVault.Blazor.Tests;

/// <summary>A text file for the services' upload calls.</summary>
public sealed class TextFile(string name, string text) : IBrowserFile
{
    public string Name => name;
    public DateTimeOffset LastModified => DateTimeOffset.UtcNow;
    /// <summary>
    /// Counts UTF-8 bytes so the size matches the stream below; for "hello" that is 5.
    /// </summary>
    public long Size => Encoding.UTF8.GetByteCount(text);
    public string ContentType => "text/plain";
    /// <summary>
    /// Each call builds a new stream over the text's UTF-8 bytes, so the content can be read more
    /// than once.
    /// </summary>
    public Stream OpenReadStream(long maxAllowedSize = 512000, CancellationToken cancellationToken = default) =>
        new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Uploads with no comment and fails the test with the service's message if the upload is
    /// refused, so callers get a DocumentDto they can use directly.
    /// </summary>
    public static async Task<DocumentDto> UploadAsync(DocumentApiService service, int folderId, string name, string text)
    {
        var result = await service.UploadDocumentAsync(new TextFile(name, text), folderId, null);
        Assert.True(result.Success, result.Message);
        return result.Data!;
    }
}

public class FolderDocumentTests : AppTestContext
{
    /// <summary>
    /// A refused create stops the test with the API's message instead of a later null reference.
    /// </summary>
    private async Task<FolderDto> CreateFolderAsync(string name, int? parentId = null)
    {
        var result = await Service<FolderApiService>().CreateFolderAsync(new CreateFolderRequest { Name = name, ParentFolderId = parentId });
        Assert.True(result.Success, result.Message);
        return result.Data!;
    }

    [Fact]
    public async Task Dashboard_CountsFoldersAndCompletedRequests_AndShowsFolderCards()
    {
        await SignInAsync();
        var hr = await CreateFolderAsync("HR");
        await CreateFolderAsync("Contracts", hr.Id);
        await CreateFolderAsync("Finance");
        await TextFile.UploadAsync(Service<DocumentApiService>(), hr.Id, "a.txt", "a");
        var adminId = Service<AppAuthStateProvider>().CurrentUser!.Id;
        // Requests go straight into the Store; only the one with Status Completed should count on
        // the dashboard.
        Store.SignatureRequests.Add(new ApiSignatureRequest { Id = 90, Title = "Done", Status = "Completed", CreatedById = adminId });
        Store.SignatureRequests.Add(new ApiSignatureRequest { Id = 91, Title = "Open", CreatedById = adminId });

        var cut = Render<Dashboard>();

        // The first value, 2, matches the two root folders rather than all three, since Contracts
        // sits inside HR; the third, 1, matches the one Completed request of the two added.
        cut.WaitForAssertion(() => Assert.Equal(["2", "0", "1"], cut.FindAll(".stat-value").Select(e => e.TextContent)));
        // Cards come out sorted by name, so Finance is listed before HR although it was created
        // later.
        Assert.Equal(["Finance", "HR"], cut.FindAll(".folder-name").Select(e => e.TextContent));
        // Index 1 is HR's card: one uploaded file and the Contracts subfolder.
        Assert.Equal("1 files • 1 folders", cut.FindAll(".folder-meta")[1].TextContent.Trim());
    }

    [Fact]
    public async Task FileBrowser_CreatesFolderAtRootAndInside_IgnoringBlankName()
    {
        await SignInAsync();
        var cut = Render<FileBrowser>();
        // Waiting for the zero count makes sure the page has finished loading before the dialog is
        // opened.
        cut.WaitForAssertion(() => Assert.Contains("All Folders (0)", cut.Markup));

        cut.FindAll("button").First(b => b.TextContent.Contains("New Folder")).Click();
        // A name of only spaces must create nothing and leave the dialog open.
        cut.Find("input[placeholder='e.g. HR Documents']").Change("   ");
        cut.FindAll("button").First(b => b.TextContent == "Create Folder").Click();
        Assert.Empty(Store.Folders);
        Assert.Contains("Create New Folder", cut.Markup);

        cut.Find("input[placeholder='e.g. HR Documents']").Change("HR");
        cut.FindAll("button").First(b => b.TextContent == "Create Folder").Click();
        cut.WaitForAssertion(() => Assert.Equal("HR", cut.Find(".folder-card-name").TextContent));

        var hr = Store.Folders.Single();
        // A second render with FolderId set shows the page inside HR, where New Folder should
        // create a child of HR.
        var inside = Render<FileBrowser>(p => p.Add(c => c.FolderId, hr.Id));
        inside.WaitForAssertion(() => Assert.Contains("Documents (0)", inside.Markup));
        inside.FindAll("button").First(b => b.TextContent.Contains("New Folder")).Click();
        inside.Find("input[placeholder='e.g. HR Documents']").Change("Contracts");
        inside.FindAll("button").First(b => b.TextContent == "Create Folder").Click();
        inside.WaitForAssertion(() => Assert.Equal("Contracts", inside.Find(".folder-card-name").TextContent));
        Assert.Equal(hr.Id, Store.Folders.Single(f => f.Name == "Contracts").ParentFolderId);
    }

    [Fact]
    public async Task FileBrowser_UploadsIntoFolder_ShowsVersion_AndAdminDeletes()
    {
        await SignInAsync();
        var folder = await CreateFolderAsync("HR");
        var cut = Render<FileBrowser>(p => p.Add(c => c.FolderId, folder.Id));
        cut.WaitForAssertion(() => Assert.Contains("No documents yet", cut.Markup));

        // UploadFiles drives the InputFile component the way the browser does, so this goes
        // through the page's own upload handler.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("hello", "notes.txt"));

        cut.WaitForAssertion(() => Assert.Equal("notes.txt", cut.Find(".doc-name").TextContent));
        // The third column of the document table holds the version label.
        Assert.Equal("v1", cut.Find(".doc-table tbody td:nth-child(3)").TextContent);
        Assert.Equal("hello", Encoding.UTF8.GetString(Store.Documents.Single().Current.Content));

        cut.Find("button[title=Delete]").Click();
        cut.WaitForAssertion(() => Assert.Contains("No documents yet", cut.Markup));
        Assert.Empty(Store.Documents);
    }

    [Fact]
    public async Task DocumentPage_UploadsNewVersion_RestoresOld_AndLogsActivity()
    {
        await SignInAsync();
        var folder = await CreateFolderAsync("HR");
        var doc = await TextFile.UploadAsync(Service<DocumentApiService>(), folder.Id, "a.txt", "one");
        var cut = Render<DocumentViewer>(p => p.Add(c => c.DocumentId, doc.Id));
        // A fresh upload has one version; waiting for it ensures the viewer has loaded before the
        // next upload.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".version-item")));

        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("two", "a.txt"));
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".version-item").Count));
        // With two versions there is exactly one Restore button, and the note checked below shows
        // it restores v1.
        cut.FindAll(".version-item button").Single(b => b.TextContent.Contains("Restore")).Click();

        // Restore adds a version rather than rewinding: v1's content becomes v3, and versions are
        // listed newest first.
        cut.WaitForAssertion(() => Assert.Equal(["v3", "v2", "v1"], cut.FindAll(".version-number").Select(e => e.TextContent)));
        Assert.Contains("Current", cut.Find(".version-item.current").TextContent);
        Assert.Contains("Restored from v1", cut.Find(".version-note").TextContent);
        Assert.Equal("one", Encoding.UTF8.GetString(Store.Documents.Single().Current.Content));
        var actions = cut.FindAll(".audit-action").Select(e => e.TextContent).ToList();
        Assert.Contains(actions, a => a.Contains("Viewed"));
        // Both the v2 upload and the restore are logged as NewVersion; the oldest entry, listed
        // last, is the first upload.
        Assert.Equal(2, actions.Count(a => a.Contains("NewVersion")));
        Assert.Contains("Uploaded", actions.Last());
    }

    [Fact]
    public async Task NonAdmin_AddsVersionsInOwnFolder_ButCannotRestore()
    {
        // Bob is created without admin rights, so this checks what a folder's owner may do apart
        // from the admin role.
        var bob = await CreateUserAsync("Bob");
        await SignInAsync(bob.Email, UserPassword);
        var documents = Service<DocumentApiService>();
        var doc = await TextFile.UploadAsync(documents, (await CreateFolderAsync("Mine")).Id, "a.txt", "one");
        Assert.True((await documents.UploadNewVersionAsync(doc.Id, new TextFile("a.txt", "two"), null)).Success);

        // Version 1 exists, so the refusal can only come from Bob's rights.
        var restore = await documents.RestoreVersionAsync(doc.Id, 1, null);

        Assert.False(restore.Success);
        Assert.Equal("You do not have permission to do this.", restore.Message);
    }

    [Fact]
    public async Task DownloadUrl_ReturnsTheFileOfTheAskedVersion()
    {
        await SignInAsync();
        var folder = await CreateFolderAsync("HR");
        var documents = Service<DocumentApiService>();
        var doc = await TextFile.UploadAsync(documents, folder.Id, "a.txt", "one");
        await documents.UploadNewVersionAsync(doc.Id, new TextFile("a.txt", "two"), "second");
        // Downloads go through a plain HTTP client from Api, checking the URL the service builds
        // rather than a service call.
        var http = Api.CreateClient();

        // Passing a version number fetches that version; without it the current one, here v2 with
        // "two".
        Assert.Equal("one", await http.GetStringAsync(documents.GetDownloadUrl(doc.Id, 1)));
        var current = await http.GetAsync(documents.GetDownloadUrl(doc.Id));
        Assert.Equal("two", await current.Content.ReadAsStringAsync());
        Assert.Equal("text/plain", current.Content.Headers.ContentType!.MediaType);
        // An inline disposition lets the browser show the file rather than save it.
        Assert.Equal("inline", current.Content.Headers.ContentDisposition!.DispositionType);
    }

    [Fact]
    public async Task Services_UpdateFolder_MoveDocument_DeleteFolder()
    {
        await SignInAsync();
        var folders = Service<FolderApiService>();
        var from = await CreateFolderAsync("Old");
        var to = await CreateFolderAsync("Target");
        var doc = await TextFile.UploadAsync(Service<DocumentApiService>(), from.Id, "a.txt", "a");

        var renamed = await folders.UpdateFolderAsync(from.Id, "Renamed", "desc");
        // Renaming rewrites the folder's path as well as its name.
        Assert.Equal("/Renamed", renamed.Data!.Path);

        Assert.True((await Service<DocumentApiService>().MoveDocumentAsync(doc.Id, to.Id)).Success);
        Assert.Equal("Target", (await Service<DocumentApiService>().GetDocumentAsync(doc.Id)).Data!.FolderName);

        // Target now holds the moved document, so it cannot be deleted, while Old, emptied by the
        // move, can.
        var notEmpty = await folders.DeleteFolderAsync(to.Id);
        Assert.False(notEmpty.Success);
        Assert.Equal("Only an empty folder can be deleted.", notEmpty.Message);
        Assert.True((await folders.DeleteFolderAsync(from.Id)).Success);
        Assert.False((await folders.GetFolderAsync(from.Id)).Success);
    }
}
