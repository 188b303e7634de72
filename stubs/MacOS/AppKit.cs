// Stand-in for the macOS SDK (AppKit): the application and its main loop, windows, controllers and
// controls that keep their values and fire their action when clicked, menus, alerts and open panels
// that ask on the console, images found by name, the pasteboard and the running applications.
using System.Diagnostics;
using System.Reflection;
using CoreGraphics;
using Foundation;
using MacOSStandIn;
using ObjCRuntime;

namespace AppKit
{
    public enum NSApplicationTerminateReply : ulong { Cancel = 0, Now = 1, Later = 2 }

    public enum NSApplicationActivationPolicy : long { Regular = 0, Accessory = 1, Prohibited = 2 }

    public enum NSCellStateValue : long { Mixed = -1, Off = 0, On = 1 }

    public enum NSStatusItemLength { Variable = -1, Square = -2 }

    public enum NSWindowLevel : long { Normal = 0, Floating = 3, ModalPanel = 8 }

    public enum NSAlertStyle : ulong { Warning = 0, Informational = 1, Critical = 2 }

    public enum NSAlertButtonReturn : long { First = 1000, Second = 1001, Third = 1002 }

    public enum NSModalResponse : long { Cancel = 0, OK = 1, Stop = -1000, Abort = -1001 }

    public enum NSImageScale : ulong { ProportionallyDown = 0, AxesIndependently = 1, None = 2, ProportionallyUpOrDown = 3 }

    public enum NSImageName { Folder, StopProgressTemplate }

    public enum NSStackViewDistribution : long { GravityAreas = -1, Fill = 0, FillEqually = 1 }

    public enum NSUserInterfaceLayoutOrientation : long { Horizontal = 0, Vertical = 1 }

    public enum NSLayoutConstraintOrientation : long { Horizontal = 0, Vertical = 1 }

    public enum NSUnderlineStyle : long { None = 0, Single = 1 }

    [Flags]
    public enum NSTrackingAreaOptions : ulong { MouseEnteredAndExited = 1, MouseMoved = 2, ActiveInKeyWindow = 0x20, ActiveAlways = 0x80 }

    public class NSApplication : NSObject
    {
        private static NSApplication? _shared;
        private bool _modal;

        public static NSString DidChangeScreenParametersNotification { get; } = new NSString("NSApplicationDidChangeScreenParametersNotification");

        public static NSApplication SharedApplication => _shared ??= new NSApplication();

        public NSApplicationDelegate? Delegate { get; set; }

        public NSMenu? MainMenu { get; set; }

        public NSAppearance? Appearance { get; set; }

        public NSImage? ApplicationIconImage { get; set; }

        public NSWindow? ModalWindow { get; private set; }

        public NSWindow? MainWindow { get; internal set; }

        public NSWindow[] Windows => NSWindow.All.ToArray();

        internal NSApplicationActivationPolicy ActivationPolicy { get; private set; }

        internal bool IsActive { get; private set; }

        public static void Init() => _ = SharedApplication;

