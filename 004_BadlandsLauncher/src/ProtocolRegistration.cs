using Microsoft.Win32;            // RegistryKey

namespace Badlands.Launcher
{
    /// <summary>The <c>badlandstcg:</c> registration, by its values alone.</summary>
    /// <remarks>
    /// Split from the launcher so it can be proven against a key that is not
    /// <c>HKCU\Software\Classes</c>, which is the test suite's and nobody else's.
    /// </remarks>
    internal static class ProtocolRegistration
    {
        public const string Description = "URL:Badlands TCG";
        public const string UrlProtocolValue = "URL Protocol";
        public const string IconKey = @"DefaultIcon";
        public const string CommandKey = @"shell\open\command";
        public const string CurrentUserClasses = @"Software\Classes";

        /// <summary>Write what is missing and say whether anything was.</summary>
        public static bool Ensure(RegistryKey classes, string launcher)
        {
            var wrote = false;

            // Created in this order so that the icon and command keys open under a protocol key
            // that already exists. All three handles are released together when the method
            // returns.
            using (var protocol = classes.CreateSubKey(Start.LinkScheme))
            using (var icon = protocol.CreateSubKey(IconKey))
            using (var command = protocol.CreateSubKey(CommandKey))
            {
                // Each result is OR-ed into the flag, so a single changed value is enough to
                // report true. Values that already match leave it as they found it.
                wrote |= Set(protocol, string.Empty, Description);
                wrote |= Set(protocol, UrlProtocolValue, string.Empty);

                wrote |= Set(icon, string.Empty, IconOf(launcher));

                // No window flag: this is the front door, and it is what starts the game.
                wrote |= Set(command, string.Empty, CommandOf(launcher));
                return wrote;
            }
        }

        /// <summary>Gone after an update: the link launches an install that no longer exists.</summary>
        public static void Remove(RegistryKey classes)
            => classes.DeleteSubKeyTree(Start.LinkScheme, throwOnMissingSubKey: false);

        /// <summary>
        /// Icon index 0 of the launcher itself, with the path quoted so a folder name containing
        /// spaces stays one token. Example: "C:\Games\L.exe",0.
        /// </summary>
        public static string IconOf(string launcher) => "\"" + launcher + "\",0";

        /// <summary>
        /// The link arrives as the single quoted argument %1, which Start.Classify then sees as
        /// exactly one argument.
        /// </summary>
        public static string CommandOf(string launcher) => "\"" + launcher + "\" \"%1\"";

        // Set only a value that differs - rewriting one every value that already says
        // it is what it should is only noise that some safety layer calls suspicious.
        // REG_SZ throughout; a DWORD where this expects text is not what it set itself.
        private static bool Set(RegistryKey key, string name, string value)
        {
            // Read without expanding environment names, so a stored "%VAR%" is compared exactly as
            // written, not as it resolves.
            var current = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // The kind is checked as well as the text, so a value with the right text but the
            // wrong registry type is still rewritten as REG_SZ.
            if (current != null && current == value && key.GetValueKind(name) == RegistryValueKind.String)
                return false;

            key.SetValue(name, value, RegistryValueKind.String);
            return true;
        }
    }
}
