/*
 * Reads the tracked items from the backend through JsonReader.GetTracked, sorts them by object
 * type into the process, registry-key and file lists the window shows, and joins all of them into
 * one display text with one "type : parameter" line per item. The refresh button reruns this and
 * then updates the bindings.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WinRT.Interop;

namespace scarecrow_gui;
public sealed partial class MainWindow : Window
{ 
    /// <summary>
    /// Refresh the UI tracked from backend.
    /// </summary>
    private void Refresh_tracks()
    {

        var tracked_scarecrow_item = JsonReader.GetTracked();

        //react data only
        processes = tracked_scarecrow_item.Where(x => x.object_type == Scarecrow_tracked_object_types.process).ToList();

        registries = tracked_scarecrow_item.Where(x => x.object_type == Scarecrow_tracked_object_types.key).ToList();

        // Items of any other object type land in none of the three lists and appear only in the
        // joined text.
        files = tracked_scarecrow_item.Where(x => x.object_type == Scarecrow_tracked_object_types.file).ToList();

        //all tracked items from json
        tracked = String.Join('\n', tracked_scarecrow_item.Select(x => $"{x.object_type} : {x.parameter}"));
    }

    //Data sources for the UI lists
    public List<Scarecrow_json_object> processes { get; set; } = [];

    public List<Scarecrow_json_object> registries { get; set; } = [];

    public List<Scarecrow_json_object> files { get; set; } = [];

    //tracked stuff for show
    public string tracked { get; set; } = "";

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        Refresh_tracks();
        // Must follow Refresh_tracks, because the lists and text are replaced with new objects and
        // the compiled bindings would otherwise keep showing the old ones.
        Bindings.Update();
    }
}