        /// <summary>
        /// A Mac's home always holds Desktop and Movies; here they are made when missing, as soon as
        /// the stand-in loads.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void CreateHomeFolders()
        {
            foreach (var folder in new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyVideos })
            {
                var path = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
                if (path.Length > 0)
                    Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Runs the main loop on the calling thread: creates the delegate the entry assembly registers
        /// as "AppDelegate", opens the main storyboard's first window, calls DidFinishLaunching, and
        /// reads the console host's lines until Terminate.
        /// </summary>
        public static void Main(string[] args)
        {
            MainLoop.Run(() =>
            {
                var application = SharedApplication;
                var delegateType = Registry.Find("AppDelegate");
                application.Delegate = delegateType is null ? null : (NSApplicationDelegate?)Activator.CreateInstance(delegateType);
                if (NSStoryboard.TryLoad("Main", out var storyboard))
                    storyboard.ShowInitialController();
                application.Delegate?.DidFinishLaunching(new NSNotification(new NSString("NSApplicationDidFinishLaunchingNotification"), application));
                ConsoleHost.Start();
            });
        }

        public void Terminate(NSObject? sender)
        {
            MainLoop.Post(() =>
            {
                var reply = Delegate?.ApplicationShouldTerminate(this) ?? NSApplicationTerminateReply.Now;
                if (reply != NSApplicationTerminateReply.Now)
                    return;
                Delegate?.WillTerminate(new NSNotification(new NSString("NSApplicationWillTerminateNotification"), this));
                ConsoleHost.Print("Application terminated");
                MainLoop.Stop();
            });
        }

        protected void SetActivationPolicy(NSApplicationActivationPolicy policy) => ActivationPolicy = policy;

        /// <summary>
        /// The flag is ignored in this stub, and the call only marks the application active. In
        /// AppKit, the flag decides whether to activate even when another application is in front.
        /// </summary>
        public void ActivateIgnoringOtherApps(bool flag) => IsActive = true;

        public void Hide(NSObject? sender)
        {
            IsActive = false;
            foreach (var window in NSWindow.All.ToArray())
                window.IsVisible = false;
        }

        public nint RunModalForWindow(NSWindow window)
        {
            ModalWindow = window;
            _modal = true;
            window.MakeKeyAndOrderFront(this);
            MainLoop.RunWhile(() => _modal);
            ModalWindow = null;
            return (nint)(long)NSModalResponse.Stop;
        }

        public void StopModal()
        {
            _modal = false;
            ModalWindow = null;
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows) => true;
        public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender) => NSApplicationTerminateReply.Now;
        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSAppearance : NSObject
    {
        private NSAppearance(string name) => Name = name;

        public static NSString NameDarkAqua { get; } = new NSString("NSAppearanceNameDarkAqua");

        public string Name { get; }

        /// <summary>
        /// Any name gives an appearance in this stub. In AppKit, a name it does not know gives
        /// null.
        /// </summary>
        public static NSAppearance GetAppearance(NSString name) => new NSAppearance((string)name);
    }

    public class NSImage : NSObject
    {
        private NSImage(string name, string? path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }

        /// <summary>
        /// The image file, or null for a system image.
        /// </summary>
        public string? Path { get; }

        /// <summary>
        /// An image of the app's resources (Resources/name.png beside the program), or null as on a
        /// Mac when there is none.
        /// </summary>
        public static NSImage? ImageNamed(string name)
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", name + ".png");
            return File.Exists(path) ? new NSImage(name, path) : null;
        }

        public static NSImage ImageNamed(NSImageName name) => new NSImage(name.ToString(), null);

        public override string ToString() => Name;
    }

    public class NSColor : NSObject
    {
        private NSColor(string name) => Name = name;

        public string Name { get; }

        public static NSColor Clear { get; } = new NSColor("clear");
        public static NSColor Label { get; } = new NSColor("label");
        public static NSColor Orange { get; } = new NSColor("orange");

        public static NSColor FromRgb(int red, int green, int blue) => new NSColor($"rgb({red},{green},{blue})");

        public override string ToString() => Name;
    }

    public class NSFont : NSObject
    {
        public NSFont(string name, nfloat size)
        {
            Name = name;
            Size = size;
        }

        public string Name { get; }
        public nfloat Size { get; }

        public static NSFont SystemFontOfSize(nfloat size) => new NSFont("System", size);
    }

    public class NSCursor : NSObject
    {
        public static NSCursor PointingHandCursor { get; } = new NSCursor();
    }

    public static class NSStringAttributeKey
    {
        public static NSString ForegroundColor { get; } = new NSString("NSColor");
        public static NSString Link { get; } = new NSString("NSLink");
    }

    public class NSStringAttributes
    {
        public NSUrl? LinkUrl { get; set; }
        public NSCursor? Cursor { get; set; }
        public int? UnderlineStyle { get; set; }
        public NSFont? Font { get; set; }
        public NSColor? ForegroundColor { get; set; }
    }

    public class NSEvent : NSObject
    {
        /// <summary>
        /// This stub always gives half a second. In AppKit, the value follows the user's
        /// double-click speed setting.
        /// </summary>
        public static double DoubleClickInterval => 0.5;
    }

