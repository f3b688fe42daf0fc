using System.Windows.Controls;

namespace TelteRex.Views.Controls;

/// <summary>
/// The Test Process pane (DataContext: PlantTestProcessViewModel): plan, run or manual timeline,
/// the selected row's detail, live observations and the evidence actions.
/// </summary>
public partial class PlantTestProcessPanel : UserControl
{
    public PlantTestProcessPanel() => InitializeComponent();
}
