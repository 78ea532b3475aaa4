using System.Collections.Generic;
using System.Linq;

namespace scarecrow_gui;

/// <summary>
/// kinds of items that scarecrow tracks
/// </summary>
public enum Scarecrow_tracked_object_types
{
    process,
    key,
    file
}

/// <summary>
/// one tracked item from backend: its kind and its name
/// </summary>
public class Scarecrow_json_object
{
    public Scarecrow_tracked_object_types object_type { get; set; }
    public string parameter { get; set; } = "";
}

/// <summary>
/// reads the items that the agent tracks now, from its json replies
/// </summary>
public static class JsonReader
{
    /// <summary>
    /// Blocks on each reply through Result. Processes come first, then keys, each from its own pipe
    /// request; a failed request adds no items rather than throwing.
    /// </summary>
    public static List<Scarecrow_json_object> GetTracked()
    {
        // the agent runs processes and registry keys; it tracks no files
        var processes = Ipc_handler.send_get_scary_processes().Result
            .Select(name => new Scarecrow_json_object { object_type = Scarecrow_tracked_object_types.process, parameter = name });
        var keys = Ipc_handler.send_get_scary_registry().Result
            .Select(name => new Scarecrow_json_object { object_type = Scarecrow_tracked_object_types.key, parameter = name });

        return processes.Concat(keys).ToList();
    }
}
