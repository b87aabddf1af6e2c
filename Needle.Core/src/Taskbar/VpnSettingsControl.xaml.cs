using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Core;

namespace Needle.Taskbar;

public partial class VpnSettingsControl
{
    public static void Save()
    {
        View.Taskbar?.ProcessTaskbarSettings();
    }

    public bool EnableCommand => _vpnSettingsVm.BackgroundChecked && _vpnSettingsVm.IslandChecked && _vpnSettingsVm.ActionChecked;

    public VpnSettingsControl()
    {
        DataContext = _vpnSettingsVm = new(ControlModel);
        InitializeComponent();
        _vpnSettingsVm.PropertyChanged += (_, _) => Save();
    }

    private VpnSettingsControlModel _vpnSettingsVm = null!;
}
public class VpnSettingsControlModel(SettingsControlModel model) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

#if Dev
    [DebuggerStepThrough]
#endif
    protected bool SetAndRaisePropertyChanged<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    private readonly SettingsControlModel _model = model;

    public bool BackgroundVisibility
    {
        get
        {
            var vis = _model.ShowDeliveryTimer;
            return vis;
        }
        set
        {
            if (value == BackgroundVisibility)
                return;
            _model.ShowDeliveryTimer = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(IslandVisibility));
        }
    }
    public bool BackgroundChecked
    {
        get
        {
            var vis = _model.ShowDeliveryTimer;
            return vis;
        }
        set
        {
            if (value == BackgroundVisibility)
                return;
            _model.ShowDeliveryTimer = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(IslandChecked));
        }
    }

    public bool IslandVisibility
    {
        get
        {
            return _model.ShowDeliveryTimer && _model.Island;
        }
        set
        {
            if (value == IslandVisibility)
                return;
            _model.Island = value;
            RaisePropertyChanged();
        }
    }
    public bool IslandChecked
    {
        get
        {
            return _model.ShowDeliveryTimer && _model.Island;
        }
        set
        {
            if (value == IslandVisibility)
                return;
            _model.Island = value;
            RaisePropertyChanged();

        }
    }


    private string? time;

    public string? Time
    {
        get { return time; }
        set { time = value; }
    }

    public bool ActionChecked { get; set; }
}
