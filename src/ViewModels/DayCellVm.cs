namespace MelvoBex.ViewModels;

/// <summary>
/// One cell of the 6×7 month grid; padding cells before and after the month are IsEmpty and carry
/// an empty Yymmdd, so SelectDay ignores them.
/// </summary>
public sealed class DayCellVm
{
    public string DayNumber { get; init; } = "";
    public string Yymmdd { get; init; } = "";
    public bool IsEmpty { get; init; }
    public bool HasObjects { get; init; }
    public bool IsToday { get; init; }
    public bool IsSelected { get; init; }
}
