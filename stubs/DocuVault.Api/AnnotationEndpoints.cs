using DocuVault.Blazor.Models;

namespace DocuVault.Api;

public static class AnnotationEndpoints
{
    public record FillBody(string? Value);

    private static readonly string[] FieldTypes = ["", "Signature", "Date", "Initials", "TextField"];

    public static void MapAnnotationEndpoints(this WebApplication app)
    {
        var annotations = app.MapGroup("api/annotations");

        annotations.MapPost("", (SaveAnnotationsRequest body, HttpContext context, Store store) =>
        {
            var me = context.Me();
            if (body.Annotations.Any(a => a.FieldType is < 1 or > 4)) return Api.Fail(400, "Unknown field type.");
            lock (store.Sync)
            {
                var document = store.Documents.FirstOrDefault(d => d.Id == body.DocumentId);
                if (document == null || !Access.CanSeeDocument(store, me, document)) return Api.NotFound("Document");
                if (body.SignatureRequestId != null &&
                    !store.SignatureRequests.Any(r => r.Id == body.SignatureRequestId && r.DocumentId == document.Id))
                    return Api.NotFound("Signature request");

                store.Annotations.RemoveAll(a => a.DocumentId == document.Id && a.SignatureRequestId == body.SignatureRequestId);
                var saved = body.Annotations.Select(a => new Annotation
                {
                    Id = store.NextId(),
                    DocumentId = document.Id,
                    SignatureRequestId = body.SignatureRequestId,
                    AssignedToUserId = string.IsNullOrEmpty(a.AssignedToUserId) ? null : a.AssignedToUserId,
                    AssignedToName = a.AssignedToName,
                    FieldType = a.FieldType,
                    PageNumber = a.PageNumber,
                    X = a.X,
                    Y = a.Y,
                    Width = a.Width,
                    Height = a.Height,
                    Label = a.Label,
                    IsRequired = a.IsRequired,
                    Order = a.Order,
                    CreatedById = me.Id
                }).ToList();
                store.Annotations.AddRange(saved);
                return Api.Ok(saved.Select(ToDto).ToList(), "Fields saved.");
            }
        });

        annotations.MapGet("document/{documentId:int}", (int documentId, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                var document = store.Documents.FirstOrDefault(d => d.Id == documentId);
                if (document == null || !Access.CanSeeDocument(store, context.Me(), document)) return Api.NotFound("Document");
                return Api.Ok(store.Annotations.Where(a => a.DocumentId == documentId && a.SignatureRequestId == null)
                    .OrderBy(a => a.Order).Select(ToDto).ToList());
            }
        });

        // Anonymous: a signer who came by link has no bearer token.
        annotations.MapPost("{id:int}/fill", (int id, FillBody body, Store store) =>
        {
            if (string.IsNullOrWhiteSpace(body.Value)) return Api.Fail(400, "A value is required.");
            lock (store.Sync)
            {
                if (store.Annotations.FirstOrDefault(a => a.Id == id) is not { } annotation) return Api.NotFound("Field");
                if (!store.SignatureRequests.Any(r => r.Id == annotation.SignatureRequestId && r.Status == "Pending"))
                    return Api.Fail(400, "This field's signature request is not pending.");
                annotation.FilledValue = body.Value;
                annotation.IsFilled = true;
                return Api.Ok(true, "Field filled.");
            }
        }).AllowAnonymous();
    }

    public static AnnotationDto ToDto(Annotation a) => new()
    {
        Id = a.Id,
        DocumentId = a.DocumentId,
        SignatureRequestId = a.SignatureRequestId,
        AssignedToUserId = a.AssignedToUserId,
        AssignedToName = a.AssignedToName,
        FieldType = FieldTypes[a.FieldType],
        FieldTypeId = a.FieldType,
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
        CreatedById = a.CreatedById
    };
}