    public class NSTrackingArea : NSObject
    {
        /// <summary>
        /// The userInfo argument is dropped in this stub, so the area keeps no user info. AppKit
        /// keeps the dictionary and hands it back with the tracking area.
        /// </summary>
        public NSTrackingArea(CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary? userInfo)
        {
            Rect = rect;
            Options = options;
            Owner = owner;
        }

        public CGRect Rect { get; }
        public NSTrackingAreaOptions Options { get; }
        public NSObject Owner { get; }
    }

    public class NSLayoutConstraint : NSObject
    {
        /// <summary>
        /// Setting Active here only stores the flag, and no view is laid out differently. In
        /// AppKit, activating a constraint adds it to the layout of the views it relates.
        /// </summary>
        public bool Active { get; set; }
        public nfloat Constant { get; set; }
    }

    public class NSLayoutAnchor : NSObject
    {
        public NSLayoutConstraint ConstraintEqualTo(nfloat constant) => new NSLayoutConstraint { Constant = constant };
    }

    public class NSResponder : NSObject
    {
        public NSResponder() { }
        protected NSResponder(NativeHandle handle) : base(handle) { }

        public virtual void MouseEntered(NSEvent theEvent) { }
        public virtual void MouseExited(NSEvent theEvent) { }
        public virtual void MouseUp(NSEvent theEvent) { }
    }

    /// <summary>
    /// A view keeps its frame, visibility and subviews; Identifier is its outlet name once a
    /// storyboard connects it, which is how the console host finds it.
    /// </summary>
    public class NSView : NSResponder
    {
        private readonly List<NSView> _subviews = new();

        public NSView() { }
        public NSView(CGRect frame) => Frame = frame;
        protected NSView(NativeHandle handle) : base(handle) { }

        public string? Identifier { get; set; }
        public CGRect Frame { get; set; }
        public CGRect Bounds => new CGRect(0, 0, Frame.Width, Frame.Height);
        public virtual bool Hidden { get; set; }
        public NSView? Superview { get; private set; }
        public NSWindow? Window => Superview?.Window ?? OwnerWindow;
        internal NSWindow? OwnerWindow { get; set; }
        public NSLayoutAnchor WidthAnchor { get; } = new NSLayoutAnchor();
        public NSLayoutAnchor HeightAnchor { get; } = new NSLayoutAnchor();
        public string? ToolTip { get; set; }
        public string? AccessibilityHelp { get; set; }

        public NSView[] Subviews
        {
            get => _subviews.ToArray();
            set
            {
                foreach (var view in _subviews)
                    view.Superview = null;
                _subviews.Clear();
                foreach (var view in value)
                    AddSubview(view);
            }
        }

        public void AddSubview(NSView view)
        {
            view.Superview?._subviews.Remove(view);
            view.Superview = this;
            _subviews.Add(view);
        }

        public void RemoveFromSuperview()
        {
            Superview?._subviews.Remove(this);
            Superview = null;
        }

        /// <summary>
        /// This and the cursor-rect calls below have empty bodies in this stub, so no area or
        /// cursor is registered. Mouse enter and exit calls and cursor changes never happen here.
        /// In AppKit, these calls register regions that drive those events and cursors.
        /// </summary>
        public void AddTrackingArea(NSTrackingArea area) { }
        public virtual void ResetCursorRects() { }
        public void DiscardCursorRects() { }
        public void AddCursorRect(CGRect rect, NSCursor cursor) { }
        public void SetContentHuggingPriorityForOrientation(float priority, NSLayoutConstraintOrientation orientation) { }

        /// <summary>
        /// The line the console host prints for this view, or null when it shows nothing.
        /// </summary>
        internal virtual string? Describe() => null;

        internal IEnumerable<NSView> Descendants()
        {
            foreach (var view in _subviews)
            {
                yield return view;
                foreach (var inner in view.Descendants())
                    yield return inner;
            }
        }
    }

    public class NSControl : NSView
    {
        public NSControl() { }
        protected NSControl(NativeHandle handle) : base(handle) { }

