namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// Border of a selected item: blue when true, grey otherwise.
/// </summary>
public class SelectedBorderConverter() : BoolToBrushConverter("#2196F3", "#E0E0E0");
