/*
 * Checks that ProtocolRegistration.Ensure writes the badlandstcg URL scheme (its name, the URL
 * Protocol marker, the icon and the open command) under a given classes key, and that it returns
 * true only when it had to write something. A first call creates everything and a second finds
 * nothing to do. Changing one value's kind and another's text then makes Ensure rewrite both,
 * after which it is quiet again.
 */
using System;
using Badlands.Launcher;
using Microsoft.Win32;
using Xunit;

namespace Badlands.Launcher.Tests
{
    public class ProtocolRegistrationTests
    {
        private const string Launcher = @"C:\Games\Badlands TCG\BadlandsLauncher.exe";

        [Fact]
        public void EnsureWritesTheSchemeThenRepairsOnlyWhatChanged()
        {
            // A fresh GUID-named key under HKCU\Software is handed to Ensure as its root, so the
            // test never touches a real registration and parallel runs cannot collide. The finally
            // deletes the whole tree even when an assert fails.
            var scratch = @"Software\BadlandsLauncherTests-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var classes = Registry.CurrentUser.CreateSubKey(scratch))
                {
                    Assert.True(ProtocolRegistration.Ensure(classes, Launcher));
                    using (var protocol = classes.OpenSubKey("badlandstcg"))
                    {
                        Assert.Equal("URL:Badlands TCG", protocol.GetValue(""));
                        Assert.Equal("", protocol.GetValue("URL Protocol"));
                        Assert.Equal("\"" + Launcher + "\",0", protocol.OpenSubKey("DefaultIcon").GetValue(""));
                        Assert.Equal("\"" + Launcher + "\" \"%1\"", protocol.OpenSubKey(@"shell\open\command").GetValue(""));
                    }
                    // Ensure returns whether it wrote, so a second call over values that already
                    // match must return false.
                    Assert.False(ProtocolRegistration.Ensure(classes, Launcher));

                    // The right text under the wrong kind, and a command for another install.
                    using (var protocol = classes.OpenSubKey("badlandstcg", true))
                    using (var command = protocol.OpenSubKey(@"shell\open\command", true))
                    {
                        // The text is right but the kind is ExpandString. The check on kind below
                        // shows that Ensure compares the value's kind as well as its text.
                        protocol.SetValue("", "URL:Badlands TCG", RegistryValueKind.ExpandString);
                        command.SetValue("", "\"D:\\Old\\BadlandsLauncher.exe\" \"%1\"");
                    }
                    Assert.True(ProtocolRegistration.Ensure(classes, Launcher));
                    using (var protocol = classes.OpenSubKey("badlandstcg"))
                    {
                        Assert.Equal(RegistryValueKind.String, protocol.GetValueKind(""));
                        Assert.Equal("\"" + Launcher + "\" \"%1\"", protocol.OpenSubKey(@"shell\open\command").GetValue(""));
                    }
                    // Once the repair is done, a further call has nothing left to change.
                    Assert.False(ProtocolRegistration.Ensure(classes, Launcher));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(scratch, false); }
        }
    }
}
