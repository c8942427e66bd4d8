namespace Badlands.Unity.Menus
{
    /// <summary>The image destination this device has.</summary>
    public static class ImageDestination
    {
        /// <summary>
        /// Always the Windows destination, whatever the device.
        /// </summary>
        public static IImageDestination ForThisDevice() => new WindowsImageDestination();
    }
}
