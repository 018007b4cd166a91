namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// Background of a selected item: light blue when true, grey otherwise.
/// </summary>
public class SelectedBackgroundConverter() : BoolToBrushConverter("#E3F2FD", "#F8F8F8");
