namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>Stand-in content for a view that has not been built yet.</summary>
public sealed class PlaceholderViewModel : ViewModelBase
{
    /// <summary>
    /// The title is fixed at construction; Subtitle is derived from it and never raises a change
    /// notification.
    /// </summary>
    public PlaceholderViewModel(string title)
    {
        Title = title;
    }

    public string Title { get; }

    public string Subtitle => Title + " — coming soon.";
}
