using System.Security.Cryptography;
using DocuVault.Blazor.Models;

namespace DocuVault.Api;

public static class SignatureEndpoints
{
    public record SignBody(string Token, string SignatureImageBase64);
    public record DeclineBody(string Token, string? Reason);

    public static void MapSignatureEndpoints(this WebApplication app)
    {
        var requests = app.MapGroup("api/signaturerequests");

        requests.MapPost("", (CreateSignatureRequestDto body, HttpContext context, Store store, Mailer mailer, IConfiguration config) =>
        {
            var me = context.Me();
            if (string.IsNullOrWhiteSpace(body.Title)) return Api.Fail(400, "A title is required.");
            if (body.Signers.Count == 0) return Api.Fail(400, "Add at least one signer.");
            lock (store.Sync)
            {
                var document = store.Documents.FirstOrDefault(d => d.Id == body.DocumentId);
                if (document == null || !Access.CanSeeDocument(store, me, document)) return Api.NotFound("Document");

                var request = new SignatureRequest
                {
                    Id = store.NextId(),
                    DocumentId = document.Id,
                    Title = body.Title.Trim(),
                    Message = body.Message,
                    Workflow = body.Workflow == 2 ? 2 : 1,
                    Scope = body.Scope == 2 ? 2 : 1,
                    SelectedPages = body.Scope == 2 ? body.SelectedPages : null,
                    DueDate = body.DueDate,
                    CreatedById = me.Id
                };
                foreach (var s in body.Signers.OrderBy(s => s.SigningOrder))
                {
                    var signer = new Signer { SigningOrder = request.Signers.Count + 1, Token = NewToken() };
                    if (!string.IsNullOrEmpty(s.UserId))
                    {
                        if (store.FindUser(s.UserId) is not { } user) return Api.Fail(400, "A signer is not a known user.");
                        (signer.UserId, signer.Name, signer.Email) = (user.Id, user.FullName, user.Email);
                    }
                    else if (string.IsNullOrWhiteSpace(s.ExternalName) || s.ExternalEmail?.Contains('@') != true)
                        return Api.Fail(400, "An external signer needs a name and a valid email.");
                    else
                        (signer.Name, signer.Email) = (s.ExternalName.Trim(), s.ExternalEmail.Trim());
                    request.Signers.Add(signer);
                }

                store.SignatureRequests.Add(request);
                document.Status = "PendingSignature";
                // Every signer gets their link now; in sequential order a later signer's link shows
                // the waiting screen until their turn, and they are mailed again when it comes.
                foreach (var signer in request.Signers)
                    SendLink(request, signer, mailer, config);
                return Api.Ok(ToDto(store, request), "Signature request sent.");
            }
        });

        requests.MapGet("document/{id:int}", (int id, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                var document = store.Documents.FirstOrDefault(d => d.Id == id);
                if (document == null || !Access.CanSeeDocument(store, context.Me(), document)) return Api.NotFound("Document");
                return Api.Ok(List(store, r => r.DocumentId == id));
            }
        });

        requests.MapGet("my-pending", (HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
                return Api.Ok(List(store, r => r.Signers.Any(s => s.UserId == me.Id && CannotSign(r, s) == null)));
        });

