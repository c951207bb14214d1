/*
 * Drives a Blazor page that lists signature requests waiting on the current user and those the
 * user has sent, and hosts a step-by-step modal for creating a new request. LoadDataAsync fetches
 * both lists at the same time and runs again after a request is created or cancelled. The modal's
 * state lives in the page's fields. ShowNewRequestModal resets them, and NextStep checks the
 * current step before moving on. On submit, the request is created first, and the placed fields
 * are saved in a second call that needs the new request's id.
 */
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace DocuVault.Blazor.Pages;

[Route("/signatures")]
public partial class Signatures : ComponentBase
{
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private UserApiService UserService { get; set; } = default!;
    [Inject] private AnnotationApiService AnnotationService { get; set; } = default!;
    [Inject] private DocumentApiService DocumentService { get; set; } = default!;
    [Inject] private FolderApiService FolderService { get; set; } = default!;
    [Inject] private SignatureApiService SignatureService { get; set; } = default!;

    /// <summary>
    /// Filled by LoadDataAsync: this list from GetMyPendingAsync and allRequests from
    /// GetMyRequestsAsync; a failed call leaves the previous contents in place.
    /// </summary>
    private List<SignatureRequestDto> pendingRequests = new();
    private List<SignatureRequestDto> allRequests = new();
    private bool isLoading = true;
    private string message = string.Empty;
    private bool messageIsError;
    // Counts the messages shown, so a clear timer knows whether a newer message has come since.
    private int messageVersion;
    private bool showNewRequestModal;

    // Modal — single modal with 4 steps
    private int currentStep = 1;

    // Step 1 — document picking
    private List<FolderDto> browseFolders = new();
    private List<DocumentDto> browseDocuments = new();
    private List<FolderDto> breadcrumbs = new();
    private bool isBrowsing;
    private DocumentDto? selectedDocument;

    // Step 2 — details
    private string sigTitle = string.Empty;
    private string sigMessage = string.Empty;
    /// <summary>
    /// Both default to 1. When sigScope is 2, NextStep requires sigPages and submission sends it as
    /// SelectedPages; any other scope sends null.
    /// </summary>
    private int sigWorkflow = 1;
    private int sigScope = 1;
    private string sigPages = string.Empty;
    private DateTime? sigDueDate;

    // Step 3 — signers
    private string signerTab = "internal";
    private string signerSearch = string.Empty;
    private List<UserDto> searchedUsers = new();
    /// <summary>
    /// SigningOrder on these entries is kept as 1..n in list order by the add, remove and move
    /// methods.
    /// </summary>
    private List<SignerEntry> selectedSignerEntries = new();
    private List<AnnotationDto> placedAnnotations = new();
    /// <summary>
    /// Incremented each time placedAnnotations is reset (new modal, new document, clear), so a
    /// change in this value marks that the placed fields were discarded.
    /// </summary>
    private int annotationEditorKey;
    private string externalName = string.Empty;
    private string externalEmail = string.Empty;
    private string externalError = string.Empty;
    private string modalError = string.Empty;
    private bool isSending;

    protected override async Task OnInitializedAsync()
    {
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        isLoading = true;

        // Both calls are started before either is awaited, so they run concurrently; the awaits
        // after WhenAll only read results that are already complete.
        var pendingTask = SignatureService.GetMyPendingAsync();
        var allTask = SignatureService.GetMyRequestsAsync();

        await Task.WhenAll(pendingTask, allTask);

        var pendingResp = await pendingTask;
        if (pendingResp.Success)
            pendingRequests = pendingResp.Data ?? new();

        var allResp = await allTask;
        if (allResp.Success)
            allRequests = allResp.Data ?? new();

        isLoading = false;
    }

    // ── Modal step 1 — document picker ──────────
    private async Task ShowNewRequestModal()
    {
        // Every modal field is reset so nothing from a previous request carries into the new one;
        // the browser then starts at the root folders.
        showNewRequestModal = true;
        currentStep = 1;
        selectedDocument = null;
        browseFolders = new();
        browseDocuments = new();
        breadcrumbs = new();
        sigTitle = string.Empty;
        sigMessage = string.Empty;
        sigWorkflow = 1;
        sigScope = 1;
        sigPages = string.Empty;
        sigDueDate = null;
        signerTab = "internal";
        signerSearch = string.Empty;
        searchedUsers = new();
        selectedSignerEntries = new();
        placedAnnotations = new();
        annotationEditorKey++;
        externalName = string.Empty;
        externalEmail = string.Empty;
        externalError = string.Empty;
        modalError = string.Empty;
        await BrowseFolder(null);
    }

