using System.Threading;
using System.Threading.Tasks;
using SyncCommon.Events.Utilities.Wpf;
using Xunit;

namespace SyncTests
{
    public class UiThreadTests
    {
        [Fact]
        public void ActionsFromOtherThreadsRunInTheUiThreadsMessageLoop()
        {
            // Reading the id through UiThread.Invoke gives the UI thread's own id to compare
            // against.
            var uiThread = UiThread.Invoke(() => Thread.CurrentThread.ManagedThreadId);
            int ranOn = 0;
            var ran = new ManualResetEventSlim();
            Task.Run(() => DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ranOn = Thread.CurrentThread.ManagedThreadId;
                ran.Set();
            }));

            // The 10 s bound makes a lost dispatch fail the test rather than hang it.
            Assert.True(ran.Wait(10000));
            Assert.Equal(uiThread, ranOn);
        }
    }
}
