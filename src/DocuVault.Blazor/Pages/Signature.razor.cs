/*
 * Renders the public signing page reached at /sign with a token in the query string, and walks a
 * signer through filling fields, drawing a signature, and then signing or declining.
 * OnInitializedAsync reads the token, loads the signing session through SignatureApiService and
 * copies its document, PDF and annotation data into fields. BuildRenderTree then picks one of five
 * states from those fields: loading, invalid link, signed, declined, or the signing workspace,
 * with a field-filling overlay drawn on top whenever a field is open. The drawing pads live in the
 * browser and are reached through docuVaultPdf interop calls keyed by canvas id, so a canvas must
 * be rendered before its pad is started or read. Field values are saved one annotation at a time
 * through AnnotationApiService, and the final signature or decline is sent with the same token.
 */
namespace DocuVault.Blazor.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web;
    using DocuVault.Blazor.Models;
    using DocuVault.Blazor.Services;
    using DocuVault.Blazor.Shared;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;

    /// <summary>
    /// Renders inside EmptyLayout rather than the default layout. The route takes no parameters, so
    /// the token can only arrive through the query string that OnInitializedAsync reads.
    /// </summary>
    [Layout(typeof(EmptyLayout))]
    [Route("/sign")]
    public class SignaturePage : ComponentBase
    {
        /// <summary>
        /// Used only for the docuVaultPdf pad functions initSignaturePad, clearSignaturePad,
        /// isSignaturePadEmpty and getSignatureData, each called with the id of a canvas this
        /// component renders.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;
        /// <summary>
        /// Used only to read the current URI once in OnInitializedAsync.
        /// </summary>
        [Inject] private NavigationManager Nav { get; set; } = null!;
        /// <summary>
        /// Used only by SaveFieldValue, to store one field's value by annotation id.
        /// </summary>
        [Inject] private AnnotationApiService AnnotationService { get; set; } = null!;
        /// <summary>
        /// Every call on this service carries the query-string token: loading the session, signing
        /// and declining.
        /// </summary>
        [Inject] private SignatureApiService SignatureService { get; set; } = null!;

        /// <summary>
        /// After loading, this is the same list object as session.Annotations. SaveFieldValue marks
        /// entries filled in place, so the remaining-count header, the row colours and the
        /// required-field check in SubmitSignature all see the change without a reload.
        /// </summary>
        private List<AnnotationDto> annotations = new();
        /// <summary>
        /// Stays null when the query has no token or the session call fails, and either case
        /// renders the invalid-link card.
        /// </summary>
        private SigningSessionDto? session;
        /// <summary>
        /// Starts true so the first render, which runs while OnInitializedAsync is still awaiting
        /// the session, shows the loading message instead of the invalid-link card.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Set only after a successful SignAsync. Once true, the whole workspace is replaced by the
        /// thank-you card and the pads and buttons are no longer rendered.
        /// </summary>
        private bool isSigned = false;
        /// <summary>
        /// Set only after a successful DeclineAsync. It is checked after isSigned, so if both were
        /// ever true the signed card would win.
        /// </summary>
        private bool isDeclined = false;
        /// <summary>
        /// Raised around the SignAsync and DeclineAsync calls. It feeds the disabled attribute of
        /// the Sign and Confirm Decline buttons and switches the Sign label to Processing...
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// Only controls whether the decline panel is drawn under the action buttons. Showing the
        /// panel sends nothing to the server.
        /// </summary>
        private bool showDecline = false;
        /// <summary>
        /// Guard so the main pad is started only once in the component's life, even though
        /// OnAfterRenderAsync runs after every render.
        /// </summary>
        private bool mainPadStarted = false;
        /// <summary>
        /// Bound to the decline textarea through onchange, so it updates when the textarea loses
        /// focus after an edit. It may be empty because the reason is optional.
        /// </summary>
        private string declineReason = string.Empty;
        /// <summary>
        /// One message slot shared by field saving, signing and declining. It is drawn only inside
        /// the CanSign branch of the side panel, between the signature pad and the action buttons.
        /// </summary>
        private string errorMessage = string.Empty;

        /// <summary>
        /// Kept from the query string so SubmitSignature and SubmitDecline can send it. When it is
        /// empty, no session is requested at all.
        /// </summary>
        private string token = string.Empty;
        /// <summary>
        /// documentId, pdfUrl and signatureRequestId are copied from the session and passed
        /// unchanged to PdfAnnotator as its parameters.
        /// </summary>
        private int documentId;
        /// <summary>
        /// While empty, no PdfAnnotator is rendered and the left pane stays a bare grey area.
        /// </summary>
        private string pdfUrl = string.Empty;
        private int? signatureRequestId;

        // Field filling state
        private AnnotationDto? fillingAnnotation;
        /// <summary>
        /// Set to the day the component was created and never reset when another field is opened.
        /// The date input therefore shows the last date picked, or that first day. Clearing the
        /// input makes it null, and SaveFieldValue then falls back to today.
        /// </summary>
        private DateTime? fieldDateValue = DateTime.Today;
        /// <summary>
        /// Backs the overlay's text input. OpenFieldFiller resets it each time a field is opened,
        /// so text typed and cancelled does not carry over.
        /// </summary>
        private string fieldTextValue = string.Empty;

        /// <summary>
        /// The tree is built by hand. The first argument of each builder call is a sequence number
        /// that Blazor's diff uses to match frames between renders, so each source position keeps
        /// its own number and new frames need numbers not already in use. The numbers inside the
        /// foreach repeat for every item, which the diff allows. Every OpenElement or OpenComponent
        /// must be matched by a close in the same branch, or later frames nest under the wrong
        /// parent.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Root container for the page states. The field overlay is added after this element
            // closes, as a sibling rather than a child.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style",
                "min-height:100vh; background:#f3f4f6;");
            // True only until OnInitializedAsync finishes. No other state is drawn while it is
            // set.
            if (isLoading)
            {
                builder.AddMarkupContent(2,
                    "<div style=\"display:flex; align-items:center; justify-content:center;" +
                    "\r\n                    height:100vh; font-size:18px; color:#6b7280;\">" +
                    "\r\n            ⏳ Loading signing session..." +
                    "\r\n        </div>");
            }
            else
            {
                // Both the missing-token case and a failed session call arrive here with session
                // null, and the card text does not tell them apart.
                if (session == null)
                {
                    builder.AddMarkupContent(3,
                        "<div style=\"display:flex; align-items:center; justify-content:center; height:100vh;\">" +
                        "<div style=\"text-align:center; background:white; padding:40px;" +
                        "\r\n                        border-radius:12px; box-shadow:0 4px 24px rgba(0,0,0,0.1);\">" +
                        "<div style=\"font-size:48px; margin-bottom:16px;\">❌</div>" +
                        "\r\n                <h2>Invalid Signing Link</h2>" +
                        "\r\n                <p style=\"color:#6b7280;\">This link is invalid or has expired.</p></div></div>");
                }
                else
                {
                    // The order of checks is signed, then declined, then the workspace. Session
                    // data is still needed after signing because the thank-you card shows the
                    // signer's name.
                    if (isSigned)
                    {
                        builder.OpenElement(4, "div");
                        builder.AddAttribute(5, "style",
                            "display:flex; align-items:center; justify-content:center; height:100vh;");
                        builder.OpenElement(6, "div");
                        builder.AddAttribute(7, "style",
                            "text-align:center; background:white; padding:40px;" +
                            "\r\n                        border-radius:12px; box-shadow:0 4px 24px rgba(0,0,0,0.1);" +
                            "\r\n                        max-width:400px;");
                        builder.AddMarkupContent(8,
                            "<div style=\"font-size:64px; margin-bottom:16px;\">✅</div>" +
                            "\r\n                ");
                        builder.AddMarkupContent(9,
                            "<h2 style=\"color:#059669;\">Document Signed!</h2>" +
                            "\r\n                ");
                        builder.OpenElement(10, "p");
                        builder.AddAttribute(11, "style",
                            "color:#6b7280; margin-bottom:8px;");
                        builder.AddMarkupContent(12, "\r\n                    Thank you, ");
                        builder.OpenElement(13, "strong");
                        // Session values go through AddContent, which renders them as text rather
                        // than parsing them as markup. Only the fixed strings in this method use
                        // AddMarkupContent.
                        builder.AddContent(14, session.SignerName);
                        builder.CloseElement();
                        builder.AddMarkupContent(15, ".\r\n                ");
                        builder.CloseElement();
                        builder.AddMarkupContent(16, "\r\n                ");
                        builder.AddMarkupContent(17,
                            "<p style=\"color:#6b7280; font-size:14px;\">" +
                            "\r\n                    Your signature has been recorded. You can close this window." +
                            "\r\n                </p>");
                        builder.CloseElement();
                        builder.CloseElement();

                    }
                    else
                    {
                        if (isDeclined)
                        {
                            builder.AddMarkupContent(18,
                                "<div style=\"display:flex; align-items:center; justify-content:center; height:100vh;\">" +
                                "<div style=\"text-align:center; background:white; padding:40px;" +
                                "\r\n                        border-radius:12px; box-shadow:0 4px 24px rgba(0,0,0,0.1);" +
                                "\r\n                        max-width:400px;\">" +
                                "<div style=\"font-size:64px; margin-bottom:16px;\">❌</div>" +
                                "\r\n                <h2 style=\"color:#dc2626;\">Signature Declined</h2>" +
                                "\r\n                <p style=\"color:#6b7280;\">You have declined to sign this document.</p></div></div>");
                        }
                        else
                        {
                            // Header bar of the workspace, showing the app name on the left and
                            // the request title on the right.
                            builder.OpenElement(19, "div");
                            builder.AddAttribute(20, "style",
                                "background:#1e1b4b; color:white; padding:12px 24px;" +
                                "\r\n                    display:flex; align-items:center; justify-content:space-between;");
                            builder.AddMarkupContent(21,
                                "<div style=\"display:flex; align-items:center; gap:10px;\"><span style=\"font-size:20px;\">📁</span>" +
                                "\r\n                <span style=\"font-weight:700; font-size:16px;\">DocuVault</span></div>" +
                                "\r\n            ");
                            builder.OpenElement(22, "div");
                            builder.AddAttribute(23, "style",
                                "font-size:13px; opacity:0.8;");
                            builder.AddMarkupContent(24, "\r\n                Signing: ");
                            builder.OpenElement(25, "strong");
                            builder.AddContent(26, session.RequestTitle);
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                            // Two-column grid with the PDF viewer in the flexible left column and
                            // the signing panel in the fixed 360px right column.
                            builder.OpenElement(27, "div");
                            builder.AddAttribute(28, "style",
                                "display:grid; grid-template-columns:1fr 360px;" +
                                "\r\n                    height:calc(100vh - 52px); gap:0;");
                            builder.OpenElement(29, "div");
                            builder.AddAttribute(30, "style",
                                "overflow:auto; background:#525659;");
                            // PdfAnnotator receives ReadOnly true along with the annotations list
                            // itself, not a copy, so it holds the same objects SaveFieldValue
                            // marks as filled.
                            if (!string.IsNullOrEmpty(pdfUrl))
                            {
                                builder.OpenComponent<PdfAnnotator>(31);
                                builder.AddComponentParameter(32, "DocumentId", documentId);
                                builder.AddComponentParameter(33, "PdfUrl", pdfUrl);
                                builder.AddComponentParameter(34, "ReadOnly", true);
                                builder.AddComponentParameter(35, "InitialAnnotations", annotations);
                                builder.AddComponentParameter(36, "SignatureRequestId", signatureRequestId);
                                builder.CloseComponent();
                            }
                            builder.CloseElement();
                            builder.AddMarkupContent(37, "\r\n\r\n            \r\n            ");
                            builder.OpenElement(38, "div");
                            builder.AddAttribute(39, "style",
                                "background:white; border-left:1px solid #e5e7eb;" +
                                "\r\n                        display:flex; flex-direction:column; overflow-y:auto;");
                            builder.OpenElement(40, "div");
                            builder.AddAttribute(41, "style",
                                "padding:20px; border-bottom:1px solid #e5e7eb;");
                            builder.OpenElement(42, "h3");
                            builder.AddAttribute(43, "style",
                                "font-size:16px; font-weight:700; margin-bottom:8px;");
                            builder.AddMarkupContent(44, "\r\n                        ✍\uFE0F ");
                            builder.AddContent(45, session.RequestTitle);
                            builder.CloseElement();
                            builder.AddMarkupContent(46, "\r\n                    ");
                            builder.OpenElement(47, "div");
                            builder.AddAttribute(48, "style",
                                "font-size:13px; color:#6b7280; margin-bottom:4px;");
                            builder.AddMarkupContent(49, "\r\n                        📄 ");
                            builder.AddContent(50, session.DocumentName);
                            builder.CloseElement();
                            // The requester's message is shown only when it is non-empty, wrapped
                            // in quote marks added by the markup around it.
                            if (!string.IsNullOrEmpty(session.Message))
                            {
                                builder.OpenElement(51, "div");
                                builder.AddAttribute(52, "style",
                                    "padding:10px; background:#f9fafb; border-radius:6px;" +
                                    "\r\n                                    font-size:13px; color:#374151; margin-top:8px;" +
                                    "\r\n                                    border-left:3px solid #2563eb; font-style:italic;");
                                builder.AddMarkupContent(53, "\r\n                            \"");
                                builder.AddContent(54, session.Message);
                                builder.AddMarkupContent(55, "\"\r\n                        ");
                                builder.CloseElement();
                            }
                            // Turns red once the due value is earlier than the local current time.
                            // For example, a due date stored at midnight shows red for the whole
                            // of that day. The month name in the format follows the current
                            // culture.
                            if (session.DueDate.HasValue)
                            {
                                builder.OpenElement(56, "div");
                                builder.AddAttribute(57, "style",
                                    "font-size:12px; margin-top:8px;" +
                                    "\r\n                                    color:" +
                                    (session.DueDate.Value < DateTime.Now
                                        ? "#dc2626" : "#6b7280") + ";");
                                builder.AddMarkupContent(58, "\r\n                            📅 Due: ");
                                builder.AddContent(59,
                                    session.DueDate.Value.ToString("MMMM dd, yyyy"));
                                builder.CloseElement();
                            }
                            // The page list is shown only when Scope is exactly "SelectedPages"
                            // and the list text is non-empty. The text is displayed as received.
                            if (session.Scope == "SelectedPages"
                                && !string.IsNullOrEmpty(session.SelectedPages))
                            {
                                builder.OpenElement(60, "div");
                                builder.AddAttribute(61, "style",
                                    "font-size:12px; color:#6b7280; margin-top:4px;");
                                builder.AddMarkupContent(62, "\r\n                            📑 Sign pages: ");
                                builder.AddContent(63, session.SelectedPages);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            // When the session cannot be signed, only the reason is shown: no
                            // field list, pad or buttons. OnAfterRenderAsync also checks CanSign,
                            // so it never looks for the missing canvas.
                            if (!session.CanSign)
                            {
                                builder.OpenElement(64, "div");
                                builder.AddAttribute(65, "style", "padding:20px;");
                                builder.OpenElement(66, "div");
                                builder.AddAttribute(67, "style",
                                    "padding:16px; background:#fef3c7; border:1px solid #fcd34d;" +
                                    "\r\n                                    border-radius:8px; color:#92400e; font-size:14px;");
                                builder.AddMarkupContent(68, "\r\n                            ⏳ ");
                                builder.AddContent(69, session.CannotSignReason);
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            else
                            {
                                // The field list section is rendered only when the session has at
                                // least one annotation.
                                if (annotations.Any())
                                {
                                    builder.OpenElement(70, "div");
                                    builder.AddAttribute(71, "style", "padding:16px 20px; border-bottom:1px solid #e5e7eb;");
                                    builder.OpenElement(72, "div");
                                    builder.AddAttribute(73, "style", "font-size:12px; font-weight:700; text-transform:uppercase;" +
                                        "\r\n                                        color:#6b7280; letter-spacing:1px; margin-bottom:10px;");
                                    builder.AddMarkupContent(74, "\r\n                                Fields to Fill (");
                                    // Counts every unfilled field, required or not, while
                                    // SubmitSignature blocks only on required ones. For example,
                                    // three fields with one optional field unfilled show "1
                                    // remaining", yet signing still goes ahead.
                                    builder.AddContent(75, annotations.Count(a => !a.IsFilled));
                                    builder.AddMarkupContent(76, ") remaining" +
                                        "\r\n                            ");
                                    builder.CloseElement();

                                    // Sorting affects display only and leaves the list itself
                                    // unchanged. OrderBy is stable, so fields on the same page
                                    // keep their session order.
                                    foreach (var ann in annotations.OrderBy(a => a.PageNumber))
                                    {
                                        builder.OpenElement(77, "div");
                                        // Filled rows get a green background and border, and
                                        // unfilled rows a grey one, chosen again on every render
                                        // from IsFilled.
                                        builder.AddAttribute(78, "style", "display:flex; align-items:center; gap:8px;" +
                                            "\r\n                                            padding:8px 10px; border-radius:6px; margin-bottom:4px;" +
                                            "\r\n                                            background:" + (ann.IsFilled ? "#f0fdf4" : "#f9fafb") + ";" +
                                            "\r\n                                            border:1px solid " + (ann.IsFilled ? "#bbf7d0" : "#e5e7eb") +
                                            ";");
                                        builder.OpenElement(79, "span");
                                        builder.AddAttribute(80, "style", "font-size:16px;");
                                        builder.AddContent(81, ann.FieldIcon);
                                        builder.CloseElement();
                                        builder.AddMarkupContent(82, "\r\n                                    ");
                                        builder.OpenElement(83, "div");
                                        builder.AddAttribute(84, "style", "flex:1; font-size:13px;");
                                        builder.OpenElement(85, "div");
                                        builder.AddAttribute(86, "style", "font-weight:600;");
                                        builder.AddContent(87, ann.FieldType);
                                        if (!string.IsNullOrEmpty(ann.Label))
                                        {
                                            builder.OpenElement(88, "span");
                                            builder.AddAttribute(89, "style", "font-weight:400;");
                                            builder.AddMarkupContent(90, " — ");
                                            builder.AddContent(91, ann.Label);
                                            builder.CloseElement();
                                        }
                                        builder.CloseElement();
                                        builder.AddMarkupContent(92, "\r\n                                        ");
                                        builder.OpenElement(93, "div");
                                        builder.AddAttribute(94, "style", "font-size:11px; color:#9ca3af;");
                                        builder.AddMarkupContent(95, "\r\n                                            Page ");
                                        builder.AddContent(96, ann.PageNumber);
                                        builder.CloseElement();
                                        builder.CloseElement();
                                        // A filled field shows a check mark and no button, so its
                                        // value cannot be reopened for editing from this list.
                                        if (ann.IsFilled)
                                        {
                                            builder.AddMarkupContent(97, "<span style=\"color:#059669; font-size:14px;\">✅</span>");
                                        }
                                        else
                                        {
                                            builder.OpenElement(98, "button");
                                            // C# gives each foreach iteration its own variable, so
                                            // each Fill button's lambda opens the annotation of
                                            // its own row.
                                            builder.AddAttribute(99, "onclick",
                                                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFieldFiller(ann)));
                                            builder.AddAttribute(100, "style",
                                                "padding:4px 10px; background:#2563eb;" +
                                                "\r\n                                                       color:white; border:none; border-radius:4px;" +
                                                "\r\n                                                       cursor:pointer; font-size:12px;");
                                            builder.AddMarkupContent(101, "\r\n                                            Fill" +
                                                "\r\n                                        ");
                                            builder.CloseElement();
                                        }
                                        builder.CloseElement();
                                    }
                                    builder.CloseElement();
                                }
                                builder.OpenElement(102, "div");
                                builder.AddAttribute(103, "style", "padding:20px; flex:1;");
                                builder.AddMarkupContent(104,
                                    "<div style=\"font-size:13px; font-weight:600; margin-bottom:8px;\">" +
                                    "\r\n                            Your Signature *" +
                                    "\r\n                        </div>" +
                                    "\r\n                        ");
                                builder.OpenElement(105, "div");
                                builder.AddAttribute(106, "style", "border:2px solid #e5e7eb; border-radius:8px;" +
                                    "\r\n                                    background:#fafafa; position:relative;");
                                // The canvas is static markup. Its id must match the
                                // "main-sig-pad" string used by OnAfterRenderAsync,
                                // ClearMainSignature and SubmitSignature. The canvas's pixel size
                                // is 320x160, while CSS stretches it to the panel width.
                                builder.AddMarkupContent(107, "<canvas id=\"main-sig-pad\" width=\"320\" height=\"160\"" +
                                    " style=\"display:block; cursor:crosshair; width:100%;\"></canvas>" +
                                    "\r\n                            ");
                                builder.OpenElement(108, "button");
                                // The Clear button is positioned absolutely against the relative
                                // container around the canvas, so it sits over the canvas's
                                // top-right corner.
                                builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearMainSignature));
                                builder.AddAttribute(110, "style", "position:absolute; top:6px; right:6px;" +
                                    "\r\n                                           padding:3px 8px; background:white;" +
                                    "\r\n                                           border:1px solid #e5e7eb; border-radius:4px;" +
                                    "\r\n                                           font-size:11px; cursor:pointer;");
                                builder.AddMarkupContent(111, "\r\n                                Clear" +
                                    "\r\n                            ");
                                builder.CloseElement();
                                builder.CloseElement();
                                builder.AddMarkupContent(112, "\r\n                        ");
                                builder.AddMarkupContent(113, "<div style=\"font-size:11px; color:#9ca3af; margin-top:4px;\">" +
                                    "\r\n                            Draw your signature with your mouse or finger" +
                                    "\r\n                        </div>");
                                builder.CloseElement();
                                // Shows whichever of the shared messages was set last, until a
                                // later action clears or replaces it.
                                if (!string.IsNullOrEmpty(errorMessage))
                                {
                                    builder.OpenElement(114, "div");
                                    builder.AddAttribute(115, "style", "margin:0 20px; padding:10px 14px; background:#fee2e2;" +
                                        "\r\n                                    border-radius:6px; color:#b91c1c; font-size:13px;");
                                    builder.AddMarkupContent(116, "\r\n                            ⚠\uFE0F ");
                                    builder.AddContent(117, errorMessage);
                                    builder.CloseElement();
                                }
                                builder.OpenElement(118, "div");
                                builder.AddAttribute(119, "style", "padding:16px 20px; border-top:1px solid #e5e7eb;" +
                                    "\r\n                                display:flex; gap:8px; flex-direction:column;");
                                builder.OpenElement(120, "button");
                                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitSignature));
                                // Blazor omits a boolean attribute when its value is false, so the
                                // button is disabled only while isProcessing is true.
                                builder.AddAttribute(122, "disabled", isProcessing);
                                builder.AddAttribute(123, "style", "width:100%; padding:14px; background:#059669;" +
                                    "\r\n                                       color:white; border:none; border-radius:8px;" +
                                    "\r\n                                       cursor:pointer; font-size:16px; font-weight:700;" +
                                    "\r\n                                       opacity:" + (isProcessing ? "0.6" : "1") + ";");
                                builder.AddContent(124, isProcessing ? "Processing..." : "\u270D\uFE0F Sign Document");
                                builder.CloseElement();
                                builder.AddMarkupContent(125, "\r\n                        ");
                                builder.OpenElement(126, "button");
                                // Only reveals the decline panel. The server is contacted by
                                // Confirm Decline in that panel.
                                builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeclinePanel));
                                builder.AddAttribute(128, "style", "width:100%; padding:10px; background:white;" +
                                    "\r\n                                       color:#dc2626; border:1px solid #fca5a5;" +
                                    "\r\n                                       border-radius:6px; cursor:pointer; font-size:14px;");
                                builder.AddMarkupContent(129, "\r\n                            ❌ Decline to Sign" +
                                    "\r\n                        ");
                                builder.CloseElement();
                                builder.CloseElement();
                                // Panel with an optional reason and Cancel / Confirm Decline
                                // buttons, drawn below the action buttons while showDecline is
                                // set.
                                if (showDecline)
                                {
                                    builder.OpenElement(130, "div");
                                    builder.AddAttribute(131, "style", "margin:0 20px 20px; padding:16px; background:#fff5f5;" +
                                        "\r\n                                    border:1px solid #fca5a5; border-radius:8px;");
                                    builder.AddMarkupContent(132, "<div style=\"font-size:14px; font-weight:600; color:#dc2626;" +
                                        "\r\n                                        margin-bottom:8px;\">" +
                                        "\r\n                                Reason for declining (optional)" +
                                        "\r\n                            </div>" +
                                        "\r\n                            ");
                                    builder.OpenElement(133, "textarea");
                                    builder.AddAttribute(134, "class", "form-control");
                                    builder.AddAttribute(135, "rows", "3");
                                    builder.AddAttribute(136, "style", "font-size:13px;");
                                    builder.AddAttribute(137, "placeholder", "Please explain why you're declining...");
                                    // Standard Blazor two-way binding. The value is formatted for
                                    // the attribute, the onchange binder writes the text back to
                                    // declineReason, and SetUpdatesAttributeName tells the
                                    // renderer that this event updates "value" so its copy stays
                                    // in sync.
                                    builder.AddAttribute(138, "value", BindConverter.FormatValue(declineReason));
                                    builder.AddAttribute(139, "onchange",
                                        EventCallback.Factory.CreateBinder(this, value => declineReason = value, declineReason));
                                    builder.SetUpdatesAttributeName("value");
                                    builder.CloseElement();
                                    builder.AddMarkupContent(140, "\r\n                            ");
                                    builder.OpenElement(141, "div");
                                    builder.AddAttribute(142, "style", "display:flex; gap:8px; margin-top:10px;");
                                    builder.OpenElement(143, "button");
                                    // Cancel only hides the panel. Any reason already typed stays
                                    // in declineReason and reappears if the panel is opened again.
                                    builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDecline = false));
                                    builder.AddAttribute(145, "style", "flex:1; padding:8px; background:white;" +
                                        "\r\n                                               border:1px solid #e5e7eb; border-radius:6px;" +
                                        "\r\n                                               cursor:pointer; font-size:13px;");
                                    builder.AddMarkupContent(146, "\r\n                                    Cancel" +
                                        "\r\n                                ");
                                    builder.CloseElement();
                                    builder.AddMarkupContent(147, "\r\n                                ");
                                    builder.OpenElement(148, "button");
                                    builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitDecline));
                                    // Shares isProcessing with the Sign button, so a decline in
                                    // flight also disables signing and the reverse.
                                    builder.AddAttribute(150, "disabled", isProcessing);
                                    builder.AddAttribute(151, "style", "flex:1; padding:8px; background:#dc2626;" +
                                        "\r\n                                               color:white; border:none; border-radius:6px;" +
                                        "\r\n                                               cursor:pointer; font-size:13px; font-weight:600;");
                                    builder.AddMarkupContent(152, "\r\n                                    Confirm Decline" +
                                        "\r\n                                ");
                                    builder.CloseElement();
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                }
            }

            builder.CloseElement();
            // The overlay is drawn whenever a field is open, independent of the page state above.
            // Fixed positioning and the high z-index put it over the whole viewport, including the
            // PDF viewer.
            if (fillingAnnotation != null)
            {
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "style", "position:fixed; top:0; left:0; width:100%; height:100%;" +
                    "\r\n                background:rgba(0,0,0,0.6); z-index:99999;" +
                    "\r\n                display:flex; align-items:center; justify-content:center; padding:20px;");
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "style", "background:white; border-radius:12px; width:420px; max-width:95vw;" +
                    "\r\n                    box-shadow:0 20px 60px rgba(0,0,0,0.4); padding:24px;");
                builder.OpenElement(157, "h4");
                builder.AddAttribute(158, "style", "font-size:16px; font-weight:700; margin-bottom:16px;");
                builder.AddContent(159, fillingAnnotation.FieldIcon);
                builder.AddContent(160, " Fill: ");
                builder.AddContent(161, fillingAnnotation.FieldType);
                if (!string.IsNullOrEmpty(fillingAnnotation.Label))
                {
                    builder.OpenElement(162, "span");
                    builder.AddAttribute(163, "style", "font-weight:400; font-size:14px;");
                    builder.AddMarkupContent(164, " — ");
                    builder.AddContent(165, fillingAnnotation.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The editor is chosen by FieldType. Exactly "Signature" or "Initials" gets a
                // drawing canvas, "Date" gets a date input, and every other type gets a free-text
                // input.
                if (fillingAnnotation.FieldType == "Signature" || fillingAnnotation.FieldType == "Initials")
                {
                    builder.OpenElement(166, "div");
                    builder.OpenElement(167, "div");
                    builder.AddAttribute(168, "style", "font-size:13px; font-weight:500; margin-bottom:8px;");
                    builder.AddMarkupContent(169, "\r\n                        Draw your ");
                    builder.AddContent(170, fillingAnnotation.FieldType);
                    builder.AddMarkupContent(171, ":\r\n                    ");
                    builder.CloseElement();
                    builder.AddMarkupContent(172, "\r\n                    ");
                    builder.OpenElement(173, "div");
                    builder.AddAttribute(174, "style", "border:2px solid #e5e7eb; border-radius:8px;" +
                        "\r\n                                background:#fafafa; position:relative;");
                    builder.OpenElement(175, "canvas");
                    // This id is shared by OpenFieldFiller, SaveFieldValue and ClearFieldPad. The
                    // canvas exists only while a Signature or Initials field is open.
                    builder.AddAttribute(176, "id", "field-sig-pad");
                    builder.AddAttribute(177, "width", "360");
                    // Initials get a shorter canvas, 100 pixels high against 150 for signatures,
                    // both 360 pixels wide.
                    builder.AddAttribute(178, "height", fillingAnnotation.FieldType == "Initials" ? "100" : "150");
                    builder.AddAttribute(179, "style", "display:block; cursor:crosshair; width:100%;");
                    builder.CloseElement();
                    builder.AddMarkupContent(180, "\r\n                        ");
                    builder.OpenElement(181, "button");
                    builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFieldPad));
                    builder.AddAttribute(183, "style", "position:absolute; top:6px; right:6px; padding:3px 8px;" +
                        "\r\n                                       background:white; border:1px solid #e5e7eb;" +
                        "\r\n                                       border-radius:4px; font-size:11px; cursor:pointer;");
                    builder.AddMarkupContent(184, "\r\n                            Clear" +
                        "\r\n                        ");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (fillingAnnotation.FieldType == "Date")
                {
                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "form-group");
                    builder.AddMarkupContent(187, "<label>Date</label>\r\n                    ");
                    builder.OpenElement(188, "input");
                    builder.AddAttribute(189, "type", "date");
                    builder.AddAttribute(190, "class", "form-control");
                    // The HTML date input uses the yyyy-MM-dd value format, so both formatting and
                    // the binder's parsing use that pattern with the invariant culture. An emptied
                    // input binds back as null.
                    builder.AddAttribute(191, "value",
                        BindConverter.FormatValue(fieldDateValue, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                    builder.AddAttribute(192, "onchange", EventCallback.Factory.CreateBinder(this,
                        value => fieldDateValue = value, fieldDateValue, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(193, "div");
                    builder.AddAttribute(194, "class", "form-group");
                    builder.OpenElement(195, "label");
                    // Only a null label falls back to "Enter text". An empty label gives an empty
                    // caption.
                    builder.AddContent(196, fillingAnnotation.Label ?? "Enter text");
                    builder.CloseElement();
                    builder.AddMarkupContent(197, "\r\n                    ");
                    builder.OpenElement(198, "input");
                    builder.AddAttribute(199, "class", "form-control");
                    builder.AddAttribute(200, "placeholder", "Type here...");
                    builder.AddAttribute(201, "value", BindConverter.FormatValue(fieldTextValue));
                    builder.AddAttribute(202, "onchange",
                        EventCallback.Factory.CreateBinder(this, value => fieldTextValue = value, fieldTextValue));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(203, "div");
                builder.AddAttribute(204, "style", "display:flex; gap:8px; margin-top:16px; justify-content:flex-end;");
                builder.OpenElement(205, "button");
                // Closes the overlay without saving and without touching errorMessage. The field
                // stays unfilled and can be reopened from its Fill button.
                builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => fillingAnnotation = null));
                builder.AddAttribute(207, "class", "btn btn-outline");
                builder.AddMarkupContent(208, "\r\n                    Cancel\r\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(209, "\r\n                ");
                builder.OpenElement(210, "button");
                // Save Field may leave the overlay open when validation or the server call fails.
                // See SaveFieldValue.
                builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveFieldValue));
                builder.AddAttribute(212, "class", "btn btn-primary");
                builder.AddMarkupContent(213, "\r\n                    Save Field\r\n                ");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Runs once when the component starts. It reads the token, asks the server for the session
        /// and copies its data into fields, then clears isLoading so the next render can pick a
        /// state.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var uri = new Uri(Nav.Uri);
            // ParseQueryString URL-decodes the values, and a missing token key gives null, which
            // becomes the empty string.
            var query = HttpUtility.ParseQueryString(uri.Query);
            token = query["token"] ?? string.Empty;
            // Without a token no call is made and session stays null, which leads to the
            // invalid-link card.
            if (string.IsNullOrEmpty(token))
            { isLoading = false; return; }
            var result = await SignatureService.GetSigningSessionAsync(token);
            // A failed result leaves session null, and its message is not shown. The signer sees
            // only the generic invalid-link text.
            if (result.Success) session = result.Data;
            if (session != null)
            {
                documentId = session.DocumentId;
                signatureRequestId = session.SignatureRequestId;
                pdfUrl = session.PdfUrl;
                // Takes the session's list by reference rather than copying it, so annotations and
                // session.Annotations stay the same object.
                annotations = session.Annotations;
            }
            // Cleared on every path, with or without a session, so the loading message never stays
            // after the first load attempt.
            isLoading = false;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The session loads after the first render, so the pad is started once, on the first
            // render that shows a session that can sign. The "main-sig-pad" canvas exists only in
            // the CanSign branch, so the JS call needs that branch to have been rendered.
            if (!mainPadStarted && session != null && session.CanSign)
            {
                mainPadStarted = true;
                await JS.InvokeVoidAsync("docuVaultPdf.initSignaturePad", "main-sig-pad");
            }
        }

        /// <summary>
        /// Opens the overlay for one annotation. Setting fillingAnnotation and calling
        /// StateHasChanged lets a render create the overlay and, for drawn fields, the
        /// field-sig-pad canvas. The drawing pad is started after that.
        /// </summary>
        private async Task OpenFieldFiller(AnnotationDto ann)
        {
            fillingAnnotation = ann;
            // fieldTextValue is reset on every open and gets the current date as yyyy-MM-dd text
            // for Date fields. fieldDateValue is not changed here.
            fieldTextValue = ann.FieldType == "Date"
                ? DateTime.Now.ToString("yyyy-MM-dd")
                : string.Empty;
            StateHasChanged();

            if (ann.FieldType == "Signature" || ann.FieldType == "Initials")
            {
                // The short wait gives the render requested above a chance to put the field canvas
                // into the DOM before initSignaturePad looks it up by id.
                await Task.Delay(100);
                await JS.InvokeVoidAsync("docuVaultPdf.initSignaturePad", "field-sig-pad");
            }
        }

        /// <summary>
        /// Builds one value string according to FieldType and stores it on the server when the
        /// annotation has an id. It then marks the local annotation filled and closes the overlay.
        /// Each early return leaves the overlay open with errorMessage set.
        /// </summary>
        private async Task SaveFieldValue()
        {
            if (fillingAnnotation == null) return;

            string value;

            if (fillingAnnotation.FieldType == "Signature" || fillingAnnotation.FieldType == "Initials")
            {
                // An empty field pad stops the save before any data is read from the canvas.
                bool isEmpty = await JS.InvokeAsync<bool>("docuVaultPdf.isSignaturePadEmpty", "field-sig-pad");
                if (isEmpty)
                {
                    errorMessage = "Please draw your signature first.";
                    return;
                }
                // The string returned by the pad is stored as the field value without being
                // changed on this side.
                value = await JS.InvokeAsync<string>("docuVaultPdf.getSignatureData", "field-sig-pad");
            }
            else if (fillingAnnotation.FieldType == "Date")
            {
                // A picked date is saved as display text with the full month name, a two-digit day
                // and a four-digit year, in the current culture. A null date falls back to today
                // in the same format.
                value = fieldDateValue.HasValue
                    ? fieldDateValue.Value.ToString("MMMM dd, yyyy")
                    : DateTime.Today.ToString("MMMM dd, yyyy");
            }
            else
            {
                // Whitespace-only text is rejected. Other text is stored untrimmed.
                if (string.IsNullOrWhiteSpace(fieldTextValue))
                {
                    errorMessage = "Please enter a value.";
                    return;
                }
                value = fieldTextValue;
            }

            // Save to API if we have an ID. A refused save keeps the panel open with the reason.
            if (fillingAnnotation.Id > 0)
            {
                // A field whose Id is zero or negative is never sent to the server, yet it is
                // still marked filled below, so it counts as filled in SubmitSignature's required
                // check.
                var saved = await AnnotationService.FillAnnotationAsync(fillingAnnotation.Id, value);
                if (!saved.Success) { errorMessage = saved.Message; return; }
            }

            // Update local
            fillingAnnotation.FilledValue = value;
            // These writes change the same object held in the annotations list, and they must
            // happen before fillingAnnotation is cleared, because that reference is the only one
            // this method has to the list entry.
            fillingAnnotation.IsFilled = true;

            // Close panel
            fillingAnnotation = null;
            errorMessage = string.Empty;
            // The overlay is no longer drawn, because fillingAnnotation is now null, and the field
            // list shows the row as filled.
            StateHasChanged();
        }

        /// <summary>
        /// Wipes the main pad in the browser. No component state changes, so no re-render is
        /// needed.
        /// </summary>
        private async Task ClearMainSignature()
        {
            await JS.InvokeVoidAsync("docuVaultPdf.clearSignaturePad", "main-sig-pad");
        }

        /// <summary>
        /// Wipes the field pad inside the open overlay. Values already saved for other fields are
        /// not affected.
        /// </summary>
        private async Task ClearFieldPad()
        {
            await JS.InvokeVoidAsync("docuVaultPdf.clearSignaturePad", "field-sig-pad");
        }

        /// <summary>
        /// Checks run in a fixed order: required fields first, then an empty pad. Only after both
        /// pass is the signature read and sent with the token. Each failed check returns with its
        /// own message and makes no server call.
        /// </summary>
        private async Task SubmitSignature()
        {
            errorMessage = string.Empty;

            // Check all required fields filled
            var unfilled = annotations.Where(a => a.IsRequired && !a.IsFilled).ToList();

            // Only fields marked IsRequired block signing. For example, two required fields still
            // unfilled give "(2 remaining)".
            if (unfilled.Any())
            {
                errorMessage = $"Please fill all required fields first. ({unfilled.Count} remaining)";
                return;
            }

            // Check if canvas is empty
            bool isEmpty = await JS.InvokeAsync<bool>("docuVaultPdf.isSignaturePadEmpty", "main-sig-pad");
            if (isEmpty)
            {
                errorMessage = "Please draw your signature before submitting.";
                return;
            }

            // Pad data is read only after both checks pass, so an empty or blocked attempt never
            // reads the canvas.
            string signatureData = await JS.InvokeAsync<string>("docuVaultPdf.getSignatureData", "main-sig-pad");

            isProcessing = true;
            // Sends the token from the query string together with the pad data. Field values were
            // already stored one by one by SaveFieldValue.
            var result = await SignatureService.SignAsync(token, signatureData);
            isProcessing = false;

            // Success swaps the workspace for the signed card. On failure the server's message is
            // shown and the drawing stays on the pad for another try.
            if (result.Success) isSigned = true;
            else errorMessage = result.Message;
        }

        /// <summary>
        /// Only reveals the decline panel. Nothing is sent until Confirm Decline is pressed.
        /// </summary>
        private void ShowDeclinePanel() => showDecline = true;

        /// <summary>
        /// Sends the token and the optional reason, which may be empty. errorMessage is not cleared
        /// before the call. Success swaps the workspace for the declined card, and a failure
        /// message appears in the side panel's error box.
        /// </summary>
        private async Task SubmitDecline()
        {
            isProcessing = true;
            var result = await SignatureService.DeclineAsync(token, declineReason);
            isProcessing = false;
            if (result.Success) isDeclined = true;
            else errorMessage = result.Message;
        }
    }
}
