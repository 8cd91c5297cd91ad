namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>Sidebar navigation entry: a title, an icon glyph, and a view factory.</summary>
public sealed class NavItem(string title, string icon, Func<MainWindowViewModel, object> createContent)
{
    public string      Title         { get; } = title;
    public string      Icon          { get; } = icon;
    /// <summary>
    /// Called with the main window view model each time the entry is chosen, so each call can build
    /// a fresh view.
    /// </summary>
    public Func<MainWindowViewModel, object> CreateContent { get; } = createContent;

    public override string ToString() => Title;
}
