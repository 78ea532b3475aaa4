using System.Linq;

namespace scarecrow_gui;

/// <summary>
/// item holding one process info to be show on UI
/// </summary>
public class Scary_process
{
    /// <summary>
    /// name shown on UI lists
    /// </summary>
    public string Name { get; private set; }
    /// <summary>
    /// item creator from backend scarecrow item
    /// </summary>
    /// <param name="name"></param>
    public Scary_process(string name)
    {
        // Name is stored as given, without a null check, and this class raises no change
        // notification for the UI.
        Name = name;
    }
}
