/*
 * A Blazor page at the root route that greets the signed-in user and shows three counts: folders,
 * pending signature requests and completed signature requests. Below the counts it lists each
 * pending request with a link to its document, then shows up to six root folders as clickable
 * cards. OnInitializedAsync first runs LoadDataAsync, which fetches root folders and pending
 * requests at the same time. It then fetches the user's own requests to count the completed ones.
 * BuildRenderTree writes the markup by hand from the fields those loads fill, so until they finish
 * the page shows zero counts and a loading message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Services;

namespace DocuVault.Blazor.Pages;

[Route("/")]
public class Dashboard : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private FolderApiService FolderService { get; set; } = null!;
    [Inject] private SignatureApiService SignatureService { get; set; } = null!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = null!;

    /// <summary>
    /// Both lists start empty so BuildRenderTree can call Count and Any before any data arrives.
    /// They are replaced only when the matching call reports Success.
    /// </summary>
    private List<FolderDto> folders = new();
    private List<SignatureRequestDto> pendingSignatures = new();
    /// <summary>
    /// Starts true so the first render, which happens before the loads finish, shows "Loading..."
    /// in the folder card rather than the empty state.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Stays 0 until the separate request in OnInitializedAsync returns.
    /// </summary>
    private int completedSignatures;

    /// <summary>
    /// Sequence numbers mark positions in this method, not output elements. Inside the foreach
    /// loops the same numbers repeat on every pass, so Blazor's diff matches list items by their
    /// position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Header
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");
        builder.OpenElement(2, "h2");
        builder.AddMarkupContent(3, "👋 Welcome back, ");
        // When there is no current user the null-conditional gives null, AddContent renders
        // nothing, and the heading reads "Welcome back, !".
        builder.AddContent(4, AuthState.CurrentUser?.FirstName);
        builder.AddContent(5, "!");
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "text-muted");
        // This is evaluated on every render with the local clock and shows the full weekday, full
        // month name, two-digit day and four-digit year.
        builder.AddContent(9, DateTime.Now.ToString("dddd, MMMM dd yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n\r\n\r\n");

        // Statistics
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "stats-grid");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "stat-card");
        builder.AddMarkupContent(15, "<div class=\"stat-icon\">📁</div>\r\n        ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "stat-info");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "stat-value");
        builder.AddContent(20, folders.Count);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n            ");
        builder.AddMarkupContent(22, "<div class=\"stat-label\">Folders</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n\r\n    ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "stat-card stat-warning");
        builder.AddMarkupContent(26, "<div class=\"stat-icon\">✍\uFE0F</div>\r\n        ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "stat-info");
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "stat-value");
        builder.AddContent(31, pendingSignatures.Count);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n            ");
        builder.AddMarkupContent(33, "<div class=\"stat-label\">Pending Signatures</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n\r\n    ");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "stat-card stat-success");
        builder.AddMarkupContent(37, "<div class=\"stat-icon\">✅</div>\r\n        ");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "stat-info");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "stat-value");
        // Shows the full number of completed requests, not only the ones listed on this page.
        builder.AddContent(42, completedSignatures);
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n            ");
        builder.AddMarkupContent(44, "<div class=\"stat-label\">Completed Signatures</div>");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the stats-grid element opened before the first card.
        builder.CloseElement();

        // Pending signatures
        if (pendingSignatures.Any())
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "card mt-4");
            builder.AddMarkupContent(47, "<div class=\"card-header\"><h4>✍\uFE0F Pending Your Signature</h4></div>\r\n        ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "card-body");

            foreach (var sig in pendingSignatures)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "signature-item");

                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "sig-info");
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "sig-title");
                builder.AddContent(56, sig.Title);
                builder.CloseElement();
                builder.AddMarkupContent(57, "\r\n                        ");
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "sig-doc");
                builder.AddMarkupContent(60, "📄 ");
                builder.AddContent(61, sig.DocumentName);
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                        ");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "sig-meta");
                builder.AddMarkupContent(65, "\r\n                            By ");
                builder.AddContent(66, sig.CreatedByName);
                if (sig.DueDate.HasValue)
                {
                    // DueDate is known to have a value here. A request due before the current
                    // local time gets the class "due-date overdue". Otherwise the class is
                    // "due-date " with a trailing space.
                    var overdue = sig.DueDate < DateTime.Now ? "overdue" : "";
                    builder.OpenElement(67, "span");
                    builder.AddAttribute(68, "class", "due-date " + overdue);
                    builder.AddMarkupContent(69, "\r\n                                    • Due ");
                    // Only the month and day are shown, so due dates in other years look the same
                    // as ones in this year.
                    builder.AddContent(70, sig.DueDate.Value.ToString("MMM dd"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(71, "\r\n                    ");

                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "class", "btn btn-primary btn-sm");
                // C# gives each foreach pass its own sig, so every button navigates to the
                // DocumentId of its own request.
                builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Nav.NavigateTo($"/documents/{sig.DocumentId}")));
                builder.AddMarkupContent(75, "\r\n                        Review & Sign\r\n                    ");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // Folders
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "card mt-4");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "card-header");
        builder.AddMarkupContent(80, "<h4>📁 Your Folders</h4>\r\n        ");
        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "class", "btn btn-sm btn-outline");
        // Both this button and the empty-state button lead to the same folders list route.
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Nav.NavigateTo("/folders")));
        builder.AddMarkupContent(84, "\r\n            View All\r\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(85, "\r\n    ");

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "card-body");
        // isLoading affects only this card body. The statistics above always render from whatever
        // the fields currently hold.
        if (isLoading)
        {
            builder.AddMarkupContent(88, "<div class=\"loading\">Loading...</div>");
        }
        else if (!folders.Any())
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "empty-state");
            builder.AddMarkupContent(91, "<p>No folders yet.</p>\r\n                ");
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "class", "btn btn-primary");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Nav.NavigateTo("/folders")));
            builder.AddMarkupContent(95, "\r\n                    Create First Folder\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "folder-grid");
            // At most six cards are drawn, while the stat card shows the full count. For example,
            // with 10 folders the stat reads 10 and six cards appear, in the order the service
            // returned them.
            foreach (var folder in folders.Take(6))
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "folder-card");
                // The whole card is the click target and opens that folder's route by its Id.
                builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Nav.NavigateTo($"/folders/{folder.Id}")));
                builder.AddMarkupContent(101, "<div class=\"folder-icon\">📁</div>\r\n                        ");
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "folder-name");
                builder.AddContent(104, folder.Name);
                builder.CloseElement();
                builder.AddMarkupContent(105, "\r\n                        ");
                builder.OpenElement(106, "div");
                builder.AddAttribute(107, "class", "folder-meta");
                // Shows the document and subfolder counts as text, for example "3 files • 2
                // folders".
                builder.AddContent(108, folder.DocumentCount);
                builder.AddMarkupContent(109, " files • ");
                builder.AddContent(110, folder.SubFolderCount);
                builder.AddMarkupContent(111, " folders\r\n                        ");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await LoadDataAsync();
        // This runs only after LoadDataAsync has finished, making it a third, sequential request.
        // A missing Data gives 0, and only a Status exactly equal to "Completed" is counted.
        // Blazor renders again when the whole method completes, so the folder and pending changes
        // appear together with this count.
        completedSignatures = (await SignatureService.GetMyRequestsAsync()).Data?.Count(r => r.Status == "Completed") ?? 0;
    }

    private async Task LoadDataAsync()
    {
        isLoading = true;

        // Both calls start before either is awaited, so the two requests are in flight at the same
        // time.
        var foldersTask = FolderService.GetRootFoldersAsync();
        var signaturesTask = SignatureService.GetMyPendingAsync();

        // If either task throws, the exception leaves this method here and isLoading is not
        // cleared.
        await Task.WhenAll(foldersTask, signaturesTask);

        // The task has already completed, so awaiting it again just returns its result.
        var foldersResult = await foldersTask;
        if (foldersResult.Success)
        {
            // A successful result with null Data becomes an empty list. A failed result leaves the
            // previous list in place.
            folders = foldersResult.Data ?? new();
        }

        var signaturesResult = await signaturesTask;
        if (signaturesResult.Success)
        {
            pendingSignatures = signaturesResult.Data ?? new();
        }

        // This is cleared even when one or both calls failed, so with no folders loaded the folder
        // card then shows its empty state.
        isLoading = false;
    }
}
