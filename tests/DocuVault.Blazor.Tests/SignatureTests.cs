/*
 * Tests signature requests end to end: the request modal on the document page, the multi-step
 * wizard on the Signatures page, cancelling, and the signing page reached by a token. RequestAsync
 * creates a request as the admin on a fresh PDF and returns the Store's own object. The tests read
 * that object under Store.Sync to see status changes made by the API. RenderSignPage navigates to
 * /sign with the token before rendering and waits until loading finishes, and ClickAsync finds
 * click targets by their visible text.
 */
extern alias api;
using System.Text.Json;
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Pages;
using DocuVault.Blazor.Services;
using DocuVault.Blazor.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Stub = api::DocuVault.Api;

namespace DocuVault.Blazor.Tests;

public class SignatureTests : AppTestContext
{
    /// <summary>
    /// Every WaitFor call in this class allows five seconds.
    /// </summary>
    public SignatureTests() => DefaultWaitTimeout = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task DocumentPage_RequestModal_ChecksTitleAndSigners_ThenSendsAndListsIt()
    {
        await CreateUserAsync("Sam");
        var doc = AddDocument("contract.pdf");
        var cut = Render<DocumentViewer>(p => p.Add(x => x.DocumentId, doc.Id));
        // The primary button appearing shows the viewer has loaded.
        cut.WaitForElement("button.btn-primary");
        await ClickAsync(cut, "Request Signature");

        await ClickAsync(cut, "Send Signature Request");
        // Errors are reported in a toast, and the title is checked before the signers.
        Assert.Contains("Title is required.", cut.Find(".toast-error").TextContent);
        await cut.Find("input[placeholder='e.g. Q4 Contract Approval']").ChangeAsync(new ChangeEventArgs { Value = "NDA" });
        await ClickAsync(cut, "Send Signature Request");
        Assert.Contains("Add at least one signer.", cut.Find(".toast-error").TextContent);

        await cut.Find("input[placeholder='Search by name or email...']").InputAsync(new ChangeEventArgs { Value = "Sam" });
        await ClickAsync(cut, "Sam Tester");
        await ClickAsync(cut, "Send Signature Request");

        // The request list shows each signer with a status, as in "Sam Tester — Pending".
        cut.WaitForAssertion(() => Assert.Contains("Sam Tester — Pending", cut.Find(".sig-request-item").TextContent));
        Assert.Contains("NDA", cut.Find(".sig-request-item").TextContent);
        // Sending a request also sets the document's status to PendingSignature.
        lock (Store.Sync) Assert.Equal("PendingSignature", doc.Status);
    }

