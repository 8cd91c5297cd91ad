/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PelvaVio.V3.Desktop.Views
{
    public partial class FirmwareView : UserControl
    {
        public FirmwareView()
        {
            // Builds the controls declared in the matching AXAML markup.
            InitializeComponent();
        }
    }
}
