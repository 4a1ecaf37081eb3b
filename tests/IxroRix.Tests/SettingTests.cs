/*
 * Checks that RIVSettingModel reads UserName from the settings file at a given path, and that a
 * file with no Password element makes its constructor throw NullReferenceException.
 */
using System.IO;
using IxroRix.DataModel;
using Xunit;

namespace IxroRix.Tests
{
    public class SettingTests
    {
        [Fact]
        public void ReadsUserNameFromFileAndNeedsPassword()
        {
            // GetTempFileName creates an empty file; both cases rewrite the same file before
            // reading it.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<Settings><UserName>alice</UserName><Password>secret</Password></Settings>");
            Assert.Equal("alice", new RIVSettingModel(path).UserName);

            File.WriteAllText(path, "<Settings><UserName>alice</UserName></Settings>");
            Assert.Throws<System.NullReferenceException>(() => new RIVSettingModel(path));
            File.Delete(path);
        }
    }
}