    [Fact]
    public async Task Wizard_GuardsEachStep_ThenCreatesRequestWithInternalAndExternalSignerAndFields()
    {
        var sam = await CreateUserAsync("Sam");
        AddDocument("notes.txt");
        var doc = AddDocument("contract.pdf");
        var cut = Render<Signatures>();
        await cut.Find(".page-header .btn-primary").ClickAsync(new MouseEventArgs());
        // Waiting for an element with onmouseover makes sure the first step has rendered before
        // folders are clicked.
        cut.WaitForElement("div[onmouseover]");
        await ClickAsync(cut, "Contracts");
        cut.WaitForAssertion(() => Assert.Contains("contract.pdf", cut.Markup));
        // File rows show the version between bullets, as "• v1 •".
        Assert.Contains("• v1 •", cut.Markup);

        // Step 1 refuses a file that is not a PDF; step 2 a blank title; step 3 no signer.
        await ClickAsync(cut, "notes.txt");
        await ClickAsync(cut, "Next");
        Assert.Contains("Signature requests currently require a PDF document", cut.Markup);
        await ClickAsync(cut, "contract.pdf");
        await ClickAsync(cut, "Next");
        var title = cut.Find("input[placeholder='e.g. Q4 Contract Approval']");
        await title.ChangeAsync(new ChangeEventArgs { Value = " " });
        await ClickAsync(cut, "Next");
        Assert.Contains("Please enter a title for this request.", cut.Markup);
        await cut.Find("input[placeholder='e.g. Q4 Contract Approval']").ChangeAsync(new ChangeEventArgs { Value = "NDA" });
        // This Next reaches the signer step; the Next after it is refused because no signer has
        // been added.
        await ClickAsync(cut, "Next");
        await ClickAsync(cut, "Next");
        Assert.Contains("Please add at least one signer before placing fields.", cut.Markup);

        // An external signer needs a valid email.
        await ClickAsync(cut, "External Person");
        await cut.Find("input[placeholder='e.g. John Smith']").ChangeAsync(new ChangeEventArgs { Value = "Eve Outside" });
        // An address without @ fails the email check.
        await cut.Find("input[type=email]").ChangeAsync(new ChangeEventArgs { Value = "eve.example.com" });
        await ClickAsync(cut, "Add External Signer");
        Assert.Contains("Valid email is required.", cut.Markup);
        await cut.Find("input[type=email]").ChangeAsync(new ChangeEventArgs { Value = "eve@example.com" });
        await ClickAsync(cut, "Add External Signer");
        await ClickAsync(cut, "Internal User");
        await cut.Find("input[placeholder='Type name or email...']").InputAsync(new ChangeEventArgs { Value = "Sam" });
        await ClickAsync(cut, "sam@example.com");
        Assert.Contains("Signers (2)", cut.Markup);
        await ClickAsync(cut, "Next");
        // The field assignment drop-down lists the external signer by email, since an external
        // signer has no user id.
        Assert.Contains(cut.FindAll("option"), o => o.GetAttribute("value") == "eve@example.com");

        // Step 4: the annotator reports two placed fields, as the browser script does.
        var fields = JsonSerializer.Serialize(new[]
        {
            new AnnotationDto { FieldType = "Signature", PageNumber = 1, X = 10, Y = 20, Width = 150, Height = 50, AssignedToUserId = sam.Id, AssignedToName = "Sam Tester", IsRequired = true, TempId = 1 },
            new AnnotationDto { FieldType = "TextField", PageNumber = 2, X = 30, Y = 40, Width = 120, Height = 30, Label = "Company", TempId = 2 }
        });
        var annotator = cut.FindComponent<PdfAnnotator>();
        // OnAnnotationsChanged is what the browser script calls with the canvas's JSON; calling it
        // directly stages the two fields.
        await cut.InvokeAsync(() => annotator.Instance.OnAnnotationsChanged(fields));
        cut.WaitForAssertion(() => Assert.Contains("2 field(s) staged", cut.Markup));
        await ClickAsync(cut, "Send Request");

        cut.WaitForAssertion(() => Assert.Contains("Signature request sent to 2 signer(s)!", cut.Markup));
        // The sheet row names the first signer and counts the rest.
        Assert.Contains("Eve Outside <eve@example.com> and 1 more", cut.Find(".signature-sheet-row").TextContent);
        lock (Store.Sync)
        {
            var request = Assert.Single(Store.SignatureRequests);
            Assert.Equal(("NDA", doc.Id), (request.Title, request.DocumentId));
            // Eve is external, so she has no UserId, and she comes first because she was added
            // first.
            Assert.Equal(new[] { null, sam.Id }, request.Signers.Select(s => s.UserId));
            var saved = Store.Annotations.Where(a => a.SignatureRequestId == request.Id).OrderBy(a => a.Order).ToList();
            // Signature is stored as type 1 and TextField as type 4, and the text field is
            // assigned to nobody.
            Assert.Equal(new (int, string?)[] { (1, sam.Id), (4, null) }, saved.Select(a => (a.FieldType, a.AssignedToUserId)));
            Assert.Equal("Company", saved[1].Label);
        }
        // GetMyRequestsAsync is reached through the ApiService base type by casting the document
        // service.
        var mine = await ((ApiService)Service<DocumentApiService>()).GetMyRequestsAsync();
        Assert.Equal("NDA", Assert.Single(mine.Data!).Title);
    }

    [Fact]
    public async Task Cancel_OnSignaturesPage_ByCreator_AndRefusedToAnotherUser()
    {
        await CreateUserAsync("Bob");
        var first = await RequestAsync(1, External("eve"));
        var cut = Render<Signatures>();
        cut.WaitForElement(".signature-sheet-row .btn-danger");
        // The admin, left signed in by RequestAsync, created the request and so sees the cancel
        // button.
        await cut.Find(".signature-sheet-row .btn-danger").ClickAsync(new MouseEventArgs());

        cut.WaitForAssertion(() => Assert.Equal("Cancelled", cut.Find(".signature-sheet-status").TextContent));
        Assert.Empty(cut.FindAll(".signature-sheet-row .btn-danger"));
        lock (Store.Sync) Assert.Equal("Cancelled", first.Status);
        var second = await RequestAsync(1, External("eve"));
        await SignInAsync("bob@example.com", UserPassword);
        // Bob did not create the request, so cancelling is refused and its status stays Pending.
        var refused = await Service<SignatureApiService>().CancelAsync(second.Id);
        Assert.False(refused.Success);
        lock (Store.Sync) Assert.Equal("Pending", second.Status);
    }

