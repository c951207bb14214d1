/*
 * Describes e-signature requests as the API reports them, the request a user builds to start one,
 * and the signing session a signer opens, with the form fields placed on the document's pages.
 * Status, workflow and scope come back as names but go out as numeric codes, and fields likewise
 * carry a type name when read and a type code when saved. SignerEntry holds a signer chosen in the
 * wizard, either an internal user or an external name and email. Display helpers turn status and
 * field type into a style name or an icon, with a fallback for any other value.
 */
namespace DocuVault.Blazor.Models;

public class SignatureRequestDto
{
    public int Id { get; set; }
    public int DocumentId { get; set; }
    public string DocumentName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>Pending, Completed, Declined or Cancelled.</summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>Parallel or Sequential.</summary>
    public string Workflow { get; set; } = string.Empty;
    public string CreatedByName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? DueDate { get; set; }
    public int SignedCount { get; set; }
    public int TotalSigners { get; set; }
    public List<SignatureSignerDto> Signers { get; set; } = new();

    /// <summary>
    /// Cancelled, and any status outside the listed ones, gets the neutral style.
    /// </summary>
    public string StatusColor => Status switch
    {
        "Pending" => "warning",
        "Completed" => "success",
        "Declined" => "danger",
        _ => "secondary"
    };
}

public class SignatureSignerDto
{
    public string UserName { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    /// <summary>Pending, Signed or Declined.</summary>
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Workflow and Scope go out here as numeric codes, while SignatureRequestDto and SigningSessionDto
/// report them as names.
/// </summary>
public class CreateSignatureRequestDto
{
    public int DocumentId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Message { get; set; }
    /// <summary>1 parallel, 2 sequential.</summary>
    public int Workflow { get; set; } = 1;
    /// <summary>1 whole document, 2 selected pages.</summary>
    public int Scope { get; set; } = 1;
    public string? SelectedPages { get; set; }
    public DateTime? DueDate { get; set; }
    public List<SignerRequest> Signers { get; set; } = new();
}

/// <summary>
/// Names an internal signer by UserId, or an external one by ExternalName and ExternalEmail, along
/// with the signer's place in SigningOrder.
/// </summary>
public class SignerRequest
{
    public string UserId { get; set; } = string.Empty;
    public string? ExternalName { get; set; }
    public string? ExternalEmail { get; set; }
    public int SigningOrder { get; set; }
}

/// <summary>A signer picked in the request wizard: an internal user, or an external name and email.</summary>
public class SignerEntry
{
    public string? UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int SigningOrder { get; set; }

    /// <summary>
    /// A null or empty UserId alone marks the signer as external, whatever Name and Email hold.
    /// </summary>
    public bool IsExternal => string.IsNullOrEmpty(UserId);
    /// <summary>
    /// Takes the first character of Name in upper case, so "alice" gives "A", and falls back to "?"
    /// when Name is empty.
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : Name[..1].ToUpperInvariant();
}

public class SigningSessionDto
{
    public int SignatureRequestId { get; set; }
    public int DocumentId { get; set; }
    public string DocumentName { get; set; } = string.Empty;
    public string RequestTitle { get; set; } = string.Empty;
    public string? Message { get; set; }
    public string SignerName { get; set; } = string.Empty;
    public DateTime? DueDate { get; set; }
    /// <summary>WholeDocument or SelectedPages.</summary>
    public string Scope { get; set; } = string.Empty;
    public string? SelectedPages { get; set; }
    public bool CanSign { get; set; }
    public string? CannotSignReason { get; set; }
    public string PdfUrl { get; set; } = string.Empty;
    public List<AnnotationDto> Annotations { get; set; } = new();
}

public class AnnotationDto
{
    public int Id { get; set; }
    public int DocumentId { get; set; }
    public int? SignatureRequestId { get; set; }
    public string? AssignedToUserId { get; set; }
    public string? AssignedToName { get; set; }
    /// <summary>Signature, Date, Initials or TextField.</summary>
    public string FieldType { get; set; } = string.Empty;
    /// <summary>
    /// The field type as a number, while FieldType carries its name.
    /// </summary>
    public int FieldTypeId { get; set; }
    public int PageNumber { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string? Label { get; set; }
    public string? FilledValue { get; set; }
    public bool IsFilled { get; set; }
    public bool IsRequired { get; set; }
    public int Order { get; set; }
    public string? CreatedById { get; set; }
    /// <summary>Set by the browser on a field not yet saved.</summary>
    public long TempId { get; set; }

    /// <summary>
    /// A name outside the four field types gets the generic clipboard icon.
    /// </summary>
    public string FieldIcon => FieldType switch
    {
        "Signature" => "✍️",
        "Date" => "📅",
        "Initials" => "🔤",
        "TextField" => "📝",
        _ => "📋"
    };
}

/// <summary>
/// One field to save. Unlike AnnotationDto, it has no id or fill state, and its FieldType is the
/// numeric code.
/// </summary>
public class CreateAnnotationRequest
{
    public int DocumentId { get; set; }
    public int? SignatureRequestId { get; set; }
    public string? AssignedToUserId { get; set; }
    public string? AssignedToName { get; set; }
    /// <summary>1 Signature, 2 Date, 3 Initials, 4 TextField.</summary>
    public int FieldType { get; set; }
    public int PageNumber { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string? Label { get; set; }
    public bool IsRequired { get; set; }
    public int Order { get; set; }
}

/// <summary>
/// Carries all fields for one document, and optionally for one of its signature requests, in a
/// single call.
/// </summary>
public class SaveAnnotationsRequest
{
    public int DocumentId { get; set; }
    public int? SignatureRequestId { get; set; }
    public List<CreateAnnotationRequest> Annotations { get; set; } = new();
}
