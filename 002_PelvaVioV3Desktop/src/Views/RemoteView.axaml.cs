using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelvaVio.V3.Desktop.Views;

/// <summary>
/// Remote session: share this board's live data under a 6-digit code, or
/// enter a code to watch a remote board, with link quality, latency and
/// throughput of the running session.
/// </summary>
public class RemoteView : UserControl
{
    public RemoteView() { InitializeComponent(true); }
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.XamlLoader.Load(this);
        }
    }
}
