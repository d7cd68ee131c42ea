/*
 * Preferences dialog that starts loading the view model on a BackgroundWorker as soon as it is
 * constructed, with DialogBusy and FoldersLoading set until loading ends. On completion it builds
 * the root tree nodes, reports stale folders and gives the tree control the model and overlay; on
 * a load error it shows the message and clears the busy flags. Save validates the tree, applies
 * changes on a separate STA thread and closes when the model says so. Cancel closes with a false
 * result and asks the worker to cancel.
 */
using System.Windows;
using System.ComponentModel;
using System.Threading;
using JalvaRa;
using SyncCommon.Settings;
using PreferencesUI.ViewModel;
using WPFCustomMessageBox;
using System.Windows.Controls;
using DevExpress.Mvvm;
using System.Windows.Media;
using System.Windows.Interop;

namespace PreferencesUI
{
    /// <summary>
    /// Interaction logic for PreferencesWindow.xaml
    /// </summary>
    public partial class PreferencesWindow : Window
    {
        readonly PreferencesViewModel _model;
        
        BackgroundWorker _worker;
        
        public PreferencesWindow(PreferencesViewModel vm)
        {
            InitializeComponent();
            CenterToPrimaryScreen();
            this.DataContext = vm;
            _model = vm;
            _model.DialogBusy = true;
            _model.FoldersLoading = true;
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly; // to remove hand cursor on button hover
            InitializeWorker();
            
        }

        /// <summary>
        /// Centers the window in the primary screen's working area using the window's Width and
        /// Height; for example, a working width of 1920 and Width 800 give Left 560. Manual start
        /// location makes WPF use these Left and Top values.
        /// </summary>
        private void CenterToPrimaryScreen() 
        {
            Left = (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2;
            Top = (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        }
        
        void InitializeWorker()
        {
            _worker = new BackgroundWorker();
            
             _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += Worker_DoWork;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            _worker.RunWorkerAsync();
        }
        
        /// <summary>
        /// Runs on a worker thread. Cancellation is checked only once, before loading, so a cancel
        /// that arrives after loading has started does not interrupt LoadAndInitializeAllData.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (_worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            _model.LoadAndInitializeAllData();
        }
        
        /// <summary>
        /// A cancelled run returns without clearing DialogBusy or FoldersLoading. An error clears
        /// both flags and builds no tree.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                return;
            }
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message, Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                _model.FoldersLoading = false;
                _model.DialogBusy = false;
                return;
            }
            this.Dispatcher.Invoke(() => 
            {
                CommonUI.InitializeRootTreeNodes(_model, TreeControl);
                CommonUI.CheckForStaleFolders(_model, CommonUI.centerOfWindow(this));
                _model.FoldersLoading = false;
                _model.DialogBusy = false;
            });
            TreeControl.Model = _model;
            TreeControl.BusyIndicatorOverlay = BusyIndicatorOverlay;
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
            _worker.CancelAsync();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            TreeChanges treeChanges;
            // Check that we have at least 1 top level folder selected
            if (!_model.ValidateFolderTree())
            {
                MessageBox.Show(Properties.Resources.PreferencesError_NoFolders, Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            BusyIndicatorOverlay.Visibility = System.Windows.Visibility.Visible;
            _model.DialogBusy = true;

            bool closeDialog;

            // GetAndValidateTreeChanges decides both whether there are changes to apply and
            // whether the dialog closes. Changes are applied on a new STA thread that is not
            // waited for, so the busy state is cleared and the dialog may close while ApplyChanges
            // is still running.
            if (_model.GetAndValidateTreeChanges(out treeChanges, out closeDialog))
            {
                Thread thread = new Thread(delegate()
                {
                    _model.ApplyChanges(treeChanges);
                    // The context-menu setting is copied only after ApplyChanges returns on that
                    // thread.
                    Settings.ContextMenu.LinkToLatestVersionOfFile = _model.LinkToLatestVersionOfFile;
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            _model.DialogBusy = false;
            BusyIndicatorOverlay.Visibility = System.Windows.Visibility.Collapsed;

            if (closeDialog)
            {
                    this.DialogResult = true;
                    this.Close();
            }
        }
    }
}