        public event EventHandler? Activated;

        public bool Enabled { get; set; } = true;
        public virtual string StringValue { get; set; } = string.Empty;
        public NSFont? Font { get; set; } = NSFont.SystemFontOfSize(13);

        /// <summary>
        /// The storyboard's action connection: the target and the selector of its [Action] method.
        /// </summary>
        internal NSObject? Target { get; set; }
        internal string? Action { get; set; }

        internal bool Clickable => Activated is not null || Action is not null;

        /// <summary>
        /// What a click does: the Activated handlers, then the connected action.
        /// </summary>
        public virtual void PerformClick(NSObject? sender)
        {
            if (!Enabled || Hidden)
                throw new InvalidOperationException($"{Identifier ?? GetType().Name} is {(Hidden ? "hidden" : "disabled")}");
            Activated?.Invoke(this, EventArgs.Empty);
            if (Target is not null && Action is not null)
                Registry.InvokeAction(Target, Action, this);
        }
    }

    public class NSButton : NSControl
    {
        private NSCellStateValue _state;

        public NSButton() { }
        protected NSButton(NativeHandle handle) : base(handle) { }

        public virtual NSCellStateValue State
        {
            get => _state;
            set => _state = value;
        }

        /// <summary>
        /// A check box flips its state before its action runs, as a click does.
        /// </summary>
        internal bool IsCheckBox { get; set; }

        public string Title { get; set; } = string.Empty;
        public NSAttributedString? AttributedTitle { get; set; }
        public NSImage? Image { get; set; }
        public bool Bordered { get; set; } = true;

        public override void PerformClick(NSObject? sender)
        {
            if (IsCheckBox && Enabled && !Hidden)
                State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
            base.PerformClick(sender);
        }

        internal override string? Describe()
        {
            var text = Title.Length > 0 ? Title : Image?.Name ?? ToolTip ?? string.Empty;
            return IsCheckBox ? $"[{(State == NSCellStateValue.On ? "x" : " ")}] {text}" : $"<{text}>{(State == NSCellStateValue.On ? " (selected)" : string.Empty)}";
        }
    }

    public class NSTextField : NSControl
    {
        private NSAttributedString? _attributedStringValue;

        public NSTextField() { }
        protected NSTextField(NativeHandle handle) : base(handle) { }

        public NSColor? TextColor { get; set; }
        public NSColor? BackgroundColor { get; set; }
        public bool Editable { get; set; } = true;
        public bool Bordered { get; set; } = true;

        public NSAttributedString? AttributedStringValue
        {
            get => _attributedStringValue;
            set
            {
                _attributedStringValue = value;
                base.StringValue = value?.Value ?? string.Empty;
            }
        }

        internal override string? Describe() => Editable ? $"[{StringValue}]" : StringValue;
    }

    public class NSPopUpButton : NSButton
    {
        private readonly List<string> _items = new();

        public NSPopUpButton() { }
        protected NSPopUpButton(NativeHandle handle) : base(handle) { }

        public nint IndexOfSelectedItem { get; private set; } = -1;

        public string? TitleOfSelectedItem => IndexOfSelectedItem >= 0 && IndexOfSelectedItem < _items.Count ? _items[(int)IndexOfSelectedItem] : null;

        public void RemoveAllItems()
        {
            _items.Clear();
            IndexOfSelectedItem = -1;
        }

        public void AddItem(string title)
        {
            _items.Add(title);
            if (IndexOfSelectedItem < 0)
                IndexOfSelectedItem = 0;
        }

        public void SelectItem(nint index) => IndexOfSelectedItem = index >= 0 && index < _items.Count ? index : -1;

        internal override string? Describe() => $"({TitleOfSelectedItem}) of {string.Join(" | ", _items)}";
    }

    public class NSImageView : NSControl
    {
        public NSImageView() { }
        public NSImageView(CGRect frame) => Frame = frame;
        protected NSImageView(NativeHandle handle) : base(handle) { }

        public NSImage? Image { get; set; }
        public NSImageScale ImageScaling { get; set; }

