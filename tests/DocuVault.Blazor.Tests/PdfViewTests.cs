/*
 * Tests the PDF view page and the PdfAnnotator it hosts, with the browser script calls answered by
 * bUnit's JSInterop set-ups. docuVaultPdf.initPdfViewer is given a return value, getAnnotations
 * returns the fields the canvas holds, and loadAnnotations records what the component pushes to
 * the canvas. The first test checks that saved fields reach the annotator and that a save goes
 * back to the API. The second checks that a field selected and edited in the side panel stays the
 * item in the list the canvas receives.
 */
extern alias api;
using System.Text.Json;
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Pages;
using DocuVault.Blazor.Services;
using DocuVault.Blazor.Shared;
using Stub = api::DocuVault.Api;

namespace DocuVault.Blazor.Tests;

public class PdfViewTests : AppTestContext
{
    [Fact]
    public async Task ViewPage_HandsSavedFieldsToAnnotator_AndSaveReachesTheStandIn()
    {
        await SignInAsync();
        var doc = AddDocument("form.pdf");
        var saved = await Service<AnnotationApiService>().SaveAnnotationsAsync(new SaveAnnotationsRequest
        {
            DocumentId = doc.Id,
            Annotations = [new() { DocumentId = doc.Id, FieldType = 2, PageNumber = 1, X = 5, Y = 5, Width = 80, Height = 20, Label = "Date" }]
        });
        Assert.True(saved.Success, saved.Message);
        // This field belongs to signature request 99 and is added under the Store lock; it must
        // not appear among the document's own fields handed to the annotator.
        lock (Store.Sync) Store.Annotations.Add(new Stub.Annotation { Id = Store.NextId(), DocumentId = doc.Id, SignatureRequestId = 99, FieldType = 1 });

        // The viewer set-up call is answered with 3 whatever its arguments.
        JSInterop.Setup<int>("docuVaultPdf.initPdfViewer", _ => true).SetResult(3);
        var cut = Render<PdfView>(p => p.Add(x => x.DocumentId, doc.Id));
        var annotator = cut.WaitForComponent<PdfAnnotator>();
        var initial = Assert.Single(annotator.Instance.InitialAnnotations!);
        // The saved FieldType 2 reaches the annotator as "Date", with its label carried over.
        Assert.Equal(("Date", "Date"), (initial.FieldType, initial.Label));
        Assert.Equal(Service<DocumentApiService>().GetDownloadUrl(doc.Id), annotator.Instance.PdfUrl);

        // The canvas is made to report the saved field plus a new Signature with TempId 7, so the
        // save sends two fields.
        var placed = JsonSerializer.Serialize(new[]
        {
            initial,
            new AnnotationDto { FieldType = "Signature", PageNumber = 2, X = 40, Y = 60, Width = 150, Height = 50, Label = "Sign here", IsRequired = true, TempId = 7 }
        });
        JSInterop.Setup<string>("docuVaultPdf.getAnnotations").SetResult(placed);
        cut.FindAll("button").Single(b => b.TextContent.Contains("Save Fields")).Click();

        cut.WaitForAssertion(() => Assert.Contains("2 field(s) saved successfully.", cut.Markup));
        var fields = (await Service<AnnotationApiService>().GetDocumentAnnotationsAsync(doc.Id)).Data!;
        // The reloaded fields keep the canvas's order, and the new field's type comes back as
        // "Signature".
        Assert.Equal(["Date", "Sign here"], fields.Select(f => f.Label));
        Assert.Equal("Signature", fields[1].FieldType);
    }

    [Fact]
    public async Task FieldPickedOnCanvas_StaysTheListsOwnItem_WhenTheCanvasOrASaveReplacesTheList()
    {
        await SignInAsync();
        var doc = AddDocument("form.pdf");
        await Service<AnnotationApiService>().SaveAnnotationsAsync(new SaveAnnotationsRequest
        {
            DocumentId = doc.Id,
            Annotations = [new() { DocumentId = doc.Id, FieldType = 1, PageNumber = 1, Width = 150, Height = 50, Label = "Signature", IsRequired = true }]
        });
        JSInterop.Setup<int>("docuVaultPdf.initPdfViewer", _ => true).SetResult(1);
        var cut = Render<PdfView>(p => p.Add(x => x.DocumentId, doc.Id));
        var annotator = cut.WaitForComponent<PdfAnnotator>();
        // Reads the JSON from the last loadAnnotations call, which is the list the component most
        // recently pushed to the canvas.
        List<AnnotationDto> Sent() => JsonSerializer.Deserialize<List<AnnotationDto>>(
            (string)JSInterop.Invocations["docuVaultPdf.loadAnnotations"].Last().Arguments[0]!)!;
        AngleSharp.Dom.IElement Button(string text) => cut.FindAll("button").Single(b => b.TextContent.Contains(text));

        var signature = annotator.Instance.InitialAnnotations![0];
        // Selecting the signature opens the side panel with its required checkbox and label input.
        await cut.InvokeAsync(() => annotator.Instance.OnAnnotationSelected(JsonSerializer.Serialize(signature)));
        var initials = new AnnotationDto { FieldType = "Initials", PageNumber = 1, X = 300, Width = 60, Height = 40, Label = "Initials", IsRequired = true, TempId = 5 };
        // The canvas then replaces the whole list with fresh copies; the panel must still edit the
        // list's item, not the stale selected object.
        await cut.InvokeAsync(() => annotator.Instance.OnAnnotationsChanged(JsonSerializer.Serialize(new[] { signature, initials })));
        cut.WaitForElement("input[type=checkbox]").Change(false);
        cut.FindAll("input").First(i => i.GetAttribute("type") != "checkbox").Change("Client signs here");
        // The label and required edits show up in the next list pushed to the canvas.
        Assert.Equal([("Client signs here", false), ("Initials", true)], Sent().Select(f => (f.Label, f.IsRequired)));

        // The saved copy has new ids, so the selection has no match and the panel closes.
        JSInterop.Setup<string>("docuVaultPdf.getAnnotations").SetResult(JsonSerializer.Serialize(Sent()));
        Button("Save Fields").Click();
        cut.WaitForAssertion(() => Assert.Contains("2 field(s) saved successfully.", cut.Markup));
        Assert.DoesNotContain("Delete Field", cut.Markup);

        // Selecting the Initials field from the saved list and deleting it pushes a one-item list.
        await cut.InvokeAsync(() => annotator.Instance.OnAnnotationSelected(JsonSerializer.Serialize(Sent()[1])));
        Button("Delete Field").Click();
        Assert.Equal(["Client signs here"], Sent().Select(f => f.Label));
        Assert.Contains("1 field(s) placed", cut.Markup);
    }
}
