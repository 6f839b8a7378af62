using System.Collections.Generic;
using Xunit;

namespace UIBase.Tests
{
    public class ObjectHashTests
    {
        private class Source
        {
            /// <summary>
            /// Only properties marked with ObjectHash feed the hash; Title is unmarked.
            /// </summary>
            [ObjectHash("Path")] public string Path { get; set; }
            public string Title { get; set; }
        }

        private class Job
        {
            [ObjectHash("Resolution")] public double Resolution { get; set; }
            /// <summary>
            /// The marked list is followed into its items, so a source's Path counts.
            /// </summary>
            [ObjectHash("Sources")] public List<Source> Sources { get; set; } = new List<Source>();
        }

        [Fact]
        public void HashFollowsMarkedPropertiesOnly()
        {
            Job Make(string path, string title) => new Job { Resolution = 0.5, Sources = { new Source { Path = path, Title = title } } };

            var hash = ObjectHash.CalculateHash(Make("a.xml", "A"));
            // Changing the unmarked Title leaves the hash as it was.
            Assert.Equal(hash, ObjectHash.CalculateHash(Make("a.xml", "other title")));
            Assert.NotEqual(hash, ObjectHash.CalculateHash(Make("b.xml", "A")));
            var job = Make("a.xml", "A");
            job.Resolution = 1;
            Assert.NotEqual(hash, ObjectHash.CalculateHash(job));
        }
    }
}
