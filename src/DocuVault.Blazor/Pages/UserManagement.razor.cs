/*
 * Renders the admin user-management page, which lists users one page at a time with a search box
 * and a role filter, and opens a modal dialog to create or edit a user. Every change to search,
 * role or page resets or moves currentPage and then calls LoadUsers, which asks UserApiService for
 * that page and stores the reply in pagedResult and users. SaveUser, ToggleActive and ResendInvite
 * call the same service, report the outcome through ShowMessage, and reload the list after a
 * successful change. All state lives in private fields that BuildRenderTree reads on each render.
 * The modal's mode is chosen by editingUser: null means create and non-null means edit.
 */
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DocuVault.Blazor.Pages;

/// <summary>
/// The markup is built by hand in BuildRenderTree. The handlers only change fields, and the
/// EventCallbacks bound to this component make Blazor re-render once each handler finishes.
/// </summary>
[Authorize(Roles = "SuperAdmin,Admin")]
[Route("/admin/users")]
public class UserManagement : ComponentBase
{
    [Inject]
    private AppAuthStateProvider AuthState { get; set; } = default!;

    [Inject]
    private UserApiService UserService { get; set; } = default!;

    // State
    private List<UserDto> users = new();
    /// <summary>
    /// Starts true, so the first render shows the spinner until OnInitializedAsync has finished its
    /// first load.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// One-based page number sent to the server. A change of search text or role filter puts it
    /// back to 1.
    /// </summary>
    private int currentPage = 1;
    /// <summary>
    /// Stays null until the first successful load. The render reads TotalCount, TotalPages and the
    /// HasPreviousPage and HasNextPage flags from it.
    /// </summary>
    private PagedResult<UserDto>? pagedResult;
    // Filters
    private string searchQuery = string.Empty;
    /// <summary>
    /// An empty string means no role filter and matches the value of the "All Roles" option.
    /// </summary>
    private string roleFilter = string.Empty;

    // Form
    private bool showModal = false;
    /// <summary>
    /// True while SaveUser waits on the service. It disables the save button and changes its label
    /// to "Saving...".
    /// </summary>
    private bool isSaving = false;
    /// <summary>
    /// The row being edited, or null in create mode. It picks the modal heading, whether the email
    /// input is disabled, which create-only fields are drawn, the button label and the branch taken
    /// in SaveUser.
    /// </summary>
    private UserDto? editingUser = null;
    /// <summary>
    /// Holds the editable fields for both modes. In create mode SaveUser copies them into a
    /// CreateUserRequest.
    /// </summary>
    private UpdateUserRequest form = new();
    /// <summary>
    /// The email is kept apart from form. Only create sends it, and the email input is disabled
    /// while editing.
    /// </summary>
    private string formEmail = string.Empty;
    /// <summary>
    /// 1 is drawn as Internal and 2 as External, both in the create select and in the row badges.
    /// </summary>
    private int newUserType = 1;
    /// <summary>
    /// The default has to equal one of the role option values, here the first one, so the select
    /// opens on a real choice.
    /// </summary>
    private string newUserRole = "InternalUser";
    /// <summary>
    /// Sent only when newUserType is 1. External users get an invite instead.
    /// </summary>
    private string newUserPassword = string.Empty;

    // Message
    private string message = string.Empty;
    /// <summary>
    /// Chooses toast-error or toast-success as the toast's class.
    /// </summary>
    private bool messageIsError = false;
    // Counts the messages shown, so a clear timer knows whether a newer message has come since.
    private int messageVersion;

