/*
 * Avalonia user control whose constructor only loads its paired XAML markup layout.
 */
namespace PelvaVio.V3.Desktop.Views {
    using Avalonia.Controls;
    
    
    public partial class SettingsView : UserControl {
        
        public SettingsView() {
            this.InitializeComponent(true);
        }
    }
}
