namespace Client.Modern;

/// <summary>
/// Receives the summary status line that a ClientMappingInstance reports; MainWindow shows it.
/// </summary>
public interface IClientStatusReporter
{
    void UpdateStatus(string status);
}
