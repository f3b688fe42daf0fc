/*
 * Code-behind that keeps the selected device in the equipment list scrolled into view, and
 * registers the control with CommunicationFieldNavigation under the name "Equipment".
 */
using System.Windows;
using System.Windows.Controls;

namespace TelteRex.Views.Controls
{
    public partial class EquipmentSetupWorkspace : UserControl
    {
        public EquipmentSetupWorkspace()
        {
            InitializeComponent();
            CommunicationFieldNavigation.Attach(this, "Equipment");
        }

        private void OnDeviceSelectionChanged(object sender, SelectionChangedEventArgs e) => BringSelectionIntoView();
        private void OnDeviceListSizeChanged(object sender, SizeChangedEventArgs e) => BringSelectionIntoView();

        /// <summary>
        /// Deferred to Loaded priority so the scroll runs after the pending layout pass has
        /// measured the new selection or size. When nothing is selected it does nothing.
        /// </summary>
        private void BringSelectionIntoView() =>
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (EquipmentDeviceList.SelectedItem is { } device)
                {
                    EquipmentDeviceList.ScrollIntoView(device);
                }
            });
    }
}
