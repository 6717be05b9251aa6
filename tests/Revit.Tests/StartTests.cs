using System.IO;
using Xunit;

namespace AlmeNex.Revit.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void StartAnnouncesTheBridgeAndShutdownRemovesTheAnnouncement()
        {
            // Declared outside the using block so the path can still be checked after disposal.
            string announcement;
            using (var revit = new StandIn())
            {
                announcement = revit.Announcement;
                Assert.True(File.Exists(announcement));
                Assert.Equal("revit", (string)revit.Result("status")["product"]);
            }
            Assert.False(File.Exists(announcement));
        }
    }
}