        internal override string? Describe() => Image is null ? null : $"image {Image.Name}";
    }

    public class NSProgressIndicator : NSView
    {
        public NSProgressIndicator() { }
        protected NSProgressIndicator(NativeHandle handle) : base(handle) { }

        public double DoubleValue { get; set; }
        public bool Indeterminate { get; set; }
        public bool IsAnimating { get; private set; }

        public void StartAnimation(NSObject? sender) => IsAnimating = true;
        public void StopAnimation(NSObject? sender) => IsAnimating = false;

        internal override string? Describe() => Indeterminate ? "progress ..." : $"progress {DoubleValue:0}%";
    }

    public class NSStackView : NSView
    {
        public NSStackView() { }
        protected NSStackView(NativeHandle handle) : base(handle) { }

        public NSStackViewDistribution Distribution { get; set; }
        public NSUserInterfaceLayoutOrientation Orientation { get; set; }

        public void AddArrangedSubview(NSView view) => AddSubview(view);
    }

    public class NSTabViewItem : NSObject
    {
        public string Label { get; set; } = string.Empty;
        public NSView View { get; set; } = new NSView();
    }

    public class NSTabView : NSView
    {
        private readonly List<NSTabViewItem> _items = new();

        public NSTabView() { }
        protected NSTabView(NativeHandle handle) : base(handle) { }

        public nint SelectedIndex { get; private set; }

        public NSTabViewItem[] Items => _items.ToArray();

        public void Add(NSTabViewItem item)
        {
            _items.Add(item);
            AddSubview(item.View);
            UpdateVisibility();
        }

        public void SelectAt(nint index)
        {
            if (index < 0 || index >= _items.Count)
                return;
            SelectedIndex = index;
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            for (var i = 0; i < _items.Count; i++)
                _items[i].View.Hidden = i != SelectedIndex;
        }
    }

    public class NSWindowDelegate : NSObject
    {
        public virtual bool WindowShouldClose(NSObject sender) => true;
        public virtual void DidBecomeKey(NSNotification notification) { }
        public virtual void DidMiniaturize(NSNotification notification) { }
        public virtual void WillClose(NSNotification notification) { }
    }

    public class NSWindow : NSResponder
    {
        internal static readonly List<NSWindow> All = new();
        private NSView _contentView = new NSView();

        public NSWindow()
        {
            _contentView.OwnerWindow = this;
            lock (All)
                All.Add(this);
        }

        public string Title { get; set; } = string.Empty;
        public CGRect Frame { get; set; } = new CGRect(0, 0, 480, 360);
        public NSWindowLevel Level { get; set; }
        public bool IsVisible { get; internal set; }
        public bool IsKeyWindow => IsVisible && NSApplication.SharedApplication.MainWindow == this;
        public NSWindowDelegate? Delegate { get; set; }
        public NSWindowController? WindowController { get; internal set; }
        public NSViewController? ContentViewController { get; set; }

        public NSView ContentView
        {
            get => _contentView;
            set
            {
                _contentView = value;
                value.OwnerWindow = this;
            }
        }

        public void MakeKeyAndOrderFront(NSObject? sender)
        {
            var wasKey = IsKeyWindow;
            IsVisible = true;
            NSApplication.SharedApplication.MainWindow = this;
            if (!wasKey)
                Delegate?.DidBecomeKey(new NSNotification(new NSString("NSWindowDidBecomeKeyNotification"), this));
            ConsoleHost.Show(this);
        }

        public void OrderFront(NSObject? sender) => IsVisible = true;

        public void OrderOut(NSObject? sender) => IsVisible = false;

        public void SetFrameOrigin(CGPoint point) => Frame = new CGRect(point.X, point.Y, Frame.Width, Frame.Height);

        public void Miniaturize(NSObject? sender)
        {
            IsVisible = false;
            Delegate?.DidMiniaturize(new NSNotification(new NSString("NSWindowDidMiniaturizeNotification"), this));
        }

        /// <summary>
        /// What the close button does: the delegate may refuse.
        /// </summary>
        public void PerformClose(NSObject? sender)
        {
            if (Delegate?.WindowShouldClose(this) ?? true)
                Close();
        }

