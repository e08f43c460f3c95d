using Aspose.Words.Loading;

namespace PstConverter.Desktop
{
    /// <summary>
    /// Resource callback for the document conversions: a message rendered from MHTML loads no
    /// outside resource, so every one is skipped.
    /// </summary>
    public class DummyResourceLoadingCallback : IResourceLoadingCallback
    {
        public ResourceLoadingAction ResourceLoading(string uri)
        {
            return ResourceLoadingAction.Skip;
        }
    }
}
