namespace CageSetup.WinUI;

/// <summary>
/// One item the save editor offers to add. The list binds Label and Detail; the selection is kept
/// by (Kind, Id) because the rows are rebuilt as new objects.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed record GrantRow(string Kind, int CategoryIndex, int Id, string Label, string Detail)
{
    /// <summary>Materials, consumables and important items come in stacks and take the stack amount.</summary>
    public bool IsStack => Kind is "material" or "consumable" or "important";

    /// <summary>The search box finds a row by its name or by its detail ("Weapon · #1204 · owned"), in any case.</summary>
    public bool Matches(string query)
        => Label.Contains(query, StringComparison.CurrentCultureIgnoreCase) || Detail.Contains(query, StringComparison.CurrentCultureIgnoreCase);
}

/// <summary>One owned item in the editor's lists: its name and its count or level.</summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed record OwnedRow(string Label, string Detail);
