/*
 * Renders a PDF viewer with side panels for placing and editing signature, date, initials and text
 * fields, built by hand with RenderTreeBuilder. The PDF canvas is driven by JavaScript functions
 * under docuVaultPdf, called through IJSRuntime with the canvas id "pdf-canvas". The script
 * reports edits back through two JSInvokable callbacks, which replace the annotations list or pick
 * its selected item. That list is the shared state: the panels render from it, selection edits
 * change its items and resend the whole list to the canvas, and saving first pulls the canvas's
 * copy, normalizes it and sends it to AnnotationApiService. Initialization runs once, after the
 * first render, because the canvas element must already exist.
 */
using DocuVault.Blazor.Models;
using DocuVault.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Text.Json;

namespace DocuVault.Blazor.Shared;

/// <summary>
/// Implements IAsyncDisposable only to release the .NET object reference handed to the script, so
/// the script can no longer call back into a disposed component.
/// </summary>
public class PdfAnnotator : ComponentBase, IAsyncDisposable
{
    // ── Parameters ───────────────────────────────────────────
    [Parameter] public string PdfUrl { get; set; } = string.Empty;
    /// <summary>
    /// Must be greater than zero for SaveAnnotations to reach the server. It is stamped onto every
    /// annotation before the check, so a zero id still changes the local list.
    /// </summary>
    [Parameter] public int DocumentId { get; set; }
    /// <summary>
    /// When true, the left toolbar and placed-fields list are not rendered and canvas clicks are
    /// never set up, so the component only views the PDF.
    /// </summary>
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public bool ShowSaveButton { get; set; } = true;
    /// <summary>
    /// Copied onto every annotation and onto the save request. Null is passed through as is.
    /// </summary>
    [Parameter] public int? SignatureRequestId { get; set; }
    /// <summary>
    /// Fills the Assign To dropdown. Each option's value is the signer's UserId, or Email when
    /// UserId is null, and UpdateAssignTo matches on the same expression.
    /// </summary>
    [Parameter] public List<SignerEntry>? SignerEntries { get; set; }
    /// <summary>
    /// Read once in InitializePdf. Later changes to this parameter do not reach the annotations
    /// list.
    /// </summary>
    [Parameter] public List<AnnotationDto>? InitialAnnotations { get; set; }
    /// <summary>
    /// Raised only after a successful save, and only when a handler is attached.
    /// </summary>
    [Parameter] public EventCallback<List<AnnotationDto>> OnSave { get; set; }
    /// <summary>
    /// Raised after every change the component learns of: canvas edits, label or required edits,
    /// deletes and successful saves.
    /// </summary>
    [Parameter] public EventCallback<List<AnnotationDto>> OnChanged { get; set; }
    /// <summary>
    /// Placed directly into the root container's CSS height, so any CSS length expression works.
    /// </summary>
    [Parameter] public string HeightCss { get; set; } = "calc(100vh - 140px)";
    // ── Inject ───────────────────────────────────────────────
    [Inject] private AnnotationApiService AnnotationService { get; set; } = default!;
    [Inject] private AppAuthStateProvider AuthState { get; set; } = default!;
    /// <summary>
    /// Every docuVaultPdf call goes through this runtime. Calls are awaited in sequence, so a later
    /// call never starts before an earlier one finishes.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    // ── State ────────────────────────────────────────────────
    private bool isLoading = true;
    /// <summary>
    /// Only ever set from values returned by the script's page calls, never computed here.
    /// </summary>
    private int currentPage = 1;
    /// <summary>
    /// Stays 0 until the viewer reports a page count. With currentPage at 1 the Next button is then
    /// disabled, because 1 &gt;= 0.
    /// </summary>
    private int totalPages = 0;
    /// <summary>
    /// A zoom factor from 0.5 to 3.0, changed in steps of 0.25. It starts at 0.6, shown as 60%.
    /// </summary>
    private double scale = 0.6;
    /// <summary>
    /// Holds the selected option value: a UserId, an Email, or empty for "Any Signer".
    /// </summary>
    private string assignToUserId = string.Empty;
    /// <summary>
    /// Name looked up for assignToUserId. It is passed together with the id on each canvas-click
    /// setup.
    /// </summary>
    private string assignToName = string.Empty;
    /// <summary>
    /// Either a FieldTypeInfo Key or null. Null means no field type is armed, so the hint box is
    /// hidden and page changes skip the canvas-click setup.
    /// </summary>
    private string? activeDrawMode = null;
    /// <summary>
    /// The list shown in both side panels. Canvas callbacks and saves replace the whole list, while
    /// label, required and delete edits change it in place.
    /// </summary>
    private List<AnnotationDto> annotations = [];
    /// <summary>
    /// Created on the first render and passed to initPdfViewer, so the script can call the
    /// JSInvokable methods.
    /// </summary>
    private DotNetObjectReference<PdfAnnotator>? _dotNetRef;
    private string saveMessage = string.Empty;
    /// <summary>
    /// Points at an item of annotations whenever one matches, so editing its properties edits the
    /// list that gets serialized back to the canvas.
    /// </summary>
    private AnnotationDto? selectedAnnotation = null;
    /// <summary>
    /// Decides whether saveMessage is drawn with red error colors or green success colors.
    /// </summary>
    private bool saveError;

