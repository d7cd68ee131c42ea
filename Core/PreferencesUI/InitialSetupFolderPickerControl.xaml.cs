/*
 * Initial setup control that loads the view model's data on a background task when the model is
 * not yet initialised. It then builds the tree's root nodes on the UI thread, hands the model and
 * busy overlay to the tree control, and raises the optional completion callback. A load failure
 * hides the overlay and shows the exception message.
 */
using PreferencesUI.ViewModel;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace PreferencesUI
{
    /// <summary>
    /// Interaction logic for InitialSetupFolderPickerControl.xaml
    /// </summary>
    public partial class InitialSetupFolderPickerControl : UserControl
    {
        public InitialSetupFolderPickerControl()
        {
            InitializeComponent();
        }
        
        private PreferencesViewModel _model;

        /// <summary>
        /// Initialize is started without being awaited, so this method returns before loading
        /// finishes.
        /// </summary>
        public void InitializeWithViewModel(PreferencesViewModel vm, EventHandler initComplete = null)
        {
            _model = vm;
            this.DataContext = vm;
            Initialize();
            InitComplete = initComplete;
        }

        /// <summary>
        /// When the model is already initialised, nothing runs: no nodes are built and InitComplete
        /// is not raised.
        /// </summary>
        async private Task Initialize()
        {
            if (!_model.ModelInitialised)
            {
                BusyIndicatorOverlay.Visibility = System.Windows.Visibility.Visible;
                try
                {
                await Task.Run(() =>
                {
                    _model.LoadAndInitializeAllData();
                    this.Dispatcher.Invoke(() => 
                    {
                        CommonUI.InitializeRootTreeNodes(_model, TreeControl);
                        BusyIndicatorOverlay.Visibility = System.Windows.Visibility.Collapsed;
                        TreeControl.Model = _model;
                        TreeControl.BusyIndicatorOverlay = BusyIndicatorOverlay;
                        InitComplete?.Invoke(this, null);
                        });
                });
                }
                catch (Exception ex)
                {
                    BusyIndicatorOverlay.Visibility = System.Windows.Visibility.Collapsed;
                    System.Windows.MessageBox.Show(ex.Message, Properties.Resources.ProductName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
        }

        private event EventHandler InitComplete;
    }
}