        requests.MapGet("my-requests", (HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync) return Api.Ok(List(store, r => r.CreatedById == me.Id));
        });

        requests.MapGet("session/{token}", (string token, HttpContext context, Store store) =>
        {
            lock (store.Sync)
            {
                if (FindSigner(store, token) is not (var request, var signer)) return Api.NotFound("Signing link");
                var document = store.Documents.First(d => d.Id == request.DocumentId);
                var reason = CannotSign(request, signer);
                return Api.Ok(new SigningSessionDto
                {
                    SignatureRequestId = request.Id,
                    DocumentId = document.Id,
                    DocumentName = document.Name,
                    RequestTitle = request.Title,
                    Message = request.Message,
                    SignerName = signer.Name,
                    DueDate = request.DueDate,
                    Scope = request.Scope == 2 ? "SelectedPages" : "WholeDocument",
                    SelectedPages = request.SelectedPages,
                    CanSign = reason == null,
                    CannotSignReason = reason,
                    PdfUrl = $"{context.Request.Scheme}://{context.Request.Host}/api/signaturerequests/session/{token}/file",
                    Annotations = store.Annotations
                        .Where(a => a.SignatureRequestId == request.Id &&
                                    (string.IsNullOrEmpty(a.AssignedToUserId) || a.AssignedToUserId == (signer.UserId ?? signer.Email)))
                        .OrderBy(a => a.Order).Select(AnnotationEndpoints.ToDto).ToList()
                });
            }
        }).AllowAnonymous();

        requests.MapGet("session/{token}/file", (string token, Store store) =>
        {
            lock (store.Sync)
            {
                if (FindSigner(store, token) is not (var request, _)) return Api.NotFound("Signing link");
                var document = store.Documents.First(d => d.Id == request.DocumentId);
                return Results.File(document.Current.Content, document.Extension == ".pdf" ? "application/pdf" : "application/octet-stream");
            }
        }).AllowAnonymous();

        requests.MapPost("sign", (SignBody body, Store store, Mailer mailer, IConfiguration config) =>
        {
            if (string.IsNullOrEmpty(body.SignatureImageBase64)) return Api.Fail(400, "A signature is required.");
            lock (store.Sync)
            {
                if (FindSigner(store, body.Token) is not (var request, var signer)) return Api.NotFound("Signing link");
                if (CannotSign(request, signer) is { } reason) return Api.Fail(400, reason);
                signer.Status = "Signed";
                signer.SignedAt = DateTime.UtcNow;
                signer.SignatureImage = body.SignatureImageBase64;

                if (request.Signers.All(s => s.Status == "Signed"))
                {
                    request.Status = "Completed";
                    var document = store.Documents.First(d => d.Id == request.DocumentId);
                    document.Status = "Signed";
                    store.Audit.Add(new AuditEntry
                    {
                        DocumentId = document.Id, Action = "Signed", UserId = signer.UserId ?? string.Empty,
                        VersionNumber = document.CurrentVersion
                    });
                }
                else if (request.Workflow == 2)
                    SendLink(request, request.Signers.First(s => s.Status == "Pending"), mailer, config);
                return Api.Ok(true, "Document signed.");
            }
        }).AllowAnonymous();

        requests.MapPost("decline", (DeclineBody body, Store store) =>
        {
            lock (store.Sync)
            {
                if (FindSigner(store, body.Token) is not (var request, var signer)) return Api.NotFound("Signing link");
                if (CannotSign(request, signer) is { } reason) return Api.Fail(400, reason);
                signer.Status = "Declined";
                signer.DeclineReason = body.Reason;
                request.Status = "Declined";
                return Api.Ok(true, "Signature declined.");
            }
        }).AllowAnonymous();

        requests.MapPost("{id:int}/cancel", (int id, HttpContext context, Store store) =>
        {
            var me = context.Me();
            lock (store.Sync)
            {
                if (store.SignatureRequests.FirstOrDefault(r => r.Id == id) is not { } request) return Api.NotFound("Signature request");
                if (request.CreatedById != me.Id && !me.IsAdmin) return Api.Forbidden();
                if (request.Status != "Pending") return Api.Fail(400, "Only a pending request can be cancelled.");
                request.Status = "Cancelled";
                return Api.Ok(true, "Request cancelled.");
            }
        });
    }

    /// <summary>Why the signer may not sign now, or null when they may.</summary>
    private static string? CannotSign(SignatureRequest request, Signer signer)
    {
        if (request.Status != "Pending") return $"This signature request is {request.Status.ToLowerInvariant()}.";
        if (signer.Status == "Signed") return "You have already signed this document.";
        if (signer.Status == "Declined") return "You have declined to sign this document.";
        var current = request.Signers.First(s => s.Status != "Signed");
        return request.Workflow == 2 && current != signer
            ? $"It is not your turn yet: waiting for {current.Name} to sign first."
            : null;
    }

    private static (SignatureRequest, Signer)? FindSigner(Store store, string? token) =>
        store.SignatureRequests.SelectMany(r => r.Signers, (r, s) => ((SignatureRequest, Signer)?)(r, s))
            .FirstOrDefault(p => p!.Value.Item2.Token == token);

    private static List<SignatureRequestDto> List(Store store, Func<SignatureRequest, bool> filter) =>
        store.SignatureRequests.Where(filter).OrderByDescending(r => r.CreatedAt).Select(r => ToDto(store, r)).ToList();

    private static SignatureRequestDto ToDto(Store store, SignatureRequest r) => new()
    {
        Id = r.Id,
        DocumentId = r.DocumentId,
        DocumentName = store.Documents.FirstOrDefault(d => d.Id == r.DocumentId)?.Name ?? string.Empty,
        Title = r.Title,
        Status = r.Status,
        Workflow = r.Workflow == 2 ? "Sequential" : "Parallel",
        CreatedByName = store.UserName(r.CreatedById),
        CreatedAt = r.CreatedAt,
        DueDate = r.DueDate,
        SignedCount = r.Signers.Count(s => s.Status == "Signed"),
        TotalSigners = r.Signers.Count,
        Signers = r.Signers.Select(s => new SignatureSignerDto { UserName = s.Name, UserEmail = s.Email, Status = s.Status }).ToList()
    };

    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static void SendLink(SignatureRequest request, Signer signer, Mailer mailer, IConfiguration config) =>
        mailer.Send(signer.Email, $"Please sign: {request.Title}", $"{config["AppBaseUrl"]}/sign?token={signer.Token}");
}
