namespace NorvaDex.App.Views;

/// <summary>
/// One installed app on the excluded-apps page. IsExcluded is settable because the row's switch
/// writes it back through its two-way binding and the toggle handler sets it before saving.
/// </summary>
public class AppExclusionRowViewModel
{
    public AppExclusionRowViewModel(string packageName, string displayName, bool isExcluded)
    {
        PackageName = packageName;
        DisplayName = displayName;
        IsExcluded = isExcluded;
    }

    public string PackageName { get; }
    public string DisplayName { get; }
    public bool IsExcluded { get; set; }
}
