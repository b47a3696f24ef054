/*
 * Runs a borderless floating watchlist window that polls quotes for the saved symbols plus three
 * fixed index symbols, sorts them by percent change and paints everything itself into a
 * per-pixel-alpha layered window. Timers drive quote refresh, intraday mini-chart refresh,
 * one-second repaints, edge auto-hide and a hold-F2 peek, while registered hotkeys or a low-level
 * keyboard hook toggle a pinned mode. Watchlist edits are saved locally at once and queued as
 * add/remove operations that a gated sync merges into the server's revisioned list, retrying once
 * on conflict. Rendering flows from RenderLayeredSurface through CreateLayeredBitmap, which
 * composes separate background and content passes, into UpdateLayeredBitmap, and the top-bar hit
 * rectangles it recomputes are read by the mouse and hit-test handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AStockFloatWatch
{
    /// <summary>
    /// Owns all UI state for the floating window; every handler, timer tick and awaited
    /// continuation runs on the UI thread, so the plain bool flags below act as reentrancy guards
    /// rather than locks.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Byte-for-byte layout of the Win32 BLENDFUNCTION passed by reference to
        /// UpdateLayeredWindow; Pack = 1 keeps the four fields contiguous in the order the API
        /// reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BlendFunction
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }
        /// <summary>
        /// Same layout as the Win32 POINT, used for the destination and source origins of
        /// UpdateLayeredWindow.
        /// </summary>
        private struct NativePoint
        {
            public int X;
            public int Y;
            public NativePoint(int x, int y) { X = x; Y = y; }
        }
        /// <summary>
        /// Same layout as the Win32 SIZE, carrying the bitmap dimensions given to
        /// UpdateLayeredWindow.
        /// </summary>
        private struct NativeSize
        {
            public int Width;
            public int Height;
            public NativeSize(int width, int height) { Width = width; Height = height; }
        }
        /// <summary>
        /// The top bar is two bands: the index quotes occupy 0 to TopRowHeight, and the "自选" label,
        /// breadth counts and buttons sit below it at y 49 to 74, ending at TopHeight.
        /// </summary>
        private const int TopHeight = 80;
        private const int TopRowHeight = 46;
        /// <summary>
        /// Every watchlist row has this fixed height; CalculateHeight, RowIndexAt, PreviewRect and
        /// the scrollbar all assume it.
        /// </summary>
        private const int RowHeight = 42;
        private const int MinWindowWidth = 370;
        private const int DefaultWindowWidth = 390;
        private const int PreviewWidth = 44;
        /// <summary>
        /// Identifiers handed to RegisterHotKey and compared against the hotkey message's wParam in
        /// WndProc; they only need to be unique per window.
        /// </summary>
        private const int HotkeyHide = 0x4101;
        private const int HotkeyPin = 0x4103;
        private const int HotkeyPinFallback = 0x4104;
        /// <summary>
        /// WS_EX_LAYERED, ULW_ALPHA and AC_SRC_ALPHA together make the window show a premultiplied
        /// 32-bit bitmap with per-pixel alpha instead of normal painting.
        /// </summary>
        private const int WsExLayered = 0x00080000;
        private const int UlwAlpha = 0x00000002;
        private const byte AcSrcAlpha = 0x01;
        /// <summary>
        /// These symbols are always added to the quote request, shown in the top bar and kept out
        /// of the rows; their order must match the labels array in DrawTopBar.
        /// </summary>
        private static readonly string[] MarketIndexSymbols = new[] { "sh000001", "sz399001", "sz399006" };
        private readonly ConfigStore _store = new ConfigStore();
        private readonly AuthApiClient _syncApi;
        private readonly AuthLocalState _syncState;
        /// <summary>
        /// Allows one sync call at a time: RefreshSyncedWatchlistAsync gives up at once if it is
        /// taken, while UploadSyncedWatchlistAsync waits for it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _syncGate = new System.Threading.SemaphoreSlim(1, 1);
        private AppSettings _settings;
        private WatchlistConfig _watchlist;
        /// <summary>
        /// Revision of the server watchlist last adopted; -1 means nothing has been fetched yet in
        /// this session, which both sync methods test for.
        /// </summary>
        private int _watchRevision = -1;
        /// <summary>
        /// The server's symbol list at _watchRevision, used as the base onto which pending
        /// operations are replayed.
        /// </summary>
        private List<string> _lastSyncedSymbols = new List<string>();
        /// <summary>
        /// Local edits not yet confirmed by the server: true means add, false means remove, and a
        /// later edit of the same symbol overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, bool> _pendingWatchOps = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly QuoteService _quoteService = new QuoteService();
        private readonly IntradayService _intradayService = new IntradayService();
        private List<Quote> _rows = new List<Quote>();
        private List<Quote> _marketIndexes = new List<Quote>();
        private MarketBreadth _marketBreadth = new MarketBreadth();
        /// <summary>
        /// Time of the last breadth request, used to throttle breadth fetches to one per ten
        /// seconds however often quotes refresh.
        /// </summary>
        private DateTime _lastBreadthRefresh = DateTime.MinValue;
        private bool _breadthRefreshing;
        private readonly Timer _clockTimer = new Timer();
        private readonly Timer _quoteTimer = new Timer();
        private readonly Timer _minuteTimer = new Timer();
        /// <summary>
        /// Polls the F2 key while a peek is in progress and hides the window once it is released,
        /// unless the window has been pinned meanwhile.
        /// </summary>
        private readonly Timer _peekTimer = new Timer();
        private readonly Timer _edgeTimer = new Timer();
        private readonly NotifyIcon _tray = new NotifyIcon();
        private readonly ToolTip _tooltip = new ToolTip();
        /// <summary>
        /// Edge docking state: whether the window is slid off-screen, which side it docked to, the
        /// Left it has when fully shown, and the tick when the cursor last left it (0 disarms
        /// auto-hide).
        /// </summary>
        private bool _edgeHidden;
        private bool _edgeDockRight;
        private int _edgeExpandedLeft;
        private long _edgeMouseLeftAt;
        /// <summary>
        /// Set on the first F12 key-down seen by the hook and cleared on key-up, so auto-repeat
        /// key-downs toggle the pin only once.
        /// </summary>
        private bool _f12Down;
        private IntPtr _f12Hook = IntPtr.Zero;
        /// <summary>
        /// Holds the hook delegate in a field so it stays reachable for the garbage collector while
        /// native code keeps a pointer to it.
        /// </summary>
        private KeyboardHookProc _f12HookProc;
        /// <summary>
        /// Pinned mode: when true the window stays visible after F2 is released; Escape and closing
        /// clear it.
        /// </summary>
        private bool _persistentVisible;
        private Icon _ownedApplicationIcon;
        private Icon _ownedTrayIcon;
        private delegate IntPtr KeyboardHookProc(int code, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Index in _rows of the first visible row; kept within 0 to rows minus visible capacity by
        /// InvalidateAll, RefreshQuotesAsync and OnMouseWheel.
        /// </summary>
        private int _rowOffset;
        private bool _refreshing;
        private bool _minuteRefreshing;
        private bool _allowClose;
        /// <summary>
        /// Index into _rows of the selected row, or -1; refreshes re-resolve it by symbol because
        /// the sort order changes.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Latest intraday data per symbol, matched case-insensitively; an entry is only replaced
        /// by a successful fetch, so a failed fetch leaves the old chart on screen.
        /// </summary>
        private readonly Dictionary<string, IntradayData> _previews = new Dictionary<string, IntradayData>(StringComparer.OrdinalIgnoreCase);
        public event Action<bool> AccountActionRequested;
        /// <summary>
        /// Hit rectangles in client coordinates, rebuilt each time DrawTopBar runs and read by the
        /// mouse handlers and the non-client hit test.
        /// </summary>
        private Rectangle _addRect;
        private Rectangle _removeRect;
        private Rectangle _settingsRect;
        private Rectangle _accountRect;
        /// <summary>
        /// Adds the layered extended style when the handle is created, which is why OnPaint is
        /// empty and all output goes through UpdateLayeredWindow.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams parameters = base.CreateParams;
                parameters.ExStyle |= WsExLayered;
                return parameters;
            }
        }
        [DllImport("user32.dll", EntryPoint = "UpdateLayeredWindow", ExactSpelling = true, SetLastError = true)]
        private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr hdcDst, ref NativePoint pptDst, ref NativeSize psize, IntPtr hdcSrc, ref NativePoint pptSrc, int crKey, ref BlendFunction pblend, int dwFlags);
        [DllImport("user32.dll", EntryPoint = "GetDC", ExactSpelling = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "ReleaseDC", ExactSpelling = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC", ExactSpelling = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll", EntryPoint = "DeleteDC", ExactSpelling = true)]
        private static extern bool DeleteDC(IntPtr hDC);
        [DllImport("gdi32.dll", EntryPoint = "SelectObject", ExactSpelling = true)]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject", ExactSpelling = true)]
        private static extern bool DeleteObject(IntPtr hObject);
        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, KeyboardHookProc callback, IntPtr module, uint threadId);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string moduleName);
        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int virtualKey);
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Placeholder avatar until RefreshUserProfileAsync replaces it; the replaced bitmap is
        /// disposed there.
        /// </summary>
        private Bitmap _userAvatar = DefaultUserAvatar.Create(64);
        private ContextMenuStrip _accountMenu;
        private UserProfileData _userProfile;
        /// <summary>
        /// Loads settings and watchlist, sizes and places the window, builds menus and tray, then
        /// starts the timers; network work waits for the Shown event.
        /// </summary>
        public MainForm(AuthApiClient syncApi, AuthLocalState syncState)
        {
            _syncApi = syncApi; _syncState = syncState;
            _settings = _store.LoadSettings();
            _watchlist = _store.LoadWatchlist();
            NormalizeWatchlist();
            Text = "盯盘喵";
            Font = new Font("Microsoft YaHei UI", _settings.fontSize, FontStyle.Regular, GraphicsUnit.Point);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true;
            DoubleBuffered = true;
            BackColor = DesktopTheme.Background;
            KeyPreview = true;
            MinimumSize = new Size(MinWindowWidth, 106);
            SetStyle(ControlStyles.ResizeRedraw, true);

            // Width comes from the saved settings (or the default) but is never below the minimum;
            // height is always recomputed from the symbol count rather than restored.
            int width = _settings.window == null ? DefaultWindowWidth : _settings.window.width;
            width = Math.Max(MinWindowWidth, width);
            int height = CalculateHeight();
            // Manual placement, or the default start position would replace the saved one.
            StartPosition = FormStartPosition.Manual;
            // Settings without a saved window section start at the default position.
            WindowSettings saved = _settings.window ?? new WindowSettings();
            Bounds = new Rectangle(saved.x, saved.y, width, height);

            // A saved position entirely off the current screens falls back to centering; otherwise
            // it is clamped into the working area, for example Left 1800 with width 390 on a
            // 1920-wide area becomes min(1800, 1530) = 1530.
            Rectangle work = Screen.FromRectangle(Bounds).WorkingArea;
            if (!work.IntersectsWith(Bounds))
            {
                StartPosition = FormStartPosition.CenterScreen;
            }
            else
            {
                Bounds = new Rectangle(
                    Math.Min(Math.Max(Left, work.Left), Math.Max(work.Left, work.Right - Width)),
                    Math.Min(Math.Max(Top, work.Top), Math.Max(work.Top, work.Bottom - Height)),
                    Width,
                    Height);
            }

            BuildContextMenu();
            BuildTrayIcon();
            ApplySettings();

            _clockTimer.Interval = 1000;
            // Re-renders once a second even without new data, which also refreshes the
            // cursor-dependent hover shading of the top-bar buttons.
            _clockTimer.Tick += delegate { RenderLayeredSurface(); };
            _clockTimer.Start();

            // refreshSeconds below 1 is treated as 1 second; ApplySettings applies the same rule
            // when settings change.
            _quoteTimer.Interval = Math.Max(1, _settings.refreshSeconds) * 1000;
            _quoteTimer.Tick += async delegate { await RefreshQuotesAsync(); };
            _quoteTimer.Start();

            _minuteTimer.Interval = 15000;
            _minuteTimer.Tick += async delegate { await RefreshMinutePreviewsAsync(); };
            _minuteTimer.Start();

            _peekTimer.Interval = 35;
            _peekTimer.Tick += delegate
            {
                // 0x71 is the F2 virtual-key code and the high bit of GetAsyncKeyState is set
                // while the key is held, so the peek lasts as long as F2 is pressed.
                if ((GetAsyncKeyState(0x71) & 0x8000) != 0) return;
                _peekTimer.Stop();
                if (!_persistentVisible) Hide();
            };

            _edgeTimer.Interval = 150;
            _edgeTimer.Tick += delegate { UpdateEdgeDock(); };
            _edgeTimer.Start();

            // Hovering a mini chart for 450 ms opens the preview window; moving to another row
            // restarts this delay.
            _hoverKlineTimer.Interval = 450;
            _hoverKlineTimer.Tick += delegate
            {
                _hoverKlineTimer.Stop();
                ShowHoverKlinePreview();
            };

            // Order matters: the height is fixed and the window snapped before the first render,
            // the synced watchlist is merged before quotes are requested, and previews come last
            // because they need the rows that quote refresh builds.
            Shown += async delegate
            {
                EnsureCorrectClientHeight();
                SnapToScreenEdge();
                RenderLayeredSurface();
                await RefreshSyncedWatchlistAsync();
                await RefreshUserProfileAsync();
                await RefreshQuotesAsync();
                await RefreshMinutePreviewsAsync();
            };
            FormClosing += OnFormClosing;
            FormClosed += OnFormClosed;
            MouseDown += OnMainMouseDown;
            MouseDoubleClick += OnMainMouseDoubleClick;
            MouseMove += OnMainMouseMove;
            MouseLeave += OnMainMouseLeave;
            KeyDown += OnMainKeyDown;
            // The layered bitmap is placed using Left and Top, so any move or resize must
            // re-render to keep the image in step with the window.
            LocationChanged += delegate { RenderLayeredSurface(); };
            SizeChanged += delegate { RenderLayeredSurface(); };
        }

        /// <summary>
        /// Replaces the loaded list with normalized symbols in their original order, dropping any
        /// that SymbolNormalizer rejects and later duplicates that differ only in case.
        /// </summary>
        private void NormalizeWatchlist()
        {
            List<string> symbols = new List<string>();
            foreach (string source in _watchlist.symbols ?? new List<string>())
            {
                string normalized = SymbolNormalizer.Normalize(source);
                if (normalized != null && !symbols.Contains(normalized, StringComparer.OrdinalIgnoreCase)) symbols.Add(normalized);
            }
            _watchlist.symbols = symbols;
        }
        /// <summary>
        /// Clamps the scroll offset before drawing, for example 10 rows with capacity 6 and offset
        /// 7 becomes offset 4; before the handle exists it falls back to ordinary invalidation.
        /// </summary>
        private void InvalidateAll()
        {
            _rowOffset = Math.Max(0, Math.Min(_rowOffset, Math.Max(0, _rows.Count - VisibleRowCapacity())));
            if (IsHandleCreated) RenderLayeredSurface();
            else Invalidate();
        }
        /// <summary>
        /// _renderingLayer blocks nested renders triggered from inside drawing and also tells
        /// DrawUiText to use the GDI+ text path; a zero-sized client area has nothing to draw.
        /// </summary>
        private void RenderLayeredSurface()
        {
            if (_renderingLayer || !IsHandleCreated || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            _renderingLayer = true;
            try
            {
                using (Bitmap bitmap = CreateLayeredBitmap()) UpdateLayeredBitmap(bitmap);
            }
            finally
            {
                _renderingLayer = false;
            }
        }
        /// <summary>
        /// Produces the premultiplied ARGB image for the layered window, either in one pass when
        /// the background is effectively opaque or by compositing three passes so text and lines
        /// stay solid over a translucent background.
        /// </summary>
        private Bitmap CreateLayeredBitmap()
        {
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            // Opacity of 0.995 or more is drawn straight into a premultiplied bitmap clipped to an
            // 18-pixel rounded rectangle, skipping the per-pixel work below.
            if (_settings.backgroundOpacity >= 0.995)
            {
                Bitmap opaque = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
                using (Graphics graphics = Graphics.FromImage(opaque))
                {
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (System.Drawing.Drawing2D.GraphicsPath clip = RoundRect(new Rectangle(0, 0, width, height), 18))
                    {
                        graphics.SetClip(clip);
                        DrawBackgroundSurface(graphics, false);
                        int rowsTop = _settings.showTopBar ? TopHeight : 0;
                        if (_settings.showTopBar) DrawTopBar(graphics, false);
                        DrawRows(graphics, rowsTop, false);
                    }
                }
                return opaque;
            }

            // Content is drawn twice, once on black and once on white; comparing the two per pixel
            // yields how much each pixel is covered by content and what its premultiplied colour
            // is.
            Bitmap background = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Bitmap contentOnBlack = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            Bitmap contentOnWhite = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(background))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                DrawBackgroundSurface(graphics, true);
            }
            using (Graphics graphics = Graphics.FromImage(contentOnBlack))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                DrawContentSurface(graphics, Color.Black);
            }
            using (Graphics graphics = Graphics.FromImage(contentOnWhite))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                DrawContentSurface(graphics, Color.White);
            }

            // Background opacity mapped to 0..255, for example 0.5 gives Math.Round(127.5) = 128;
            // values outside 0..1 are clamped first.
            byte opacity = (byte)Math.Round(Math.Max(0, Math.Min(1, _settings.backgroundOpacity)) * 255);
            Bitmap composed = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            Rectangle rect = new Rectangle(0, 0, width, height);
            BitmapData backgroundData = null, darkData = null, lightData = null, composedData = null;
            try
            {
                backgroundData = background.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                darkData = contentOnBlack.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                lightData = contentOnWhite.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                composedData = composed.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                // Buffers are sized from the absolute stride, and rows are addressed by stride
                // below, so padding at the end of each scanline is respected.
                byte[] backgroundBytes = new byte[Math.Abs(backgroundData.Stride) * height];
                byte[] darkBytes = new byte[Math.Abs(darkData.Stride) * height];
                byte[] lightBytes = new byte[Math.Abs(lightData.Stride) * height];
                byte[] output = new byte[Math.Abs(composedData.Stride) * height];
                Marshal.Copy(backgroundData.Scan0, backgroundBytes, 0, backgroundBytes.Length);
                Marshal.Copy(darkData.Scan0, darkBytes, 0, darkBytes.Length);
                Marshal.Copy(lightData.Scan0, lightBytes, 0, lightBytes.Length);
                for (int y = 0; y < height; y++)
                {
                    int backgroundRow = y * backgroundData.Stride;
                    int darkRow = y * darkData.Stride;
                    int lightRow = y * lightData.Stride;
                    int outputRow = y * composedData.Stride;
                    for (int x = 0; x < width; x++)
                    {
                        int backgroundPixel = backgroundRow + x * 4;
                        int darkPixel = darkRow + x * 4;
                        int lightPixel = lightRow + x * 4;
                        int outputPixel = outputRow + x * 4;
                        // Per channel, white-render minus black-render is the share of the matte
                        // still showing; averaging the three gives coverage, so an untouched pixel
                        // (difference 255) gets coverage 0 and a fully painted one (difference 0)
                        // gets 255.
                        int red = Math.Max(0, Math.Min(255, lightBytes[lightPixel + 2] - darkBytes[darkPixel + 2]));
                        int green = Math.Max(0, Math.Min(255, lightBytes[lightPixel + 1] - darkBytes[darkPixel + 1]));
                        int blue = Math.Max(0, Math.Min(255, lightBytes[lightPixel] - darkBytes[darkPixel]));
                        int coverage = 255 - ((red + green + blue + 1) / 3);
                        int transparencyFactor = 255 - coverage;
                        // Content coverage is fully opaque and the remaining uncovered fraction is
                        // filled by the background at the chosen opacity, e.g. coverage 0 with
                        // opacity 128 gives (128*255+127)/255 = 128.
                        int alpha = coverage + ((opacity * transparencyFactor + 127) / 255);
                        for (int channel = 0; channel < 3; channel++)
                        {
                            // The black render already holds content colour multiplied by
                            // coverage, since black adds nothing, so it can be used directly as
                            // the premultiplied content part.
                            int premultipliedContent = darkBytes[darkPixel + channel];
                            // Background colour scaled by opacity times the uncovered fraction,
                            // divided by 255 squared with rounding, giving its premultiplied
                            // contribution.
                            int backgroundShare = (backgroundBytes[backgroundPixel + channel] * opacity * transparencyFactor + 255 * 255 / 2) / (255 * 255);
                            // Capping each colour at alpha keeps the premultiplied rule that no
                            // channel exceeds alpha, which rounding could otherwise break.
                            output[outputPixel + channel] = (byte)Math.Min(alpha, premultipliedContent + backgroundShare);
                        }
                        output[outputPixel + 3] = (byte)alpha;
                        // Per-pixel-alpha layered windows receive no mouse input on pixels with
                        // alpha 0, so the top bar keeps a minimum alpha of 1 to stay draggable and
                        // clickable at 0% opacity.
                        if (_settings.showTopBar && y < TopHeight && alpha == 0) output[outputPixel + 3] = 1;
                        // Corner coverage scales all four channels together, keeping the pixel
                        // premultiplied while fading it out along the rounded corner.
                        int cornerAlpha = RoundedCornerCoverage(x, y, width, height, 18);
                        if (cornerAlpha < 255)
                        {
                            for (int channel = 0; channel < 3; channel++) output[outputPixel + channel] = (byte)((output[outputPixel + channel] * cornerAlpha + 127) / 255);
                            output[outputPixel + 3] = (byte)((output[outputPixel + 3] * cornerAlpha + 127) / 255);
                        }
                    }
                }
                Marshal.Copy(output, 0, composedData.Scan0, output.Length);
                return composed;
            }
            catch
            {
                composed.Dispose();
                throw;
            }
            finally
            {
                if (backgroundData != null) background.UnlockBits(backgroundData);
                if (darkData != null) contentOnBlack.UnlockBits(darkData);
                if (lightData != null) contentOnWhite.UnlockBits(lightData);
                if (composedData != null) composed.UnlockBits(composedData);
                background.Dispose();
                contentOnBlack.Dispose();
                contentOnWhite.Dispose();
            }
        }
        /// <summary>
        /// A symbol takes part in server sync only if it is exactly "sh" or "sz" followed by six
        /// digits, in any letter case, for example "sh600000".
        /// </summary>
        private static bool IsSyncedStock(string symbol) { return symbol != null && symbol.Length == 8 && (symbol.StartsWith("sh", StringComparison.OrdinalIgnoreCase) || symbol.StartsWith("sz", StringComparison.OrdinalIgnoreCase)) && symbol.Substring(2).All(char.IsDigit); }
        /// <summary>
        /// Synced-form symbols from the local list, lower-cased and de-duplicated, capped at 500
        /// entries.
        /// </summary>
        private List<string> LocalSyncedSymbols() { return _watchlist.symbols.Where(IsSyncedStock).Select(s => s.ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).Take(500).ToList(); }
        /// <summary>
        /// Replays pending operations on a base list: adds go to the end if absent, removes delete
        /// the first case-insensitive match, for example base [a, b] with {b: remove, c: add} gives
        /// [a, c], and the result is capped at 500.
        /// </summary>
        private static List<string> ApplyWatchOps(IEnumerable<string> symbols, IDictionary<string, bool> changes) { var values = symbols.Distinct(StringComparer.OrdinalIgnoreCase).ToList(); foreach (var change in changes) { int i = values.FindIndex(s => string.Equals(s, change.Key, StringComparison.OrdinalIgnoreCase)); if (change.Value && i < 0) values.Add(change.Key); if (!change.Value && i >= 0) values.RemoveAt(i); } return values.Take(500).ToList(); }
        /// <summary>
        /// Puts the synced symbols first and keeps local symbols that are not in synced form after
        /// them, then saves, resizes to the new row count and starts a quote refresh.
        /// </summary>
        private void ApplySyncedSymbols(List<string> symbols)
        {
            var local = _watchlist.symbols.Where(s => !IsSyncedStock(s)).ToList();
            _watchlist.symbols = symbols.Concat(local).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _store.SaveWatchlist(_watchlist); ClientSize = new Size(Math.Max(MinWindowWidth, ClientSize.Width), CalculateHeight()); RefreshQuotesAsync();
        }
        /// <summary>
        /// Pulls the server watchlist; it returns at once without a token or when another sync
        /// holds the gate, and any exception is swallowed so a failed sync leaves local state
        /// unchanged.
        /// </summary>
        public async Task RefreshSyncedWatchlistAsync()
        {
            if (_syncApi == null || string.IsNullOrWhiteSpace(_syncState?.token) || !await _syncGate.WaitAsync(0)) return;
            try
            {
                var remote = await _syncApi.GetWatchlistAsync(_syncState.token, _syncState.deviceId);
                if (remote == null) return;
                var owner = _store.LoadWatchlistOwner();
                // When the server list is at revision 0, this session has not synced yet and the
                // local list has no owner or belongs to the same account, every local synced
                // symbol is queued as an add so it is uploaded instead of overwritten by the empty
                // server list.
                if (remote.revision == 0 && _watchRevision < 0 && (owner == 0 || owner == remote.accountId)) foreach (string symbol in LocalSyncedSymbols()) if (!_pendingWatchOps.ContainsKey(symbol)) { _pendingWatchOps[symbol] = true; }
                // A new revision replaces the base list, re-applies still-pending edits on top of
                // it and records which account the local list now belongs to; an unchanged
                // revision leaves everything as it is.
                if (remote != null && remote.revision != _watchRevision) { _watchRevision = remote.revision; _lastSyncedSymbols = remote.symbols ?? new List<string>(); ApplySyncedSymbols(ApplyWatchOps(_lastSyncedSymbols, _pendingWatchOps)); _store.SaveWatchlistOwner(remote.accountId); }
            }
            catch { }
            finally { _syncGate.Release(); if (_pendingWatchOps.Count > 0) UploadSyncedWatchlistAsync(); }
        }
        /// <summary>
        /// Pushes pending edits using the known revision; the gate is awaited, so uploads queue
        /// behind a running refresh rather than being dropped.
        /// </summary>
        private async Task UploadSyncedWatchlistAsync()
        {
            if (_syncApi == null || string.IsNullOrWhiteSpace(_syncState?.token) || _pendingWatchOps.Count == 0) return;
            await _syncGate.WaitAsync(); bool saved = false;
            // If no revision is known yet, the current server state is fetched first so the upload
            // has a base revision and list.
            try { if (_watchRevision < 0) { var first = await _syncApi.GetWatchlistAsync(_syncState.token, _syncState.deviceId); _watchRevision = first.revision; _lastSyncedSymbols = first.symbols ?? new List<string>(); _store.SaveWatchlistOwner(first.accountId); }
                // Operations are snapshotted because edits made during the await may change
                // _pendingWatchOps; only the snapshot is sent and later confirmed.
                var operations = new Dictionary<string, bool>(_pendingWatchOps, StringComparer.OrdinalIgnoreCase); var response = await _syncApi.PutWatchlistAsync(_syncState.token, _syncState.deviceId, _watchRevision, ApplyWatchOps(_lastSyncedSymbols, operations));
                // On a revision conflict the snapshot is replayed once onto the server's current
                // list and sent with the server's revision; a second conflict leaves the edits
                // pending.
                if (response.code == "watchlist_conflict") response = await _syncApi.PutWatchlistAsync(_syncState.token, _syncState.deviceId, response.revision, ApplyWatchOps(response.symbols, operations));
                // After success only operations whose pending value still equals the sent value
                // are removed, so an edit that flipped during the request stays queued and is
                // re-applied over the new server list.
                if (response.code != "watchlist_conflict") { saved = true; _watchRevision = response.revision; _lastSyncedSymbols = response.symbols ?? new List<string>(); foreach (var operation in operations) { bool pendingValue; if (_pendingWatchOps.TryGetValue(operation.Key, out pendingValue) && pendingValue == operation.Value) _pendingWatchOps.Remove(operation.Key); } ApplySyncedSymbols(ApplyWatchOps(_lastSyncedSymbols, _pendingWatchOps)); }
            }
            catch { }
            finally { _syncGate.Release(); if (saved && _pendingWatchOps.Count > 0) UploadSyncedWatchlistAsync(); }
        }
        /// <summary>
        /// Returns 255 outside the four corner squares and otherwise an anti-aliased coverage from
        /// the pixel centre's distance to the corner arc centre; with radius 18, pixel (0,0) gives
        /// 0 and pixel (5,5) gives about (18.5-17.68)*255 = 209.
        /// </summary>
        private static int RoundedCornerCoverage(int x, int y, int width, int height, int radius)
        {
            bool left = x < radius, right = x >= width - radius;
            bool top = y < radius, bottom = y >= height - radius;
            if (!(left || right) || !(top || bottom)) return 255;
            double centerX = left ? radius : width - radius;
            double centerY = top ? radius : height - radius;
            double distance = Math.Sqrt(Math.Pow(x + 0.5 - centerX, 2) + Math.Pow(y + 0.5 - centerY, 2));
            return (int)Math.Max(0, Math.Min(255, (radius + 0.5 - distance) * 255));
        }
        /// <summary>
        /// Copies the bitmap into a GDI memory DC and hands it to UpdateLayeredWindow at the
        /// window's current Left and Top, using its per-pixel alpha at full constant alpha.
        /// </summary>
        private void UpdateLayeredBitmap(Bitmap bitmap)
        {
            IntPtr screenDc = IntPtr.Zero, memoryDc = IntPtr.Zero, bitmapHandle = IntPtr.Zero, oldBitmap = IntPtr.Zero;
            try
            {
                screenDc = GetDC(IntPtr.Zero);
                memoryDc = CreateCompatibleDC(screenDc);
                bitmapHandle = bitmap.GetHbitmap(Color.FromArgb(0, 0, 0, 0));
                oldBitmap = SelectObject(memoryDc, bitmapHandle);
                NativePoint position = new NativePoint(Left, Top);
                NativeSize size = new NativeSize(bitmap.Width, bitmap.Height);
                NativePoint source = new NativePoint(0, 0);
                BlendFunction blend = new BlendFunction { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = AcSrcAlpha };
                UpdateLayeredWindow(Handle, screenDc, ref position, ref size, memoryDc, ref source, 0, ref blend, UlwAlpha);
            }
            finally
            {
                // The original bitmap is selected back into the memory DC before the bitmap is
                // deleted, since GDI does not delete a bitmap still selected into a DC; DC and
                // screen DC are released last.
                if (oldBitmap != IntPtr.Zero && memoryDc != IntPtr.Zero) SelectObject(memoryDc, oldBitmap);
                if (bitmapHandle != IntPtr.Zero) DeleteObject(bitmapHandle);
                if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
                if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
            }
        }
        /// <summary>
        /// Outside layered rendering text goes through TextRenderer; during layered rendering GDI+
        /// anti-aliased text is used so glyph edges carry coverage the black-and-white compositing
        /// can measure.
        /// </summary>
        private void DrawUiText(Graphics g, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags)
        {
            if (!_renderingLayer)
            {
                TextRenderer.DrawText(g, text, font, bounds, color, flags);
                return;
            }
            System.Drawing.Text.TextRenderingHint previousHint = g.TextRenderingHint;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat())
            {
                format.FormatFlags |= StringFormatFlags.NoWrap;
                // Maps the TextFormatFlags used by callers onto StringFormat: horizontal centre,
                // then right, else near; vertical centre or top; end ellipsis becomes character
                // trimming.
                format.Alignment = (flags & TextFormatFlags.HorizontalCenter) != 0 ? StringAlignment.Center : (flags & TextFormatFlags.Right) != 0 ? StringAlignment.Far : StringAlignment.Near;
                format.LineAlignment = (flags & TextFormatFlags.VerticalCenter) != 0 ? StringAlignment.Center : StringAlignment.Near;
                if ((flags & TextFormatFlags.EndEllipsis) != 0) format.Trimming = StringTrimming.EllipsisCharacter;
                try { g.DrawString(text, font, brush, bounds, format); }
                catch (ArgumentException)
                {
                    // If drawing with the given font throws ArgumentException, the text is drawn
                    // once more with a fresh font of the same family, style and point size.
                    using (Font fallback = new Font(font.FontFamily, font.SizeInPoints, font.Style, GraphicsUnit.Point)) g.DrawString(text, fallback, brush, bounds, format);
                }
            }
            g.TextRenderingHint = previousHint;
        }
        private void DrawSurface(Graphics g)
        {
            g.Clear(BackColor);
            int rowsTop = _settings.showTopBar ? TopHeight : 0;
            if (_settings.showTopBar) DrawTopBar(g, true);
            DrawRows(g, rowsTop, true);
            using (Pen border = new Pen(DesktopTheme.Border)) g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
        /// <summary>
        /// Draws only foreground content over a solid matte; CreateLayeredBitmap calls it once with
        /// black and once with white.
        /// </summary>
        private void DrawContentSurface(Graphics g, Color matte)
        {
            g.Clear(matte);
            int rowsTop = _settings.showTopBar ? TopHeight : 0;
            if (_settings.showTopBar) DrawTopBar(g, false);
            DrawRows(g, rowsTop, false);
        }
        /// <summary>
        /// Draws every fill that belongs to the translucent layer: base colour, top bar surface and
        /// separators, button hover shading, row fills, selection outline, preview hover and
        /// border; its row geometry must stay in step with DrawRows and PreviewRect.
        /// </summary>
        private void DrawBackgroundSurface(Graphics g, bool clearSurface = true)
        {
            if (clearSurface) g.Clear(BackColor);
            else using (SolidBrush background = new SolidBrush(BackColor)) g.FillRectangle(background, ClientRectangle);
            int rowsTop = _settings.showTopBar ? TopHeight : 0;
            if (_settings.showTopBar)
            {
                using (SolidBrush topBrush = new SolidBrush(DesktopTheme.TopSurface)) g.FillRectangle(topBrush, 1, 1, ClientSize.Width - 2, TopHeight - 1);
                using (Pen separator = new Pen(DesktopTheme.Border)) g.DrawLine(separator, 0, TopRowHeight, ClientSize.Width, TopRowHeight);
                using (Pen separator = new Pen(DesktopTheme.Border)) g.DrawLine(separator, 0, TopHeight - 1, ClientSize.Width, TopHeight - 1);
                // These two rectangles are the same positions DrawTopBar gives _addRect and
                // _settingsRect; they are recomputed here because hover shading is part of the
                // background pass.
                foreach (Rectangle control in new[] { new Rectangle(ClientSize.Width - 76, 49, 28, 25), new Rectangle(ClientSize.Width - 42, 49, 28, 25) })
                    if (control.Contains(PointToClient(Cursor.Position)))
                        using (System.Drawing.Drawing2D.GraphicsPath hover = RoundRect(control, 4))
                        using (SolidBrush hoverBrush = new SolidBrush(DesktopTheme.PaleBlue)) g.FillPath(hoverBrush, hover);
            }
            // Same visible row range as DrawRows so fills and content line up.
            int end = Math.Min(_rows.Count, _rowOffset + VisibleRowCapacity());
            for (int i = _rowOffset; i < end; i++)
            {
                Rectangle rowRect = new Rectangle(1, rowsTop + (i - _rowOffset) * RowHeight, ClientSize.Width - 2, RowHeight);
                using (SolidBrush rowBrush = new SolidBrush(DesktopTheme.WatchRow)) g.FillRectangle(rowBrush, rowRect);
                using (Pen rowSeparator = new Pen(DesktopTheme.WatchRowBorder)) g.DrawLine(rowSeparator, 4, rowRect.Bottom - 1, ClientSize.Width - 4, rowRect.Bottom - 1);
                if (_selectedIndex == i) using (Pen selected = new Pen(DesktopTheme.Blue, 1.5f)) g.DrawRectangle(selected, 3, rowRect.Top + 2, rowRect.Width - 6, 37);
                if (i == _hoverKlineIndex)
                    using (System.Drawing.Drawing2D.GraphicsPath hover = RoundRect(PreviewRect(i), 4))
                    using (SolidBrush hoverBrush = new SolidBrush(DesktopTheme.PaleBlue)) g.FillPath(hoverBrush, hover);
            }
            using (Pen border = new Pen(DesktopTheme.Border)) g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
        /// <summary>
        /// Builds the window context menu and the separate account menu opened from the avatar
        /// button; in every menu the account label must stay at index 0 because
        /// RefreshUserProfileAsync rewrites Items[0].
        /// </summary>
        private void BuildContextMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            _accountMenu = new ContextMenuStrip();
            _accountMenu.Items.Add("当前账号：" + (_syncState.phoneMasked ?? "已登录")).Enabled = false;
            _accountMenu.Items.Add("用户设置…", null, delegate { OpenUserProfile(); });
            _accountMenu.Items.Add("切换账号…", null, delegate { if (AccountActionRequested != null) AccountActionRequested(false); });
            _accountMenu.Items.Add("退出登录", null, delegate { if (AccountActionRequested != null) AccountActionRequested(true); });
            ToolStripMenuItem account = new ToolStripMenuItem("当前账号：" + (_syncState.phoneMasked ?? "已登录")) { Enabled = false };
            menu.Items.Add(account);
            menu.Items.Add("用户设置…", null, delegate { OpenUserProfile(); });
            menu.Items.Add("切换账号…", null, delegate { if (AccountActionRequested != null) AccountActionRequested(false); });
            menu.Items.Add("退出登录", null, delegate { if (AccountActionRequested != null) AccountActionRequested(true); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("添加股票 / ETF…", null, delegate { AddSymbol(); });
            menu.Items.Add("删除选中项", null, delegate { RemoveSelected(); });
            menu.Items.Add("查看分时 / 日K详情", null, delegate { OpenSelectedKline(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("刷新", null, async delegate { await RefreshQuotesAsync(); });
            ToolStripMenuItem opacityMenu = new ToolStripMenuItem("背景透明度");
            // Menu percentages are transparency, not opacity: SetOpacityPercent turns 30 into an
            // opacity of 0.7.
            foreach (int percent in new[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 })
            {
                int value = percent;
                opacityMenu.DropDownItems.Add(percent + "%", null, delegate { SetOpacityPercent(value); });
            }
            menu.Items.Add(opacityMenu);
            menu.Items.Add("设置…", null, delegate { OpenSettings(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, delegate { _allowClose = true; Close(); });
            ContextMenuStrip = menu;
        }
        /// <summary>
        /// Tray menu actions that need the window call ShowWindow first, which also pins it;
        /// double-clicking the tray icon shows and pins as well.
        /// </summary>
        private void BuildTrayIcon()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("当前账号：" + (_syncState.phoneMasked ?? "已登录")).Enabled = false;
            menu.Items.Add("用户设置…", null, delegate { ShowWindow(true); OpenUserProfile(); });
            menu.Items.Add("切换账号…", null, delegate { if (AccountActionRequested != null) AccountActionRequested(false); });
            menu.Items.Add("退出登录", null, delegate { if (AccountActionRequested != null) AccountActionRequested(true); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("固定显示 (F12 / Ctrl+Alt+D)", null, delegate { TogglePinnedWindow(); });
            menu.Items.Add("添加股票 / ETF…", null, delegate { ShowWindow(true); AddSymbol(); });
            menu.Items.Add("退出", null, delegate { _allowClose = true; Close(); });
            ApplyApplicationIcon();
            _tray.Text = "盯盘喵";
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;
            _tray.DoubleClick += delegate { ShowWindow(); };
        }
        /// <summary>
        /// Converts a transparency percentage to opacity, for example 30 gives 0.7 and 0 gives 1.0
        /// (the single-pass opaque path), then applies and persists the settings with the current
        /// window position.
        /// </summary>
        private void SetOpacityPercent(int percent)
        {
            _settings.backgroundOpacity = 1.0 - (Math.Max(0, Math.Min(100, percent)) / 100.0);
            ApplySettings();
            SaveWindowSettings();
            _store.SaveSettings(_settings);
        }
        /// <summary>
        /// Form Opacity stays at 1 because translucency is done per pixel in the layered bitmap; an
        /// out-of-range stored opacity is reset to fully opaque before rendering.
        /// </summary>
        private void ApplySettings()
        {
            TopMost = _settings.alwaysOnTop;
            Opacity = 1.0;
            if (_settings.backgroundOpacity < 0 || _settings.backgroundOpacity > 1) _settings.backgroundOpacity = 1.0;
            Font = new Font("Microsoft YaHei UI", _settings.fontSize, FontStyle.Regular, GraphicsUnit.Point);
            _quoteTimer.Interval = Math.Max(1, _settings.refreshSeconds) * 1000;
            ClientSize = new Size(Math.Max(MinWindowWidth, ClientSize.Width), CalculateHeight());
            ApplyApplicationIcon();
            InvalidateAll();
        }
        /// <summary>
        /// The window and tray each get their own icon instance; the previous pair is disposed only
        /// after the new ones are assigned, so neither owner holds a disposed icon.
        /// </summary>
        private void ApplyApplicationIcon()
        {
            Icon icon = BrandIconFactory.Create(_settings);
            Icon trayIcon = (Icon)icon.Clone();
            Icon = icon;
            _tray.Icon = trayIcon;
            if (_ownedApplicationIcon != null) _ownedApplicationIcon.Dispose();
            if (_ownedTrayIcon != null) _ownedTrayIcon.Dispose();
            _ownedApplicationIcon = icon;
            _ownedTrayIcon = trayIcon;
        }
        /// <summary>
        /// Height is the top bar plus one row per visible symbol, capped at capacity, with at least
        /// one row and 2 border pixels; for example 5 symbols with the top bar give 80 + 5*42 + 2 =
        /// 292.
        /// </summary>
        private int CalculateHeight()
        {
            int visibleCount = VisibleWatchlistCount();
            int rowsHeight = Math.Max(1, Math.Min(visibleCount, VisibleRowCapacity())) * RowHeight;
            return (_settings.showTopBar ? TopHeight : 0) + rowsHeight + 2;
        }
        /// <summary>
        /// Rows that fit the screen after reserving the top bar and 110 pixels, clamped to 3..12; a
        /// working area 600 high gives (600-80-110)/42 = 9.
        /// </summary>
        private int VisibleRowCapacity()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            int topHeight = _settings.showTopBar ? TopHeight : 0;
            return Math.Max(3, Math.Min(12, (work.Height - topHeight - 110) / RowHeight));
        }
        /// <summary>
        /// Index symbols are excluded because they appear in the top bar, not as rows.
        /// </summary>
        private int VisibleWatchlistCount()
        {
            return (_watchlist.symbols ?? new List<string>()).Count(symbol => !IsMarketIndexSymbol(symbol));
        }
        private static bool IsMarketIndexSymbol(string symbol)
        {
            return MarketIndexSymbols.Any(item => string.Equals(item, symbol, StringComparison.OrdinalIgnoreCase));
        }
        private void EnsureCorrectClientHeight()
        {
            int desired = CalculateHeight();
            if (ClientSize.Height != desired) ClientSize = new Size(Math.Max(MinWindowWidth, ClientSize.Width), desired);
        }
        /// <summary>
        /// Left empty so normal painting never draws over a window whose image comes from
        /// UpdateLayeredWindow.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
        }
        /// <summary>
        /// Draws the index quotes, breadth counts and buttons, and as a side effect recomputes the
        /// button hit rectangles from the current width.
        /// </summary>
        private void DrawTopBar(Graphics g, bool drawBackground)
        {
            if (drawBackground) using (SolidBrush topBrush = new SolidBrush(DesktopTheme.TopSurface)) g.FillRectangle(topBrush, 1, 1, ClientSize.Width - 2, TopHeight - 1);
            _accountRect = new Rectangle(ClientSize.Width - 110, 49, 28, 25);
            _removeRect = Rectangle.Empty;
            _settingsRect = new Rectangle(ClientSize.Width - 42, 49, 28, 25);
            _addRect = new Rectangle(ClientSize.Width - 76, 49, 28, 25);
            using (Font smallFont = new Font("Microsoft YaHei UI", 8f, FontStyle.Regular))
            using (Font symbolFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold))
            {
                if (_ownedApplicationIcon != null) g.DrawIcon(_ownedApplicationIcon, new Rectangle(14, 8, 17, 17));
                int x = 40;
                // The three index blocks split the width after a 40-pixel left margin; a 390-pixel
                // window gives (390-54)/3 = 112 pixels each.
                int itemWidth = (ClientSize.Width - 54) / 3;
                string[] labels = { "沪指", "深成", "创业板" };
                for (int i = 0; i < MarketIndexSymbols.Length; i++)
                {
                    Quote index = _marketIndexes.FirstOrDefault(item => item.Symbol.Equals(MarketIndexSymbols[i], StringComparison.OrdinalIgnoreCase));
                    string line = labels[i] + " " + (index == null || index.IsError ? "—" : index.Price.ToString("#,##0"));
                    DrawUiText(g, line, smallFont, new Rectangle(x, 5, itemWidth, 22), DesktopTheme.TopInk, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    string percent = index == null || index.IsError ? "—" : index.Percent.ToString("+0.00;-0.00;0.00") + "%";
                    // Index changes use fixed colours by sign and a muted colour for zero, errors
                    // or missing quotes, independent of the user's rise and fall colour settings.
                    Color color = index == null || index.IsError || index.Percent == 0 ? DesktopTheme.ChartMuted : index.Percent > 0 ? Color.FromArgb(255, 180, 140) : Color.FromArgb(128, 217, 184);
                    DrawUiText(g, percent, smallFont, new Rectangle(x, 26, itemWidth, 18), color, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    x += itemWidth;
                }
                DrawUiText(g, "自选", symbolFont, new Rectangle(14, 49, 36, 25), DesktopTheme.TopInk, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                string up = _marketBreadth.IsValid ? _marketBreadth.UpCount.ToString("N0") : "—";
                string down = _marketBreadth.IsValid ? _marketBreadth.DownCount.ToString("N0") : "—";
                // The breadth text takes whatever width the buttons leave, at least 94; at 390
                // pixels that is 117, leaving 390-173-117 = 100 pixels for the limit-up/down text
                // to its right.
                int breadthWidth = Math.Max(94, ClientSize.Width - 273);
                string breadthPrefix = _marketBreadth.IsHistorical ? "汇总 " : "涨 ";
                string breadthText = breadthPrefix + up + " / 跌 " + down;
                DrawUiText(g, breadthText, smallFont, new Rectangle(53, 49, breadthWidth, 25), DesktopTheme.TopInk, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                string limitUp = _marketBreadth.LimitUpCount.HasValue ? _marketBreadth.LimitUpCount.Value.ToString() : "—";
                string limitDown = _marketBreadth.LimitDownCount.HasValue ? _marketBreadth.LimitDownCount.Value.ToString() : "—";
                DrawUiText(g, "涨停 " + limitUp + " / 跌停 " + limitDown, smallFont, new Rectangle(53 + breadthWidth, 49, ClientSize.Width - 173 - breadthWidth, 25), DesktopTheme.ChartMuted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The account button is drawn first and the avatar, clipped to a circle, is drawn
                // over it; the graphics state is saved and restored so the clip does not affect
                // later drawing.
                DrawTopButton(g, _accountRect, "我", true);
                if (_userAvatar != null)
                {
                    System.Drawing.Drawing2D.GraphicsState state = g.Save();
                    Rectangle avatarRect = new Rectangle(_accountRect.X + 3, _accountRect.Y + 2, 22, 22);
                    using (System.Drawing.Drawing2D.GraphicsPath avatarClip = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        avatarClip.AddEllipse(avatarRect);
                        g.SetClip(avatarClip);
                        g.DrawImage(_userAvatar, avatarRect);
                    }
                    g.Restore(state);
                }
                DrawTopButton(g, _addRect, "+", true);
                DrawTopButton(g, _settingsRect, "⚙", true);
            }
        }
        /// <summary>
        /// Draws a rounded button with a centred label; the gear and "账号" labels use an 8-point
        /// font, others 10-point.
        /// </summary>
        private void DrawTopButton(Graphics g, Rectangle rect, string text, bool drawBackground)
        {
            using (System.Drawing.Drawing2D.GraphicsPath path = RoundRect(rect, 6))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(66, 94, 79)))
            {
                if (drawBackground) g.FillPath(bg, path);
                using (Font buttonFont = new Font(Font.FontFamily, (text == "⚙" || text == "账号") ? 8f : 10f)) DrawUiText(g, text, buttonFont, rect, DesktopTheme.TopInk, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
        /// <summary>
        /// Draws the text, numbers, mini charts and scrollbar of the visible rows; row fills and
        /// outlines are drawn only when drawBackground is true, since the layered path draws them
        /// in DrawBackgroundSurface instead.
        /// </summary>
        private void DrawRows(Graphics g, int rowsTop, bool drawBackground)
        {
            using (Font changeFont = new Font("Segoe UI", Math.Max(9.5f, Font.SizeInPoints), FontStyle.Bold))
            using (Font emphasized = new Font(Font, FontStyle.Bold))
            {
                if (_rows.Count == 0)
                {
                    // An empty row list shows a hint to add symbols when the watchlist has no
                    // non-index symbols, otherwise a loading message until the first quotes
                    // arrive.
                    string empty = VisibleWatchlistCount() == 0 ? "点击 + 添加股票或ETF" : "正在加载行情…";
                    DrawUiText(g, empty, Font, new Rectangle(8, rowsTop + 2, ClientSize.Width - 16, 19), Color.Gray, TextFormatFlags.VerticalCenter);
                    return;
                }
                int end = Math.Min(_rows.Count, _rowOffset + VisibleRowCapacity());
                for (int i = _rowOffset; i < end; i++)
                {
                    Quote q = _rows[i];
                    Rectangle rowRect = new Rectangle(1, rowsTop + (i - _rowOffset) * RowHeight, ClientSize.Width - 2, RowHeight);
                    if (drawBackground)
                        using (SolidBrush rowBrush = new SolidBrush(DesktopTheme.WatchRow)) g.FillRectangle(rowBrush, rowRect);
                    if (drawBackground)
                        using (Pen rowSeparator = new Pen(DesktopTheme.WatchRowBorder)) g.DrawLine(rowSeparator, 4, rowRect.Bottom - 1, ClientSize.Width - 4, rowRect.Bottom - 1);
                    if (drawBackground && i == _selectedIndex)
                        using (Pen selected = new Pen(DesktopTheme.Rise, 1.5f)) g.DrawRectangle(selected, 3, rowRect.Top + 2, rowRect.Width - 6, 37);

                    // The rise/fall colour is adjusted for readability against the row colour;
                    // error rows are grey.
                    Color changeColor = DesktopTheme.ReadableText(q.IsError ? Color.Gray : GetQuoteColor(q.Change), DesktopTheme.WatchRow);
                    Rectangle[] cells = RowColumns(rowRect.Top + 1, 40);
                    Rectangle nameRect = cells[0], priceRect = cells[1], percentRect = cells[2];
                    DrawUiText(g, FormatDisplayName(q), emphasized, nameRect, DesktopTheme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    if (q.IsError)
                    {
                        DrawUiText(g, "--", Font, priceRect, Color.Gray, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        DrawUiText(g, "--", Font, percentRect, Color.Gray, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    else
                    {
                        // Fund-like symbols show three decimal places, everything else two.
                        bool fund = IsFund(q.Symbol);
                        DrawUiText(g, q.Price.ToString(fund ? "#,##0.000" : "#,##0.00"), changeFont, priceRect, DesktopTheme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        DrawUiText(g, q.Percent.ToString("+0.00;-0.00;0.00") + "%", changeFont, percentRect, changeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    // A symbol without preview data still gets a call, which draws a flat
                    // placeholder line.
                    IntradayData preview; _previews.TryGetValue(q.Symbol, out preview); DrawMiniPreview(g, PreviewRect(i), preview, i == _hoverKlineIndex, drawBackground);
                }
                // Scrollbar only when rows exceed capacity: 20 rows with capacity 12 give a
                // 496-pixel track, a 297-pixel thumb, and at offset 8 (the maximum) the thumb sits
                // 199 pixels down.
                if (_rows.Count > VisibleRowCapacity())
                {
                    int trackTop = rowsTop + 4, trackHeight = Math.Max(12, VisibleRowCapacity() * RowHeight - 8);
                    int thumbHeight = Math.Max(16, trackHeight * VisibleRowCapacity() / _rows.Count);
                    int thumbTop = trackTop + (trackHeight - thumbHeight) * _rowOffset / (_rows.Count - VisibleRowCapacity());
                    using (SolidBrush track = new SolidBrush(DesktopTheme.WatchRowBorder)) using (SolidBrush thumb = new SolidBrush(DesktopTheme.Rise))
                    {
                        g.FillRectangle(track, ClientSize.Width - 5, trackTop, 2, trackHeight);
                        g.FillRectangle(thumb, ClientSize.Width - 5, thumbTop, 2, thumbHeight);
                    }
                }
            }
        }
        /// <summary>
        /// Splits the row into name, price, change and preview columns with 14-pixel margins and
        /// 12-pixel gaps; at width 390 the total is 326, giving widths 82, 85, 75 and 84, with the
        /// last column flush to the right margin at x 292.
        /// </summary>
        private Rectangle[] RowColumns(int top, int height)
        {
            int total = ClientSize.Width - 28 - 36;
            int nameWidth = (int)Math.Round(total * 0.25);
            int priceWidth = (int)Math.Round(total * 0.26);
            int changeWidth = (int)Math.Round(total * 0.23);
            int percentWidth = total - nameWidth - priceWidth - changeWidth;
            return new[] { new Rectangle(14, top, nameWidth, height), new Rectangle(14 + nameWidth + 12, top, priceWidth, height), new Rectangle(14 + nameWidth + 12 + priceWidth + 12, top, changeWidth, height), new Rectangle(ClientSize.Width - 14 - percentWidth, top, percentWidth, height) };
        }
        /// <summary>
        /// Uses the name (or the symbol if the name is empty), cuts at the first full-width or
        /// ASCII opening bracket unless it is the first character, and keeps at most four
        /// characters, so "ABCDEF(X)" becomes "ABCD".
        /// </summary>
        private static string FormatDisplayName(Quote quote)
        {
            string display = string.IsNullOrEmpty(quote.Name) ? quote.Symbol : quote.Name.Trim();
            int bracket = display.IndexOf('（');
            int ascii = display.IndexOf('(');
            if (bracket < 0 || (ascii >= 0 && ascii < bracket)) bracket = ascii;
            if (bracket > 0) display = display.Substring(0, bracket).Trim();
            return display.Length <= 4 ? display : display.Substring(0, 4);
        }
        /// <summary>
        /// The preview cell is the last column of the row, inset 6 pixels from the row top and 30
        /// pixels high; it is used both for drawing and for hover and click tests.
        /// </summary>
        private Rectangle PreviewRect(int index) { int topHeight = _settings.showTopBar ? TopHeight : 0; Rectangle[] cells = RowColumns(topHeight + (index - _rowOffset) * RowHeight + 6, 30); return cells[3]; }
        /// <summary>
        /// Draws an intraday sparkline with a fading fill; fewer than two points draw a flat
        /// mid-line instead.
        /// </summary>
        private void DrawMiniPreview(Graphics g, Rectangle rect, IntradayData data, bool hover, bool drawBackground)
        {
            if (data == null || data.Points == null || data.Points.Count < 2) { using (Pen p = new Pen(DesktopTheme.Secondary)) g.DrawLine(p, rect.Left + 3, rect.Top + rect.Height / 2, rect.Right - 3, rect.Top + rect.Height / 2); return; }
            // Baseline is the previous close when positive, else the first price; span has a small
            // floor so a flat series (low 10, high 10) uses 0.001 and does not divide by zero.
            decimal baseline = data.PrevClose > 0 ? data.PrevClose : data.Points[0].Price, low = data.Points.Min(p => p.Price), high = data.Points.Max(p => p.Price), span = Math.Max(high - low, Math.Max(0.001m, baseline * 0.0001m));
            Rectangle plot = new Rectangle(rect.Left + 2, rect.Top + 2, rect.Width - 4, rect.Height - 4);
            // Points are spread evenly across the width and scaled so the lowest price sits on the
            // bottom edge and the highest on the top.
            var points = data.Points.Select((p, i) => new PointF(plot.Left + plot.Width * i / (float)(data.Points.Count - 1), plot.Bottom - (float)((p.Price - low) / span) * plot.Height)).ToArray();
            // The line is coloured as rising when the last price is at or above the baseline,
            // using the preview colour settings with theme defaults.
            Color color = data.Points.Last().Price >= baseline ? GetSettingColor(_settings.previewRiseColor, DesktopTheme.Rise) : GetSettingColor(_settings.previewFallColor, DesktopTheme.Fall);
            using (System.Drawing.Drawing2D.GraphicsPath area = new System.Drawing.Drawing2D.GraphicsPath())
            {
                area.AddLines(points);
                area.AddLine(points.Last(), new PointF(plot.Right, plot.Bottom));
                area.AddLine(new PointF(plot.Right, plot.Bottom), new PointF(plot.Left, plot.Bottom));
                area.CloseFigure();
                using (System.Drawing.Drawing2D.LinearGradientBrush shade = new System.Drawing.Drawing2D.LinearGradientBrush(plot, Color.FromArgb(58, color), Color.FromArgb(0, color), 90f)) g.FillPath(shade, area);
                using (Pen p = new Pen(color, hover ? 1.65f : 1.35f)) g.DrawLines(p, points);
            }
        }
        /// <summary>
        /// Parses an HTML colour string, forcing a zero alpha to opaque; empty or unparsable values
        /// return the fallback.
        /// </summary>
        private static Color GetSettingColor(string value, Color fallback)
        {
            try { if (string.IsNullOrWhiteSpace(value)) return fallback; Color color = System.Drawing.ColorTranslator.FromHtml(value); return color.A == 0 ? Color.FromArgb(255, color.R, color.G, color.B) : color; }
            catch { return fallback; }
        }
        private Color GetQuoteColor(decimal change) { if (change > 0) return GetSettingColor(_settings.riseColor, DesktopTheme.Rise); if (change < 0) return GetSettingColor(_settings.fallColor, DesktopTheme.Fall); return DesktopTheme.Ink; }
        /// <summary>
        /// Symbols whose third character is '5' or '1', for example "sh5xxxxx", are treated as
        /// funds, except those SymbolNormalizer reports as gold.
        /// </summary>
        private static bool IsFund(string symbol) { if (string.IsNullOrEmpty(symbol) || symbol.Length < 3 || SymbolNormalizer.IsGold(symbol)) return false; return symbol[2] == '5' || symbol[2] == '1'; }
        /// <summary>
        /// Fetches quotes for the watchlist and the index symbols in one request, rebuilds rows and
        /// index quotes, then chains a throttled breadth refresh; a refresh already running makes
        /// this a no-op.
        /// </summary>
        private async Task RefreshQuotesAsync()
        {
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                List<string> fetchSymbols = _watchlist.symbols.Concat(MarketIndexSymbols).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                List<Quote> fetched = await _quoteService.GetQuotesAsync(fetchSymbols);
                // Duplicate quotes for the same symbol collapse to the first one returned.
                var quoteMap = fetched.GroupBy(q => q.Symbol, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                _marketIndexes = MarketIndexSymbols.Select(symbol => quoteMap.ContainsKey(symbol) ? quoteMap[symbol] : new Quote { Symbol = symbol, Name = symbol, Error = "暂无行情" }).ToList();
                List<Quote> rows = new List<Quote>();
                foreach (string symbol in _watchlist.symbols)
                {
                    if (IsMarketIndexSymbol(symbol)) continue;
                    Quote quote;
                    if (quoteMap.TryGetValue(symbol, out quote)) rows.Add(quote);
                    else rows.Add(new Quote { Symbol = symbol, Name = symbol, Error = "暂无行情" });
                }
                // Sorted by percent change, highest first, with error rows pushed to the end; the
                // selection is then looked up again by symbol so it follows the row to its new
                // position.
                rows = rows.OrderByDescending(q => q.IsError ? decimal.MinValue : q.Percent).ToList();
                string selectedSymbol = _selectedIndex >= 0 && _selectedIndex < _rows.Count ? _rows[_selectedIndex].Symbol : null;
                _rows = rows;
                _rowOffset = Math.Max(0, Math.Min(_rowOffset, Math.Max(0, _rows.Count - VisibleRowCapacity())));
                _selectedIndex = selectedSymbol == null ? -1 : _rows.FindIndex(q => string.Equals(q.Symbol, selectedSymbol, StringComparison.OrdinalIgnoreCase));
                InvalidateAll();
                await RefreshMarketBreadthAsync();
            }
            finally
            {
                _refreshing = false;
            }
        }
        /// <summary>
        /// Throttled to one request per ten seconds; the timestamp is taken before the await, so a
        /// failed request also waits the full interval.
        /// </summary>
        private async Task RefreshMarketBreadthAsync()
        {
            if (_breadthRefreshing || DateTime.Now - _lastBreadthRefresh < TimeSpan.FromSeconds(10)) return;
            _breadthRefreshing = true;
            _lastBreadthRefresh = DateTime.Now;
            try
            {
                MarketBreadth breadth = await _quoteService.GetMarketBreadthAsync();
                if (breadth != null) _marketBreadth = breadth;
                InvalidateAll();
            }
            catch { }
            finally { _breadthRefreshing = false; }
        }
        /// <summary>
        /// Fetches intraday data for all non-error rows in parallel; each fetch that throws yields
        /// null and keeps that symbol's previous chart.
        /// </summary>
        private async Task RefreshMinutePreviewsAsync()
        {
            if (_minuteRefreshing || _rows.Count == 0) return;
            _minuteRefreshing = true;
            try
            {
                foreach (var item in await Task.WhenAll(_rows.Where(q => !q.IsError).ToList().Select(async q => { try { return Tuple.Create(q.Symbol, await _intradayService.GetIntradayAsync(q.Symbol, q.PrevClose)); } catch { return Tuple.Create(q.Symbol, (IntradayData)null); } }))) if (item.Item2 != null) _previews[item.Item1] = item.Item2;
                InvalidateAll();
            }
            finally { _minuteRefreshing = false; }
        }
        /// <summary>
        /// Left clicks in the top bar hit the buttons or else start a window drag; clicks on a row
        /// select it, and a click on its mini chart opens the detail window.
        /// </summary>
        private void OnMainMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && _settings.showTopBar && e.Y < TopHeight)
            {
                if (_addRect.Contains(e.Location)) { AddSymbol(); return; }
                if (_removeRect.Contains(e.Location)) { RemoveSelected(); return; }
                if (_settingsRect.Contains(e.Location)) { OpenSettings(); return; }
                if (_accountRect.Contains(e.Location)) { _accountMenu.Show(this, _accountRect.Left, _accountRect.Bottom); return; }
                ReleaseCapture();
                // 161 is WM_NCLBUTTONDOWN and 2 is HTCAPTION: after releasing mouse capture this
                // makes Windows start a title-bar style move of the window.
                SendMessage(Handle, 161, new IntPtr(2), IntPtr.Zero);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            int row = RowIndexAt(e.Location);
            if (row >= 0)
            {
                _selectedIndex = row; InvalidateAll();
                if (PreviewRect(row).Contains(e.Location)) { CloseHoverKlinePreview(); OpenKline(row); }
            }
        }
        /// <summary>
        /// Double-click opens details only outside the mini chart, because a single click on the
        /// chart already opened them.
        /// </summary>
        private void OnMainMouseDoubleClick(object sender, MouseEventArgs e)
        {
            int row = RowIndexAt(e.Location);
            if (row >= 0 && !PreviewRect(row).Contains(e.Location)) OpenKline(row);
        }
        /// <summary>
        /// Tracks which row's mini chart is under the cursor; when it changes, any open preview
        /// closes and the 450 ms timer restarts for the new row.
        /// </summary>
        private void OnMainMouseMove(object sender, MouseEventArgs e)
        {
            int oldHoverIndex = _hoverKlineIndex;
            int row = RowIndexAt(e.Location);
            _hoverKlineIndex = row >= 0 && PreviewRect(row).Contains(e.Location) ? row : -1;
            Cursor = _hoverKlineIndex >= 0 || _addRect.Contains(e.Location) || _removeRect.Contains(e.Location) || _settingsRect.Contains(e.Location) || _accountRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
            _tooltip.SetToolTip(this, null);
            if (oldHoverIndex != _hoverKlineIndex)
            {
                _hoverKlineTimer.Stop();
                CloseHoverKlinePreview();
                if (_hoverKlineIndex >= 0) _hoverKlineTimer.Start();
                InvalidateAll();
            }
        }
        /// <summary>
        /// Clears hover state only when the cursor is really outside the hovered chart, judged from
        /// the actual cursor position rather than the event alone.
        /// </summary>
        private void OnMainMouseLeave(object sender, EventArgs e)
        {
            Point point = PointToClient(Cursor.Position);
            int row = RowIndexAt(point);
            if (!ClientRectangle.Contains(point) || row < 0 || !PreviewRect(row).Contains(point))
            {
                _hoverKlineIndex = -1;
                _hoverKlineTimer.Stop();
                CloseHoverKlinePreview();
                _tooltip.Hide(this);
                Cursor = Cursors.Default;
                InvalidateAll();
            }
        }
        /// <summary>
        /// Opens the hover preview for the current hover row after the delay; it re-checks the
        /// index because rows may have changed, and does nothing if a preview for the same symbol
        /// is already open.
        /// </summary>
        private void ShowHoverKlinePreview()
        {
            int index = _hoverKlineIndex;
            if (index < 0 || index >= _rows.Count || !Visible || IsDisposed) return;
            Quote quote = _rows[index];
            if (_hoverKlineForm != null && !_hoverKlineForm.IsDisposed && string.Equals(_hoverKlineSymbol, quote.Symbol, StringComparison.OrdinalIgnoreCase)) return;
            CloseHoverKlinePreview();
            KlineForm form = new KlineForm(quote.Symbol, string.IsNullOrEmpty(quote.Name) ? quote.Symbol : quote.Name, true);
            PlaceKlineWindow(form, index);
            _hoverKlineForm = form;
            _hoverKlineSymbol = quote.Symbol;
            // The closed handler clears the fields only if they still refer to this form, so
            // closing an older preview cannot clear a newer one.
            form.FormClosed += delegate { if (object.ReferenceEquals(_hoverKlineForm, form)) { _hoverKlineForm = null; _hoverKlineSymbol = null; } };
            form.Show(this);
        }
        /// <summary>
        /// Puts the detail window 8 pixels right of this window, or left of it when that would
        /// cross the screen edge, clamps it into the working area and centres it vertically on the
        /// row's mini chart.
        /// </summary>
        private void PlaceKlineWindow(KlineForm form, int index)
        {
            form.StartPosition = FormStartPosition.Manual;
            form.TopMost = TopMost;
            form.Opacity = Opacity;
            var work = Screen.FromControl(this).WorkingArea;
            int desiredX = Right + 8;
            if (desiredX + form.Width > work.Right) desiredX = Left - form.Width - 8;
            desiredX = Math.Max(work.Left, Math.Min(desiredX, work.Right - form.Width));
            var previewRect = PreviewRect(index);
            int desiredY = Top + previewRect.Top + previewRect.Height / 2 - form.Height / 2;
            desiredY = Math.Max(work.Top, Math.Min(desiredY, work.Bottom - form.Height));
            form.Location = new Point(desiredX, desiredY);
        }
        /// <summary>
        /// Fields are cleared before Close so the preview's FormClosed handler finds them already
        /// reset; a disposed timer and errors from Close are tolerated.
        /// </summary>
        private void CloseHoverKlinePreview()
        {
            try
            {
                if (_hoverKlineTimer != null) _hoverKlineTimer.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
            KlineForm form = _hoverKlineForm;
            _hoverKlineForm = null;
            _hoverKlineSymbol = null;
            if (form != null && !form.IsDisposed)
            {
                try { form.Close(); }
                catch { }
            }
        }
        /// <summary>
        /// Maps a client point to a row index or -1; with the top bar, y = 170 gives visible row
        /// (170-80)/42 = 2, so row _rowOffset+2 if it exists. The 2-pixel bottom border is
        /// excluded.
        /// </summary>
        private int RowIndexAt(Point point)
        {
            int topHeight = _settings.showTopBar ? TopHeight : 0;
            if (point.Y < topHeight || point.Y >= ClientSize.Height - 2) return -1;
            int visibleIndex = (point.Y - topHeight) / RowHeight;
            int absoluteIndex = _rowOffset + visibleIndex;
            return visibleIndex >= 0 && visibleIndex < VisibleRowCapacity() && absoluteIndex < _rows.Count ? absoluteIndex : -1;
        }
        /// <summary>
        /// Wheel scrolling over the rows moves by the system's wheel line count, or by a full page
        /// when that setting is negative; scrolling clears selection and hover.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e.Y < (_settings.showTopBar ? TopHeight : 0) || _rows.Count <= VisibleRowCapacity()) return;
            int lines = SystemInformation.MouseWheelScrollLines; if (lines < 0) lines = VisibleRowCapacity(); else lines = Math.Max(1, lines);
            int next = Math.Max(0, Math.Min(_rows.Count - VisibleRowCapacity(), _rowOffset + (e.Delta < 0 ? lines : -lines)));
            if (next == _rowOffset) return;
            _rowOffset = next; _selectedIndex = -1; _hoverKlineIndex = -1; CloseHoverKlinePreview(); InvalidateAll();
        }
        /// <summary>
        /// Adds a symbol chosen in the search dialog unless it is already present, saves locally,
        /// queues a lower-case add for synced symbols, starts an upload, resizes and refreshes
        /// quotes.
        /// </summary>
        private void AddSymbol()
        {
            _hoverKlineTimer.Stop();
            CloseHoverKlinePreview();
            using (SearchDialog dialog = new SearchDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedSymbol))
                {
                    if (!_watchlist.symbols.Contains(dialog.SelectedSymbol, StringComparer.OrdinalIgnoreCase))
                    {
                        _watchlist.symbols.Add(dialog.SelectedSymbol); _store.SaveWatchlist(_watchlist); if (IsSyncedStock(dialog.SelectedSymbol)) _pendingWatchOps[dialog.SelectedSymbol.ToLowerInvariant()] = true; UploadSyncedWatchlistAsync(); ClientSize = new Size(Math.Max(MinWindowWidth, ClientSize.Width), CalculateHeight()); RefreshQuotesAsync();
                    }
                    else MessageBox.Show(this, "该品种已经在自选列表中。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        /// <summary>
        /// Asks for confirmation, then removes the symbol from the watchlist and the displayed rows
        /// immediately, queuing a lower-case remove for synced symbols before uploading and
        /// resizing.
        /// </summary>
        private void RemoveSelected()
        {
            if (_selectedIndex < 0 || _selectedIndex >= _rows.Count) { MessageBox.Show(this, "请先点击选择要删除的一行。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Quote selected = _rows[_selectedIndex];
            if (MessageBox.Show(this, "从列表删除“" + selected.Name + "”？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _watchlist.symbols.RemoveAll(s => string.Equals(s, selected.Symbol, StringComparison.OrdinalIgnoreCase));
                _rows.RemoveAt(_selectedIndex); _selectedIndex = -1; _store.SaveWatchlist(_watchlist); if (IsSyncedStock(selected.Symbol)) _pendingWatchOps[selected.Symbol.ToLowerInvariant()] = false; UploadSyncedWatchlistAsync(); ClientSize = new Size(Math.Max(MinWindowWidth, ClientSize.Width), CalculateHeight()); InvalidateAll();
            }
        }
        private void OpenSelectedKline() { if (_selectedIndex >= 0 && _selectedIndex < _rows.Count) OpenKline(_selectedIndex); }
        /// <summary>
        /// Hover preview state: the open preview window, its symbol and the row index whose mini
        /// chart is under the cursor (-1 when none).
        /// </summary>
        private KlineForm _hoverKlineForm;
        private string _hoverKlineSymbol;
        private int _hoverKlineIndex = -1;
        private readonly Timer _hoverKlineTimer = new Timer();
        /// <summary>
        /// True only while RenderLayeredSurface is producing a bitmap; it guards against nested
        /// renders and switches DrawUiText to GDI+ text.
        /// </summary>
        private bool _renderingLayer;
        /// <summary>
        /// Opens a full detail window for the row, closing any hover preview first so the two do
        /// not stack.
        /// </summary>
        private void OpenKline(int index)
        {
            if (index < 0 || index >= _rows.Count) return;
            _hoverKlineTimer.Stop();
            CloseHoverKlinePreview();
            Quote quote = _rows[index];
            KlineForm form = new KlineForm(quote.Symbol, string.IsNullOrEmpty(quote.Name) ? quote.Symbol : quote.Name);
            PlaceKlineWindow(form, index);
            form.Show(this);
        }
        /// <summary>
        /// Needs a signed-in token; shows the profile dialog modally and reloads the profile
        /// afterwards so a changed name or avatar appears.
        /// </summary>
        private async void OpenUserProfile()
        {
            if (_syncApi == null || string.IsNullOrWhiteSpace(_syncState.token)) return;
            _hoverKlineTimer.Stop();
            CloseHoverKlinePreview();
            using (UserProfileForm form = new UserProfileForm(_syncApi, _syncState)) form.ShowDialog(this);
            await RefreshUserProfileAsync();
        }
        /// <summary>
        /// Loads the profile, decodes the avatar from the base64 part after the comma of its data
        /// URL (falling back to the default avatar on any decode error), swaps the bitmap, disposes
        /// the old one and relabels each menu's first item.
        /// </summary>
        public async Task RefreshUserProfileAsync()
        {
            if (_syncApi == null || string.IsNullOrWhiteSpace(_syncState.token) || IsDisposed) return;
            try
            {
                UserProfileData profile = await _syncApi.GetProfileAsync(_syncState.token, _syncState.deviceId);
                if (IsDisposed) return;
                _userProfile = profile;
                Bitmap image = null;
                try
                {
                    if (!string.IsNullOrEmpty(profile.avatarDataUrl))
                    {
                        using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(profile.avatarDataUrl.Split(',')[1]))) using (Image value = Image.FromStream(stream)) image = new Bitmap(value);
                    }
                }
                catch { }
                if (image == null) image = DefaultUserAvatar.Create(64);
                Bitmap oldAvatar = _userAvatar;
                _userAvatar = image;
                if (oldAvatar != null) oldAvatar.Dispose();
                ContextMenuStrip[] menus = new[] { _accountMenu, ContextMenuStrip, _tray != null ? _tray.ContextMenuStrip : null };
                foreach (ContextMenuStrip menu in menus)
                    if (menu != null && menu.Items.Count > 0)
                        menu.Items[0].Text = "当前账号：" + profile.userName;
                RenderLayeredSurface();
            }
            catch { }
        }
        /// <summary>
        /// The dialog edits a copy of the settings; on OK the result replaces them, is applied and
        /// saved, and quotes are refreshed.
        /// </summary>
        private void OpenSettings()
        {
            _hoverKlineTimer.Stop();
            CloseHoverKlinePreview();
            using (SettingsDialog dialog = new SettingsDialog(_settings, OpenUserProfile)) if (dialog.ShowDialog(this) == DialogResult.OK) { _settings = dialog.Settings; ApplySettings(); SaveWindowSettings(); _store.SaveSettings(_settings); RefreshQuotesAsync(); }
        }
        /// <summary>
        /// Delete or numpad minus removes the selection, numpad plus or Shift+= adds, Enter opens
        /// details, and Escape unpins and hides.
        /// </summary>
        private void OnMainKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Subtract) { RemoveSelected(); e.Handled = true; }
            else if (e.KeyCode == Keys.Add || (e.KeyCode == Keys.Oemplus && e.Shift)) { AddSymbol(); e.Handled = true; }
            else if (e.KeyCode == Keys.Return) { OpenSelectedKline(); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { _persistentVisible = false; Hide(); e.Handled = true; }
        }
        /// <summary>
        /// F2 is registered without modifiers for peeking, Ctrl+Alt+D (0x4003 is MOD_NOREPEAT with
        /// Ctrl and Alt) for pinning, and F12 with MOD_NOREPEAT; if F12 cannot be registered a
        /// global low-level keyboard hook (type 13) watches for it instead.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RegisterHotKey(Handle, HotkeyHide, 0, (uint)Keys.F2);
            RegisterHotKey(Handle, HotkeyPinFallback, 0x4003, (uint)Keys.D);
            if (!RegisterHotKey(Handle, HotkeyPin, 0x4000, (uint)Keys.F12))
            {
                _f12HookProc = F12Hook;
                using (Process process = Process.GetCurrentProcess()) _f12Hook = SetWindowsHookEx(13, _f12HookProc, GetModuleHandle(process.MainModule.ModuleName), 0);
            }
        }
        /// <summary>
        /// Hotkeys are unregistered and the hook removed while the handle still exists.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            UnregisterHotKey(Handle, HotkeyHide);
            UnregisterHotKey(Handle, HotkeyPin);
            UnregisterHotKey(Handle, HotkeyPinFallback);
            if (_f12Hook != IntPtr.Zero) { UnhookWindowsHookEx(_f12Hook); _f12Hook = IntPtr.Zero; }
            base.OnHandleDestroyed(e);
        }
        /// <summary>
        /// The first field of the low-level hook data is the virtual-key code; a key-down or system
        /// key-down of F12 posts one toggle to the UI thread and returns at once, and every event
        /// is passed on to the next hook.
        /// </summary>
        private IntPtr F12Hook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0 && Marshal.ReadInt32(lParam) == (int)Keys.F12)
            {
                int message = wParam.ToInt32();
                if (message == 0x100 || message == 0x104)
                {
                    if (!_f12Down && IsHandleCreated && !IsDisposed)
                    {
                        _f12Down = true;
                        BeginInvoke(new Action(TogglePinnedWindow));
                    }
                }
                else if (message == 0x101 || message == 0x105)
                {
                    _f12Down = false;
                }
            }
            return CallNextHookEx(_f12Hook, code, wParam, lParam);
        }
        /// <summary>
        /// Unpinning does not hide while F2 is held; in that case the peek timer, if it is running,
        /// hides the window when F2 is released.
        /// </summary>
        private void TogglePinnedWindow()
        {
            _persistentVisible = !_persistentVisible;
            if (_persistentVisible) ShowWindow();
            else if ((GetAsyncKeyState(0x71) & 0x8000) == 0) Hide();
        }
        /// <summary>
        /// Snaps to a screen edge after every drag or resize, treats the top bar (except its
        /// buttons) as a caption for hit testing so it can drag the window, and handles the
        /// registered hotkeys.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WmExitSizeMove = 0x0232;
            if (m.Msg == WmExitSizeMove)
            {
                base.WndProc(ref m);
                SnapToScreenEdge();
                return;
            }
            if (m.Msg == 0x84 && _settings != null && _settings.showTopBar)
            {
                long value = m.LParam.ToInt64();
                // The hit-test lParam carries signed 16-bit screen coordinates, so each half is
                // cast through short to keep negative values on multi-monitor setups.
                Point clientPoint = PointToClient(new Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF)));
                if (clientPoint.Y >= 0 && clientPoint.Y < TopHeight && ClientRectangle.Contains(clientPoint) && !_addRect.Contains(clientPoint) && !_removeRect.Contains(clientPoint) && !_settingsRect.Contains(clientPoint) && !_accountRect.Contains(clientPoint))
                {
                    m.Result = new IntPtr(2);
                    return;
                }
            }
            if (m.Msg == 0x0312)
            {
                int id = m.WParam.ToInt32();
                if (id == HotkeyHide)
                {
                    // F2 shows the window without pinning and starts the peek timer, which hides
                    // it again on release.
                    ShowWindow(false);
                    _peekTimer.Start();
                    return;
                }
                if (id == HotkeyPin || id == HotkeyPinFallback)
                {
                    TogglePinnedWindow();
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Within 48 pixels of the working area's right or left edge the window snaps flush to it
        /// and auto-hide is armed; for example Right 1890 against an edge at 1920 snaps Left to
        /// 1920 minus Width. Elsewhere auto-hide is disarmed.
        /// </summary>
        private void SnapToScreenEdge()
        {
            if (_edgeHidden || WindowState != FormWindowState.Normal) return;
            Rectangle work = Screen.FromRectangle(Bounds).WorkingArea;
            const int threshold = 48;
            bool rightDock = Math.Abs(Right - work.Right) <= threshold;
            bool leftDock = Math.Abs(Left - work.Left) <= threshold;
            if (rightDock)
            {
                if (!_edgeDockRight || _edgeMouseLeftAt == 0) _edgeMouseLeftAt = DateTime.UtcNow.Ticks;
                _edgeDockRight = true; _edgeExpandedLeft = work.Right - Width; Left = _edgeExpandedLeft;
            }
            else if (leftDock)
            {
                if (_edgeDockRight || _edgeMouseLeftAt == 0) _edgeMouseLeftAt = DateTime.UtcNow.Ticks;
                _edgeDockRight = false; _edgeExpandedLeft = work.Left; Left = _edgeExpandedLeft;
            }
            else _edgeMouseLeftAt = 0;
        }

        /// <summary>
        /// Runs every 150 ms: nothing happens while a mouse button is down, so a drag is not
        /// interrupted; a hidden window reappears when the cursor enters a 20-pixel strip at its
        /// edge, and a shown one slides out after the cursor has been away for 650 ms, leaving 14
        /// pixels visible.
        /// </summary>
        private void UpdateEdgeDock()
        {
            if (!Visible || WindowState != FormWindowState.Normal || Control.MouseButtons != MouseButtons.None) return;
            if (!_edgeHidden) SnapToScreenEdge();
            if (_edgeMouseLeftAt == 0) return;
            Rectangle work = Screen.FromPoint(new Point(_edgeDockRight ? _edgeExpandedLeft + Width - 1 : _edgeExpandedLeft, Top + 4)).WorkingArea;
            Point cursor = Cursor.Position;
            if (_edgeHidden)
            {
                Rectangle handle = new Rectangle(_edgeDockRight ? work.Right - 20 : work.Left, Top, 20, Height);
                if (handle.Contains(cursor))
                {
                    Left = _edgeExpandedLeft;
                    _edgeHidden = false;
                    _edgeMouseLeftAt = DateTime.UtcNow.Ticks;
                }
                return;
            }
            if (Bounds.Contains(cursor))
            {
                _edgeMouseLeftAt = DateTime.UtcNow.Ticks;
                return;
            }
            if (DateTime.UtcNow.Ticks - _edgeMouseLeftAt < TimeSpan.FromMilliseconds(650).Ticks) return;
            Left = _edgeDockRight ? work.Right - 14 : work.Left - Width + 14;
            _edgeHidden = true;
        }

        /// <summary>
        /// Pins by default; restores a window hidden at the edge before showing and activating it,
        /// then re-renders.
        /// </summary>
        private void ShowWindow(bool pin = true)
        {
            if (pin) _persistentVisible = true;
            if (_edgeHidden)
            {
                Left = _edgeExpandedLeft;
                _edgeHidden = false;
            }
            Show(); WindowState = FormWindowState.Normal; Activate(); BringToFront(); RenderLayeredSurface();
        }
        public void ShowHotkeyHint() { _tray.BalloonTipTitle = "盯盘喵已在后台运行"; _tray.BalloonTipText = "按住 F2 临时查看；F12 或 Ctrl+Alt+D 切换固定显示。拖到屏幕边缘可自动收起。"; _tray.ShowBalloonTip(3500); }
        public void ExitForAuthentication() { _allowClose = true; Close(); }
        /// <summary>
        /// A user close hides the window and unpins it instead of exiting unless an exit was
        /// requested; a real close saves the position, settings and watchlist.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; _persistentVisible = false; Hide(); return; }
            SaveWindowSettings();
            try { _store.SaveSettings(_settings); _store.SaveWatchlist(_watchlist); } catch { }
        }
        /// <summary>
        /// Records the position only in the normal state; an edge-hidden window saves its expanded
        /// Left so it reopens on-screen.
        /// </summary>
        private void SaveWindowSettings()
        {
            if (_settings.window == null) _settings.window = new WindowSettings();
            if (WindowState == FormWindowState.Normal) {
                _settings.window.x = _edgeHidden ? _edgeExpandedLeft : Left;
                _settings.window.y = Top;
                _settings.window.width = Width;
                _settings.window.height = Height;
            }
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            if (!Visible) CloseHoverKlinePreview();
            base.OnVisibleChanged(e);
        }
        /// <summary>
        /// Closes any preview, then disposes timers, menus, the avatar, the services and the tray
        /// icon, hiding the tray icon first so it leaves the notification area.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            CloseHoverKlinePreview();
            _hoverKlineTimer.Dispose();
            if (_accountMenu != null) _accountMenu.Dispose();
            if (_userAvatar != null) _userAvatar.Dispose();
            _peekTimer.Dispose(); _edgeTimer.Dispose();
            _clockTimer.Dispose(); _quoteTimer.Dispose(); _minuteTimer.Dispose(); _quoteService.Dispose(); _intradayService.Dispose(); _tray.Visible = false; _tray.Dispose();
            if (_ownedTrayIcon != null) _ownedTrayIcon.Dispose();
            if (_ownedApplicationIcon != null) _ownedApplicationIcon.Dispose();
        }
        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs of the given radius, starting at the
        /// top-left corner and going clockwise.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundRect(Rectangle rect, int radius)
        {
            int diameter = radius * 2; var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90); path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90); path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure(); return path;
        }
    }
}
