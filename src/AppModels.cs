/*
 * Plain settings holders: a list of symbol strings that starts empty instead of null, and a window
 * rectangle that starts at 80,80 with size 390×150.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace AStockFloatWatch {
public sealed class WatchlistConfig {
    public List<string> symbols { get; set; }
    public WatchlistConfig(){ symbols=new List<string>(); }
}
public sealed class WindowSettings {
    public int x { get; set; }
    public int y { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public WindowSettings(){ x=80; y=80; width=390; height=150; }
}
}
