/*
 * Reading the machine id must give 32 uppercase hex characters, equal to the MachineID value under
 * the current user's registry key.
 */
using EasiNote.Server;
using Microsoft.Win32;
using Xunit;

namespace EasiNoteServer.Tests
{
    public class AppInfoTests
    {
        [Fact]
        public void MachineIdIsKeptInTheUsersRegistry()
        {
            var id = AppInfo.MachineID;

            Assert.Matches("^[0-9A-F]{32}$", id);
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Velsatec\EasiNote"))
            {
                Assert.Equal(id, (string)key.GetValue("MachineID"));
            }
        }
    }
}
