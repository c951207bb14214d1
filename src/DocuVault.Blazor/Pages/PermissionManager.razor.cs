/*
 * Renders a page at /permissions where the owner sees their folders and documents, each with the
 * users who have been granted access to it. From there the owner can grant, edit or revoke that
 * access. LoadDataAsync fills two resource lists and two id-keyed permission maps, and
 * BuildRenderTree and its helpers read them to draw tabs, cards and tables. Card and table buttons
 * fill the shared modal fields through OpenGrantModal or EditPermission. SavePermission and
 * RevokePermission send the change to the folder or document service, and on success they show a
 * toast and reload everything. All markup is built in C# with RenderTreeBuilder, and each helper
 * runs inside a region so it can number its own frames from zero.
 */
using System.Globalization;
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DocuVault.Blazor.Pages
{
    /// <summary>
    /// Makes the component routable at /permissions; what it shows comes from BuildRenderTree
    /// below.
    /// </summary>
    [Route("/permissions")]
    public class PermissionManager : ComponentBase
    {
        [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
        /// <summary>
        /// UserService backs the user search in the modal. The folder and document services each
        /// supply their own list, permission list, grant and revoke calls. The page picks between
        /// them by comparing the resource type string with "folder".
        /// </summary>
        [Inject] private UserApiService UserService { get; set; } = default!;
        [Inject] private DocumentApiService DocumentService { get; set; } = default!;
        [Inject] private FolderApiService FolderService { get; set; } = default!;

        // State
        private string activeTab = "folders";
        /// <summary>
        /// Starts true because the first render happens before OnInitializedAsync finishes. That
        /// render therefore shows the spinner instead of the empty-state messages for lists that
        /// have not arrived yet.
        /// </summary>
        private bool isLoading = true;
        private List<FolderDto> myFolders = new();
        private List<DocumentDto> myDocuments = new();

        // folderId → permissions list
        private Dictionary<int, List<UserPermissionDto>> folderPermissions = new();
        // documentId → permissions list
        private Dictionary<int, List<UserPermissionDto>> documentPermissions = new();

        // Grant Modal
        private bool showGrantModal = false;
        /// <summary>
        /// True when the modal edits an existing grant. The user picker is then replaced by the
        /// fixed user from editingPermission, and SavePermission takes the user id from there
        /// instead of from selectedGrantUser.
        /// </summary>
        private bool isEditing = false;
        private bool isSaving = false;
        /// <summary>
        /// Each branch compares only against "folder", so any other value, such as "document", goes
        /// to the document service.
        /// </summary>
        private string grantResourceType = "folder";
        private int grantResourceId = 0;
        private string grantResourceName = string.Empty;

        private string userSearch = string.Empty;
        private List<UserDto> userSearchResults = new();
        private UserDto? selectedGrantUser;

        /// <summary>
        /// Bit set built by the preset cards and the flag chips. SavePermission refuses it when it
        /// is zero.
        /// </summary>
        private int selectedPermission = PermissionFlags.View;
        /// <summary>
        /// Null means the grant has no expiry date; the value is passed unchanged to
        /// GrantPermissionAsync.
        /// </summary>
        private DateTime? grantExpiry;
        private string modalError = string.Empty;
        private UserPermissionDto? editingPermission;

        // Toast
        private string toastMessage = string.Empty;
        private bool toastError = false;
        // Counts the toasts shown, so a clear timer knows whether a newer toast has come since.
        private int toastVersion;

        /// <summary>
        /// Runs once when the component starts. Later reloads come only from successful saves and
        /// revokes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Rebuilds every list the page draws. Both resource lists are fetched together. The
        /// permissions of each folder and each document are then fetched one request at a time in
        /// list order, so the spinner stays up until the last reply. A resource whose permission
        /// request fails gets an empty list, and its card shows the only-you note.
        /// </summary>
        private async Task LoadDataAsync()
        {
            // Set again here because save and revoke call this method to refresh. During a reload
            // the spinner replaces the cards until every request has returned.
            isLoading = true;

            // Load folders and documents in parallel
            var foldersTask = FolderService.GetMyFoldersAsync();
            var docsTask = DocumentService.GetMyDocumentsAsync();
            await Task.WhenAll(foldersTask, docsTask);

            // Both tasks have finished by now, so these awaits only unwrap the results. A failed
            // list request leaves the previous list in place, and a successful reply with null
            // data becomes an empty list.
            var foldersResult = await foldersTask;
            if (foldersResult.Success) myFolders = foldersResult.Data ?? new();

            var docsResult = await docsTask;
            if (docsResult.Success) myDocuments = docsResult.Data ?? new();

            // Load permissions for all folders
            foreach (var folder in myFolders)
            {
                // Each entry is overwritten by id, so a reload replaces the rows of every folder
                // still in the list.
                var permsResult = await FolderService.GetPermissionsAsync(folder.Id);
                if (permsResult.Success)
                    folderPermissions[folder.Id] = permsResult.Data ?? new();
                else
                    folderPermissions[folder.Id] = new();
            }

            // Load permissions for all documents
            foreach (var doc in myDocuments)
            {
                var permsResult = await DocumentService.GetPermissionsAsync(doc.Id);
                if (permsResult.Success)
                    documentPermissions[doc.Id] = permsResult.Data ?? new();
                else
                    documentPermissions[doc.Id] = new();
            }

            isLoading = false;
        }

        // Open Grant Modal
        private void OpenGrantModal(string resourceType, int resourceId, string resourceName)
        {
            // Resets every modal field so nothing from an earlier grant or edit carries over. The
            // new state has no user picked, an empty search, the View preset, no expiry and no
            // error.
            grantResourceType = resourceType;
            grantResourceId = resourceId;
            grantResourceName = resourceName;
            isEditing = false;
            editingPermission = null;
            selectedGrantUser = null;
            userSearch = string.Empty;
            userSearchResults = new();
            selectedPermission = PermissionFlags.View;
            grantExpiry = null;
            modalError = string.Empty;
            showGrantModal = true;
        }

        // Open Edit Modal
        private void EditPermission(string resourceType, int resourceId,
            UserPermissionDto perm)
        {
            // The header name is looked up by id in the loaded lists and falls back to an empty
            // string if the id is not there. The picker fields are left alone because the picker
            // is not drawn while editing.
            grantResourceType = resourceType;
            grantResourceId = resourceId;
            grantResourceName = resourceType == "folder"
                ? myFolders.FirstOrDefault(f => f.Id == resourceId)?.Name ?? ""
                : myDocuments.FirstOrDefault(d => d.Id == resourceId)?.Name ?? "";

            isEditing = true;
            editingPermission = perm;
            // Starts from the stored flags and expiry, so saving without changes resends the same
            // values.
            selectedPermission = perm.Permission;
            grantExpiry = perm.ExpiresAt;
            modalError = string.Empty;
            showGrantModal = true;
        }

        private void CloseGrantModal()
        {
            // Hides the modal and clears the search text and dropdown. It leaves isEditing and
            // selectedGrantUser as they are; OpenGrantModal resets both before the next new grant.
            showGrantModal = false;
            userSearch = string.Empty;
            userSearchResults = new();
        }

        // User Search
        private async Task OnUserSearch(ChangeEventArgs e)
        {
            // Runs on every keystroke. Fewer than two characters clears the dropdown without
            // calling the service, so typing "a" shows nothing while typing "an" sends a search.
            userSearch = e.Value?.ToString() ?? string.Empty;
            if (userSearch.Length < 2)
            {
                userSearchResults = new();
                return;
            }

            // Asks for the first page of at most 20 matches. On failure the previous results stay
            // listed. A reply for text that has since changed, or was cleared by a pick, is dropped.
            var query = userSearch;
            var result = await UserService.GetUsersAsync(1, 20, query);
            if (result.Success && userSearch == query)
                userSearchResults = result.Data?.Items ?? new();
        }

        /// <summary>
        /// Emptying the search text hides the dropdown. It also makes OnUserSearch drop any reply
        /// still in flight, since its query no longer matches.
        /// </summary>
        private void SelectGrantUser(UserDto user)
        {
            selectedGrantUser = user;
            userSearchResults = new();
            userSearch = string.Empty;
        }

        // Preset / Flag Controls
        private void SelectPreset(int value)
            => selectedPermission = value;

        /// <summary>
        /// Flips one bit of selectedPermission. With the value 0b011, toggling 0b010 clears it to
        /// 0b001, and toggling 0b100 sets it to 0b111.
        /// </summary>
        private void ToggleFlag(int flag)
        {
            if (PermissionFlags.HasFlag(selectedPermission, flag))
                selectedPermission &= ~flag;
            else
                selectedPermission |= flag;
        }

        // Save Permission
        private async Task SavePermission()
        {
            // Clears the last error first so a retry that succeeds does not keep showing the old
            // message.
            modalError = string.Empty;

            // A new grant needs a picked user; an edit already names one through
            // editingPermission.
            if (!isEditing && selectedGrantUser == null)
            {
                modalError = "Please select a user.";
                return;
            }
            // Stops a grant of no flags before any request is made. The user reaches this case by
            // toggling off every chip.
            if (selectedPermission == 0)
            {
                modalError = "Please select at least one permission.";
                return;
            }

            isSaving = true;
            // The null-forgiving operators hold because of the checks above. EditPermission always
            // sets editingPermission, and a new grant has passed the selectedGrantUser check.
            var userId = isEditing
                ? editingPermission!.UserId
                : selectedGrantUser!.Id;

            bool success; string message;

            // New grants and edits both go through GrantPermissionAsync with the same arguments.
            // Only the service differs between folders and documents.
            if (grantResourceType == "folder")
            {
                var result = await FolderService.GrantPermissionAsync(
                    grantResourceId, userId, selectedPermission, grantExpiry);
                success = result.Success;
                message = result.Message;
            }
            else
            {
                var result = await DocumentService.GrantPermissionAsync(
                    grantResourceId, userId, selectedPermission, grantExpiry);
                success = result.Success;
                message = result.Message;
            }

            // Reset before looking at the outcome, so the Save button is enabled again after an
            // error and when the modal next opens.
            isSaving = false;

            if (success)
            {
                CloseGrantModal();
                // CloseGrantModal does not touch isEditing, so the toast can still tell an update
                // from a new grant.
                ShowToast(isEditing
                    ? "✅ Permission updated successfully!"
                    : "✅ Access granted successfully!");
                // Reloads everything so the new or changed row appears in its table.
                await LoadDataAsync();
            }
            else
            {
                // On failure the modal stays open showing the service's message, and the user's
                // choices are kept for another try.
                modalError = message;
            }
        }

        // Revoke Permission
        private async Task RevokePermission(string resourceType,
            int resourceId, string userId, string userName)
        {
            // Removes one user's grant as soon as the button is clicked. On success the page
            // reloads and the row disappears. On failure only a red toast appears and the row
            // stays.
            bool success;

            if (resourceType == "folder")
            {
                var result = await FolderService.RevokePermissionAsync(resourceId, userId);
                success = result.Success;
            }
            else
            {
                var result = await DocumentService.RevokePermissionAsync(resourceId, userId);
                success = result.Success;
            }

            if (success)
            {
                ShowToast($"🗑️ Access revoked for {userName}");
                await LoadDataAsync();
            }
            else
            {
                ShowToast("Failed to revoke permission.", true);
            }
        }

        // Toast
        private void ShowToast(string msg, bool error = false)
        {
            // StateHasChanged draws the message at once. For example, toast A is shown as version
            // 1 and toast B a second later as version 2. A's timer fires at 3.5 s, sees version 2
            // and leaves B up, and B's own timer clears it at 4.5 s.
            toastMessage = msg;
            toastError = error;
            StateHasChanged();
            // The continuation runs on a thread-pool thread, so the clear and re-render have to be
            // marshalled back through InvokeAsync. A newer toast is left standing.
            var shown = ++toastVersion;
            _ = Task.Delay(3500).ContinueWith(_ => InvokeAsync(() =>
            {
                if (shown == toastVersion) toastMessage = string.Empty;
                StateHasChanged();
            }));
        }

        // Rendering
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed per call site so the diff can match frames between
            // renders. Each helper call and each loop body sits in its own region, so the helpers'
            // numbers starting at 0 cannot clash with these.
            builder.AddMarkupContent(0,
                "<div class=\"page-header\"><h2>🔐 Permission Manager</h2>" +
                "<p style=\"color:#6b7280; font-size:14px; margin:0;\">" +
                "Manage who can access your folders and documents</p></div>");

            // Tabs
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style",
                "display:flex; gap:0; margin-bottom:24px; border:1px solid #e5e7eb; " +
                "border-radius:8px; overflow:hidden; width:fit-content;");
            // Only the first tab gets the divider line on its right edge, which separates the two
            // buttons.
            builder.OpenRegion(3);
            RenderTabButton(builder, "folders", "📁 My Folders", myFolders.Count, true);
            builder.CloseRegion();
            builder.OpenRegion(4);
            RenderTabButton(builder, "documents", "📄 My Documents", myDocuments.Count, false);
            builder.CloseRegion();
            builder.CloseElement();

            // While loading, no tab content is drawn. The tab counts still show the list sizes
            // from the last completed load, or zero on the first load.
            if (isLoading)
            {
                builder.AddMarkupContent(5, "<div class=\"loading-spinner\">⏳ Loading your resources...</div>");
            }
            else
            {
                if (activeTab == "folders")
                {
                    if (!myFolders.Any())
                    {
                        builder.AddMarkupContent(6,
                            "<div class=\"empty-state\"><p>📁 You haven't created any folders yet.</p></div>");
                    }
                    else
                    {
                        foreach (var folder in myFolders)
                        {
                            // The summary fragment is made per folder and captures that folder.
                            // The shared card layout draws it in its header next to the Add User
                            // button.
                            RenderFragment summary = b =>
                            {
                                b.AddMarkupContent(0, "<span style=\"font-size:28px;\">📁</span>");
                                b.OpenElement(1, "div");
                                b.OpenElement(2, "div");
                                b.AddAttribute(3, "style", "font-weight:700; font-size:16px;");
                                b.AddContent(4, folder.Name);
                                b.CloseElement();
                                b.OpenElement(5, "div");
                                b.AddAttribute(6, "style", "font-size:12px; color:#6b7280;");
                                b.AddContent(7, $"{folder.Path} • {folder.DocumentCount} files");
                                b.CloseElement();
                                b.CloseElement();
                            };

                            // Every folder card reuses region 7, so cards are matched by their
                            // position in the list across renders.
                            builder.OpenRegion(7);
                            RenderResourceCard(builder, "folder", folder.Id, folder.Name,
                                summary, folderPermissions);
                            builder.CloseRegion();
                        }
                    }
                }

                // Checked separately from the folders tab, but activeTab holds a single name, so
                // only one list is drawn.
                if (activeTab == "documents")
                {
                    if (!myDocuments.Any())
                    {
                        builder.AddMarkupContent(8,
                            "<div class=\"empty-state\"><p>📄 You haven't uploaded any documents yet.</p></div>");
                    }
                    else
                    {
                        foreach (var doc in myDocuments)
                        {
                            RenderFragment summary = b =>
                            {
                                b.OpenElement(0, "span");
                                b.AddAttribute(1, "style", "font-size:28px;");
                                b.AddContent(2, doc.FileIcon);
                                b.CloseElement();
                                b.OpenElement(3, "div");
                                b.OpenElement(4, "div");
                                b.AddAttribute(5, "style", "font-weight:700; font-size:15px;");
                                b.AddContent(6, doc.Name);
                                b.CloseElement();
                                b.OpenElement(7, "div");
                                b.AddAttribute(8, "style", "font-size:12px; color:#6b7280;");
                                b.AddContent(9, $"📁 {doc.FolderPath} • {doc.FileSizeFormatted} • v{doc.CurrentVersion}");
                                b.CloseElement();
                                b.CloseElement();
                            };

                            builder.OpenRegion(9);
                            RenderResourceCard(builder, "document", doc.Id, doc.Name,
                                summary, documentPermissions);
                            builder.CloseRegion();
                        }
                    }
                }
            }

            // Drawn whenever a message is set. ShowToast's timer removes it by emptying
            // toastMessage.
            if (!string.IsNullOrEmpty(toastMessage))
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "toast " + (toastError ? "toast-error" : "toast-success"));
                builder.AddContent(12, toastMessage);
                builder.CloseElement();
            }

            // Drawn last, inside its own region, so the helper can number from zero.
            if (showGrantModal)
            {
                builder.OpenRegion(13);
                RenderGrantModal(builder);
                builder.CloseRegion();
            }
        }

        private void RenderTabButton(RenderTreeBuilder builder, string tab, string label,
            int count, bool divider)
        {
            // The click handler only changes activeTab. Because the callback's receiver is this
            // component, Blazor re-renders it after the click and the highlight and content
            // switch.
            var active = activeTab == tab;

            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { activeTab = tab; }));
            builder.AddAttribute(2, "style",
                "padding:10px 24px; border:none; cursor:pointer; font-size:14px; " +
                $"font-weight:{(active ? "700" : "400")}; " +
                $"background:{(active ? "#2563eb" : "white")}; " +
                $"color:{(active ? "white" : "#6b7280")};" +
                (divider ? " border-right:1px solid #e5e7eb;" : ""));
            // Shows the label with its list size, for example "📁 My Folders (3)" for three
            // folders.
            builder.AddContent(3, $"{label} ({count})");
            builder.CloseElement();
        }

        private void RenderResourceCard(RenderTreeBuilder builder, string resourceType,
            int resourceId, string resourceName, RenderFragment summary,
            Dictionary<int, List<UserPermissionDto>> permissions)
        {
            // Lays out one folder or document card. The header holds the caller's summary and an
            // Add User button, and the body holds either the only-you note or the permission
            // table.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "margin-bottom:16px;");

            // Card header
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style",
                "padding:16px 20px; border-bottom:1px solid #e5e7eb; " +
                "display:flex; align-items:center; justify-content:space-between;");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "style", "display:flex; align-items:center; gap:12px;");
            builder.AddContent(7, summary);
            builder.CloseElement();
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn btn-primary btn-sm");
            // The handler captures this card's type, id and name, so the modal opens for the right
            // resource.
            builder.AddAttribute(10, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => OpenGrantModal(resourceType, resourceId, resourceName)));
            builder.AddContent(11, "➕ Add User");
            builder.CloseElement();
            builder.CloseElement();

            // Card body
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", "padding:12px 20px;");
            // A missing entry and an empty list are treated the same. A resource whose permission
            // load failed also shows the only-you note.
            if (!permissions.ContainsKey(resourceId) || !permissions[resourceId].Any())
            {
                builder.AddMarkupContent(14,
                    "<div style=\"color:#9ca3af; font-size:13px; padding:8px 0;\">" +
                    $"🔒 Only you have access to this {resourceType}</div>");
            }
            else
            {
                builder.OpenRegion(15);
                RenderPermissionTable(builder, resourceType, resourceId, permissions[resourceId]);
                builder.CloseRegion();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderPermissionTable(RenderTreeBuilder builder, string resourceType,
            int resourceId, List<UserPermissionDto> perms)
        {
            const string headerStyle =
                "padding:8px 12px; text-align:left; font-weight:600; border-bottom:1px solid #e5e7eb;";

            // Draws one row per grant in the order the service returned them, under a static
            // header of markup. Each row has the user's name and email, a badge using the DTO's
            // label and color, the granter, the expiry, and edit and revoke buttons.
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "style", "width:100%; border-collapse:collapse; font-size:14px;");
            builder.AddMarkupContent(2,
                "<thead><tr style=\"background:#f9fafb;\">" +
                $"<th style=\"{headerStyle}\">User</th>" +
                $"<th style=\"{headerStyle}\">Permission</th>" +
                $"<th style=\"{headerStyle}\">Granted By</th>" +
                $"<th style=\"{headerStyle}\">Expires</th>" +
                "<th style=\"padding:8px 12px; border-bottom:1px solid #e5e7eb;\"></th>" +
                "</tr></thead>");

            builder.OpenElement(3, "tbody");
            foreach (var perm in perms)
            {
                builder.OpenElement(4, "tr");
                builder.AddAttribute(5, "style", "border-bottom:1px solid #f3f4f6;");

                // User
                builder.OpenElement(6, "td");
                builder.AddAttribute(7, "style", "padding:10px 12px;");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "style", "font-weight:600;");
                builder.AddContent(10, perm.UserFullName);
                builder.CloseElement();
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "style", "font-size:12px; color:#6b7280;");
                builder.AddContent(13, perm.UserEmail);
                builder.CloseElement();
                builder.CloseElement();

                // Permission
                builder.OpenElement(14, "td");
                builder.AddAttribute(15, "style", "padding:10px 12px;");
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "style",
                    "padding:4px 10px; border-radius:12px; font-size:12px; font-weight:600; " +
                    $"color:white; background:{perm.PermissionColor};");
                builder.AddContent(18, perm.PermissionLabel);
                builder.CloseElement();
                builder.CloseElement();

                // Granted by
                builder.OpenElement(19, "td");
                builder.AddAttribute(20, "style", "padding:10px 12px; color:#6b7280; font-size:13px;");
                builder.AddContent(21, perm.GrantedByName);
                builder.CloseElement();

                // Expires
                builder.OpenElement(22, "td");
                builder.AddAttribute(23, "style", "padding:10px 12px; font-size:13px;");
                // Expired grants stay listed in red with a warning prefix. The date uses an
                // abbreviated month name, a two-digit day and a four-digit year in the current
                // culture.
                if (perm.ExpiresAt.HasValue)
                {
                    builder.OpenElement(24, "span");
                    builder.AddAttribute(25, "style", $"color:{(perm.IsExpired ? "#dc2626" : "#6b7280")};");
                    builder.AddContent(26, (perm.IsExpired ? "⚠️ Expired " : "")
                        + perm.ExpiresAt.Value.ToString("MMM dd, yyyy"));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(27, "<span style=\"color:#9ca3af;\">Never</span>");
                }
                builder.CloseElement();

                // Actions
                builder.OpenElement(28, "td");
                builder.AddAttribute(29, "style", "padding:10px 12px; text-align:right;");
                builder.OpenElement(30, "button");
                // The foreach variable is fresh on each pass, so each row's buttons act on that
                // row's grant.
                builder.AddAttribute(31, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => EditPermission(resourceType, resourceId, perm)));
                builder.AddAttribute(32, "style",
                    "background:none; border:1px solid #e5e7eb; border-radius:4px; " +
                    "padding:4px 10px; font-size:12px; cursor:pointer; margin-right:4px;");
                builder.AddContent(33, "✏️");
                builder.CloseElement();
                builder.OpenElement(34, "button");
                // The user id picks the grant to revoke; the full name is used only in the toast
                // text.
                builder.AddAttribute(35, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => RevokePermission(resourceType, resourceId, perm.UserId, perm.UserFullName)));
                builder.AddAttribute(36, "style",
                    "background:none; border:1px solid #fca5a5; border-radius:4px; " +
                    "padding:4px 10px; font-size:12px; cursor:pointer; color:#dc2626;");
                builder.AddContent(37, "🗑️");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Draws the shared grant and edit dialog from the modal fields. A click on the dark
        /// overlay closes it. The dialog stops click propagation, so clicks inside it never reach
        /// the overlay.
        /// </summary>
        private void RenderGrantModal(RenderTreeBuilder builder)
        {
            // Overlay
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style",
                "position:fixed; top:0; left:0; width:100%; height:100%; " +
                "background:rgba(0,0,0,0.6); z-index:99999; " +
                "display:flex; align-items:center; justify-content:center; padding:20px;");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseGrantModal));

            // Dialog
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style",
                "background:white; border-radius:12px; width:520px; max-width:95vw; " +
                "max-height:90vh; overflow-y:auto; box-shadow:0 20px 60px rgba(0,0,0,0.4);");
            builder.AddEventStopPropagationAttribute(5, "onclick", true);

            // Header
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "style",
                "padding:20px 24px; border-bottom:1px solid #e5e7eb; " +
                "display:flex; justify-content:space-between; align-items:center;");
            builder.OpenElement(8, "div");
            builder.OpenElement(9, "h4");
            builder.AddAttribute(10, "style", "font-size:17px; font-weight:700; margin:0;");
            builder.AddContent(11, isEditing ? "✏️ Edit Permission" : "➕ Grant Access");
            builder.CloseElement();
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", "font-size:13px; color:#6b7280; margin-top:4px;");
            builder.AddContent(14, $"{(grantResourceType == "folder" ? "📁" : "📄")} {grantResourceName}");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseGrantModal));
            builder.AddAttribute(17, "style", "background:none; border:none; font-size:20px; cursor:pointer; color:#6b7280;");
            builder.AddContent(18, "✕");
            builder.CloseElement();
            builder.CloseElement();

            // Body
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "style", "padding:24px;");

            // New grants show the user search. Edits show the fixed user of the permission being
            // edited, because that user cannot be changed here.
            if (!isEditing)
            {
                builder.OpenRegion(21);
                RenderUserPicker(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "style",
                    "padding:10px 14px; background:#f9fafb; border-radius:6px; margin-bottom:16px; font-size:14px;");
                builder.OpenElement(24, "strong");
                builder.AddContent(25, editingPermission?.UserFullName);
                builder.CloseElement();
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "style", "color:#6b7280;");
                builder.AddContent(28, $" — {editingPermission?.UserEmail}");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenRegion(29);
            RenderPermissionPicker(builder);
            builder.CloseRegion();

            // Expiry
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "form-group");
            builder.AddMarkupContent(32, "<label>Access Expires (optional)</label>");
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "type", "date");
            builder.AddAttribute(35, "class", "form-control");
            // The picker refuses days before today's local date. HTML date inputs use
            // "yyyy-MM-dd", so formatting and parsing both use that pattern with the invariant
            // culture.
            builder.AddAttribute(36, "min", DateTime.Now.ToString("yyyy-MM-dd"));
            builder.AddAttribute(37, "value",
                BindConverter.FormatValue(grantExpiry, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // This is the manual form of a two-way bind. onchange parses the input back into
            // grantExpiry, and SetUpdatesAttributeName tells the renderer that this event changes
            // the value attribute, so the element is kept in step.
            builder.AddAttribute(38, "onchange",
                EventCallback.Factory.CreateBinder(this, value => grantExpiry = value,
                    grantExpiry, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(39,
                "<small style=\"font-size:12px; color:#6b7280;\">Leave blank for permanent access</small>");
            builder.CloseElement();

            // The error sits at the bottom of the body and is cleared at the start of each save
            // attempt.
            if (!string.IsNullOrEmpty(modalError))
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "style",
                    "padding:10px 14px; background:#fee2e2; border-radius:6px; color:#b91c1c; font-size:14px;");
                builder.AddContent(42, $"⚠️ {modalError}");
                builder.CloseElement();
            }

            builder.CloseElement();

            // Footer
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style",
                "padding:16px 24px; border-top:1px solid #e5e7eb; background:#f9fafb; " +
                "border-radius:0 0 12px 12px; display:flex; justify-content:flex-end; gap:8px;");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "btn btn-outline");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseGrantModal));
            builder.AddContent(48, "Cancel");
            builder.CloseElement();
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "btn btn-primary");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePermission));
            // Disabled while a save request runs, so a second click cannot send the grant again.
            builder.AddAttribute(52, "disabled", isSaving);
            builder.AddContent(53, isSaving ? "Saving..." : isEditing ? "Update Permission" : "Grant Access");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the search box, the results dropdown and the picked-user box. The input's value
        /// is written from userSearch on each render, so emptying userSearch in SelectGrantUser
        /// also empties the box.
        /// </summary>
        private void RenderUserPicker(RenderTreeBuilder builder)
        {
            const string avatarStyle =
                "width:32px; height:32px; background:#2563eb; border-radius:50%; " +
                "display:flex; align-items:center; justify-content:center; " +
                "color:white; font-weight:700; font-size:13px;";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-group");
            builder.AddMarkupContent(2, "<label>Search User *</label>");
            builder.OpenElement(3, "input");
            builder.AddAttribute(4, "class", "form-control");
            builder.AddAttribute(5, "value", userSearch);
            builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUserSearch));
            builder.AddAttribute(7, "placeholder", "Type name or email...");
            builder.CloseElement();

            if (userSearchResults.Any())
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "style",
                    "border:1px solid #e5e7eb; border-radius:6px; background:white; " +
                    "box-shadow:0 4px 12px rgba(0,0,0,0.1); margin-top:4px; " +
                    "max-height:200px; overflow-y:auto;");
                foreach (var user in userSearchResults)
                {
                    builder.OpenElement(10, "div");
                    builder.AddAttribute(11, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectGrantUser(user)));
                    builder.AddAttribute(12, "style",
                        "padding:10px 14px; cursor:pointer; display:flex; " +
                        "align-items:center; gap:10px; font-size:14px;");
                    // The hover highlight is inline browser script on the element, not a Blazor
                    // event, so it causes no re-render.
                    builder.AddAttribute(13, "onmouseover", "this.style.background='#f9fafb'");
                    builder.AddAttribute(14, "onmouseout", "this.style.background='white'");
                    builder.OpenElement(15, "div");
                    builder.AddAttribute(16, "style", avatarStyle + " flex-shrink:0;");
                    // The avatar shows the first character of the user's first name.
                    builder.AddContent(17, user.FirstName.FirstOrDefault());
                    builder.CloseElement();
                    builder.OpenElement(18, "div");
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "style", "font-weight:600;");
                    builder.AddContent(21, user.FullName);
                    builder.CloseElement();
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "style", "font-size:12px; color:#6b7280;");
                    builder.AddContent(24, user.Email);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The picked-user box and the dropdown can both show if the user types again after
            // picking. A new pick replaces the old selection.
            if (selectedGrantUser != null)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "style",
                    "margin-top:8px; padding:10px 14px; background:#eff6ff; " +
                    "border:1px solid #bfdbfe; border-radius:6px; " +
                    "display:flex; align-items:center; gap:10px;");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "style", avatarStyle);
                builder.AddContent(29, selectedGrantUser.FirstName.FirstOrDefault());
                builder.CloseElement();
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "style", "flex:1;");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "style", "font-weight:600; color:#1d4ed8;");
                builder.AddContent(34, selectedGrantUser.FullName);
                builder.CloseElement();
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "style", "font-size:12px; color:#6b7280;");
                builder.AddContent(37, selectedGrantUser.Email);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(38, "button");
                // The ✕ only drops the selection, and SavePermission then asks for a user again.
                builder.AddAttribute(39, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => { selectedGrantUser = null; }));
                builder.AddAttribute(40, "style", "background:none; border:none; cursor:pointer; color:#6b7280;");
                builder.AddContent(41, "✕");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Offers two ways to set the same value. Preset cards replace the whole bit set, and flag
        /// chips toggle single bits. A card is highlighted only when selectedPermission equals its
        /// value exactly, so after a toggle that breaks the match no card is highlighted.
        /// </summary>
        private void RenderPermissionPicker(RenderTreeBuilder builder)
        {
            // Presets
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-group");
            builder.AddMarkupContent(2, "<label>Permission Level *</label>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "display:grid; grid-template-columns:1fr 1fr; gap:8px; margin-bottom:12px;");
            foreach (var (label, value) in PermissionFlags.Presets)
            {
                var on = selectedPermission == value;

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPreset(value)));
                builder.AddAttribute(7, "style",
                    $"padding:10px 14px; border:2px solid {(on ? "#2563eb" : "#e5e7eb")}; " +
                    "border-radius:8px; cursor:pointer; font-size:13px; " +
                    $"background:{(on ? "#eff6ff" : "white")}; transition:all 0.2s;");
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "style", $"font-weight:600; color:{(on ? "#1d4ed8" : "#111827")};");
                builder.AddContent(10, label);
                builder.CloseElement();
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "style", "font-size:11px; color:#6b7280; margin-top:2px;");
                builder.AddContent(13, PermissionFlags.Describe(value));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Individual flags
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "form-group");
            builder.AddMarkupContent(16,
                "<label style=\"font-size:13px; color:#6b7280;\">Or customize individual permissions:</label>");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "style", "display:flex; flex-wrap:wrap; gap:8px; margin-top:8px;");
            foreach (var (label, flag) in PermissionFlags.AllFlags)
            {
                // Each chip's check mark is read from the current bit set, so picking a preset
                // updates every chip too.
                var set = PermissionFlags.HasFlag(selectedPermission, flag);

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlag(flag)));
                builder.AddAttribute(21, "style",
                    $"padding:6px 12px; border:1px solid {(set ? "#2563eb" : "#e5e7eb")}; " +
                    "border-radius:6px; cursor:pointer; font-size:13px; font-weight:500; " +
                    $"background:{(set ? "#eff6ff" : "white")}; " +
                    $"color:{(set ? "#1d4ed8" : "#374151")}; " +
                    "transition:all 0.2s; user-select:none;");
                builder.AddContent(22, $"{(set ? "✅" : "⬜")} {label}");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
