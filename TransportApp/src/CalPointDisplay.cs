using System.ComponentModel;

namespace TransportApp;

/// <summary>
/// One row of the Octane calibration table: level and volume text, and whether it is selected.
/// </summary>
public class CalPointDisplayG800 : INotifyPropertyChanged
{
    private bool isSelected;

    public CalPointDisplayG800(string level, string volume)
    {
        Level = level;
        Volume = volume;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Level { get; protected set; }
    public string Volume { get; protected set; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public void ChangeLevelValue(string level)
    {
        Level = level;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Level)));
    }
}

/// <summary>
/// One row of the TrailerPlex calibration table.
/// </summary>
public class CalPointDisplayG818 : CalPointDisplayG800
{
    public CalPointDisplayG818(string level, string volume) : base(level, volume)
    {
    }
}
