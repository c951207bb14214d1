/*
 * Calls the annotation endpoints of the API through the inherited ApiService helpers, which return
 * each reply wrapped in an ApiResponse.
 */
using DocuVault.Blazor.Models;
using Microsoft.AspNetCore.Components;

namespace DocuVault.Blazor.Services;

public class AnnotationApiService : ApiService
{
    public AnnotationApiService(HttpClient http, AppAuthStateProvider auth, NavigationManager nav)
        : base(http, auth, nav) { }

    public async Task<ApiResponse<List<AnnotationDto>>> SaveAnnotationsAsync(SaveAnnotationsRequest request)
        => await PostAsync<List<AnnotationDto>>("api/annotations", request);

    public async Task<ApiResponse<List<AnnotationDto>>> GetDocumentAnnotationsAsync(int documentId)
        => await GetAsync<List<AnnotationDto>>($"api/annotations/document/{documentId}");

    /// <summary>
    /// The request body is an object whose only property is Value.
    /// </summary>
    public async Task<ApiResponse<bool>> FillAnnotationAsync(int annotationId, string value)
        => await PostAsync<bool>($"api/annotations/{annotationId}/fill", new { Value = value });
}
