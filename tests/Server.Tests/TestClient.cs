/*
 * Acts as a game client on a real socket. MessageSerializer frames each encoded message, and a
 * background task reads frames from the same stream, decodes them and appends them under a lock
 * until no frame is returned. Call tags each request with the next RpcId and waits for the
 * response with that id. Wait and All search everything received so far, so a push can be awaited
 * after it has already arrived.
 */
using System.Net.Sockets;
using System.Text;
using ET;
using Xunit;

namespace Server.Tests
{
    /// <summary>A game client over a real socket, speaking the README's frame format.</summary>
    public class TestClient : IDisposable
    {
        private readonly TcpClient client = new();
        private readonly List<object> received = new();
        private int rpcId;

        /// <summary>Connects to the port; through the router when innerAddress names the scene to reach.</summary>
        public TestClient(int port, string innerAddress = null)
        {
            this.client.Connect("127.0.0.1", port);
            if (innerAddress != null)
            {
                // When going through the router, the inner address is the very first frame, sent
                // before any message.
                this.client.GetStream().Write(MessageSerializer.Frame(Encoding.UTF8.GetBytes(innerAddress)));
            }
            Task.Run(async () =>
            {
                // A null frame ends the loop, and received keeps everything read before that.
                while (await MessageSerializer.ReadFrame(this.client.GetStream()) is { } payload)
                {
                    lock (this.received)
                    {
                        this.received.Add(MessageSerializer.Decode(payload));
                    }
                }
            });
        }

        public void Send(IMessage message) => this.client.GetStream().Write(MessageSerializer.Encode(message));

        public T Call<T>(IRequest request) where T : IResponse
        {
            // RpcIds start at 1 and are counted per client.
            request.RpcId = ++this.rpcId;
            this.Send(request);
            return this.Wait<T>(r => r.RpcId == request.RpcId);
        }

        public List<T> All<T>()
        {
            lock (this.received)
            {
                return this.received.OfType<T>().ToList();
            }
        }

        public T Wait<T>(Func<T, bool> match = null, int timeout = 15000)
        {
            T found = default;
            // Nothing is removed once matched, so a later Wait with the same match returns the
            // same message.
            ServerFixture.Wait(() => (found = this.All<T>().FirstOrDefault(m => match == null || match(m))) != null, timeout);
            return found;
        }

        public void Dispose() => this.client.Close();
    }
}
