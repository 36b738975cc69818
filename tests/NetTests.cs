using UnityEngine;
using Xunit;

namespace Jalnolor.Tests
{
    public class NetTests
    {
        // A remote player joins the server: their end of the connection, and what the server answers.
        private static (ZNetPeer peer, System.Func<string> answer, ZRpc client) Join(long uid)
        {
            LocalSocket.Pair("server", "client", out var serverEnd, out var clientEnd);
            var peer = new ZNetPeer(serverEnd, uid, "Visitor");
            var client = new ZRpc(clientEnd);
            string answer = null;
            client.Register<string>("jalnolor.edition.v1", (rpc, said) => answer = said);
            ZNet.instance.OnNewConnection(peer);
            return (peer, () => answer, client);
        }

        [Fact]
        public void APeerWithTheOtherEditionIsTurnedAwayAndOneWithTheSameIsKept()
        {
            Game.Ensure();

            var other = Join(4242);
            other.client.Invoke("jalnolor.edition.v1", "patreon");
            Assert.Equal("free", other.answer());

            var same = Join(4343);
            same.client.Invoke("jalnolor.edition.v1", "free");
            Assert.Equal("free", same.answer());

            // The other edition is dropped once the answer has had time to arrive.
            PlayerLoop.Seconds(1f);
            Assert.Contains(other.peer, ZNet.instance.GetPeers());
            PlayerLoop.Seconds(2.5f);
            Assert.DoesNotContain(other.peer, ZNet.instance.GetPeers());
            Assert.Contains(same.peer, ZNet.instance.GetPeers());
            ZNet.instance.Disconnect(same.peer);
        }
    }
}
