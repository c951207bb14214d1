namespace DocuVault.Api;

public static class AnnotationEndpoints
{
    public static void MapAnnotationEndpoints(this WebApplication app)
    {
    }
}
