using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;
using JalvaRa.Diagnostics;

namespace Obrotro.MeldaRix.GarsaVan.IPC.NamedPipe
{
    /// <summary>
    /// Takes messages sent by Sender to the named pipe and hands each one, as text, to the handler
    /// on the listener's thread. The pipe is in byte mode; a message ends when its sender closes
    /// the connection.
    /// </summary>
    public class Listener : IDisposable
    {
        private const int WakeTimeoutMs = 1000;

        private readonly string _pipeName;
        private readonly EventHandler<DataReceivedEventArgs> _dataReceived;
        private volatile bool _disposed;
        private Thread _thread;

        public Listener(string pipeName, EventHandler<DataReceivedEventArgs> dataReceived)
        {
            _pipeName = pipeName;
            _dataReceived = dataReceived;
        }

        public void Start()
        {
            // The first pipe is made here, so a sender that follows Start finds it.
            var pipe = CreatePipe();
            _thread = new Thread(() => Listen(pipe)) { IsBackground = true, Name = "Listener " + _pipeName };
            _thread.Start();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_thread == null)
            {
                return;
            }

            // A connection of our own wakes the listener from its wait, so it sees the flag.
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    pipe.Connect(WakeTimeoutMs);
                }
            }
            catch (Exception)
            {
                // The listener has already ended.
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            return new NamedPipeServerStream(_pipeName, PipeDirection.In,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
        }

        private void Listen(NamedPipeServerStream pipe)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                while (true)
                {
                    pipe.WaitForConnection();
                    // The next pipe is made before this one closes, so senders that come in
                    // meanwhile wait for it instead of being dropped.
                    var nextPipe = CreatePipe();
                    using (pipe)
                    {
                        if (_disposed)
                        {
                            nextPipe.Dispose();
                            return;
                        }

                        Receive(pipe, trace);
                    }

                    pipe = nextPipe;
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            finally
            {
                trace.Exit();
            }
        }

        private void Receive(NamedPipeServerStream pipe, FunctionTrace trace)
        {
            try
            {
                var data = new StreamReader(pipe, Encoding.UTF8).ReadToEnd();
                _dataReceived(this, new DataReceivedEventArgs { Data = data });
            }
            catch (Exception e)
            {
                // A bad message or a failing handler costs that message only.
                trace.Except(e);
            }
        }
    }
}
