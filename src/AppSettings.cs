namespace DravoMex;

/// <summary>Configuración del servicio (puerto, impresora por defecto)</summary>
public class AppSettings
{
    /// <summary>Puerto donde escucha (abrir este puerto en el firewall)</summary>
    public int Port { get; set; } = 51234;

    /// <summary>Nombre de la impresora por defecto si la tablet no indica cuál usar</summary>
    public string? DefaultPrinter { get; set; }
}
