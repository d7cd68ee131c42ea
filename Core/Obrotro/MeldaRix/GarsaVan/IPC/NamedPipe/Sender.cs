using System.IO.Pipes;
using System.Text;

namespace Obrotro.MeldaRix.GarsaVan.IPC.NamedPipe
{
    /// <summary>
    /// Sends one message per connection to a Listener on this machine.
    /// </summary>
    public class Sender
    {
        private const int ConnectTimeoutMs = 5000;

        private readonly string _pipeName;

        public Sender(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Throws TimeoutException when no listener takes the connection in time.
        /// </summary>
        public void Send(string data)
        {
            using (var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
            {
                pipe.Connect(ConnectTimeoutMs);
                var bytes = Encoding.UTF8.GetBytes(data);
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
        }
    }
}
