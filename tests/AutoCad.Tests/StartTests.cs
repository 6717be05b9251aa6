/*
 * Starting through StandIn removes a stale announcement of a process that no longer exists and
 * writes its own; a wrong token gets 401, and Stop deletes the announcement again.
 */
using System.IO;
using Xunit;

namespace AlmeNex.AutoCad.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void StartAnnouncesAndStopRemovesTheAnnouncement()
        {
            // A stale announcement of a process that is gone.
            using (StandIn acad = StandIn.Start(folder => File.WriteAllText(Path.Combine(folder, "autocad-999999.json"), "{}")))
            {
                Assert.True(File.Exists(acad.Announcement));
                Assert.False(File.Exists(Path.Combine(acad.Folder, "autocad-999999.json")));
                // Post returns the raw status, and "wrong" is not the announced token.
                Assert.Equal(401, acad.Post("{\"command\": \"status\"}", "wrong").Status);
                Assert.Equal("autocad", (string)acad.Result("status")["product"]);

                Assert.True(acad.Stop());
                Assert.False(File.Exists(acad.Announcement));
            }
        }
    }
}
