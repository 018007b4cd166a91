namespace PRILEDEX.Desktop.Converters;

/// <summary>
/// Background of a connected item: light green when true, grey otherwise.
/// </summary>
public class ConnectedBackgroundConverter() : BoolToBrushConverter("#E8F5E9", "#F8F8F8");
