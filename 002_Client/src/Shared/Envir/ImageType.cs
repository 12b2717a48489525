namespace Shared.Envir
{
    /// <summary>Which layer of a library image is meant.</summary>
    public enum ImageType
    {
        Image,
        Shadow,
        None,
    }
}
