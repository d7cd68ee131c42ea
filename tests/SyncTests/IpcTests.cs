using System;
using System.Collections.Concurrent;
using Obrotro.MeldaRix.GarsaVan.Events.Models;
using Obrotro.MeldaRix.GarsaVan.IPC;
using Obrotro.MeldaRix.GarsaVan.IPC.NamedPipe;
using Xunit;

namespace SyncTests
{
    public class IpcTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        [Fact]
        public void ArgumentsSentToTheRunningProgramArriveAsProcArgs()
        {
            // A fresh pipe name per test keeps runs from meeting each other's listeners.
            var pipeName = "synctests-" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<object>();
            using (var listener = new Listener(pipeName, (sender, e) => received.Add(Serializer.Deserialize(e.Data))))
            {
                // The listener is started before anything is sent, so no message finds the pipe
                // missing.
                listener.Start();

                new Sender(pipeName).Send(Serializer.Serialize(new ProcArgs { Args = new[] { "/open", @"C:\Users\ann\My Files" } }));

                object message;
                Assert.True(received.TryTake(out message, Wait));
                Assert.Equal(new[] { "/open", @"C:\Users\ann\My Files" }, Assert.IsType<ProcArgs>(message).Args);
            }
        }

        [Fact]
        public void MessagesSentBackToBackAllArriveAndABadOneIsSkipped()
        {
            var pipeName = "synctests-" + Guid.NewGuid().ToString("N");
            var received = new BlockingCollection<object>();
            using (var listener = new Listener(pipeName, (sender, e) => received.Add(Serializer.Deserialize(e.Data))))
            {
                listener.Start();

                var pipe = new Sender(pipeName);
                pipe.Send(Serializer.Serialize(new ProcArgs { Args = new[] { "1" } }));
                // A type that is not registered for messages.
                pipe.Send(Serializer.Serialize(new Uri("http://localhost/")));
                pipe.Send(Serializer.Serialize(new ProcArgs { Args = new[] { "3" } }));

                object first, second, third;
                Assert.True(received.TryTake(out first, Wait));
                Assert.True(received.TryTake(out second, Wait));
                Assert.Equal("1", ((ProcArgs)first).Args[0]);
                Assert.Equal("3", ((ProcArgs)second).Args[0]);
                // After 200 ms nothing more has come: the unregistered message added nothing to
                // the queue.
                Assert.False(received.TryTake(out third, TimeSpan.FromMilliseconds(200)));
            }
        }
    }
}
