namespace Badlands.Unity.Menus
{
    /// <summary>The shader warm-up this process runs at start-up.</summary>
    public static class WarmupSource
    {
        /// <summary>The warm-up over the recorded collection that matches this device.</summary>
        public static IWarmupSource ForTheProcess() => new CollectionWarmup();
    }
}
