namespace Badlands.Unity.Menus
{
    /// <summary>
    /// An image destination for a device that has none: saving and copying are always unavailable.
    /// </summary>
    public sealed class NoImageDestination : IImageDestination
    {
        /// <summary>
        /// The image and name are ignored.
        /// </summary>
        public ImageHandoff Save(byte[] png, string suggestedName) => ImageHandoff.Unavailable;
        public ImageHandoff Copy(byte[] png) => ImageHandoff.Unavailable;
    }
}
