using System.Linq;

namespace scarecrow_gui;

/// <summary>
/// item holding one registry info to be show on UI
/// </summary>
public class Scary_registry
{
    /// <summary>
    /// name shown on UI lists
    /// </summary>
    public string Name { get; private set; }
    /// <summary>
    /// item creator from backend scarecrow item
    /// </summary>
    /// <param name="name"></param>
    public Scary_registry(string name)
    {
        // Name is stored as given, without a null check, and this class raises no change
        // notification for the UI.
        Name = name;
    }
}