    [Fact]
    public void SignPage_UnknownToken_ShowsInvalidLink()
    {
        var cut = RenderSignPage("no-such-token");
        Assert.Contains("Invalid Signing Link", cut.Markup);
    }

    [Fact]
    public async Task SignPage_SignerFillsTextFieldAndSigns_RequestCompletesOnceAllHaveSigned()
    {
        var sam = await CreateUserAsync("Sam");
        var request = await RequestAsync(1, External("eve"), new SignerRequest { UserId = sam.Id });
        var saved = await Service<AnnotationApiService>().SaveAnnotationsAsync(new SaveAnnotationsRequest
        {
            DocumentId = request.DocumentId,
            SignatureRequestId = request.Id,
            Annotations =
            [
                new() { FieldType = 4, PageNumber = 1, Label = "Company", IsRequired = true, Order = 3 },
                new() { FieldType = 1, PageNumber = 1, AssignedToUserId = sam.Id, IsRequired = true, Order = 2 },
                new() { FieldType = 3, PageNumber = 1, AssignedToUserId = "eve@example.com", Label = "Initials", Order = 1 }
            ]
        });
        Assert.True(saved.Success, saved.Message);
        var (eve, samSigner) = (request.Signers[0], request.Signers[1]);
        // Reading the pad with id main-sig-pad returns a fixed data URL.
        JSInterop.Setup<string>("docuVaultPdf.getSignatureData", "main-sig-pad").SetResult("data:image/png;base64,AAAA");

        // Eve sees the document and the fields that are not Sam's, and her pad is started.
        var cut = RenderSignPage(eve.Token);
        var viewer = cut.FindComponent<PdfAnnotator>().Instance;
        // The file URL is built from the signer's token, so an external signer fetches the PDF
        // without signing in.
        Assert.Equal($"http://localhost/api/signaturerequests/session/{eve.Token}/file", viewer.PdfUrl);
        Assert.Equal(Pdf, await Api.CreateClient().GetByteArrayAsync(viewer.PdfUrl));
        // Sam's signature field is hidden from Eve, and the rest are listed by Order: Initials (1)
        // before Company (3).
        Assert.Equal(["Initials", "Company"], viewer.InitialAnnotations!.Select(a => a.Label));
        Assert.Equal("main-sig-pad", JSInterop.VerifyInvoke("docuVaultPdf.initSignaturePad").Arguments.Single());

        await ClickAsync(cut, "Sign Document");
        // The unassigned required Company field has no value yet, so signing is blocked with a
        // count of what remains.
        Assert.Contains("Please fill all required fields first. (1 remaining)", cut.Markup);
        await ClickAsync(cut, "Fill");
        await cut.Find("input[placeholder='Type here...']").ChangeAsync(new ChangeEventArgs { Value = "ACME" });
        await ClickAsync(cut, "Save Field");
        await ClickAsync(cut, "Sign Document");

        Assert.Contains("Document Signed!", cut.Markup);
        lock (Store.Sync)
        {
            Assert.Equal(("ACME", true), Store.Annotations.Where(a => a.Label == "Company").Select(a => (a.FilledValue, a.IsFilled)).Single());
            // Eve's signature is stored, but the request stays Pending until Sam signs.
            Assert.Equal(("Signed", "data:image/png;base64,AAAA", "Pending"), (eve.Status, eve.SignatureImage, request.Status));
        }
        // The second signature completes the request, marks the document Signed and writes a
        // Signed audit entry.
        Assert.True((await Service<SignatureApiService>().SignAsync(samSigner.Token, "data:image/png;base64,BBBB")).Success);
        lock (Store.Sync)
        {
            Assert.Equal(("Completed", "Signed"), (request.Status, Store.Documents.Single().Status));
            Assert.Contains(Store.Audit, a => a.DocumentId == request.DocumentId && a.Action == "Signed");
        }
    }