    // ── Field Types ──────────────────────────────────────────
    private List<FieldTypeInfo> fieldTypes =
    [
        new("Signature", "Signature",
            "✍️", "Click to place",
            "#2563eb", "#eff6ff"),
        new("Date", "Date",
            "📅", "Click to place",
            "#059669", "#f0fdf4"),
        new("Initials", "Initials",
            "🔤", "Click to place",
            "#7c3aed", "#f5f3ff"),
        new("TextField", "Text Field",
            "📝", "Click to place",
            "#d97706", "#fffbeb")
    ];

    /// <summary>
    /// Key is the internal field-type name that GetFieldColor and GetFieldTypeId switch on, and
    /// Label is the text shown in the toolbar. The colors in the four entries above match
    /// GetFieldColor.
    /// </summary>
    private record FieldTypeInfo(
        string Key,
        string Label,
        string Icon,
        string Hint,
        string Color,
        string BgColor);

    // ── Rendering ────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants, so the renderer can match frames between renders.
        // Inside loops the same numbers repeat for each item, and the diff aligns them by
        // position.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style",
            $"display:flex; gap:0; height:{HeightCss}; background:#f3f4f6; " +
            "border-radius:8px; overflow:hidden; border:1px solid #e5e7eb;");

        // The whole left toolbar is left out in read-only mode, which also removes the Save
        // button, the assignment dropdown and the selected-field editor.
        if (!ReadOnly)
        {
            // Left toolbar
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "style",
                "width:200px; background:white; border-right:1px solid #e5e7eb; " +
                "display:flex; flex-direction:column; flex-shrink:0; overflow-y:auto;");
            builder.AddMarkupContent(4,
                "<div style=\"padding:12px 14px; border-bottom:1px solid #e5e7eb; " +
                "font-size:12px; font-weight:700; text-transform:uppercase; " +
                "color:#6b7280; letter-spacing:1px;\">Field Types</div>");

            foreach (var fieldType in fieldTypes)
            {
                // Only one field type can be active, because activeDrawMode holds a single key.
                var isActive = activeDrawMode == fieldType.Key;
                // Lowercased so it becomes a JavaScript boolean literal in the inline handlers
                // below. For the active item the handler reads if(!true) ..., so hovering does not
                // overwrite its highlight.
                var activeFlag = isActive.ToString().ToLower();

                builder.OpenElement(5, "div");
                // Clicking a type arms it through SetDrawMode. The lambda captures this
                // iteration's fieldType, so each item sends its own key.
                builder.AddAttribute(6, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this, () => SetDrawMode(fieldType.Key)));
                builder.AddAttribute(7, "style",
                    "padding:12px 14px; cursor:pointer; display:flex; " +
                    "align-items:center; gap:10px; font-size:13px; " +
                    $"background:{(isActive ? fieldType.BgColor : "white")}; " +
                    $"border-left:3px solid {(isActive ? fieldType.Color : "transparent")}; " +
                    "transition:all 0.2s;");
                builder.AddAttribute(8, "onmouseover",
                    $"if(!{activeFlag}) this.style.background='#f9fafb'");
                builder.AddAttribute(9, "onmouseout",
                    $"if(!{activeFlag}) this.style.background='white'");

                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "style", "font-size:18px;");
                builder.AddContent(12, fieldType.Icon);
                builder.CloseElement();

                builder.OpenElement(14, "div");
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "style",
                    $"font-weight:{(isActive ? "700" : "500")}; " +
                    $"color:{(isActive ? fieldType.Color : "#374151")};");
                builder.AddContent(17, fieldType.Label);
                builder.CloseElement();
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "style", "font-size:11px; color:#9ca3af;");
                builder.AddContent(21, fieldType.Hint);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // The hint box appears whenever a type is armed. Its Cancel button calls
            // SetDrawMode(null), which also clears the mode in the script.
            if (activeDrawMode != null)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "style",
                    "padding:12px 14px; background:#fef3c7; font-size:12px; " +
                    "color:#92400e; border-top:1px solid #fcd34d;");
                builder.AddContent(24, "📌 Click on the PDF to place a ");
                builder.AddContent(25, activeDrawMode);
                builder.AddContent(26, " box");

                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this, () => SetDrawMode(null)));
                builder.AddAttribute(29, "style",
                    "display:block; margin-top:8px; padding:4px 10px; " +
                    "background:#f59e0b; color:white; border:none; " +
                    "border-radius:4px; cursor:pointer; font-size:11px; width:100%;");
                builder.AddContent(30, "Cancel");
                builder.CloseElement();

                builder.CloseElement();
            }

            // The Assign To dropdown appears only when at least one signer entry is given.
            if (SignerEntries != null && SignerEntries.Any())
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "style", "padding:12px 14px; border-top:1px solid #e5e7eb;");
                builder.AddMarkupContent(33,
                    "<div style=\"font-size:11px; font-weight:700; text-transform:uppercase; " +
                    "color:#6b7280; letter-spacing:1px; margin-bottom:8px;\">Assign To</div>");

                builder.OpenElement(34, "select");
                builder.AddAttribute(35, "class", "form-control");
                builder.AddAttribute(36, "style", "font-size:13px;");
                // Manual form of two-way binding: the value is formatted from assignToUserId, and
                // CreateBinder writes the chosen value back before UpdateAssignTo runs.
                builder.AddAttribute(37, "value",
                    BindConverter.FormatValue(assignToUserId, culture: null));
                builder.AddAttribute(38, "onchange",
                    EventCallback.Factory.CreateBinder(
                        this,
                        async (string? value) =>
                        {
                            assignToUserId = value ?? string.Empty;
                            await UpdateAssignTo();
                        },
                        assignToUserId,
                        culture: null));
                // Tells the renderer that the onchange handler updates the value attribute, so the
                // select keeps the chosen option across re-renders.
                builder.SetUpdatesAttributeName("value");

                builder.OpenElement(39, "option");
                // A value attribute with no value gives the empty string, so choosing "Any Signer"
                // sets assignToUserId to empty and UpdateAssignTo finds no matching signer name.
                builder.AddAttribute(40, "value");
                builder.AddContent(41, "Any Signer");
                builder.CloseElement();

                foreach (var signer in SignerEntries)
                {
                    builder.OpenElement(42, "option");
                    // An external signer has no user id and is told apart by email.
                    builder.AddAttribute(43, "value", signer.UserId ?? signer.Email);
                    builder.AddContent(44, signer.Name);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // The selected-field editor appears whenever a selection exists. A selection can come
            // from a canvas click or from the placed-fields list.
            if (selectedAnnotation != null)
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "style",
                    "padding:12px 14px; border-top:1px solid #e5e7eb; background:#fffbeb;");
                builder.AddMarkupContent(47,
                    "<div style=\"font-size:11px; font-weight:700; text-transform:uppercase; " +
                    "color:#92400e; letter-spacing:1px; margin-bottom:8px;\">Selected Field</div>");

                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "style", "font-size:13px; font-weight:600; margin-bottom:6px;");
                builder.AddContent(50, selectedAnnotation.FieldType);
                builder.CloseElement();

                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "form-group");
                builder.AddAttribute(54, "style", "margin-bottom:8px;");
                builder.AddMarkupContent(55,
                    "<label style=\"font-size:11px; color:#6b7280;\">Label</label>\n");
                builder.OpenElement(56, "input");
                builder.AddAttribute(57, "class", "form-control");
                builder.AddAttribute(58, "style", "font-size:12px; padding:4px 8px;");
                // The label is written on change, not on each keystroke, because the handler is
                // bound to onchange.
                builder.AddAttribute(59, "value", selectedAnnotation.Label);
                builder.AddAttribute(60, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(
                        this, UpdateSelectedLabel));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "form-group");
                builder.AddAttribute(64, "style", "margin-bottom:8px;");
                builder.OpenElement(65, "label");
                builder.AddAttribute(66, "style",
                    "display:flex; align-items:center; gap:6px; font-size:12px; cursor:pointer;");
                builder.OpenElement(67, "input");
                builder.AddAttribute(68, "type", "checkbox");
                // The checkbox state comes from the selected item. ToggleRequired reads the new
                // boolean from the change event.
                builder.AddAttribute(69, "checked", selectedAnnotation.IsRequired);
                builder.AddAttribute(70, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(
                        this, ToggleRequired));
                builder.CloseElement();
                builder.AddContent(71, " Required field");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(73, "button");
                builder.AddAttribute(74, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this, DeleteSelected));
                builder.AddAttribute(75, "style",
                    "width:100%; padding:6px; background:#fee2e2; " +
                    "color:#dc2626; border:1px solid #fca5a5; " +
                    "border-radius:4px; cursor:pointer; font-size:12px;");
                builder.AddContent(76, "🗑️ Delete Field");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "style",
                "padding:12px 14px; border-top:1px solid #e5e7eb; margin-top:auto;");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "style", "font-size:12px; color:#6b7280; margin-bottom:8px;");
            // Counts every placed field across all pages, not only those on the current page.
            builder.AddContent(81, annotations.Count);
            builder.AddContent(82, " field(s) placed");
            builder.CloseElement();

            // The Save button appears only when it is enabled and there is at least one field.
            // With no fields there is nothing to send.
            if (!ReadOnly && ShowSaveButton && annotations.Any())
            {
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this, SaveAnnotations));
                builder.AddAttribute(85, "style",
                    "width:100%; padding:8px; background:#2563eb; " +
                    "color:white; border:none; border-radius:6px; " +
                    "cursor:pointer; font-size:13px; font-weight:600;");
                builder.AddContent(86, "💾 Save Fields");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // PDF viewer
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "style",
            "flex:1; overflow:auto; display:flex; flex-direction:column; " +
            "align-items:center; background:#525659;");

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "style",
            "display:flex; align-items:center; gap:12px; padding:10px 16px; " +
            "background:#323639; color:white; width:100%; " +
            "justify-content:center; position:sticky; top:0; z-index:5;");

        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
        // Disabled on page 1. Buttons are not re-rendered until a handler finishes, so the page
        // number shown can lag behind the script while a page call is running.
        builder.AddAttribute(93, "disabled", currentPage <= 1);
        builder.AddAttribute(94, "style",
            "padding:4px 12px; background:#525659; color:white; " +
            "border:1px solid #6b7280; border-radius:4px; cursor:pointer;");
        builder.AddContent(95, "← Prev");
        builder.CloseElement();

        builder.OpenElement(97, "span");
        builder.AddAttribute(98, "style", "font-size:14px;");
        builder.AddContent(99, "Page ");
        builder.AddContent(100, currentPage);
        builder.AddContent(101, " of ");
        builder.AddContent(102, totalPages);
        builder.CloseElement();

        builder.OpenElement(104, "button");
        builder.AddAttribute(105, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
        // Example: on page 3 of 3 the Next button is disabled, because 3 >= 3.
        builder.AddAttribute(106, "disabled", currentPage >= totalPages);
        builder.AddAttribute(107, "style",
            "padding:4px 12px; background:#525659; color:white; " +
            "border:1px solid #6b7280; border-radius:4px; cursor:pointer;");
        builder.AddContent(108, "Next →");
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "style", "margin-left:16px; display:flex; gap:8px;");

        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
        builder.AddAttribute(114, "style",
            "padding:4px 10px; background:#525659; color:white; " +
            "border:1px solid #6b7280; border-radius:4px; cursor:pointer;");
        builder.AddContent(115, "−");
        builder.CloseElement();

        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "style", "font-size:13px; min-width:40px; text-align:center;");
        // Truncated toward zero. A scale of 1.25 shows as 125.
        builder.AddContent(119, (int)(scale * 100));
        builder.AddContent(120, "%");
        builder.CloseElement();

        builder.OpenElement(122, "button");
        builder.AddAttribute(123, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
        builder.AddAttribute(124, "style",
            "padding:4px 10px; background:#525659; color:white; " +
            "border:1px solid #6b7280; border-radius:4px; cursor:pointer;");
        builder.AddContent(125, "+");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "style",
            "margin:20px; position:relative; box-shadow:0 4px 24px rgba(0,0,0,0.4);");
        // The placeholder is drawn next to the canvas rather than replacing it, so the canvas
        // stays in the DOM throughout loading.
        if (isLoading)
        {
            builder.AddMarkupContent(129,
                "<div style=\"width:600px; height:800px; background:white; " +
                "display:flex; align-items:center; justify-content:center; " +
                "color:#6b7280; font-size:16px;\">⏳ Loading PDF...</div>");
        }
        // The canvas is emitted on every render, including the first. InitializePdf runs after
        // that render, so the "pdf-canvas" id is already in the page when the script is called.
        builder.AddMarkupContent(130,
            "<canvas id=\"pdf-canvas\" style=\"display:block; background:white;\"></canvas>");
        builder.CloseElement();

        builder.CloseElement();

        // Placed fields list
        if (!ReadOnly && annotations.Any())
        {
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "style",
                "width:180px; background:white; border-left:1px solid #e5e7eb; " +
                "overflow-y:auto; flex-shrink:0;");

            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "style",
                "padding:12px 14px; border-bottom:1px solid #e5e7eb; " +
                "font-size:12px; font-weight:700; text-transform:uppercase; " +
                "color:#6b7280; letter-spacing:1px;");
            builder.AddContent(135, "Placed Fields (");
            builder.AddContent(136, annotations.Count);
            builder.AddContent(137, ")");
            builder.CloseElement();

            // Sorted by page and then by Order, so the panel reads in document order whatever
            // order the canvas reported the fields in.
            foreach (var ann in annotations
                .OrderBy(a => a.PageNumber)
                .ThenBy(a => a.Order))
            {
                var color = GetFieldColor(ann.FieldType);

                builder.OpenElement(138, "div");
                builder.AddAttribute(139, "style",
                    "padding:10px 14px; border-bottom:1px solid #f3f4f6; " +
                    "cursor:pointer; font-size:12px;");
                // Each click captures that iteration's list item, so JumpToAnnotation selects the
                // list's own object.
                builder.AddAttribute(140, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this, () => JumpToAnnotation(ann)));

                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "style", "display:flex; align-items:center; gap:6px;");
                builder.OpenElement(143, "span");
                builder.AddAttribute(144, "style",
                    $"width:8px; height:8px; border-radius:50%; background:{color}; flex-shrink:0;");
                builder.CloseElement();
                builder.OpenElement(146, "span");
                builder.AddAttribute(147, "style", "font-weight:600; color:#374151;");
                builder.AddContent(148, ann.FieldType);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "style", "color:#9ca3af; margin-top:2px;");
                builder.AddContent(152, "Page ");
                // Page numbers below 1 are shown as 1, the same floor that SaveAnnotations applies
                // before sending.
                builder.AddContent(153, Math.Max(1, ann.PageNumber));
                if (!string.IsNullOrEmpty(ann.AssignedToName))
                {
                    builder.OpenElement(154, "span");
                    builder.AddContent(155, " • ");
                    builder.AddContent(156, ann.AssignedToName);
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (!string.IsNullOrEmpty(ann.Label))
                {
                    builder.OpenElement(157, "div");
                    builder.AddAttribute(158, "style",
                        "color:#6b7280; font-style:italic; margin-top:2px;");
                    builder.AddContent(159, ann.Label);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // Drawn after the main container closes, so the status message sits below the viewer
        // rather than inside it.
        if (!string.IsNullOrEmpty(saveMessage))
        {
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "style",
                "margin-top:12px; padding:10px 14px; border-radius:6px; " +
                $"font-size:13px; background:{(saveError ? "#fee2e2" : "#ecfdf5")}; " +
                $"color:{(saveError ? "#b91c1c" : "#065f46")}; " +
                $"border:1px solid {(saveError ? "#fecaca" : "#a7f3d0")};");
            builder.AddContent(162, saveMessage);
            builder.CloseElement();
        }
    }

    // ── Lifecycle ────────────────────────────────────────────
    protected override async Task OnAfterRenderAsync(
        bool firstRender)
    {
        // Runs once. Later renders do not reload the PDF or create a second object reference.
        if (firstRender)
        {
            // The reference must exist before initPdfViewer, because it is passed in that call.
            _dotNetRef = DotNetObjectReference.Create(this);
            await InitializePdf();
        }
    }

    private async Task InitializePdf()
    {
        // The extra render shows the loading placeholder while the script fetches and draws the
        // PDF.
        isLoading = true;
        StateHasChanged();

        try
        {
            // The integer the script returns is stored as the page count. If the call throws,
            // totalPages keeps its previous value.
            totalPages = await JS.InvokeAsync<int>(
                "docuVaultPdf.initPdfViewer",
                "pdf-canvas", PdfUrl, _dotNetRef);

            // Load initial annotations
            if (InitialAnnotations?.Any() == true)
            {
                // Copies into a new list, so later RemoveAll calls do not change the parent's
                // list. The items inside are the same objects.
                annotations = [.. InitialAnnotations];
                // The list is sent as a JSON string, in the same form that loadAnnotations
                // receives everywhere else in this component.
                await JS.InvokeVoidAsync(
                    "docuVaultPdf.loadAnnotations",
                    JsonSerializer.Serialize(annotations),
                    "pdf-canvas");
            }
        }
        catch (Exception ex)
        {
            // Init errors are only logged, and loading is still cleared below, so the component
            // shows the canvas in whatever state the script left it.
            Console.WriteLine($"PDF init error: {ex.Message}");
        }

        // Cleared after the try, so loading ends whether initialization succeeded or failed.
        isLoading = false;
        StateHasChanged();

        // Setup canvas click
        if (!ReadOnly)
        {
            // Registered once at start with the current assignee, which is empty at that point.
            // SetDrawMode, UpdateAssignTo and the page buttons register it again with the values
            // current at that time.
            await JS.InvokeVoidAsync(
                "docuVaultPdf.handleCanvasClick",
                "pdf-canvas",
                assignToUserId,
                assignToName);
        }
    }

    // ── Draw Mode ────────────────────────────────────────────
    private async Task SetDrawMode(string? mode)
    {
        // Stored before the script call, so the toolbar highlight follows the new mode on the next
        // render even if the call fails.
        activeDrawMode = mode;

        // The script receives an empty string rather than null when the mode is cleared.
        await JS.InvokeVoidAsync(
            "docuVaultPdf.setDrawingMode",
            mode ?? "");

        // Setup canvas click when mode is active
        if (mode != null)
        {
            // Click setup is repeated on every arming, so the next placed field carries the
            // assignee chosen at that time.
            await JS.InvokeVoidAsync(
                "docuVaultPdf.handleCanvasClick",
                "pdf-canvas",
                assignToUserId,
                assignToName);
        }
    }

    // ── Assign To Change ─────────────────────────────────────
    private async Task UpdateAssignTo()
    {
        // Update assigned name
        var signer = SignerEntries?
            .FirstOrDefault(s =>
                (s.UserId ?? s.Email) == assignToUserId);
        // With "Any Signer", or when no signer matches, the name becomes empty.
        assignToName = signer?.Name ?? string.Empty;

        // Re-setup canvas click with new assignment
        if (activeDrawMode != null)
        {
            await JS.InvokeVoidAsync(
                "docuVaultPdf.handleCanvasClick",
                "pdf-canvas",
                assignToUserId,
                assignToName);
        }
    }

    // ── Navigation ───────────────────────────────────────────
    private async Task PrevPage()
    {
        // The page number comes from the script, so this side never goes out of range on its own.
        // The script decides what happens past the first page.
        currentPage = await JS.InvokeAsync<int>(
            "docuVaultPdf.prevPage", "pdf-canvas");

        // Click setup is repeated after the page change while a mode is armed, so placement keeps
        // working on the new page.
        if (!ReadOnly && activeDrawMode != null)
        {
            await JS.InvokeVoidAsync(
                "docuVaultPdf.handleCanvasClick",
                "pdf-canvas",
                assignToUserId,
                assignToName);
        }
    }

    private async Task NextPage()
    {
        // Mirrors PrevPage: the script supplies the new page number, and click setup is repeated
        // while a mode is armed.
        currentPage = await JS.InvokeAsync<int>(
            "docuVaultPdf.nextPage", "pdf-canvas");

        if (!ReadOnly && activeDrawMode != null)
        {
            await JS.InvokeVoidAsync(
                "docuVaultPdf.handleCanvasClick",
                "pdf-canvas",
                assignToUserId,
                assignToName);
        }
    }

    // ── Zoom ─────────────────────────────────────────────────
    private async Task ZoomIn()
    {
        // Capped at 3.0. Example: starting at 0.6, repeated clicks give 0.85, 1.1, and so on, and
        // the last step is cut to 3.0.
        scale = Math.Min(3.0, scale + 0.25);
        // Formatted with the invariant culture so the number always uses a dot. A culture such as
        // German would otherwise produce "0,85", which is not a valid JavaScript number.
        await JS.InvokeVoidAsync("eval",
            string.Create(CultureInfo.InvariantCulture, $"docuVaultPdf.scale = {scale}"));
        // The current page is re-rendered after the script's scale value is set, so the new zoom
        // is used.
        await JS.InvokeVoidAsync(
            "docuVaultPdf.renderPage",
            "pdf-canvas", currentPage);
    }

    private async Task ZoomOut()
    {
        // Floored at 0.5. Example: from the starting 0.6, one click gives Math.Max(0.5, 0.35),
        // which is 0.5.
        scale = Math.Max(0.5, scale - 0.25);
        await JS.InvokeVoidAsync("eval",
            string.Create(CultureInfo.InvariantCulture, $"docuVaultPdf.scale = {scale}"));
        await JS.InvokeVoidAsync(
            "docuVaultPdf.renderPage",
            "pdf-canvas", currentPage);
    }

    /// <summary>
    /// Used by the placed-fields list. It changes page only when needed and then selects the item,
    /// so its editor appears in the toolbar.
    /// </summary>
    private async Task JumpToAnnotation(AnnotationDto ann)
    {
        if (ann.PageNumber != currentPage)
        {
            // Again the page number is taken from the script's return value, not from
            // ann.PageNumber.
            currentPage = await JS.InvokeAsync<int>(
                "docuVaultPdf.goToPage", "pdf-canvas", ann.PageNumber);
        }

        selectedAnnotation = ann;
        // Called explicitly, because the selection is shown in the toolbar outside the list item
        // that was clicked.
        StateHasChanged();
    }

    // ── JS Callbacks ─────────────────────────────────────────
    [JSInvokable]
    public void OnAnnotationsChanged(string annotationsJson)
    {
        // The script's JSON replaces the whole list. The previous selection is then looked up in
        // the new list by page and id, and is cleared when it is not found.
        annotations = DeserializeAnnotations(annotationsJson);
        selectedAnnotation = FindInList(selectedAnnotation);
        // Not awaited, so the parent's handler runs without this method waiting for it.
        OnChanged.InvokeAsync(annotations);
        // Called from JavaScript, so the re-render is sent through InvokeAsync onto the
        // component's dispatcher.
        InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public void OnAnnotationSelected(string annotationJson)
    {
        // Case-insensitive so camelCase JSON from the script binds to the DTO's PascalCase
        // properties.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        var picked = JsonSerializer
            .Deserialize<AnnotationDto>(
                annotationJson, options);
        // The matching item of the annotations list is selected, so label and required edits
        // reach the list that is sent back to the canvas.
        selectedAnnotation = FindInList(picked) ?? picked;
        // Re-renders through the dispatcher for the same reason as OnAnnotationsChanged, showing
        // the selected-field editor.
        InvokeAsync(StateHasChanged);
    }

    // ── Selected Annotation Actions ──────────────────────────
    private async Task UpdateSelectedLabel(ChangeEventArgs e)
    {
        // Does nothing without a selection.
        if (selectedAnnotation == null) return;
        // A null change value stores a null label.
        selectedAnnotation.Label = e.Value?.ToString();

        // The whole list is resent rather than the single field. Because selectedAnnotation is
        // normally a list item, the new label is already in the serialized list.
        await JS.InvokeVoidAsync(
            "docuVaultPdf.loadAnnotations",
            JsonSerializer.Serialize(annotations),
            "pdf-canvas");

        await OnChanged.InvokeAsync(annotations);
    }

    private async Task ToggleRequired(ChangeEventArgs e)
    {
        if (selectedAnnotation == null) return;
        // A checkbox change carries a boolean. A null value is taken as true.
        selectedAnnotation.IsRequired = (bool)(
            e.Value ?? true);

        // Same resend as for label edits, so the canvas sees the new required flag.
        await JS.InvokeVoidAsync(
            "docuVaultPdf.loadAnnotations",
            JsonSerializer.Serialize(annotations),
            "pdf-canvas");

        await OnChanged.InvokeAsync(annotations);
    }

    private async Task DeleteSelected()
    {
        if (selectedAnnotation == null) return;

        // Removes fields on the same page whose positive Id matches, or whose positive TempId
        // matches. Example: a saved field with Id 7 matches only Id 7, and an unsaved field with
        // Id 0 and TempId 3 matches only TempId 3. Zero ids never match anything.
        annotations.RemoveAll(a =>
            a.PageNumber == selectedAnnotation.PageNumber &&
            ((a.Id > 0 && a.Id == selectedAnnotation.Id) ||
             (a.TempId > 0 && a.TempId == selectedAnnotation.TempId)));

        // Cleared before the canvas reload, so the editor disappears on the re-render below.
        selectedAnnotation = null;

        await JS.InvokeVoidAsync(
            "docuVaultPdf.loadAnnotations",
            JsonSerializer.Serialize(annotations),
            "pdf-canvas");

        await OnChanged.InvokeAsync(annotations);
        // An explicit re-render after the awaited calls, so the panels drop the deleted field.
        StateHasChanged();
    }

    // ── Save ─────────────────────────────────────────────────
    private async Task SaveAnnotations()
    {
        try
        {
            // The previous message is cleared first, so an old success or error is not shown next
            // to the result of this save.
            this.saveMessage = string.Empty;
            this.saveError = false;

            // Get fresh annotations from JS
            var json = await JS.InvokeAsync<string>(
                "docuVaultPdf.getAnnotations");
            annotations = DeserializeAnnotations(json);
            selectedAnnotation = FindInList(selectedAnnotation);

            // Normalizes the local list in place: each item gets this component's ids, a page of
            // at least 1, and an Order that follows list order. Example: the third item gets Order
            // 3.
            for (var index = 0; index < annotations.Count; index++)
            {
                var annotation = annotations[index];
                annotation.DocumentId = this.DocumentId;
                annotation.SignatureRequestId = this.SignatureRequestId;
                annotation.PageNumber = Math.Max(1, annotation.PageNumber);
                annotation.Order = index + 1;
            }

            // Checked after normalizing, so on this error the list is already renumbered, but
            // nothing has been sent.
            if (this.DocumentId <= 0)
            {
                this.saveError = true;
                this.saveMessage =
                    "This document is missing an ID, so the fields could not be saved.";
                return;
            }

            // Builds separate request objects rather than sending the DTOs. FieldType prefers a
            // positive FieldTypeId and otherwise maps the name, and Order is again the 1-based
            // position.
            var request = new SaveAnnotationsRequest
            {
                DocumentId = this.DocumentId,
                SignatureRequestId = this.SignatureRequestId,
                Annotations = annotations
                    .Select((a, i) => new CreateAnnotationRequest
                    {
                        DocumentId = this.DocumentId,
                        SignatureRequestId = this.SignatureRequestId,
                        AssignedToUserId = a.AssignedToUserId,
                        AssignedToName = a.AssignedToName,
                        FieldType = a.FieldTypeId > 0
                            ? a.FieldTypeId
                            : GetFieldTypeId(a.FieldType),
                        PageNumber = Math.Max(1, a.PageNumber),
                        X = a.X, Y = a.Y,
                        Width = a.Width, Height = a.Height,
                        Label = a.Label,
                        IsRequired = a.IsRequired,
                        Order = i + 1
                    }).ToList()
            };

            // The service result carries Success, Message and Data, and each is handled below.
            var response = await AnnotationService
                .SaveAnnotationsAsync(request);

            if (!response.Success)
            {
                this.saveError = true;
                // The server's message is shown when it has text. Otherwise a generic message is
                // shown.
                this.saveMessage = string.IsNullOrWhiteSpace(response.Message)
                    ? "The fields could not be saved."
                    : response.Message;
                return;
            }

            // The server's returned list replaces the local one, so fields now carry whatever ids
            // the server returned. A null Data empties the list.
            annotations = response.Data ?? [];
            // The selection survives only if its page and a positive id match an item in the
            // returned list.
            selectedAnnotation = FindInList(selectedAnnotation);

            // Refresh canvas with saved annotations
            await JS.InvokeVoidAsync(
                "docuVaultPdf.loadAnnotations",
                JsonSerializer.Serialize(annotations),
                "pdf-canvas");

            // OnChanged is raised before OnSave, so change listeners see the saved list first.
            await OnChanged.InvokeAsync(annotations);

            // ✅ Notify parent ONLY here on Save button click
            if (OnSave.HasDelegate)
                await OnSave.InvokeAsync(annotations);

            // The count comes from the server's returned list, not from the list that was sent.
            saveMessage = $"{annotations.Count} field(s) saved successfully.";
        }
        catch (Exception ex)
        {
            // Any exception from the script, the serializer or the service ends the save with its
            // message shown. The list may already be partly updated at that point.
            this.saveError = true;
            this.saveMessage = $"Save error: {ex.Message}";
            Console.WriteLine($"Save error: {ex.Message}");
        }
    }

    // ── Helpers ──────────────────────────────────────────────
    /// <summary>
    /// The annotations list's own item for a field, matched as DeleteSelected matches, or null
    /// when the list has none, so a replaced list leaves no selection on an orphan.
    /// </summary>
    private AnnotationDto? FindInList(AnnotationDto? field) =>
        field == null ? null : annotations.FirstOrDefault(a =>
            a.PageNumber == field.PageNumber &&
            ((a.Id > 0 && a.Id == field.Id) || (a.TempId > 0 && a.TempId == field.TempId)));

    /// <summary>
    /// Shared by the canvas callback and the save path. Input is matched case-insensitively, and a
    /// JSON null gives an empty list.
    /// </summary>
    private List<AnnotationDto> DeserializeAnnotations(string json)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        return JsonSerializer
            .Deserialize<List<AnnotationDto>>(
                json, options) ?? [];
    }

    /// <summary>
    /// Same colors as the toolbar's field types. Any unknown name gets grey.
    /// </summary>
    private string GetFieldColor(string fieldType) =>
        fieldType switch
        {
            "Signature" => "#2563eb",
            "Date" => "#059669",
            "Initials" => "#7c3aed",
            "TextField" => "#d97706",
            _ => "#6b7280"
        };

    /// <summary>
    /// Maps names to the numeric type ids sent in the save request. Unknown names fall back to 1,
    /// the same id as Signature.
    /// </summary>
    private int GetFieldTypeId(string fieldType) =>
        fieldType switch
        {
            "Signature" => 1,
            "Date" => 2,
            "Initials" => 3,
            "TextField" => 4,
            _ => 1
        };

    /// <summary>
    /// The reference is null if the component never finished its first render. Nothing else is
    /// released here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _dotNetRef?.Dispose();
        // Only satisfies the async signature, because no other work is awaited.
        await Task.CompletedTask;
    }
}
