/*
 * Signature-request calls: creating a request, listing requests per document or for the current
 * user, and the signer's session lookup, sign, decline and cancel. The signer's actions are keyed
 * by a token string rather than a request id. The session lookup puts that token in the route,
 * while sign and decline send it in the JSON body. Cancel is the only action addressed by the
 * numeric request id.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components;

namespace DocuVault.Blazor.Services;

public class SignatureApiService : ApiService
{
    public SignatureApiService(HttpClient http, AppAuthStateProvider auth, NavigationManager nav)
        : base(http, auth, nav) { }

    public async Task<ApiResponse<SignatureRequestDto>> CreateRequestAsync(
        CreateSignatureRequestDto request)
        => await PostAsync<SignatureRequestDto>("api/signaturerequests", request);

    public async Task<ApiResponse<List<SignatureRequestDto>>> GetForDocumentAsync(int documentId)
        => await GetAsync<List<SignatureRequestDto>>(
            $"api/signaturerequests/document/{documentId}");

    public async Task<ApiResponse<List<SignatureRequestDto>>> GetMyPendingAsync()
        => await GetAsync<List<SignatureRequestDto>>("api/signaturerequests/my-pending");

    public async Task<ApiResponse<List<SignatureRequestDto>>> GetMyRequestsAsync()
        => await GetAsync<List<SignatureRequestDto>>("api/signaturerequests/my-requests");

    public async Task<ApiResponse<SigningSessionDto>> GetSigningSessionAsync(string token)
        => await GetAsync<SigningSessionDto>($"api/signaturerequests/session/{token}");

    /// <summary>
    /// The image string is forwarded unchanged as SignatureImageBase64; no encoding or size check
    /// happens here.
    /// </summary>
    public async Task<ApiResponse<bool>> SignAsync(string token, string signatureBase64)
        => await PostAsync<bool>("api/signaturerequests/sign",
            new { Token = token, SignatureImageBase64 = signatureBase64 });

    public async Task<ApiResponse<bool>> DeclineAsync(string token, string? reason)
        => await PostAsync<bool>("api/signaturerequests/decline",
            new { Token = token, Reason = reason });

    /// <summary>
    /// A POST with an empty JSON object as body.
    /// </summary>
    public async Task<ApiResponse<bool>> CancelAsync(int requestId)
        => await PostAsync<bool>($"api/signaturerequests/{requestId}/cancel", new { });
}
