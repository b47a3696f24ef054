/*
 * Holds the display and behaviour options for the floating watch window. The constructor gives
 * every property a starting value.
 */
namespace AStockFloatWatch {
    public sealed class AppSettings {
        public int refreshSeconds { get; set; }
        public bool alwaysOnTop { get; set; }
        public double opacity { get; set; }
        public double backgroundOpacity { get; set; }
        public bool compactMode { get; set; }
        public float fontSize { get; set; }
        public bool showTopBar { get; set; }
        public bool sortByPct { get; set; }
        public string stockNameColor { get; set; }
        public string riseColor { get; set; }
        public string fallColor { get; set; }
        public string previewRiseColor { get; set; }
        public string previewFallColor { get; set; }
        public string hideHotkey { get; set; }
        public string showHotkey { get; set; }
        public string iconStyle { get; set; }
        public string customIconPath { get; set; }
        public WindowSettings window { get; set; }
        /// <summary>
        /// Every property gets a value here, including the nested window settings. A new instance
        /// therefore has no null strings and no null window object.
        /// </summary>
        public AppSettings() {
            refreshSeconds = 3;
            alwaysOnTop = true;
            opacity = 0.0;
            backgroundOpacity = 1.0;
            compactMode = true;
            fontSize = 10.5f;
            showTopBar = true;
            sortByPct = true;
            stockNameColor = "#302821";
            riseColor = "#E67655";
            fallColor = "#3BA68A";
            // The preview colours start equal to the main rise and fall colours. They are stored
            // separately, so they can be changed independently.
            previewRiseColor = "#E67655";
            previewFallColor = "#3BA68A";
            // The hotkey fields hold display text that pairs a key name with a label, not a bare
            // key code.
            hideHotkey = "F2 按住预览";
            showHotkey = "F12 固定显示";
            iconStyle = "brand";
            customIconPath = "";
            window = new WindowSettings();
        }
    }
}
