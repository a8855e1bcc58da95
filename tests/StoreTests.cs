/*
 * Checks the typed store protocol on the store port: the identity answer, a request split across
 * TCP segments, and the answers to a wrong server, an unknown type or the legacy port.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Valhalla_Server_Shop.Tests
{
    [Collection("world")]
    public sealed class StoreTests
    {
        private readonly World _world;
        public StoreTests(World world) { _world = world; }

        [Fact]
        public void IdentityNamesTheServerAndVersion()
        {
            // Identity answers for ServerId 99 and reports the store's own id 1, so the server
            // check does not refuse it.
            var identity = JObject.Parse(_world.Store("{\"Type\":\"identity\",\"ServerId\":99}"));
            Assert.True((bool)identity["ok"]);
            Assert.Equal(1L, (long)identity["StoreServerId"]);
            Assert.Equal("1.5.0", (string)identity["version"]);
            Assert.True((bool)identity["supportsSpecializedMerchantShop"]);

            // A request that comes in two segments is read whole.
            using var client = new TcpClient();
            // Unlike World.Send, this client never shuts down its sending side, so the answer
            // arrives only if the server can tell when the JSON is complete.
            client.Connect(IPAddress.Loopback, _world.StorePort);
            var stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes("{\"Type\":"));
            Thread.Sleep(300);
            stream.Write(Encoding.UTF8.GetBytes("\"identity\"}"));
            Assert.True((bool)JObject.Parse(new StreamReader(stream).ReadToEnd())["ok"]);
        }

        [Fact]
        public void TypedRequestForAnotherServerIsRefused()
        {
            // A known type with a wrong ServerId gets a JSON error rather than "False".
            Assert.Equal("{\"ok\":false,\"error\":\"server_id_mismatch\"}", _world.Store("{\"Type\":\"players\",\"ServerId\":2}"));
        }

        [Fact]
        public void UnknownTypedRequestAnswersFalse()
        {
            Assert.Equal("False", _world.Store("{\"Type\":\"teleport\",\"ServerId\":1}"));
        }

        [Fact]
        public void TypedRequestOnTheLegacyPortAnswersFalse()
        {
            Assert.Equal("False", _world.Legacy("{\"Type\":\"players\",\"ServerId\":1}"));
        }
    }
}
