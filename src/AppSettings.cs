namespace DravoMex;

public class AppSettings
{
    public string? DefaultPrinter { get; set; }
    /// <summary>
    /// Listening port used when the settings do not give one.
    /// </summary>
    public int Port { get; set; } = 9595;
}