    /// <summary>
    /// Sequence numbers are fixed literals, so the renderer can match each node between renders.
    /// Numbers inside the foreach repeat for every row, and gaps in the numbering do no harm. Keep
    /// each number tied to its source position rather than computing it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");
        builder.AddMarkupContent(2, "<h2>👥 User Management</h2> ");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "btn btn-primary");
        // Creating the callback with this as receiver makes the component re-render after
        // ShowCreateModal sets showModal.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreateModal));
        builder.AddMarkupContent(6, "➕ Add User");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "filter-bar");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "class", "form-control search-input");
        builder.AddAttribute(12, "placeholder", "🔍 Search by name or email...");
        // Fires on every keystroke, so each character typed starts a load of page 1 for the new
        // text.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
        builder.AddAttribute(14, "value", BindConverter.FormatValue(searchQuery));
        // The onchange binder also writes searchQuery when the input loses focus.
        // SetUpdatesAttributeName tells the renderer that value is kept by this binding.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => searchQuery = value, searchQuery));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "select");
        builder.AddAttribute(18, "class", "form-control role-filter");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(roleFilter));
        // Picking a role stores it, goes back to page 1 and reloads. The old page number may not
        // exist under the new filter.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            roleFilter = value;
            currentPage = 1;
            await LoadUsers();
        }, roleFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(21, "option");
        builder.AddAttribute(22, "value", string.Empty);
        builder.AddContent(23, "All Roles");
        builder.CloseElement();
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "SuperAdmin");
        builder.AddContent(27, "Super Admin");
        builder.CloseElement();
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value", "Admin");
        builder.AddContent(31, "Admin");
        builder.CloseElement();
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value", "InternalUser");
        builder.AddContent(35, "Internal User");
        builder.CloseElement();
        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value", "ExternalUser");
        builder.AddContent(39, "External User");
        builder.CloseElement();
        builder.OpenElement(41, "option");
        builder.AddAttribute(42, "value", "Viewer");
        builder.AddContent(43, "Viewer");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The table, counts and pagination are drawn only when no load is in progress. The modal
        // and toast below are drawn either way.
        if (isLoading)
        {
            builder.AddMarkupContent(44, "<div class=\"loading-spinner\">⏳ Loading users...</div>");
        }
        else
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "user-stats");
            builder.OpenElement(47, "span");
            builder.AddContent(48, "Total: ");
            builder.OpenElement(49, "strong");
            // Total comes from the server across all pages. Active and External below count only
            // the rows of the current page, at most 20.
            builder.AddContent(50, pagedResult?.TotalCount ?? 0);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(51, " ");
            builder.OpenElement(52, "span");
            builder.AddContent(53, "Active: ");
            builder.OpenElement(54, "strong");
            // For example, a page with 20 rows of which 3 are inactive shows Active: 17, even when
            // TotalCount is 45.
            builder.AddContent(55, users.Count(u => u.IsActive));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, " ");
            builder.OpenElement(57, "span");
            builder.AddContent(58, "External: ");
            builder.OpenElement(59, "strong");
            builder.AddContent(60, users.Count(u => u.UserType == 2));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "card");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "card-body p-0");
            builder.OpenElement(65, "table");
            builder.AddAttribute(66, "class", "users-table");
            // The header's six columns must stay in step with the six td elements written for each
            // row.
            builder.AddMarkupContent(67, "<thead><tr><th>User</th><th>Role</th><th>Type</th><th>Status</th><th>Last Login</th><th>Actions</th></tr></thead>");
            builder.OpenElement(68, "tbody");
            foreach (var user in users)
            {
                builder.OpenElement(69, "tr");
                // Inactive users get an extra class, which the page's styles can use to mark them
                // out.
                builder.AddAttribute(70, "class", user.IsActive ? "" : "inactive-row");

                builder.OpenElement(71, "td");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "user-cell");
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "user-avatar-sm");
                // The avatar is the first character of the first name. For an empty first name
                // FirstOrDefault yields the default char.
                builder.AddContent(76, user.FirstName.FirstOrDefault());
                builder.CloseElement();
                builder.AddMarkupContent(77, " ");
                builder.OpenElement(78, "div");
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "user-name");
                builder.AddContent(81, user.FullName);
                builder.CloseElement();
                builder.AddMarkupContent(82, " ");
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "user-email");
                builder.AddContent(85, user.Email);
                builder.CloseElement();
                // The organization line is drawn only when the user has a non-empty organization.
                if (!string.IsNullOrEmpty(user.Organization))
                {
                    builder.OpenElement(86, "div");
                    builder.AddAttribute(87, "class", "user-org");
                    builder.AddMarkupContent(88, "🏢 ");
                    builder.AddContent(89, user.Organization);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(90, " ");
                builder.OpenElement(91, "td");
                // One badge for each role the user holds, coloured by GetRoleColor.
                foreach (var role in user.Roles)
                {
                    builder.OpenElement(92, "span");
                    builder.AddAttribute(93, "class", "badge badge-" + GetRoleColor(role));
                    builder.AddContent(94, role);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(95, " ");
                builder.OpenElement(96, "td");
                builder.OpenElement(97, "span");
                // Any type other than 1, not just 2, shows as External.
                builder.AddAttribute(98, "class", "badge " + (user.UserType == 1 ? "badge-info" : "badge-secondary"));
                builder.AddContent(99, user.UserType == 1 ? "Internal" : "External");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(100, " ");
                builder.OpenElement(101, "td");
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "class", "badge " + (user.IsActive ? "badge-success" : "badge-danger"));
                builder.AddContent(104, user.IsActive ? "Active" : "Inactive");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(105, " ");
                builder.OpenElement(106, "td");
                // The date uses the current culture, for example "Mar 05, 2024". A null value
                // shows "Never".
                builder.AddContent(107, user.LastLoginAt.HasValue ? user.LastLoginAt.Value.ToString("MMM dd, yyyy") : "Never");
                builder.CloseElement();

                builder.AddMarkupContent(108, " ");
                builder.OpenElement(109, "td");
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "action-btns");
                builder.OpenElement(112, "button");
                builder.AddAttribute(113, "class", "btn btn-xs btn-outline");
                // Each foreach iteration has its own user variable, so each button's lambda edits
                // its own row.
                builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUser(user)));
                builder.AddAttribute(115, "title", "Edit");
                builder.AddMarkupContent(116, "✏\uFE0F");
                builder.CloseElement();
                // Resending an invite is offered only for external users.
                if (user.UserType == 2)
                {
                    builder.OpenElement(117, "button");
                    builder.AddAttribute(118, "class", "btn btn-xs btn-outline");
                    builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResendInvite(user.Id)));
                    builder.AddAttribute(120, "title", "Resend Invite");
                    builder.AddMarkupContent(121, "📧");
                    builder.CloseElement();
                }
                // The toggle is shown only to a super admin and never on their own row. With no
                // current user both checks fail, so it is hidden.
                if (AuthState.CurrentUser?.IsSuperAdmin == true && user.Id != AuthState.CurrentUser?.Id)
                {
                    builder.OpenElement(122, "button");
                    builder.AddAttribute(123, "class", "btn btn-xs btn-warning");
                    builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActive(user)));
                    builder.AddAttribute(125, "title", user.IsActive ? "Deactivate" : "Activate");
                    builder.AddContent(126, user.IsActive ? "🔒" : "🔓");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Pagination appears only when there is more than one page.
            if (pagedResult != null && pagedResult.TotalPages > 1)
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "pagination");
                builder.OpenElement(129, "button");
                builder.AddAttribute(130, "class", "btn btn-xs btn-outline");
                builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
                // A false value for a boolean attribute makes Blazor leave disabled off, so the
                // button is enabled.
                builder.AddAttribute(132, "disabled", !pagedResult.HasPreviousPage);
                builder.AddMarkupContent(133, "← Prev");
                builder.CloseElement();
                builder.AddMarkupContent(134, " ");
                builder.OpenElement(135, "span");
                builder.AddContent(136, "Page ");
                // Shows the page this component asked for, not a page number echoed by the server.
                builder.AddContent(137, currentPage);
                builder.AddContent(138, " of ");
                builder.AddContent(139, pagedResult.TotalPages);
                builder.CloseElement();
                builder.AddMarkupContent(140, " ");
                builder.OpenElement(141, "button");
                builder.AddAttribute(142, "class", "btn btn-xs btn-outline");
                builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
                builder.AddAttribute(144, "disabled", !pagedResult.HasNextPage);
                builder.AddMarkupContent(145, "Next →");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (showModal)
        {
            builder.OpenElement(146, "div");
            // Full-screen backdrop with a high z-index. Clicking it closes the modal.
            builder.AddAttribute(147, "style", "position:fixed; top:0; left:0; width:100%; height:100%; background:rgba(0,0,0,0.6); z-index:99999; display:flex; align-items:center; justify-content:center; padding:20px;");
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "style", "background:white; border-radius:12px; width:500px; max-width:95vw; max-height:90vh; overflow-y:auto; box-shadow:0 20px 60px rgba(0,0,0,0.4);");
            // Stops clicks inside the dialog from bubbling to the backdrop, which would otherwise
            // close the modal on any click in the form.
            builder.AddEventStopPropagationAttribute(151, "onclick", true);

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "modal-header");
            builder.OpenElement(154, "h4");
            // The same editingUser check decides the save button's label and the branch taken in
            // SaveUser.
            builder.AddContent(155, editingUser == null ? "Add New User" : "Edit User");
            builder.CloseElement();
            builder.AddMarkupContent(156, " ");
            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
            builder.AddMarkupContent(159, "✕");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(160, " ");
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "modal-body");

            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "form-row");
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "form-group");
            builder.AddMarkupContent(167, "<label>First Name *</label> ");
            builder.OpenElement(168, "input");
            builder.AddAttribute(169, "class", "form-control");
            // Each field binds through onchange, so form is updated when the input loses focus,
            // not on every key.
            builder.AddAttribute(170, "value", BindConverter.FormatValue(form.FirstName));
            builder.AddAttribute(171, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.FirstName = value, form.FirstName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(172, " ");
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "form-group");
            builder.AddMarkupContent(175, "<label>Last Name *</label> ");
            builder.OpenElement(176, "input");
            builder.AddAttribute(177, "class", "form-control");
            builder.AddAttribute(178, "value", BindConverter.FormatValue(form.LastName));
            builder.AddAttribute(179, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.LastName = value, form.LastName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(180, " ");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "form-group");
            builder.AddMarkupContent(183, "<label>Email Address *</label> ");
            builder.OpenElement(184, "input");
            builder.AddAttribute(185, "type", "email");
            builder.AddAttribute(186, "class", "form-control");
            // Editing keeps the address read-only, since the update request is built from form,
            // which holds no email.
            builder.AddAttribute(187, "disabled", editingUser != null);
            builder.AddAttribute(188, "value", BindConverter.FormatValue(formEmail));
            builder.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => formEmail = value, formEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(190, " ");
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "form-row");
            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "form-group");
            builder.AddMarkupContent(195, "<label>Organization</label> ");
            builder.OpenElement(196, "input");
            builder.AddAttribute(197, "class", "form-control");
            builder.AddAttribute(198, "value", BindConverter.FormatValue(form.Organization));
            builder.AddAttribute(199, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.Organization = value, form.Organization));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(200, " ");
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "form-group");
            builder.AddMarkupContent(203, "<label>Job Title</label> ");
            builder.OpenElement(204, "input");
            builder.AddAttribute(205, "class", "form-control");
            builder.AddAttribute(206, "value", BindConverter.FormatValue(form.JobTitle));
            builder.AddAttribute(207, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => form.JobTitle = value, form.JobTitle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // User type, role and password or invite are asked for only when creating. Editing
            // leaves them as they are.
            if (editingUser == null)
            {
                builder.OpenElement(208, "div");
                builder.AddAttribute(209, "class", "form-row");
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "form-group");
                builder.AddMarkupContent(212, "<label>User Type *</label> ");
                builder.OpenElement(213, "select");
                builder.AddAttribute(214, "class", "form-control");
                builder.AddAttribute(215, "value", BindConverter.FormatValue(newUserType));
                // The int binder turns the option value "1" or "2" into newUserType. The re-render
                // after the change swaps the password field for the invite note below.
                builder.AddAttribute(216, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => newUserType = value, newUserType));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(217, "option");
                builder.AddAttribute(218, "value", "1");
                builder.AddContent(219, "Internal Employee");
                builder.CloseElement();
                builder.OpenElement(221, "option");
                builder.AddAttribute(222, "value", "2");
                builder.AddContent(223, "External / Client");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(224, " ");
                builder.OpenElement(225, "div");
                builder.AddAttribute(226, "class", "form-group");
                builder.AddMarkupContent(227, "<label>Role *</label> ");
                builder.OpenElement(228, "select");
                builder.AddAttribute(229, "class", "form-control");
                builder.AddAttribute(230, "value", BindConverter.FormatValue(newUserRole));
                builder.AddAttribute(231, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newUserRole = value, newUserRole));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(232, "option");
                builder.AddAttribute(233, "value", "InternalUser");
                builder.AddContent(234, "Internal User");
                builder.CloseElement();
                builder.OpenElement(236, "option");
                builder.AddAttribute(237, "value", "ExternalUser");
                builder.AddContent(238, "External User");
                builder.CloseElement();
                builder.OpenElement(240, "option");
                builder.AddAttribute(241, "value", "Viewer");
                builder.AddContent(242, "Viewer");
                builder.CloseElement();
                // Only a super admin is offered Admin. SuperAdmin is never offered here, so it
                // cannot be assigned through this form.
                if (AuthState.CurrentUser?.IsSuperAdmin == true)
                {
                    builder.OpenElement(243, "option");
                    builder.AddAttribute(244, "value", "Admin");
                    builder.AddContent(245, "Admin");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Internal users get a password here. External users are told an invite will be
                // emailed, matching SendInviteEmail in SaveUser.
                if (newUserType == 1)
                {
                    builder.OpenElement(246, "div");
                    builder.AddAttribute(247, "class", "form-group");
                    builder.AddMarkupContent(248, "<label>Password *</label> ");
                    builder.OpenElement(249, "input");
                    builder.AddAttribute(250, "type", "password");
                    builder.AddAttribute(251, "class", "form-control");
                    builder.AddAttribute(252, "placeholder", "Min 8 chars, upper, lower, number, symbol");
                    builder.AddAttribute(253, "value", BindConverter.FormatValue(newUserPassword));
                    builder.AddAttribute(254, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => newUserPassword = value, newUserPassword));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(255, "<div class=\"alert alert-info\">📧 An invite email will be sent to this user to set their password.</div>");
                }
            }
            builder.CloseElement();

            builder.AddMarkupContent(256, " ");
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "modal-footer");
            builder.OpenElement(259, "button");
            builder.AddAttribute(260, "class", "btn btn-outline");
            builder.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideModal));
            builder.AddContent(262, "Cancel");
            builder.CloseElement();
            builder.AddMarkupContent(263, " ");
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "class", "btn btn-primary");
            builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveUser));
            builder.AddAttribute(267, "disabled", isSaving);
            // While saving, the label is "Saving..." in both modes. Otherwise it depends on
            // editingUser.
            builder.AddContent(268, isSaving ? "Saving..." : editingUser == null ? "Create User" : "Save Changes");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // The toast is drawn while message is non-empty. ShowMessage's timer empties it.
        if (!string.IsNullOrEmpty(message))
        {
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "toast " + (messageIsError ? "toast-error" : "toast-success"));
            builder.AddContent(271, message);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Loads the first page with no search and no role filter once the component starts.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadUsers();
    }

    private async Task LoadUsers()
    {
        // Turning isLoading on makes the next render show the spinner. The filters are read from
        // the fields at the time of the call.
        isLoading = true;
        // The page size is fixed at 20. When the call fails, pagedResult and users keep the
        // previous page, so the table still shows the old rows once the spinner is cleared, and
        // the failure is shown.
        var search = searchQuery;
        // Example: typing "an" and then "ann" starts two loads. If the reply for "an" comes after
        // searchQuery has become "ann", it is dropped and isLoading is left to the "ann" load.
        var result = await UserService.GetUsersAsync(currentPage, 20, search, roleFilter);
        // A reply for search text that has since changed is dropped: the newer load shows its own.
        if (search != searchQuery) return;
        if (result.Success)
        {
            pagedResult = result.Data;
            // A successful reply with null Data empties the table rather than keeping the old
            // rows.
            users = result.Data?.Items ?? new();
        }
        else ShowMessage(result.Message, true);
        isLoading = false;
    }

    /// <summary>
    /// A null value becomes the empty string, which lists everyone. The page goes back to 1 because
    /// the result set changes.
    /// </summary>
    private async Task OnSearchInput(ChangeEventArgs e)
    {
        searchQuery = e.Value?.ToString() ?? string.Empty;
        currentPage = 1;
        await LoadUsers();
    }

    /// <summary>
    /// Does nothing on page 1, so currentPage never goes below 1.
    /// </summary>
    private async Task PrevPage()
    {
        if (currentPage > 1) { currentPage--; await LoadUsers(); }
    }

    /// <summary>
    /// Moves forward only when the last loaded result says there is a next page. Before any load,
    /// pagedResult is null and nothing happens.
    /// </summary>
    private async Task NextPage()
    {
        if (pagedResult?.HasNextPage == true) { currentPage++; await LoadUsers(); }
    }

    /// <summary>
    /// Clears editingUser so the modal opens in create mode with empty fields. newUserType and
    /// newUserRole keep their last choice.
    /// </summary>
    private void ShowCreateModal()
    {
        editingUser = null;
        form = new UpdateUserRequest();
        formEmail = string.Empty;
        newUserPassword = string.Empty;
        showModal = true;
    }

    /// <summary>
    /// Copies the row into a new request, so typing in the modal leaves the listed UserDto
    /// unchanged until the list reloads. PhoneNumber and IsActive have no inputs and are carried
    /// through as they were.
    /// </summary>
    private void EditUser(UserDto user)
    {
        editingUser = user;
        form = new UpdateUserRequest
        {
            FirstName = user.FirstName,
            LastName = user.LastName,
            PhoneNumber = user.PhoneNumber,
            Organization = user.Organization,
            JobTitle = user.JobTitle,
            IsActive = user.IsActive
        };
        // Filled only so the disabled email input can show the address.
        formEmail = user.Email;
        showModal = true;
    }

    /// <summary>
    /// Only hides the dialog. The field values stay until ShowCreateModal or EditUser replaces
    /// them.
    /// </summary>
    private void HideModal() => showModal = false;

    /// <summary>
    /// On success the modal closes, a toast is shown and the list reloads. On failure the modal
    /// stays open with the typed values and the server's message is shown.
    /// </summary>
    private async Task SaveUser()
    {
        isSaving = true;

        if (editingUser != null)
        {
            // Update existing
            var result = await UserService.UpdateUserAsync(editingUser.Id, form);
            if (result.Success)
            {
                HideModal();
                ShowMessage("User updated successfully.");
                // The reload picks up the edited values from the server, not from the local form.
                await LoadUsers();
            }
            else
            {
                ShowMessage(result.Message, isError: true);
            }
        }
        else
        {
            // Create new
            var request = new CreateUserRequest
            {
                FirstName = form.FirstName,
                LastName = form.LastName,
                Email = formEmail,
                Organization = form.Organization,
                JobTitle = form.JobTitle,
                UserType = newUserType,
                Role = newUserRole,
                Password = newUserType == 1 ? newUserPassword : null,
                SendInviteEmail = newUserType == 2
            };

            // For type 1 the request carries the password and no invite. For type 2 Password is
            // null and SendInviteEmail is true.
            var result = await UserService.CreateUserAsync(request);
            if (result.Success)
            {
                HideModal();
                ShowMessage("User created successfully.");
                await LoadUsers();
            }
            else
            {
                ShowMessage(result.Message, isError: true);
            }
        }

        // Reached after either branch, so the save button is enabled again after success or
        // failure.
        isSaving = false;
    }

    /// <summary>
    /// An active user is deactivated. An inactive user is activated again through an update that
    /// carries the row's own fields with IsActive set.
    /// </summary>
    private async Task ToggleActive(UserDto user)
    {
        if (user.IsActive)
        {
            // Deactivation is a call of its own, while activation goes through the general update
            // below.
            var result = await UserService.DeactivateUserAsync(user.Id);
            if (result.Success) { ShowMessage("User deactivated."); await LoadUsers(); }
            else ShowMessage(result.Message, true);
        }
        else
        {
            // The request is built from the listed row, not from form, so unsaved edits in an open
            // modal are not included.
            var result = await UserService.UpdateUserAsync(user.Id, new UpdateUserRequest
            {
                FirstName = user.FirstName, LastName = user.LastName, PhoneNumber = user.PhoneNumber,
                Organization = user.Organization, JobTitle = user.JobTitle, IsActive = true
            });
            // The list reloads only on success, so the row's badge and toggle icon then show the
            // new state.
            if (result.Success) { ShowMessage("User activated."); await LoadUsers(); }
            else ShowMessage(result.Message, true);
        }
    }

    private async Task ResendInvite(string userId)
    {
        // Nothing is reloaded because an invite does not change any listed field.
        var result = await UserService.ResendInviteAsync(userId);
        ShowMessage(result.Success ? "Invite sent!" : result.Message, !result.Success);
    }

    /// <summary>
    /// Sets the toast and re-renders at once, then schedules its own clear. The method can be
    /// called from inside an async handler before that handler finishes.
    /// </summary>
    private void ShowMessage(string msg, bool isError = false)
    {
        message = msg; messageIsError = isError;
        StateHasChanged();
        // Task.Delay continues on a thread-pool thread, outside the renderer's dispatcher, so the
        // clear and re-render are sent back through InvokeAsync. Each call schedules its own clear,
        // three seconds after it was made, which leaves a newer message standing.
        var shown = ++messageVersion;
        // Example: message A sets shown to 1, and message B one second later sets it to 2. At
        // three seconds A's clear sees 2, not 1, and leaves B. At four seconds B's clear sees 2
        // and empties it.
        _ = Task.Delay(3000).ContinueWith(_ => InvokeAsync(() => { if (shown == messageVersion) message = string.Empty; StateHasChanged(); }));
    }

    /// <summary>
    /// Maps a role to a badge colour suffix. Viewer and any unknown role fall to "secondary",
    /// giving the class "badge badge-secondary".
    /// </summary>
    private string GetRoleColor(string role) => role switch
    {
        "SuperAdmin" => "danger",
        "Admin" => "warning",
        "InternalUser" => "primary",
        "ExternalUser" => "info",
        _ => "secondary"
    };
}
