namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// Border of a connected item: green when true, grey otherwise.
/// </summary>
public class ConnectedBorderConverter() : BoolToBrushConverter("#4CAF50", "#E0E0E0");
