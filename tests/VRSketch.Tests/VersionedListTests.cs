using VRSketch4;
using Xunit;

namespace VRSketch.Tests
{
    public class VersionedListTests
    {
        [Fact]
        public void VersionChangesOnlyWhenContentsChange()
        {
            var list = new VersionedList<int>();
            // Versions are compared by identity, so an unchanged list has to keep returning the
            // same object.
            object v0 = list.Version;
            Assert.Same(v0, list.Version);
            list.Add(1);
            object v1 = list.Version;
            Assert.NotSame(v0, v1);
            list.Clear();
            object v2 = list.Version;
            Assert.NotSame(v1, v2);
            list.Clear();   // already empty: same version
            Assert.Same(v2, list.Version);
        }
    }
}
