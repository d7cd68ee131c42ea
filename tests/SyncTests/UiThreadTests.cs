using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyncCommon.Events.Utilities.Wpf;
using Xunit;

namespace SyncTests
{
    public class UiThreadTests
    {
        [Fact]
        public void ActionsFromOtherThreadsRunInTheUiThreadsMessageLoop()
        {
            int uiThread = 0, ranOn = 0;
            var ui = new Thread(() =>
            {
                DispatcherHelper.Initialize();
                uiThread = Thread.CurrentThread.ManagedThreadId;
                using (var timeout = new System.Windows.Forms.Timer { Interval = 10000 })
                {
                    timeout.Tick += (sender, e) => Application.ExitThread();
                    timeout.Start();
                    Task.Run(() => DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        ranOn = Thread.CurrentThread.ManagedThreadId;
                        Application.ExitThread();
                    }));
                    Application.Run();
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            Assert.True(ui.Join(20000));
            Assert.Equal(uiThread, ranOn);
        }
    }
}
