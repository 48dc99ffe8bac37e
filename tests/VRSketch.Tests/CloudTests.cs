using Newtonsoft.Json.Linq;
using VRSketch4;
using VRSketchCloud;
using Xunit;

namespace VRSketch.Tests
{
    // The cloud messages, written as CloudNetworking writes them (the engine's JsonUtility).
    public class CloudTests
    {
        [Fact]
        public void MessagesCarryTheirCommandAndFields()
        {
            var visit = JObject.Parse(UnityEngine.JsonUtility.ToJson(new CVisitModel { key = "abc", cached = 5000000000L }));
            Assert.Equal("visit_model", (string)visit["cmd"]);
            Assert.Equal(5000000000L, (long)visit["cached"]);    // cache files over 2 GB

            var hello = UnityEngine.JsonUtility.FromJson<CHello>(UnityEngine.JsonUtility.ToJson(
                new CHello { username = "Zoë", color = 0xFFEEDD, flags = 3 }));
            Assert.Equal(("hello", "Zoë", 0xFFEEDDu, 3), (hello.cmd, hello.username, hello.color, hello.flags));

            var rally = UnityEngine.JsonUtility.FromJson<CRally>(UnityEngine.JsonUtility.ToJson(
                new CRally { center = new[] { 1.0, 2, 3 }, forward = new[] { 0.0, 0, 1 }, right = new[] { 1.0, 0, 0 }, scale = 2.5f }));
            Assert.Equal(new[] { 1.0, 2, 3 }, rally.center);
            Assert.Equal(2.5f, rally.scale);
        }

        [Fact]
        public void SharedDataRelayedBackReadsAsServerCommand()
        {
            // the server relays our CSharedData to the others as "shared_data", which CloudNetworking reads as an SCommand
            string json = UnityEngine.JsonUtility.ToJson(new CSharedData { id = 7, name = "sun_direction", param = new[] { 0.5, -1, 0.25 } });
            var cmd = new SCommand();
            GenericThreadConnection.FromJsonOverwrite(json, cmd);
            Assert.Equal(("shared_data", 7, "sun_direction"), (cmd.cmd, cmd.id, cmd.name));
            Assert.Equal(new[] { 0.5, -1, 0.25 }, cmd.param);
        }
    }
}
