using System;
namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The outcome of preparing a Mac update: the bundle that is ready, or why the preparation was refused.
    /// </summary>
    public sealed class MacPrepared
    {
        private MacPrepared(string bundle, string refusal) { Bundle = bundle; Refusal = refusal; }
        public string Bundle { get; }
        public string Refusal { get; }
        public bool IsReady => Bundle is not null;
        public static MacPrepared Ready(string bundle)
        {
            // A ready result always has a bundle, so IsReady can rest on Bundle not being null.
            if (string.IsNullOrEmpty(bundle)) throw new ArgumentException("a prepared update is a bundle", nameof(bundle));
            return new MacPrepared(bundle, null);
        }
        public static MacPrepared Refused(string why) =>
            new(null, string.IsNullOrEmpty(why) ? "refused" : why);
    }
}
