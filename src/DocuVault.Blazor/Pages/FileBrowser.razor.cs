/*
 * A routed Blazor page that browses document folders, built by hand in BuildRenderTree rather than
 * from markup. Every time route parameters are set, OnParametersSetAsync calls LoadDataAsync,
 * which fills the state fields with the root folders and, when a folder id is in the route, that
 * folder, its subfolders and its documents. BuildRenderTree reads only those fields, choosing
 * between a spinner, a root grid of folders and a single folder's contents. The create, upload and
 * delete handlers each call a service, post a toast through ShowMessage and, on success, reload
 * through LoadDataAsync so the view reflects the change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Services;

namespace DocuVault.Blazor.Pages
{
    /// <summary>
    /// With no segment, FolderId stays null and the root view is shown; the int constraint means a
    /// non-numeric segment matches neither route.
    /// </summary>
    [Route("/folders")]
    [Route("/folders/{FolderId:int}")]
    public class FileBrowser : ComponentBase
    {
        /// <summary>
        /// Navigating from one folder to another keeps this same component instance and only sets
        /// this value again, which is why the data load lives in OnParametersSetAsync rather than
        /// OnInitializedAsync.
        /// </summary>
        [Parameter]
        public int? FolderId { get; set; }

        /// <summary>
        /// Read only to decide whether the delete button is rendered.
        /// </summary>
        [Inject]
        private AppAuthStateProvider AuthState { get; set; } = null!;

        [Inject]
        private NavigationManager Nav { get; set; } = null!;

        [Inject]
        private DocumentApiService DocumentService { get; set; } = null!;

        [Inject]
        private FolderApiService FolderService { get; set; } = null!;

        // ── State ──────────────────────────────────────────────────────────

        private List<FolderDto> rootFolders = new();
        /// <summary>
        /// Holds the same list object as currentFolder.SubFolders once a folder loads, not a copy.
        /// </summary>
        private List<FolderDto> subFolders = new();
        private List<DocumentDto> documents = new();
        private FolderDto? currentFolder;
        /// <summary>
        /// Starts true so the very first render, before any data arrives, shows the spinner instead
        /// of an empty "All Folders (0)".
        /// </summary>
        private bool isLoading = true;
        private bool isUploading;
        /// <summary>
        /// Disables the dialog's Create button while the request is in flight, so repeated clicks
        /// do not send duplicate creates.
        /// </summary>
        private bool isCreating;
        private bool showCreateFolder;
        /// <summary>
        /// Bound through onchange, so it updates when the input commits its value (on blur or
        /// Enter), not on every keystroke.
        /// </summary>
        private string newFolderName = string.Empty;
        private string newFolderDesc = string.Empty;
        private string uploadingFileName = string.Empty;
        /// <summary>
        /// An empty string means no toast is rendered.
        /// </summary>
        private string message = string.Empty;
        private bool messageIsError;
        // Counts the messages shown, so a clear timer knows whether a newer message has come since.
        private int messageVersion;

        // ── Rendering ──────────────────────────────────────────────────────

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Header with breadcrumb and actions
            builder.OpenElement(0, "div");
            // Sequence numbers are fixed literals tied to each call site, so the diff can match
            // frames between renders. Loops reuse the same numbers for every item because each
            // iteration is the same source position.
            builder.AddAttribute(1, "class", "page-header");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "breadcrumb");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "breadcrumb-item");
            // Goes to the route without an id, which makes FolderId null and shows the root grid.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/folders")));
            builder.AddMarkupContent(7, "📁 Root");
            builder.CloseElement();
            // Null both at the root and when the folder fetch failed, so a failed load shows only
            // the Root crumb.
            if (currentFolder != null)
            {
                builder.AddMarkupContent(8, "<span class=\"breadcrumb-sep\">›</span>");
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class", "breadcrumb-item active");
                builder.AddContent(11, currentFolder.Name);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(12, "\n\n    ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "page-actions");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "class", "btn btn-outline");
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateFolder));
            builder.AddMarkupContent(18, "➕ New Folder");
            builder.CloseElement();
            // Upload is offered only inside a folder because HandleFileUpload needs FolderId. The
            // InputFile is hidden inside a label, so clicking the label's text opens the browser's
            // file picker.
            if (FolderId.HasValue)
            {
                builder.OpenElement(19, "label");
                builder.AddAttribute(20, "class", "btn btn-primary");
                builder.AddMarkupContent(21, "⬆\uFE0F Upload File ");
                builder.OpenComponent<InputFile>(22);
                builder.AddComponentParameter(23, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileUpload));
                builder.AddComponentParameter(24, "style", "display:none");
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // While loading, only the browser area is replaced. The dialog and toasts below are
            // still rendered.
            if (isLoading)
            {
                builder.AddMarkupContent(25, "<div class=\"loading-spinner\">⏳ Loading...</div>");
            }
            else
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "browser-layout");

                // Folder tree
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "folder-tree");
                builder.AddMarkupContent(30, "<div class=\"tree-header\">Folders</div>");
                foreach (var folder in rootFolders)
                {
                    builder.OpenElement(31, "div");
                    // FolderId is int? and folder.Id is compared with lifted equality. At the root
                    // FolderId is null, so no item is marked active.
                    builder.AddAttribute(32, "class", "tree-item " + (FolderId == folder.Id ? "active" : ""));
                    // Each foreach iteration has its own folder variable, so every closure
                    // navigates to its own folder rather than the last one.
                    builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToFolder(folder.Id)));
                    builder.AddMarkupContent(34, "📁 ");
                    builder.AddContent(35, folder.Name);
                    if (folder.SubFolderCount > 0)
                    {
                        builder.OpenElement(36, "span");
                        builder.AddAttribute(37, "class", "badge");
                        builder.AddContent(38, folder.SubFolderCount);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Children are taken from the root folder's own SubFolders, not from the
                    // subFolders field, and appear only under the root folder that is open. Once a
                    // subfolder is opened, FolderId matches no root item, so nothing is expanded.
                    if (FolderId == folder.Id && folder.SubFolders.Any())
                    {
                        foreach (var sub in folder.SubFolders)
                        {
                            builder.OpenElement(39, "div");
                            builder.AddAttribute(40, "class", "tree-item tree-sub");
                            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToFolder(sub.Id)));
                            builder.AddMarkupContent(42, "📂 ");
                            builder.AddContent(43, sub.Name);
                            builder.CloseElement();
                        }
                    }
                }
                builder.CloseElement();

                // Folder content
                builder.AddMarkupContent(44, "\n\n        ");
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "folder-content");
                // Root view: a card grid of the same rootFolders list the tree shows.
                if (!FolderId.HasValue)
                {
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "class", "content-header");
                    builder.OpenElement(49, "h3");
                    builder.AddContent(50, "All Folders (");
                    builder.AddContent(51, rootFolders.Count);
                    builder.AddContent(52, ")");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddMarkupContent(53, "\n                ");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "folder-grid");
                    foreach (var folder in rootFolders)
                    {
                        builder.OpenElement(56, "div");
                        builder.AddAttribute(57, "class", "folder-card");
                        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToFolder(folder.Id)));
                        builder.AddMarkupContent(59, "<div class=\"folder-card-icon\">📁</div>\n                            ");
                        builder.OpenElement(60, "div");
                        builder.AddAttribute(61, "class", "folder-card-name");
                        builder.AddContent(62, folder.Name);
                        builder.CloseElement();
                        builder.AddMarkupContent(63, "\n                            ");
                        builder.OpenElement(64, "div");
                        builder.AddAttribute(65, "class", "folder-card-meta");
                        // Shows the count carried on the folder object as loaded, not a count of
                        // fetched documents.
                        builder.AddContent(66, folder.DocumentCount);
                        builder.AddMarkupContent(67, " files");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    // The Subfolders section is omitted entirely when the open folder has none.
                    if (subFolders.Any())
                    {
                        builder.OpenElement(68, "div");
                        builder.AddAttribute(69, "class", "content-section");
                        builder.AddMarkupContent(70, "<h5>Subfolders</h5>\n                        ");
                        builder.OpenElement(71, "div");
                        builder.AddAttribute(72, "class", "folder-grid");
                        foreach (var sub in subFolders)
                        {
                            builder.OpenElement(73, "div");
                            builder.AddAttribute(74, "class", "folder-card");
                            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToFolder(sub.Id)));
                            builder.AddMarkupContent(76, "<div class=\"folder-card-icon\">📁</div>\n                                    ");
                            builder.OpenElement(77, "div");
                            builder.AddAttribute(78, "class", "folder-card-name");
                            builder.AddContent(79, sub.Name);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "content-section");
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "content-header");
                    builder.OpenElement(84, "h5");
                    builder.AddContent(85, "Documents (");
                    // The count of the loaded list, so it can never exceed what the document call
                    // returned in Items.
                    builder.AddContent(86, documents.Count);
                    builder.AddContent(87, ")");
                    builder.CloseElement();
                    builder.CloseElement();

                    // The empty state carries its own upload input wired to the same handler as
                    // the header button.
                    if (!documents.Any())
                    {
                        builder.OpenElement(88, "div");
                        builder.AddAttribute(89, "class", "empty-state");
                        builder.AddMarkupContent(90, "<p>📭 No documents yet</p>\n                            ");
                        builder.OpenElement(91, "label");
                        builder.AddAttribute(92, "class", "btn btn-primary");
                        builder.AddMarkupContent(93, "Upload First File ");
                        builder.OpenComponent<InputFile>(94);
                        builder.AddComponentParameter(95, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileUpload));
                        builder.AddComponentParameter(96, "style", "display:none");
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(97, "table");
                        builder.AddAttribute(98, "class", "doc-table");
                        builder.AddMarkupContent(99, "<thead><tr><th>Name</th>\n<th>Size</th>\n<th>Version</th>\n<th>Status</th>\n<th>Uploaded By</th>\n<th>Date</th>\n<th>Actions</th></tr></thead>\n");
                        builder.OpenElement(100, "tbody");
                        foreach (var doc in documents)
                        {
                            builder.OpenElement(101, "tr");

                            builder.OpenElement(102, "td");
                            builder.OpenElement(103, "span");
                            builder.AddAttribute(104, "class", "doc-icon");
                            builder.AddContent(105, doc.FileIcon);
                            builder.CloseElement();
                            builder.AddMarkupContent(106, "\n");
                            builder.OpenElement(107, "span");
                            builder.AddAttribute(108, "class", "doc-name");
                            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewDocument(doc.Id)));
                            builder.AddContent(110, doc.Name);
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.AddMarkupContent(111, "\n");
                            builder.OpenElement(112, "td");
                            builder.AddContent(113, doc.FileSizeFormatted);
                            builder.CloseElement();

                            builder.AddMarkupContent(114, "\n");
                            builder.OpenElement(115, "td");
                            // A CurrentVersion of 3 renders as "v3".
                            builder.AddContent(199, $"v{doc.CurrentVersion}");
                            builder.CloseElement();
                            builder.AddMarkupContent(200, "\n");

                            builder.OpenElement(116, "td");
                            builder.OpenElement(117, "span");
                            // For example, "Signed" gives the class "badge badge-info", and an
                            // unrecognised status gives "badge badge-secondary".
                            builder.AddAttribute(118, "class", "badge badge-" + GetStatusColor(doc.StatusName));
                            builder.AddContent(119, doc.StatusName);
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.AddMarkupContent(120, "\n");
                            builder.OpenElement(121, "td");
                            builder.AddContent(122, doc.CreatedByName);
                            builder.CloseElement();

                            builder.AddMarkupContent(123, "\n");
                            builder.OpenElement(124, "td");
                            // A three-letter month, two-digit day and four-digit year, formatted
                            // with the current culture.
                            builder.AddContent(125, doc.CreatedAt.ToString("MMM dd, yyyy"));
                            builder.CloseElement();

                            builder.AddMarkupContent(126, "\n");
                            builder.OpenElement(127, "td");
                            builder.OpenElement(128, "div");
                            builder.AddAttribute(129, "class", "action-btns");

                            builder.OpenElement(130, "button");
                            builder.AddAttribute(131, "class", "btn btn-xs btn-outline");
                            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewDocument(doc.Id)));
                            builder.AddAttribute(133, "title", "View");
                            builder.AddMarkupContent(134, "👁\uFE0F");
                            builder.CloseElement();

                            builder.AddMarkupContent(135, "\n");
                            builder.OpenElement(136, "button");
                            builder.AddAttribute(137, "class", "btn btn-xs btn-outline");
                            // Uses the /view sub-route, unlike the name link and eye button, which
                            // go through ViewDocument to the document page itself.
                            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo($"/documents/{doc.Id}/view")));
                            builder.AddAttribute(139, "title", "View PDF");
                            builder.AddMarkupContent(140, "📄");
                            builder.CloseElement();

                            builder.AddMarkupContent(141, "\n");
                            builder.OpenElement(142, "a");
                            builder.AddAttribute(143, "class", "btn btn-xs btn-outline");
                            // The URL is computed during render for each row and opened in a new
                            // tab by the browser, without going through a Blazor handler.
                            builder.AddAttribute(144, "href", DocumentService.GetDownloadUrl(doc.Id, null));
                            builder.AddAttribute(145, "target", "_blank");
                            builder.AddAttribute(146, "title", "Download");
                            builder.AddMarkupContent(147, "⬇\uFE0F");
                            builder.CloseElement();

                            // A null CurrentUser counts as not admin, so the delete button is
                            // hidden until a user with IsAdmin is known.
                            if (AuthState.CurrentUser?.IsAdmin ?? false)
                            {
                                builder.OpenElement(148, "button");
                                builder.AddAttribute(149, "class", "btn btn-xs btn-danger");
                                builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteDocument(doc.Id)));
                                builder.AddAttribute(151, "title", "Delete");
                                builder.AddMarkupContent(152, "🗑\uFE0F");
                                builder.CloseElement();
                            }

                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(153, "p");
            builder.AddContent(154, "Show modal: ");
            builder.AddContent(155, showCreateFolder);
            builder.CloseElement();

            // Create folder dialog
            if (showCreateFolder)
            {
                // A full-viewport fixed overlay with a very high z-index, so the dialog sits above
                // the whole page.
                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "style", "position:fixed; top:0; left:0; width:100%; height:100%; background:rgba(0,0,0,0.5); z-index:99999; display:flex; align-items:center; justify-content:center;");
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "style", "background:white; border-radius:12px; padding:32px; width:480px; max-width:90vw; box-shadow: 0 20px 60px rgba(0,0,0,0.4);");
                builder.AddMarkupContent(160, "<h4 style=\"margin-bottom:20px; font-size:18px; font-weight:700;\">Create New Folder</h4>\n");

                builder.OpenElement(161, "div");
                builder.AddAttribute(162, "style", "margin-bottom:16px;");
                builder.AddMarkupContent(163, "<label style=\"display:block; margin-bottom:6px; font-weight:500;\">Folder Name</label>\n");
                builder.OpenElement(164, "input");
                builder.AddAttribute(165, "class", "form-control");
                builder.AddAttribute(166, "placeholder", "e.g. HR Documents");
                builder.AddAttribute(167, "value", BindConverter.FormatValue(newFolderName));
                // CreateBinder writes the committed input value back into newFolderName.
                // SetUpdatesAttributeName tells the renderer that the browser updates the DOM
                // "value" attribute itself, so the two stay in step.
                builder.AddAttribute(168, "onchange", EventCallback.Factory.CreateBinder(this, value => newFolderName = value, newFolderName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(169, "\n");
                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "style", "margin-bottom:24px;");
                builder.AddMarkupContent(172, "<label style=\"display:block; margin-bottom:6px; font-weight:500;\">Description (optional)</label>\n");
                builder.OpenElement(173, "input");
                builder.AddAttribute(174, "class", "form-control");
                builder.AddAttribute(175, "placeholder", "What's in this folder?");
                builder.AddAttribute(176, "value", BindConverter.FormatValue(newFolderDesc));
                builder.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, value => newFolderDesc = value, newFolderDesc));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(178, "\n");
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "style", "display:flex; justify-content:flex-end; gap:8px;");
                builder.OpenElement(181, "button");
                builder.AddAttribute(182, "class", "btn btn-outline");
                builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideCreateFolder));
                builder.AddMarkupContent(184, "Cancel");
                builder.CloseElement();
                builder.AddMarkupContent(185, "\n");
                builder.OpenElement(186, "button");
                builder.AddAttribute(187, "class", "btn btn-primary");
                builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateFolder));
                // A false value drops the attribute entirely, so the button is enabled whenever no
                // create is in flight.
                builder.AddAttribute(189, "disabled", isCreating);
                builder.AddContent(190, isCreating ? "Creating..." : "Create Folder");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            if (isUploading)
            {
                builder.OpenElement(191, "div");
                builder.AddAttribute(192, "class", "upload-toast");
                builder.AddMarkupContent(193, "⬆\uFE0F Uploading ");
                // Shows the name captured at upload start, not a live progress value.
                builder.AddContent(194, uploadingFileName);
                builder.AddMarkupContent(195, "...");
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(message))
            {
                builder.OpenElement(196, "div");
                // The class is chosen from messageIsError, which is set in the same call as
                // message.
                builder.AddAttribute(197, "class", "toast " + (messageIsError ? "toast-error" : "toast-success"));
                builder.AddContent(198, message);
                builder.CloseElement();
            }
        }

        // ── Lifecycle ──────────────────────────────────────────────────────

        protected override async Task OnParametersSetAsync()
        {
            // Runs on first load and after every route change between folders.
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            // Set before the first await so the render Blazor performs when this task first
            // yields, from a lifecycle method or an event handler, shows the spinner.
            isLoading = true;
            // Cleared first so that if the folder fetches fail, the breadcrumb, subfolder grid and
            // document list do not keep those of the folder that was open before.
            currentFolder = null;
            subFolders = new();
            documents = new();

            // Load root folders
            var rootResult = await FolderService.GetRootFoldersAsync();
            // On failure rootFolders is left as it was from the previous load, not cleared, unlike
            // the folder-specific fields above.
            if (rootResult.Success)
                rootFolders = rootResult.Data ?? new();

            // Load specific folder
            if (FolderId.HasValue)
            {
                // Only attempted when a folder is in the route. The root view needs nothing beyond
                // the root folder list.
                var folderResult = await FolderService.GetFolderAsync(FolderId.Value);
                if (folderResult.Success && folderResult.Data != null)
                {
                    currentFolder = folderResult.Data;
                    subFolders = currentFolder.SubFolders;
                }

                // Called with 1 and 20. Only the Items of the result are kept, and a failed or
                // empty result leaves the list that was cleared above.
                var docsResult = await DocumentService.GetDocumentsAsync(FolderId.Value, 1, 20);
                if (docsResult.Success)
                    documents = docsResult.Data?.Items ?? new();
            }

            isLoading = false;
        }

        // ── Navigation ─────────────────────────────────────────────────────

        private void NavigateToFolder(int folderId)
            => Nav.NavigateTo($"/folders/{folderId}");

        /// <summary>
        /// The name link and eye button both route here. The PDF button builds its own /view URL
        /// instead.
        /// </summary>
        private void ViewDocument(int documentId)
            => Nav.NavigateTo($"/documents/{documentId}");

        // ── Create Folder ──────────────────────────────────────────────────

        private void ShowCreateFolder() => showCreateFolder = true;

        /// <summary>
        /// Shared by Cancel and a successful create, so the next opening of the dialog starts with
        /// empty inputs.
        /// </summary>
        private void HideCreateFolder()
        {
            showCreateFolder = false;
            newFolderName = string.Empty;
            newFolderDesc = string.Empty;
        }

        private async Task CreateFolder()
        {
            // Empty or whitespace-only names are ignored without any message, and the dialog stays
            // open.
            if (string.IsNullOrWhiteSpace(newFolderName)) return;

            isCreating = true;
            var request = new CreateFolderRequest
            {
                Name = newFolderName,
                Description = newFolderDesc,
                ParentFolderId = FolderId
            };

            var result = await FolderService.CreateFolderAsync(request);
            isCreating = false;

            if (result.Success)
            {
                // The dialog closes and the toast appears before the reload, so the user sees
                // feedback while the spinner runs.
                HideCreateFolder();
                ShowMessage("Folder created successfully!");
                await LoadDataAsync();
            }
            else
            {
                // On failure the dialog stays open with its inputs kept, so the user can edit and
                // retry.
                ShowMessage(result.Message, true);
            }
        }

        // ── Upload File ────────────────────────────────────────────────────

        private async Task HandleFileUpload(InputFileChangeEventArgs e)
        {
            // Both upload inputs render only when FolderId has a value, so this guard holds for
            // every path that reaches here.
            if (FolderId == null) return;

            isUploading = true;
            // Stored before the await so the upload toast can name the file during the request.
            uploadingFileName = e.File.Name;

            // Passes the picked file, the open folder's id and null as the third argument.
            var result = await DocumentService.UploadDocumentAsync(e.File, FolderId.Value, null);

            isUploading = false;

            if (result.Success)
            {
                ShowMessage($"'{e.File.Name}' uploaded successfully!");
                // Reloads so the new document, or a changed count, appears in the table.
                await LoadDataAsync();
            }
            else
            {
                ShowMessage(result.Message, true);
            }
        }

        // ── Delete Document ────────────────────────────────────────────────

        private async Task DeleteDocument(int documentId)
        {
            // Runs as soon as the button is clicked. No confirmation step exists in this
            // component.
            var result = await DocumentService.DeleteDocumentAsync(documentId);

            if (result.Success)
            {
                ShowMessage("Document deleted.");
                await LoadDataAsync();
            }
            else
            {
                // On failure nothing is reloaded, so the row stays in the table.
                ShowMessage(result.Message, true);
            }
        }

        // ── Helpers ────────────────────────────────────────────────────────

        private void ShowMessage(string msg, bool isError = false)
        {
            // The message text and its error flag are set together, so the toast's class always
            // matches the text being shown.
            message = msg;
            messageIsError = isError;
            // Renders right away so the toast is visible before the caller's following await, such
            // as the reload, finishes.
            StateHasChanged();
            // Fire-and-forget timer: the toast text is cleared 3000 ms later unless a newer message
            // has replaced it. ContinueWith runs on the thread pool, outside the renderer's
            // context, so the clear and re-render are marshalled back through InvokeAsync.
            var shown = ++messageVersion;
            _ = Task.Delay(3000).ContinueWith(_ => InvokeAsync(() =>
            {
                // Example: message A takes version 1, and message B arrives two seconds later as
                // version 2. A's timer fires with shown 1 against version 2 and leaves B showing,
                // and B's timer then clears it three seconds after B appeared.
                if (shown == messageVersion) message = string.Empty;
                StateHasChanged();
            }));
        }

        /// <summary>
        /// Archived and any unrecognised status, including null, all fall to "secondary".
        /// </summary>
        private string GetStatusColor(string status) => status switch
        {
            "Active" => "success",
            "PendingSignature" => "warning",
            "Signed" => "info",
            "Archived" => "secondary",
            _ => "secondary"
        };
    }
}
