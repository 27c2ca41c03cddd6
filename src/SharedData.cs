using System;

/// <summary>
/// Process-wide holder for values passed between forms; it is not thread-safe, since two first
/// calls at once can each create an instance.
/// </summary>
public class SharedData
{
    // Instancia única
    private static SharedData _instance;

    // Propiedades para guardar los valores
    public string NumberPart { get; set; }
    public string Description { get; set; }
    public string Input { get; set; }

    // Constructor privado (para que nadie cree otra instancia directamente)
    private SharedData() { }

    // Propiedad que devuelve siempre la misma instancia
    public static SharedData Instance
    {
        get
        {
            if (_instance == null)
                _instance = new SharedData();
            return _instance;
        }
    }
    // Propiedad para pasar un array entre formularios
    public static string[] InfoArray { get; set; } = Array.Empty<string>();
}