        public void Close()
        {
            IsVisible = false;
            Delegate?.WillClose(new NSNotification(new NSString("NSWindowWillCloseNotification"), this));
            ContentViewController?.ViewDidDisappear();
            if (NSApplication.SharedApplication.MainWindow == this)
                NSApplication.SharedApplication.MainWindow = All.LastOrDefault(w => w != this && w.IsVisible);
        }
    }

    public class NSViewController : NSResponder
    {
        private NSView? _view;

        public NSViewController() { }
        protected NSViewController(NativeHandle handle) : base(handle) { }

        public NSView View
        {
            get => _view ??= new NSView();
            set => _view = value;
        }

        public NSStoryboard? Storyboard { get; internal set; }

        public virtual void ViewDidLoad() { }
        public virtual void ViewDidDisappear() { }
    }

    public class NSWindowController : NSResponder
    {
        private NSWindow? _window;

        public NSWindowController() { }
        protected NSWindowController(NativeHandle handle) : base(handle) { }

        public NSWindow Window
        {
            get => _window!;
            set
            {
                _window = value;
                value.WindowController = this;
            }
        }

        public NSViewController? ContentViewController
        {
            get => _window?.ContentViewController;
            set
            {
                if (_window is not null)
                    _window.ContentViewController = value;
            }
        }

        public NSStoryboard? Storyboard { get; internal set; }

        public virtual void WindowDidLoad() { }

        public virtual void ShowWindow(NSObject? sender) => Window.MakeKeyAndOrderFront(sender);

        public void Close() => Window.Close();
    }

    public class NSScreen : NSObject
    {
        private readonly int _display;

        private NSScreen(int display) => _display = display;

        public static NSScreen? MainScreen => new NSScreen(Native.CGMainDisplayID());

        public CGRect Frame
        {
            get
            {
                Native.cyverel_display_size(_display, out var width, out var height);
                return new CGRect(0, 0, width, height);
            }
        }
    }

    public class NSStatusBar : NSObject
    {
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        internal List<NSStatusItem> Items { get; } = new();

        /// <summary>
        /// The length argument is ignored in this stub. Each call adds a new item to Items and
        /// returns it. In AppKit, the length sets the item's width in the menu bar.
        /// </summary>
        public NSStatusItem CreateStatusItem(NSStatusItemLength length)
        {
            var item = new NSStatusItem();
            Items.Add(item);
            return item;
        }
    }

    public class NSStatusBarButton : NSButton { }

    public class NSStatusItem : NSObject
    {
        public NSMenu? Menu { get; set; }
        public NSStatusBarButton Button { get; } = new NSStatusBarButton();
    }

    public class NSMenu : NSObject
    {
        private readonly List<NSMenuItem> _items = new();

        public NSMenu() { }
        public NSMenu(string title) => Title = title;

        public string Title { get; set; } = string.Empty;
        public NSMenuItem[] Items => _items.ToArray();

        public void AddItem(NSMenuItem item) => _items.Add(item);

        internal IEnumerable<NSMenuItem> AllItems() => _items.SelectMany(i => new[] { i }.Concat(i.Submenu?.AllItems() ?? Enumerable.Empty<NSMenuItem>()));
    }

    public class NSMenuItem : NSObject
    {
        private readonly EventHandler? _handler;

        public NSMenuItem() { }

        public NSMenuItem(string title, EventHandler handler)
        {
            Title = title;
            _handler = handler;
        }

        public static NSMenuItem SeparatorItem => new NSMenuItem { IsSeparator = true };

        public string Title { get; set; } = string.Empty;
        public string KeyEquivalent { get; set; } = string.Empty;
        public NSMenu? Submenu { get; set; }
        public bool IsSeparator { get; private set; }

