/*
 * Holds the editable fields of one mapping row, each with a default, and raises PropertyChanged
 * through the shared Set helper so that bound controls refresh only when a value really changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Client.Modern;

/// <summary>
/// One row of the mappings list; Mode and Protocol hold the combo boxes' strings ("Client"/"Server",
/// "TCP"/"UDP").
/// </summary>
public class MappingViewModel : INotifyPropertyChanged
{
    private string _name = "Default";
    private string _mode = "Client";
    private string _targetId = "PC1";
    private string _hostIp = "127.0.0.1";
    private string _localPort = "3307";
    private string _protocol = "TCP";
    private bool _compression;
    private string _status = "Ready";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get => _name; set => Set(ref _name, value); }
    public string Mode { get => _mode; set => Set(ref _mode, value); }
    public string TargetId { get => _targetId; set => Set(ref _targetId, value); }
    public string HostIp { get => _hostIp; set => Set(ref _hostIp, value); }
    public string LocalPort { get => _localPort; set => Set(ref _localPort, value); }
    public string Protocol { get => _protocol; set => Set(ref _protocol, value); }
    public bool Compression { get => _compression; set => Set(ref _compression, value); }
    public string Status { get => _status; set => Set(ref _status, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Skips the event when the value is unchanged, so assigning "Ready" again to a fresh row
        // raises nothing; CallerMemberName fills name with the calling property, such as "Status".
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