    [Fact]
    public async Task Sequential_SecondSignerWaitsUntilFirstHasSigned()
    {
        var ann = await CreateUserAsync("Ann");
        var bob = await CreateUserAsync("Bob");
        // With workflow 2 the signers are stored by SigningOrder, so Ann comes first although she
        // is given second.
        var request = await RequestAsync(2, new SignerRequest { UserId = bob.Id, SigningOrder = 2 }, new SignerRequest { UserId = ann.Id, SigningOrder = 1 });
        var (first, second) = (request.Signers[0], request.Signers[1]);
        Assert.Equal(ann.Id, first.UserId);
        await SignInAsync("bob@example.com", UserPassword);
        // Bob's pending list stays empty while Ann has not signed.
        Assert.Empty((await Service<SignatureApiService>().GetMyPendingAsync()).Data!);

        var waiting = RenderSignPage(second.Token);
        Assert.Contains("waiting for Ann Tester", waiting.Markup);
        Assert.DoesNotContain("Sign Document", waiting.Markup);
        // Signing out of turn also fails at the API, not only on the page.
        Assert.False((await Service<SignatureApiService>().SignAsync(second.Token, "img")).Success);

        Assert.True((await Service<SignatureApiService>().SignAsync(first.Token, "img")).Success);
        Assert.Single((await Service<SignatureApiService>().GetMyPendingAsync()).Data!);
        // Once Ann has signed, Bob's pending list and his page both offer signing.
        Assert.Contains("Sign Document", RenderSignPage(second.Token).Markup);
    }

    [Fact]
    public async Task SignPage_DeclineWithReason_DeclinesRequest()
    {
        await SignInAsync();
        var request = await RequestAsync(1, External("eve"), External("zed"));
        // Eve declines through her token without anyone signing in as her.
        var cut = RenderSignPage(request.Signers[0].Token);
        await ClickAsync(cut, "Decline to Sign");
        await cut.Find("textarea").ChangeAsync(new ChangeEventArgs { Value = "Wrong terms" });
        await ClickAsync(cut, "Confirm Decline");

        Assert.Contains("Signature Declined", cut.Markup);
        lock (Store.Sync)
            Assert.Equal(("Declined", "Wrong terms", "Declined"), (request.Signers[0].Status, request.Signers[0].DeclineReason, request.Status));
        // One decline declines the whole request, so the second signer's link reports it as
        // declined.
        Assert.Contains("This signature request is declined.", RenderSignPage(request.Signers[1].Token).Markup);
    }


    /// <summary>Sends a request on a new PDF as the admin, who stays signed in.</summary>
    private async Task<Stub.SignatureRequest> RequestAsync(int workflow, params SignerRequest[] signers)
    {
        await SignInAsync();
        var result = await Service<SignatureApiService>().CreateRequestAsync(new CreateSignatureRequestDto
        {
            DocumentId = AddDocument("contract.pdf").Id, Title = "NDA", Workflow = workflow, Signers = signers.ToList()
        });
        Assert.True(result.Success, result.Message);
        // The Store's object is returned rather than the DTO, so later checks see the API's
        // changes to it; reads are made under Store.Sync.
        lock (Store.Sync) return Store.SignatureRequests.Single(r => r.Id == result.Data!.Id);
    }

    private static SignerRequest External(string name) =>
        new() { ExternalName = name, ExternalEmail = $"{name}@example.com" };

    private IRenderedComponent<SignaturePage> RenderSignPage(string token)
    {
        // The page reads the token from the current URL, so navigation must come before Render.
        Service<NavigationManager>().NavigateTo($"/sign?token={token}");
        var cut = Render<SignaturePage>();
        // The loading text disappearing means the session lookup has finished.
        cut.WaitForAssertion(() => Assert.DoesNotContain("Loading signing session", cut.Markup));
        return cut;
    }

    /// <summary>Clicks the innermost element with a click handler whose text contains the given text.</summary>
    private static Task ClickAsync<T>(IRenderedComponent<T> cut, string text) where T : IComponent =>
        cut.FindAll("*").Last(e => e.HasAttribute("blazor:onclick") && e.TextContent.Contains(text))
            .ClickAsync(new MouseEventArgs());
}