        internal void Activate() => _handler?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Prints its text and buttons and reads the answer (a button's number or title) from the console;
    /// the first button is 1000, as on a Mac.
    /// </summary>
    public class NSAlert : NSObject
    {
        private readonly List<string> _buttons = new();

        public NSAlertStyle AlertStyle { get; set; }
        public string MessageText { get; set; } = string.Empty;
        public string InformativeText { get; set; } = string.Empty;
        public bool ShowsSuppressionButton { get; set; }
        public NSButton SuppressionButton { get; } = new NSButton { Title = "Do not ask again", IsCheckBox = true };

        /// <summary>
        /// The returned button is not kept by the alert in this stub, so changing it has no effect
        /// on what RunModal shows. Only the title string is stored. In AppKit, the returned button
        /// is the alert's own button, and changes to it show in the alert.
        /// </summary>
        public NSButton AddButton(string title)
        {
            _buttons.Add(title);
            return new NSButton { Title = title };
        }

        public nint RunModal()
        {
            if (_buttons.Count == 0)
                _buttons.Add("OK");
            var buttons = string.Join("  ", _buttons.Select((b, i) => $"[{i + 1}] {b}"));
            var answer = ConsoleHost.Ask($"ALERT ({AlertStyle}): {MessageText}{(InformativeText.Length > 0 ? " " + InformativeText : string.Empty)}\n  {buttons}{(ShowsSuppressionButton ? "  (add ! to tick \"Do not ask again\")" : string.Empty)}");
            answer = answer?.Trim() ?? string.Empty;
            if (ShowsSuppressionButton && answer.EndsWith('!'))
            {
                SuppressionButton.State = NSCellStateValue.On;
                answer = answer.TrimEnd('!').Trim();
            }
            var index = int.TryParse(answer, out var number) ? number - 1 : _buttons.FindIndex(b => b.Equals(answer, StringComparison.OrdinalIgnoreCase));
            return 1000 + Math.Clamp(index, 0, _buttons.Count - 1);
        }
    }

    public class NSSavePanel : NSObject
    {
        public string Title { get; set; } = string.Empty;
        public NSUrl? Url { get; protected set; }
    }

    /// <summary>
    /// Reads a path from the console; an empty line is Cancel.
    /// </summary>
    public class NSOpenPanel : NSSavePanel
    {
        public bool CanChooseFiles { get; set; } = true;
        public bool CanChooseDirectories { get; set; }
        public bool AllowsMultipleSelection { get; set; }

        public nint RunModal()
        {
            var answer = ConsoleHost.Ask($"OPEN PANEL: {Title} (a {(CanChooseDirectories && !CanChooseFiles ? "folder" : "path")}, empty to cancel)")?.Trim();
            if (string.IsNullOrEmpty(answer))
                return (nint)(long)NSModalResponse.Cancel;
            Url = NSUrl.FromFilename(answer);
            return (nint)(long)NSModalResponse.OK;
        }
    }

    public class NSRunningApplication : NSObject
    {
        private NSRunningApplication(int pid) => ProcessIdentifier = pid;

        public static NSRunningApplication CurrentApplication { get; } = new NSRunningApplication(Environment.ProcessId);

        public int ProcessIdentifier { get; }

        public NSUrl? ExecutableUrl
        {
            get
            {
                try
                {
                    using var process = Process.GetProcessById(ProcessIdentifier);
                    var path = process.MainModule?.FileName;
                    return path is null ? null : NSUrl.FromFilename(path);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public static NSRunningApplication? GetRunningApplication(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return new NSRunningApplication(pid);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Holds what a typed `paste` line (or SetStringForType) put there; each change counts.
    /// </summary>
    public class NSPasteboard : NSObject
    {
        private string? _text;
        private long _changeCount;

        public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

        public static NSString NSPasteboardTypeString { get; } = new NSString("public.utf8-plain-text");

        public nint ChangeCount => (nint)Interlocked.Read(ref _changeCount);

        /// <summary>
        /// The type is ignored in this stub, so the held text comes back for any type asked for. In
        /// AppKit, a type the pasteboard does not hold gives null.
        /// </summary>
        public string? GetStringForType(NSString type) => _text;

        public bool SetStringForType(string value, NSString type)
        {
            _text = value;
            Interlocked.Increment(ref _changeCount);
            return true;
        }
    }
}
