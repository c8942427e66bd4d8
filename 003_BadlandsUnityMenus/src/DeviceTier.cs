using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Menus
{
    // The one decision of how a device paints the magic, shared by every renderer: one
    // detection means the game descends as one, never screen by screen.
    public static class DeviceTier
    {
        // Phones below this much memory paint at the floor.
        public const int LowMemoryMegabytes = 5000;

        // An instruction a build or a player can give in place of the reading: exercising
        // the floor on a machine that makes it, or holding one descent (null listens again).
        public static Tier? Override { get; set; }

        /// <summary>
        /// Re-read on every access, so setting Override or clearing it to null takes effect at
        /// once.
        /// </summary>
        public static Tier Current => Override ?? Of(Application.platform, SystemInfo.systemMemorySize, SystemInfo.graphicsDeviceType);

        public static bool Low => Current == Tier.Low;

        public static Tier Of(RuntimePlatform platform, int memoryMegabytes, GraphicsDeviceType api)
        {
            var android = platform == RuntimePlatform.Android;
            // The memory floor applies only to Android and iPhone players; desktop memory is never
            // checked.
            if ((android || platform == RuntimePlatform.IPhonePlayer) && memoryMegabytes < LowMemoryMegabytes)
                return Tier.Low;
            // An Android device on OpenGL ES 3 paints at the floor whatever its memory.
            if (!android || api != GraphicsDeviceType.OpenGLES3)
                return Tier.Standard;
            return Tier.Low;
        }

        /// <summary>
        /// Any tier other than Standard is named "low".
        /// </summary>
        public static string Named(Tier tier) => tier == Tier.Standard ? "standard" : "low";
    }
}