    private void HideNewRequestModal()
    {
        showNewRequestModal = false;
    }

    private void NextStep()
    {
        modalError = string.Empty;
        // With no document chosen, step 1 simply does not advance and shows no error.
        if (currentStep == 1 && selectedDocument == null) return;
        // The extension check ignores case, so ".PDF" passes as well as ".pdf".
        if (currentStep == 1 &&
            !string.Equals(selectedDocument!.Extension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            modalError = "Signature requests currently require a PDF document so fields can be placed on the file.";
            return;
        }
        if (currentStep == 2 && string.IsNullOrWhiteSpace(sigTitle))
        {
            modalError = "Please enter a title for this request."; return;
        }
        if (currentStep == 2 && sigScope == 2 && string.IsNullOrWhiteSpace(sigPages))
        {
            modalError = "Enter the page numbers that should be included in the signature request.";
            return;
        }
        if (currentStep == 3 && !selectedSignerEntries.Any())
        {
            modalError = "Please add at least one signer before placing fields."; return;
        }
        // Steps 1 to 3 each have a check before this increment; any other step advances without
        // one.
        currentStep++;
    }

    private void PrevStep()
    {
        modalError = string.Empty;
        // No lower bound is checked here.
        currentStep--;
    }

    // ── Folder browser ──────────
    private async Task BrowseFolder(int? folderId)
    {
        isBrowsing = true;

        // At the root only folders are listed; documents are fetched only once a folder is opened.
        if (folderId == null)
        {
            var rootResp = await FolderService.GetRootFoldersAsync();
            browseFolders = rootResp.Success ? rootResp.Data ?? new() : new();
            browseDocuments = new();
        }
        else
        {
            var folderResp = await FolderService.GetFolderAsync(folderId.Value);
            browseFolders = folderResp.Success
                ? folderResp.Data?.SubFolders ?? new() : new();

            // Requests page 1 with 20 items, so only the first 20 documents of a folder are
            // offered.
            var docsResp = await DocumentService.GetDocumentsAsync(folderId.Value, 1, 20);
            browseDocuments = docsResp.Success
                ? docsResp.Data?.Items ?? new() : new();
        }

        isBrowsing = false;
    }

    private async Task BrowseIntoFolder(FolderDto folder)
    {
        // Breadcrumbs hold the path from the root to the current folder, one entry per level
        // entered.
        breadcrumbs.Add(folder);
        await BrowseFolder(folder.Id);
    }

    private async Task NavigateToRoot()
    {
        breadcrumbs.Clear();
        await BrowseFolder(null);
    }

    private async Task NavigateToBreadcrumb(FolderDto folder)
    {
        // Cuts the path just after the clicked folder. With [A, B, C], clicking B leaves [A, B].
        // If the folder is not found, IndexOf gives -1, Take(0) empties the path, and the folder
        // is still opened.
        var idx = breadcrumbs.IndexOf(folder);
        breadcrumbs = breadcrumbs.Take(idx + 1).ToList();
        await BrowseFolder(folder.Id);
    }

    private void SelectDocument(DocumentDto doc)
    {
        // Fields placed on the previous document are dropped because their positions refer to that
        // file. The default title is set only when the title is empty, so a title the user typed
        // is kept.
        selectedDocument = doc;
        placedAnnotations = new();
        annotationEditorKey++;
        if (string.IsNullOrEmpty(sigTitle))
            sigTitle = $"Signature Request - {doc.Name}";
    }

    private async Task SearchUsers(ChangeEventArgs e)
    {
        signerSearch = e.Value?.ToString() ?? string.Empty;
        // Terms shorter than two characters clear the results without calling the API.
        if (signerSearch.Length < 2) { searchedUsers.Clear(); return; }
        var response = await UserService.GetUsersAsync(1, 20, signerSearch);
        // Users who are already signers are filtered out of the results; a response without data
        // gives an empty list.
        if (response.Success)
            searchedUsers = response.Data?.Items
                .Where(u => !selectedSignerEntries.Any(s => s.UserId == u.Id))
                .ToList() ?? new();
    }

    private void AddInternalSigner(UserDto user)
    {
        // A user who is already a signer is not added again, but the search box and results are
        // cleared either way.
        if (!selectedSignerEntries.Any(s => s.UserId == user.Id))
        {
            selectedSignerEntries.Add(new SignerEntry
            {
                UserId = user.Id,
                Name = user.FullName,
                Email = user.Email,
                SigningOrder = selectedSignerEntries.Count + 1
            });
        }
        searchedUsers.Clear();
        signerSearch = string.Empty;
    }

    private void AddExternalSigner()
    {
        externalError = string.Empty;
        if (string.IsNullOrWhiteSpace(externalName)) { externalError = "Name is required."; return; }
        if (string.IsNullOrWhiteSpace(externalEmail) || !externalEmail.Contains('@'))
        { externalError = "Valid email is required."; return; }
        // Duplicate emails are detected regardless of case; the stored email is trimmed and
        // lowercased.
        if (selectedSignerEntries.Any(s => s.Email.ToLower() == externalEmail.ToLower()))
        { externalError = "This email is already added."; return; }

        selectedSignerEntries.Add(new SignerEntry
        {
            UserId = null,
            Name = externalName.Trim(),
            Email = externalEmail.Trim().ToLower(),
            SigningOrder = selectedSignerEntries.Count + 1
        });

        externalName = string.Empty;
        externalEmail = string.Empty;
    }

    private void RemoveSignerEntry(SignerEntry entry)
    {
        selectedSignerEntries.Remove(entry);
        // Renumbers after removal. Removing the second of orders [1, 2, 3] leaves [1, 2].
        for (int i = 0; i < selectedSignerEntries.Count; i++)
            selectedSignerEntries[i].SigningOrder = i + 1;
    }

    private void MoveSignerUp(int index)
    {
        // The first entry cannot move up. Otherwise it swaps places with its predecessor, and all
        // orders are renumbered, e.g. index 2 becomes order 2 and the previous second entry
        // becomes order 3.
        if (index <= 0) return;
        (selectedSignerEntries[index], selectedSignerEntries[index - 1])
            = (selectedSignerEntries[index - 1], selectedSignerEntries[index]);
        for (int i = 0; i < selectedSignerEntries.Count; i++)
            selectedSignerEntries[i].SigningOrder = i + 1;
    }

    // ── Submit ──────────────────
    private async Task SubmitSignatureRequest()
    {
        // These guards repeat the step checks because submission can be reached without passing
        // through NextStep for every step.
        if (!selectedSignerEntries.Any())
        {
            modalError = "Please add at least one signer.";
            return;
        }

        if (selectedDocument == null)
        {
            modalError = "Please select a document.";
            return;
        }

        isSending = true;
        modalError = string.Empty;

        // Signing order is taken from list position (i + 1), not from the entries' stored
        // SigningOrder. Entries without a UserId send an empty string, and only entries flagged
        // IsExternal send a name and email.
        var dto = new CreateSignatureRequestDto
        {
            DocumentId = selectedDocument.Id,
            Title = sigTitle,
            Message = sigMessage,
            Workflow = sigWorkflow,
            Scope = sigScope,
            SelectedPages = sigScope == 2 ? sigPages : null,
            DueDate = sigDueDate,
            Signers = selectedSignerEntries.Select((e, i) => new SignerRequest
            {
                UserId = e.UserId ?? string.Empty,
                ExternalName = e.IsExternal ? e.Name : null,
                ExternalEmail = e.IsExternal ? e.Email : null,
                SigningOrder = i + 1
            }).ToList()
        };

        var response = await SignatureService.CreateRequestAsync(dto);

        if (response.Success)
        {
            // Fields can only be saved after the request exists, because each field carries the
            // new request's id; with no placed fields, this second call is skipped.
            if (placedAnnotations.Any() && response.Data != null)
            {
                var fieldsResponse = await AnnotationService.SaveAnnotationsAsync(new SaveAnnotationsRequest
                {
                    DocumentId = selectedDocument.Id,
                    SignatureRequestId = response.Data.Id,
                    Annotations = placedAnnotations.Select((a, i) => new CreateAnnotationRequest
                    {
                        DocumentId = selectedDocument.Id,
                        SignatureRequestId = response.Data.Id,
                        AssignedToUserId = a.AssignedToUserId,
                        AssignedToName = a.AssignedToName,
                        FieldType = a.FieldTypeId > 0 ? a.FieldTypeId : GetFieldTypeId(a.FieldType),
                        PageNumber = a.PageNumber,
                        X = a.X,
                        Y = a.Y,
                        Width = a.Width,
                        Height = a.Height,
                        Label = a.Label,
                        IsRequired = a.IsRequired,
                        Order = i + 1
                    }).ToList()
                });

                // The request already exists at this point, so the modal stays open with an error
                // and the lists are reloaded so the new request appears.
                if (!fieldsResponse.Success)
                {
                    isSending = false;
                    modalError = $"The request was created, but the signature fields could not be saved: {fieldsResponse.Message}";
                    await LoadDataAsync();
                    return;
                }
            }

            isSending = false;
            HideNewRequestModal();
            // The count comes from the signer list, which is not cleared until the modal is opened
            // again.
            ShowMessage($"✅ Signature request sent to {selectedSignerEntries.Count} signer(s)!", false);
            await LoadDataAsync();
        }
        else
        {
            isSending = false;
            // When creation fails, the modal stays open and shows the server's message.
            modalError = response.Message;
        }
    }

    private Task HandlePlacedAnnotationsChanged(List<AnnotationDto> annotations)
    {
        // Builds new AnnotationDto instances field by field, so this list does not share objects
        // with the list the editor passed in.
        placedAnnotations = annotations.Select(a => new AnnotationDto
        {
            Id = a.Id,
            DocumentId = a.DocumentId,
            SignatureRequestId = a.SignatureRequestId,
            AssignedToUserId = a.AssignedToUserId,
            AssignedToName = a.AssignedToName,
            FieldType = a.FieldType,
            FieldTypeId = a.FieldTypeId,
            PageNumber = a.PageNumber,
            X = a.X,
            Y = a.Y,
            Width = a.Width,
            Height = a.Height,
            Label = a.Label,
            FilledValue = a.FilledValue,
            IsFilled = a.IsFilled,
            IsRequired = a.IsRequired,
            Order = a.Order,
            CreatedById = a.CreatedById,
            TempId = a.TempId
        }).ToList();
        return Task.CompletedTask;
    }

    private void ClearPlacedAnnotations()
    {
        placedAnnotations = new();
        annotationEditorKey++;
    }

    /// <summary>
    /// Unknown names fall back to 1, the same as "Signature". For example, "Date" maps to 2 and
    /// "Stamp" maps to 1.
    /// </summary>
    private int GetFieldTypeId(string fieldType) => fieldType switch
    {
        "Signature" => 1,
        "Date" => 2,
        "Initials" => 3,
        "TextField" => 4,
        _ => 1
    };

    /// <summary>
    /// Gives "no recipients" for none, "Name &lt;email&gt;" for one signer, and for more the first
    /// signer plus a count of the rest. Three signers give "Name &lt;email&gt; and 2 more".
    /// </summary>
    private string GetRecipientSummary(SignatureRequestDto request)
    {
        if (request.Signers == null || !request.Signers.Any())
            return "no recipients";

        if (request.Signers.Count == 1)
        {
            var single = request.Signers[0];
            return $"{single.UserName} <{single.UserEmail}>";
        }

        var first = request.Signers[0];
        return $"{first.UserName} <{first.UserEmail}> and {request.Signers.Count - 1} more";
    }

    private async Task CancelRequest(int requestId)
    {
        // The result message is shown whether the call succeeds or fails; the lists are reloaded
        // only on success.
        var response = await SignatureService.CancelAsync(requestId);
        ShowMessage(response.Success ? "Request cancelled." : response.Message, !response.Success);
        if (response.Success) await LoadDataAsync();
    }

    private void ShowMessage(string msg, bool isError = false)
    {
        message = msg;
        messageIsError = isError;
        // Rendering now shows the toast at once, before the timer below is started.
        StateHasChanged();
        // The toast clears itself after 4 seconds unless a newer message has replaced it. The
        // continuation runs off the component's dispatcher, so the clear goes through InvokeAsync.
        var shown = ++messageVersion;
        _ = Task.Delay(4000).ContinueWith(_ => InvokeAsync(() =>
        {
            if (shown == messageVersion) message = string.Empty;
            StateHasChanged();
        }));
    }
}
