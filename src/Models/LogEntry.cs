/*
 * One log line with its creation time, direction and text, plus display helpers for an
 * hour-minute-second stamp and a direction prefix.
 */
namespace WelbeFen.Models;

public class LogEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public LogDirection Direction { get; init; }
    public string Text { get; init; } = string.Empty;

    public string TimeText => Time.ToString("HH:mm:ss");

    /// <summary>
    /// Any direction other than Sent, Received or Error, such as Info, gets the neutral prefix.
    /// </summary>
    public string Prefix => Direction switch
    {
        LogDirection.Sent => ">>",
        LogDirection.Received => "<<",
        LogDirection.Error => "!!",
        _ => "--"
    };
}
