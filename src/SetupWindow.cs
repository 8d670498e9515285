/*
 * Runs a WPF setup window that installs, updates or removes a launcher, while a separate installer
 * process does the file work. The constructor reads the mode, installer path, install folder, data
 * folder, binary name and (unless updating) a product name, loads the XAML layout from embedded
 * resources, and picks the first page. Next() checks the chosen folders and writes a request file
 * into a fresh temp folder. It then runs the installer silently on a thread-pool thread and polls
 * a status file every 180 ms to move the progress bar through fixed checkpoints. After the run it
 * shows a summary, starts the installed launcher and waits for its window, or fades out and
 * closes; a failure shows a retry page and sets Result to 2. The busy and transitioning flags
 * block clicks and window closing while installer work or page animations are running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using Forms = System.Windows.Forms;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

namespace Setup {
/// <summary>
/// Owns the loaded Window through View. Result is set to 0 after a successful run and to 2 after a
/// failed one, and keeps its default of 0 if the window closes before either.
/// </summary>
internal sealed class SetupWindow {
    /// <summary>
    /// Mirrors the Win32 RECT layout so GetClientRect can fill it; only the width and height
    /// implied by its edges are used, to reject windows with an empty client area.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ClientRect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // UI objects and mutable state below are confined to the STA main thread.
    // Installer work on thread-pool threads receives only filesystem/process values.
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowVisitor visit, IntPtr state);
    /// <summary>
    /// Matches each window that EnumWindows visits to its owning process id, so only the started
    /// launcher's windows are considered.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out ClientRect bounds);
    /// <summary>
    /// IsIconic reports a minimized window; WaitForLauncherWindow then restores it with
    /// ShowWindowAsync using command 9, the Win32 SW_RESTORE value.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr window, int command);
    /// <summary>
    /// Callback signature for EnumWindows; returning false stops the enumeration early.
    /// </summary>
    private delegate bool WindowVisitor(IntPtr window, IntPtr state);

    internal Window View { get; private set; }
    internal int Result { get; private set; }
    /// <summary>
    /// Chinese text is used only when the UI culture's two-letter language name is exactly "zh";
    /// every other culture gets English from T.
    /// </summary>
    private readonly bool zh = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
    /// <summary>
    /// The mode comes from args[0]: "remove" sets uninstall, "update" sets updating, and any other
    /// value means a fresh install. installed records whether the binary already exists in the
    /// install folder, which locks the program path field.
    /// </summary>
    private readonly bool uninstall, updating, installed;
    private readonly string installer, install, data, binary, defaultGamePath;
    /// <summary>
    /// busy covers installer runs, launcher start-up and the closing fade; transitioning covers
    /// page animations. Both make button handlers return early and cancel Closing. succeeded
    /// switches Next and Back to their post-install meanings.
    /// </summary>
    private bool busy, succeeded, transitioning;
    /// <summary>
    /// page is 0 for the welcome layer, 1 for the options, removal or progress pages, and 2 after a
    /// failure, so Back returns to the options. lastCheckpoint keeps the progress percentage from
    /// moving backwards.
    /// </summary>
    private int page, lastCheckpoint;
    /// <summary>
    /// The moving highlight inside the progress bar template; null whenever no sweep is running.
    /// </summary>
    private Rectangle progressGleam;
    private string lastStage;
    /// <summary>
    /// Validated folder paths captured by Next; selectedInstall is also where OpenInstalledLauncher
    /// starts the binary.
    /// </summary>
    private string selectedInstall, selectedGames;
    /// <summary>
    /// Expects at least five arguments, plus a sixth product name unless updating, because
    /// PickGamePath reads args[5] in install and remove modes.
    /// </summary>
    internal SetupWindow(string[] args) {
        uninstall = args[0] == "remove";
        updating = args[0] == "update";
        installer = Path.GetFullPath(args[1]);
        install = Path.GetFullPath(args[2]);
        data = Path.GetFullPath(args[3]);
        // GetFileName drops any directory part, so the binary can only be looked up directly
        // inside the install folder.
        binary = Path.GetFileName(args[4]);
        if (string.IsNullOrEmpty(binary)
            || !File.Exists(installer)
            || uninstall && !string.Equals(
                installer,
                Path.Combine(install, "uninstall.exe"),
                StringComparison.OrdinalIgnoreCase
            )) {
            throw new InvalidOperationException(T(
                "Lumi 安装程序路径无效。",
                "The Lumi installer path is invalid."
            ));
        }
        // Checked once at start-up; when true, the program path is read-only and its Browse button
        // is hidden.
        installed = File.Exists(Path.Combine(install, binary));

        // The XAML is an embedded manifest resource; every later Find call resolves names inside
        // this loaded window.
        using (Stream stream = Resource("SetupWindow.xaml")) {
            View = (Window)XamlReader.Load(stream);
        }
        View.Title = updating
            ? T("更新 Lumi", "Update Lumi")
            : uninstall
                ? T("卸载 Lumi", "Uninstall Lumi")
                : T("安装 Lumi", "Install Lumi");
        var icon = ImageFrom("lumi.ico");
        View.Icon = icon;
        Find<Image>("BrandIcon").Source = icon;
        Find<Image>("NightScene").Source = ImageFrom("setup-night.jpg");
        // For high DPI or short screens, scale the whole window with LayoutTransform
        // instead of resizing WPF logical dimensions, which measurably weakens text.
        Rect work = SystemParameters.WorkArea;
        // Fits the window into the work area with a 20 px margin on each axis and never enlarges
        // it. For example, a 1000x720 window in a 1280x680 work area gives min(1260/1000, 660/720)
        // ≈ 0.917.
        double scale = Math.Min(1, Math.Min((work.Width - 20) / View.Width,
                                            (work.Height - 20) / View.Height));
        // The scale > 0 check skips scaling when the work area is 20 px or smaller, which would
        // give a zero or negative factor.
        if (scale > 0 && scale < 1) {
            ((FrameworkElement)View.Content).LayoutTransform = new ScaleTransform(scale, scale);
            // The outer window is shrunk by the same factor so it matches the transformed content.
            View.Width *= scale;
            View.Height *= scale;
        }
        Find<Button>("CloseButton").Click += (s, e) => View.Close();
        Find<Button>("MinimizeButton").Click += (s, e) => View.WindowState = WindowState.Minimized;
        Find<Button>("CloseButton").ToolTip = T("关闭", "Close");
        Find<Button>("MinimizeButton").ToolTip = T("最小化", "Minimize");
        AutomationProperties.SetName(Find<Button>("CloseButton"), T("关闭", "Close"));
        AutomationProperties.SetName(Find<Button>("MinimizeButton"), T("最小化", "Minimize"));
        // DragMove throws unless the left button is down, which is why the pressed state is
        // checked as well.
        Find<Border>("TitleBar").MouseLeftButtonDown += (s, e) => {
            // Title-bar button clicks can surface here if they do not mark the event
            // handled; dragging must never start from either custom window control.
            if (!Find<Button>("CloseButton").IsMouseOver
                && !Find<Button>("MinimizeButton").IsMouseOver
                && Mouse.LeftButton == MouseButtonState.Pressed) View.DragMove();
        };
        // A user close request is allowed only when no installer work is racing it.
        View.Closing += (s, e) => e.Cancel = busy || transitioning;
        // Escape goes through Close, so the Closing handler above still blocks it while busy or
        // transitioning.
        View.KeyDown += (s, e) => { if (e.Key == Key.Escape) View.Close(); };
        Find<Button>("NextButton").Click += async (s, e) => await Next();
        // The order of checks matters. After success, Back reads Done and fades out; in remove and
        // update modes it is Cancel and closes at once; on the failure page (page 2) it returns to
        // the options; otherwise it goes back from the options to the welcome layer.
        Find<Button>("BackButton").Click += async (s, e) => {
            if (busy || transitioning) return;
            if (succeeded) { await CloseAfterMotion(); return; }
            if (uninstall || updating) { View.Close(); return; }
            if (page == 2) await TransitionTo(ShowOptions, true);
            else await SwitchWelcome(true);
        };
        Find<Label>("ProgramLabel").Content = T("程序安装位置", "Launcher location");
        Find<Label>("GameLabel").Content = T("游戏文件位置", "Game files");
        Text("RemovalLabel", T("程序安装位置", "Launcher location"));
        Text("RemovalHint", T("实例、存档、截图、资源和 Java 会保留。",
                              "Your instances, worlds, screenshots, resources and Java will remain."));
        Find<CheckBox>("DesktopChoice").Content = T("创建桌面快捷方式", "Create a desktop shortcut");
        Find<CheckBox>("PackChoice").Content = T("关联 .mrpack 整合包", "Register Lumi for .mrpack modpacks");
        Find<CheckBox>("LaunchChoice").Content = T("完成后打开 Lumi", "Open Lumi when finished");
        Find<CheckBox>("CleanChoice").Content = T("同时清除 Lumi 设置", "Also remove Lumi settings");
        Find<TextBox>("RemovalPath").Text = install;
        Find<TextBox>("ProgramPath").Text = install;
        Find<TextBox>("ProgramPath").IsReadOnly = installed;
        SetupBrowse("ProgramBrowse", "ProgramPath", !installed);
        SetupBrowse("GameBrowse", "GamePath", true);
        // Updates skip game-folder selection, so the default stays empty; PickGamePath also writes
        // the DiskNote hint as a side effect.
        defaultGamePath = updating ? "" : PickGamePath(args[5]);
        Find<TextBox>("GamePath").Text = defaultGamePath;

        // Updates are direct, so the user never waits on an installed Back page.
        if (updating) {
            // Starting on page 1 lets the Next call on Loaded skip the welcome branch and go
            // straight to the run, using install as the target.
            page = 1;
            View.Loaded += async (s, e) => await Next();
            return;
        }
        if (uninstall) ShowRemoval();
        else {
            // ShowOptions fills the hidden page body with the Options section first; ShowWelcome
            // then sets page 0 and shows the welcome layer above it.
            ShowOptions();
            ShowWelcome();
        }
        // Plays the entry motion once the window is laid out, so the layers have a size to slide
        // from.
        View.Loaded += (s, e) => EnterPage(1);
    }

    // Local helpers
    private string T(string chinese, string english) { return zh ? chinese : english; }
    /// <summary>
    /// Looks up a named element in the loaded window; a mismatched element type throws
    /// InvalidCastException at the cast.
    /// </summary>
    private TControl Find<TControl>(string name) where TControl : FrameworkElement {
        return (TControl)View.FindName(name);
    }
    private void Text(string name, string value) { Find<TextBlock>(name).Text = value; }
    private void Visible(string name, bool value) {
        Find<FrameworkElement>(name).Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The name must match the embedded resource name exactly, such as "SetupWindow.xaml".
    /// </summary>
    private static Stream Resource(string name) {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
    }
    /// <summary>
    /// OnLoad decodes all pixels before the stream is disposed at the end of the using block, and
    /// Freeze makes the frame immutable so it can be shared by the window icon and the image.
    /// </summary>
    private static BitmapSource ImageFrom(string name) {
        using (Stream stream = Resource(name)) {
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                                               BitmapCacheOption.OnLoad);
            BitmapFrame frame = decoder.Frames[0];
            frame.Freeze();
            return frame;
        }
    }
    /// <summary>
    /// Labels the button through the element named button name plus "Text", hides it when disabled,
    /// opens the dialog at the field's current text, and writes back only on OK.
    /// </summary>
    private void SetupBrowse(string buttonName, string fieldName, bool enabled) {
        var button = Find<Button>(buttonName);
        Text(buttonName + "Text", T("浏览", "Browse"));
        Visible(buttonName, enabled);
        button.Click += (s, e) => {
            TextBox field = Find<TextBox>(fieldName);
            using (var dialog = new Forms.FolderBrowserDialog()) {
                dialog.Description = fieldName == "GamePath"
                    ? T("选择游戏文件位置", "Choose game files location")
                    : T("选择程序安装位置", "Choose launcher location");
                dialog.SelectedPath = field.Text;
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() == Forms.DialogResult.OK) field.Text = dialog.SelectedPath;
            }
        };
    }
    /// <summary>
    /// Keeps an existing game location first. If settings.json or data\minecraft exists,
    /// game.directory from the JSON is used when it is a string; otherwise data\minecraft is used.
    /// Only a fresh setup looks at free disk space.
    /// </summary>
    private string PickGamePath(string product) {
        string inside = Path.Combine(data, "minecraft");
        string settings = Path.Combine(data, "settings.json");
        Text("DiskNote", T("版本、模组、存档和 Java 存放在这里。",
                           "Versions, mods, worlds and Java live here."));
        if (File.Exists(settings) || Directory.Exists(inside)) {
            Text("DiskNote", T("已保留当前游戏目录。切换位置不会移动原文件。",
                               "Your current game location is kept. Choosing another won't move existing files."));
            try {
                // With only the minecraft folder present, reading settings.json throws
                // FileNotFoundException, an IOException, so the catch below falls back to
                // data\minecraft.
                var document = new JavaScriptSerializer().DeserializeObject(
                    File.ReadAllText(settings)) as
                    IDictionary<string, object>;
                object game;
                object directory;
                if (document != null
                    && document.TryGetValue("game", out game)
                    && game is IDictionary<string, object>
                    && ((IDictionary<string, object>)game)
                        .TryGetValue("directory", out directory)
                    && directory is string) {
                    return Path.GetFullPath((string)directory);
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) {
            } catch (ArgumentException) { } catch (InvalidOperationException) { }
            return inside;
        }
        try {
            var primary = new DriveInfo("C");
            long best = primary.AvailableFreeSpace;
            // 20 GiB is 21,474,836,480 bytes; with at least that much free on C, the default
            // data\minecraft location is kept.
            if (best >= 20L * 1024 * 1024 * 1024) return inside;
            DriveInfo selected = null;
            // Looks for the ready fixed drive, other than C, with strictly more free space than C
            // and the other candidates. For example, with C at 12 GB, D at 50 GB and E at 30 GB, D
            // is chosen; a drive whose size query fails is skipped.
            foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady ||
                    string.Equals(drive.Name, primary.Name, StringComparison.OrdinalIgnoreCase)) continue;
                try {
                    if (drive.AvailableFreeSpace <= best) continue;
                    selected = drive;
                    best = drive.AvailableFreeSpace;
                } catch (IOException) { } catch (UnauthorizedAccessException) {
                }
            }
            if (selected != null) {
                // Turns a drive name like "D:\" into "D" for the hint text; the folder itself
                // becomes "D:\<product> Games".
                string letter = selected.Name.TrimEnd('\\', ':');
                Text("DiskNote", T(
                    "C 盘可用空间不足 20 GB，已为游戏选择 " + letter + " 盘。",
                    "Drive C has less than 20 GB free. Games will be stored on drive " + letter + "."));
                return Path.Combine(selected.Name, product + " Games");
            }
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return inside;
    }
    // Page construction
    private void Show(string section, string label, string title, string lead,
                      string footnote, string next, string back) {
        // The welcome layer appears only on page 0 in install mode. Both layers use Hidden rather
        // than Collapsed, so switching between them never changes the layout size.
        bool showWelcome = page == 0 && !uninstall;
        // Hidden, not collapsed, so either layer keeps its place in the layout.
        Find<StackPanel>("WelcomeHero").Visibility = showWelcome ? Visibility.Visible : Visibility.Hidden;
        Find<StackPanel>("PageBody").Visibility = showWelcome ? Visibility.Hidden : Visibility.Visible;
        if (showWelcome) {
            Find<TextBlock>("WelcomeHeading").FontSize = zh ? 82 : 74;
            Text("WelcomeHeading", title);
            Text("WelcomeLead", lead);
        } else {
            // Exactly one of the four sections stays visible; an empty section name hides them all
            // together with Details.
            string[] sections = { "Options", "Progress", "Removal", "Summary" };
            foreach (string item in sections) Visible(item, item == section);
            Visible("Details", section.Length > 0);
            // The folder fields are stable while a page first becomes visible; caching
            // prevents the ScrollViewer and its children from being re-rasterized.
            Find<ScrollViewer>("Details").CacheMode = section == "Options"
                ? (BitmapCache)View.FindResource("FolderCache") : null;
            Text("Heading", title);
            Text("Lead", lead);
        }
        Text("PageLabel", label);
        Text("Footnote", footnote);
        Button primary = Find<Button>("NextButton");
        // The danger style is used only for the removal page in remove mode.
        primary.Style = (Style)View.FindResource(
            uninstall && section == "Removal" ? "DangerPrimary" : "Primary");
        Text("NextText", next);
        AutomationProperties.SetName(primary, next);
        // An empty next label hides the primary button, and an empty back label hides Back, while
        // Hidden keeps its place in the footer.
        Visible("NextButton", next.Length > 0);
        primary.IsEnabled = !busy;
        Find<Button>("CloseButton").IsEnabled = !busy;
        Button backButton = Find<Button>("BackButton");
        backButton.Content = back;
        backButton.Visibility = back.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        // Focus goes to the primary button only when it is visible and not locked by a running
        // job.
        if (!busy && next.Length > 0) primary.Focus();
    }
    // Transient animations stop at their end; callers set the final value first.
    private static DoubleAnimationUsingKeyFrames Smooth(double from, double to, int milliseconds,
                                                        bool entering, int delay = 0) {
        // FillBehavior.Stop drops the animated value at the end, so the property falls back to the
        // base value that callers assign just before starting.
        var smooth = new DoubleAnimationUsingKeyFrames {
            FillBehavior = FillBehavior.Stop
        };
        smooth.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // A delay adds a hold at the start value. For example, 0→1 over 280 ms with a 34 ms delay
        // stays at 0 until 34 ms and eases to 1 at 314 ms.
        if (delay > 0) smooth.KeyFrames.Add(new DiscreteDoubleKeyFrame(
            from, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
        // Entering motion decelerates; leaving motion accelerates.
        smooth.KeyFrames.Add(new SplineDoubleKeyFrame(
            to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds + delay)),
            entering ? new KeySpline(.22, 1, .36, 1) : new KeySpline(.4, 0, 1, 1)));
        return smooth;
    }
    /// <summary>
    /// Fading toward a non-zero opacity counts as entering and uses the decelerating curve; the
    /// task completes when the animation's Completed event fires.
    /// </summary>
    private static Task FadeLayer(UIElement element, double opacity, int duration, int delay = 0) {
        var smooth = Smooth(element.Opacity, opacity, duration, opacity > 0, delay);
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        smooth.Completed += (s, e) => finished.TrySetResult(true);
        element.Opacity = opacity;
        element.BeginAnimation(UIElement.OpacityProperty, smooth);
        return finished.Task;
    }
    /// <summary>
    /// Requires the element's RenderTransform to be a TranslateTransform. Slide and fade share the
    /// same timing, and the returned task tracks only the fade.
    /// </summary>
    private static Task MoveLayer(FrameworkElement element, double opacity, double distance,
                                  int duration, int delay = 0) {
        var transform = (TranslateTransform)element.RenderTransform;
        var smooth = Smooth(transform.Y, distance, duration, opacity > 0, delay);
        transform.Y = distance;
        transform.BeginAnimation(TranslateTransform.YProperty, smooth);
        return FadeLayer(element, opacity, duration, delay);
    }
    /// <summary>
    /// Clears any running opacity and offset animations first, so the base values apply. When
    /// client-area animation is off or the element is not visible, it snaps to the final state and
    /// completes at once; otherwise it starts transparent at the given offset and moves to 0.
    /// </summary>
    private static Task EnterLayer(FrameworkElement element, double distance,
                                   int duration, int delay = 0) {
        element.BeginAnimation(UIElement.OpacityProperty, null);
        var transform = (TranslateTransform)element.RenderTransform;
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        if (!SystemParameters.ClientAreaAnimation || element.Visibility != Visibility.Visible) {
            element.Opacity = 1;
            transform.Y = 0;
            return Task.FromResult(true);
        }
        element.Opacity = 0;
        transform.Y = distance;
        return MoveLayer(element, 1, 0, duration, delay);
    }
    /// <summary>
    /// Direction 1 brings layers up from below (positive Y) and -1 brings them down from above. The
    /// returned tasks are not awaited, so the method returns while the layers are still moving.
    /// </summary>
    private void EnterPage(int direction) {
        if (page == 0) EnterLayer(Find<StackPanel>("WelcomeHero"), 8 * direction, 280);
        else {
            EnterLayer(Find<StackPanel>("Hero"), 9 * direction, 280);
            // The content leads the fixed footer slightly, producing a page transition
            // instead of two groups sliding at exactly the same speed.
            EnterLayer(Find<ScrollViewer>("Details"), 7 * direction, 255, 34);
        }
        EnterLayer(Find<DockPanel>("Actions"), 4 * direction, 235, 48);
        EnterLayer(Find<TextBlock>("PageLabel"), 0, 220);
    }
    /// <summary>
    /// Clamps to 0..1 and blends 35% linear with 65% smoothstep. For example, 0.25 gives 0.0875 +
    /// 0.15625 × 0.65 ≈ 0.189, and 0.5 gives exactly 0.5.
    /// </summary>
    private static double PageFade(double progress) {
        progress = Math.Max(0, Math.Min(1, progress));
        return progress * 0.35 + progress * progress * (3 - 2 * progress) * 0.65;
    }
    /// <summary>
    /// Crossfades the welcome layer and the page body frame by frame on CompositionTarget.Rendering
    /// instead of using storyboards, and calls show exactly once at the midpoint.
    /// </summary>
    private async Task SwitchWelcome(bool toWelcome) {
        Action show = toWelcome ? (Action)ShowWelcome : ShowOptions;
        if (!SystemParameters.ClientAreaAnimation) {
            show();
            EnterPage(toWelcome ? -1 : 1);
            return;
        }
        var welcome = Find<StackPanel>("WelcomeHero");
        var body = Find<StackPanel>("PageBody");
        StackPanel outgoing = toWelcome ? body : welcome;
        StackPanel incoming = toWelcome ? welcome : body;
        // The bottom action texts fade together with the page layers.
        UIElement[] labels = {
            Find<TextBlock>("NextText"), Find<Button>("BackButton"),
            Find<TextBlock>("Footnote"), Find<TextBlock>("PageLabel")
        };
        transitioning = true;
        // Input to the outgoing layer is blocked during the fade and restored to its earlier value
        // in the finally block.
        bool contentInput = outgoing.IsHitTestVisible;
        outgoing.IsHitTestVisible = false;
        double initialOpacity = outgoing.Opacity;
        // Leftover opacity animations would override the direct Opacity writes made on each frame,
        // so they are cleared first.
        outgoing.BeginAnimation(UIElement.OpacityProperty, null);
        foreach (UIElement label in labels) label.BeginAnimation(UIElement.OpacityProperty, null);
        bool switched = false;
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var time = Stopwatch.StartNew();
        EventHandler animate = (s, e) => {
            double elapsed = time.Elapsed.TotalMilliseconds;
            // Skip the first frames, then stretch the remaining time over the full curve.
            if (elapsed < 28) return;
            // Maps the 362 ms left after the 28 ms skip onto 390 units: 0–170 fades out, 170–390
            // fades in. For example, 200 ms real time gives (200 − 28) × 390 / 362 ≈ 185.3, which
            // is about 7% into the fade-in.
            elapsed = (elapsed - 28) * 390 / 362;
            if (elapsed >= 170 && !switched) {
                incoming.Opacity = 0;
                foreach (UIElement label in labels) label.Opacity = 0;
                // A show exception faults the task, so the await rethrows it only after the
                // finally block has reset the state.
                try { show(); } catch (Exception error) {
                    finished.TrySetException(error); return;
                }
                switched = true;
            }
            double progress = switched
                ? PageFade((elapsed - 170) / 220)
                : initialOpacity * (1 - PageFade(elapsed / 170));
            if (switched) incoming.Opacity = progress;
            else outgoing.Opacity = progress;
            foreach (UIElement label in labels) label.Opacity = progress;
            if (elapsed >= 390) finished.TrySetResult(true);
        };
        CompositionTarget.Rendering += animate;
        try { await finished.Task; }
        finally {
            // Unsubscribes and resets every opacity to 1. The layer hidden by show stays invisible
            // through its Visibility, not its opacity.
            CompositionTarget.Rendering -= animate;
            incoming.Opacity = 1;
            outgoing.Opacity = 1;
            outgoing.IsHitTestVisible = contentInput;
            foreach (UIElement label in labels) label.Opacity = 1;
            transitioning = false;
        }
    }
    private async Task TransitionTo(Action show, bool back = false) {
        int direction = back ? -1 : 1;
        // Skips the leave motion when animation is off, the window is not loaded, or no heading
        // has been shown yet. In update mode the progress page therefore appears directly.
        if (!SystemParameters.ClientAreaAnimation || !View.IsLoaded || Find<TextBlock>("Heading").Text.Length == 0) { show(); EnterPage(direction); transitioning = false; return; }
        transitioning = true;
        // Leave phase: each layer drifts a few pixels against the direction of travel and fades
        // out in about 100–110 ms; all are awaited before the new page is built and entered.
        var tasks = new List<Task> {
            MoveLayer(Find<StackPanel>("Hero"), 0, -5 * direction, 110),
            MoveLayer(Find<DockPanel>("Actions"), 0, -2 * direction, 100),
            MoveLayer(Find<TextBlock>("PageLabel"), 0, 0, 105)
        };
        var details = Find<ScrollViewer>("Details");
        if (details.Visibility == Visibility.Visible)
            tasks.Add(MoveLayer(details, 0, -4 * direction, 105));
        await Task.WhenAll(tasks);
        show(); EnterPage(direction);
        transitioning = false;
    }
    /// <summary>
    /// busy blocks user closes and clicks during the 160 ms fade, and is cleared just before Close
    /// so the Closing handler does not cancel it. A minimized window closes without fading.
    /// </summary>
    private async Task CloseAfterMotion() {
        busy = true;
        StopGleam();
        if (!SystemParameters.ClientAreaAnimation || View.WindowState == WindowState.Minimized) {
            busy = false;
            View.Close();
            return;
        }
        var fade = Smooth(View.Opacity, 0, 160, false);
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        fade.Completed += (s, e) => finished.TrySetResult(true);
        View.Opacity = 0;
        View.BeginAnimation(UIElement.OpacityProperty, fade);
        await finished.Task;
        busy = false;
        View.Close();
    }
    private Rectangle StartGleam(ProgressBar meter) {
        if (!SystemParameters.ClientAreaAnimation) return null;
        // The template must be applied before FindName can see BarGleam. The sweep runs from X
        // −105 to the page body width every 1.6 s and repeats until StopGleam.
        meter.ApplyTemplate();
        var gleam = meter.Template.FindName("BarGleam", meter) as Rectangle;
        if (gleam == null) return null;
        var move = new TranslateTransform(-105, 0);
        gleam.RenderTransform = move;
        gleam.Opacity = 1;
        var animation = new DoubleAnimation(-105, Find<StackPanel>("PageBody").Width,
            TimeSpan.FromMilliseconds(1600)) { RepeatBehavior = RepeatBehavior.Forever };
        move.BeginAnimation(TranslateTransform.XProperty, animation);
        return gleam;
    }
    /// <summary>
    /// Removes the sweep animation, hides the highlight and drops the reference, so a second call
    /// does nothing.
    /// </summary>
    private void StopGleam() {
        if (progressGleam == null) return;
        ((TranslateTransform)progressGleam.RenderTransform).BeginAnimation(
            TranslateTransform.XProperty, null);
        progressGleam.Opacity = 0;
        progressGleam = null;
    }
    private void ShowWelcome() {
        page = 0;
        Show("", T("安装 Lumi", "Install Lumi"), T("点亮你的世界", "Light up your world"),
             T("安装 Lumi，整理你的 Minecraft Java 版游戏，再回到熟悉的世界。",
               "Set up Lumi to organize Minecraft: Java Edition and return to your worlds."),
             T("安装会保留你已有的游戏和存档。", "Your existing games and worlds are kept."),
             T("开始安装", "Get started"), "");
    }
    private void ShowOptions() {
        page = 1;
        Show("Options", T("安装位置", "Installation folders"), T("选择安装位置", "Choose locations"),
             T("程序和游戏文件可以放在不同的磁盘。", "You can keep the launcher and game files on different drives."),
             T("游戏文件位置可在 Lumi 设置中更改。", "You can change the game location from Lumi settings."),
             T("安装", "Install"), T("上一步", "Back"));
    }
    private void ShowRemoval() {
        page = 1;
        Show("Removal", T("卸载 Lumi", "Uninstall Lumi"), T("卸载 Lumi", "Uninstall Lumi"),
             T("将移除 Lumi 程序和 Windows 快捷方式。", "Remove the Lumi application and its Windows shortcuts."),
             T("默认保留设置和游戏文件。", "Settings and game files are kept by default."),
             T("卸载", "Uninstall"), T("取消", "Cancel"));
    }
    private Task UpdateStage(ProgressBar meter, ScaleTransform scale, string stage) {
        // A "done:N" status carries a game count and is treated as plain "done" here; Next parses
        // the count separately.
        if (stage != null && stage.StartsWith("done:", StringComparison.Ordinal)) stage = "done";
        // Repeated polls that read the same status, and statuses not listed below (including empty
        // or null), leave the bar untouched.
        if (lastStage == stage) return Task.FromResult(true);
        string text;
        int value;
        switch (stage) {
        // Percentages are installer checkpoints, not a file-by-file size estimate.
        case "checking":
            value = 16;
            text = T("正在检查运行环境", "Checking the Windows runtime");
            break;
        case "install":   value = 39; text = updating
            ? T("正在更新启动器文件", "Updating launcher files")
            : T("正在安装启动器文件", "Installing launcher files"); break;
        case "register":  value = 67; text = T("正在配置快捷方式和文件关联", "Configuring shortcuts and file associations"); break;
        case "scan":      value = 85; text = T("正在查找此设备上的游戏", "Looking for games on this device"); break;
        case "remove":    value = 38; text = T("正在移除启动器程序", "Removing the launcher"); break;
        case "cleanup":   value = 82; text = T("正在清理快捷方式和关联", "Cleaning up shortcuts and file associations"); break;
        case "done":      value = 100; text = updating
            ? T("正在重新打开 Lumi", "Reopening Lumi")
            : uninstall ? T("卸载完成", "Uninstall complete")
                : Find<CheckBox>("LaunchChoice").IsChecked == true
                    ? T("正在打开 Lumi", "Opening Lumi")
                    : T("正在结束安装", "Finishing setup"); break;
        default:          return Task.FromResult(true);
        }
        // Enforces forward-only progress. For example, a late "checking" (16) read after "install"
        // (39) is ignored.
        if (value <= lastCheckpoint) return Task.FromResult(true);
        lastStage = stage;
        lastCheckpoint = value;
        Text("ProgressText", text);
        EnterLayer(Find<TextBlock>("ProgressText"), 3, 195);
        // Sets the meter value and the final ScaleX before animating from the old scale, because
        // the animation stops on the base value.
        double from = scale.ScaleX;
        double to = value / 100d;
        meter.Value = value;
        scale.ScaleX = to;
        if (!SystemParameters.ClientAreaAnimation) {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            return Task.FromResult(true);
        }
        var animation = Smooth(from, to, value == 100 ? 250 : 310, true);
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        animation.Completed += (s, e) => finished.TrySetResult(true);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        return finished.Task;
    }
    private void ShowInstallComplete(int foundGames) {
        string title = T("Lumi 安装完成", "Lumi is installed");
        string lead = T("现在可以打开 Lumi，也可以稍后从开始菜单启动。",
                        "Open Lumi now or launch it later from the Start menu.");
        // When games were found, the Summary section shows the count and the lead is left empty;
        // otherwise no section is shown and the lead points to the Start menu.
        if (foundGames > 0) {
            Text("SummaryTitle", string.Format(CultureInfo.CurrentCulture,
                T("已找到 {0} 个本地版本或实例", "Local game versions or instances found: {0}"), foundGames));
            Text("SummaryText", T("打开 Lumi 后可以查看并接入已有游戏。",
                                  "Open Lumi to review and add the games found on this device."));
        }
        Show(foundGames > 0 ? "Summary" : "", "", title, foundGames > 0 ? "" : lead, "",
             T("打开 Lumi", "Open Lumi"), T("完成", "Done"));
    }
    /// <summary>
    /// Runs inside Task.Run. It polls every 40 ms for up to 8 s and ends in one of these ways: exit
    /// code 0 returns; any other exit code throws with that code; a visible, non-minimized window
    /// returns; a timeout throws TimeoutException.
    /// </summary>
    private async Task WaitForLauncherWindow(Process launcher) {
        var stopwatch = Stopwatch.StartNew();
        IntPtr minimized = IntPtr.Zero;
        while (stopwatch.ElapsedMilliseconds < 8000) {

            // Refresh drops cached process information before each check.
            launcher.Refresh();
            if (launcher.HasExited) {
                int code = launcher.ExitCode;
                if (code != 0) {
                    throw new InvalidOperationException(T(
                        "Lumi 启动进程已退出。代码 ",
                        "Lumi exited while opening. Code ") + code);
                }
                return;
            }
            IntPtr window = FindVisibleLauncherWindow(launcher.Id);
            if (window != IntPtr.Zero) {
                if (!IsIconic(window))
                    return;
                // Restores each minimized window handle only once, then keeps polling until the
                // window is no longer iconic.
                if (minimized != window) {
                    ShowWindowAsync(window, 9);
                    minimized = window;
                }
            }

            await Task.Delay(40).ConfigureAwait(false);
        }
        throw new TimeoutException(T("等待 Lumi 窗口显示超时。",
                                     "Lumi did not show its window in time."));
    }

    /// <summary>
    /// Returns the first visible top-level window of the process with a non-empty client area, or
    /// IntPtr.Zero; returning false from the callback stops EnumWindows at that match.
    /// </summary>
    private static IntPtr FindVisibleLauncherWindow(int processId) {
        IntPtr match = IntPtr.Zero;
        EnumWindows((window, ignored) => {
            uint owner;
            GetWindowThreadProcessId(window, out owner);
            if (owner != (uint)processId || !IsWindowVisible(window)) return true;
            ClientRect rect;
            if (!GetClientRect(window, out rect) || rect.Right <= rect.Left
                || rect.Bottom <= rect.Top) return true;
            match = window;
            return false;
        }, IntPtr.Zero);
        return match;
    }

    /// <summary>
    /// Locks Next and Close while the launcher starts. On success the window fades out and closes.
    /// On failure the error message goes to a summary page whose Try again runs this method again
    /// (succeeded is already true) and whose Close goes through Back to CloseAfterMotion.
    /// </summary>
    private async Task OpenInstalledLauncher() {
        Exception launchError = null;
        busy = true;
        Find<Button>("NextButton").IsEnabled = false;
        Find<Button>("CloseButton").IsEnabled = false;
        try {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(selectedInstall, binary));
            info.WorkingDirectory = selectedInstall;
            // Launch the installed application from an explicit working directory.
            await Task.Run(async () => {
                using (var launcher = Process.Start(info)) {
                    if (launcher == null)
                        throw new InvalidOperationException(T("无法打开 Lumi。", "Lumi could not be opened."));
                    await WaitForLauncherWindow(launcher).ConfigureAwait(false);
                }
            });
        } catch (Exception error) {
            launchError = error;
        }
        if (launchError != null) {
            busy = false;
            await TransitionTo(() => {
                Text("SummaryTitle", T("安装已完成", "Lumi is installed"));
                Text("SummaryText", launchError.Message);
                Show("Summary", "", T("暂时无法打开 Lumi", "Lumi could not open"), "", "",
                     T("重新打开", "Try again"), T("关闭", "Close"));
            });
        }
        else await CloseAfterMotion();
    }
    private string ValidateDirectory(string value) {
        // Rejects blank input, unrooted paths, drive-relative forms such as "D:" or "D:games", and
        // quotes or line breaks, which would break the unquoted /D= argument or shift lines in the
        // request file.
        if (string.IsNullOrWhiteSpace(value)
            || !Path.IsPathRooted(value)
            || (value.Length >= 2 && value[1] == ':' && (value.Length < 3 || value[2] != '\\'))
            || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
            throw new ArgumentException(T("请选择完整的文件夹路径。", "Choose a full folder path."));
        // Normalizes and trims trailing backslashes so "D:\Games\" and "D:\Games" compare equal. A
        // drive root such as "D:\" becomes "D:", equals its own trimmed root, and is rejected.
        string folder = Path.GetFullPath(value).TrimEnd('\\');
        if (string.Equals(folder, Path.GetPathRoot(folder + "\\").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(T("请选择磁盘内的具体文件夹，不能直接选择盘符根目录。", "Choose a folder inside the drive instead of the drive root."));
        return folder;
    }
    private void CheckWritable(string folder) {
        // A non-existing target is acceptable.
        // Prove write/delete access on the nearest existing parent without creating app files.
        for (string current = folder; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current)) {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.Directory) == 0)
                throw new IOException(T("此路径已有同名文件，请选择其他文件夹。", "A file already exists at this path. Choose another folder."));
            // The random name avoids collisions; CreateNew fails instead of overwriting, and
            // DeleteOnClose removes the probe when the stream is disposed.
            string probe = Path.Combine(current, ".lumi-check-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                                  FileShare.None, 4096, FileOptions.DeleteOnClose)) { }
            return;
        }
        throw new DirectoryNotFoundException(T("找不到可访问的上级文件夹。", "No accessible parent folder was found."));
    }
    /// <summary>
    /// Writes six UTF-16 lines: mode, games folder (empty for remove or update), "selected" only
    /// when the games folder differs case-insensitively from the default, then desktop, pack and
    /// clean flags as 1 or 0.
    /// </summary>
    private string NewRequest() {
        string directory = Path.Combine(Path.GetTempPath(), "LumiSetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string request = Path.Combine(directory, "request.txt");
        File.WriteAllLines(request, new[] {
            updating ? "update" : uninstall ? "remove" : "install", uninstall || updating ? "" : selectedGames,
            uninstall || updating || string.Equals(defaultGamePath, selectedGames, StringComparison.OrdinalIgnoreCase)
                ? "default" : "selected",
            Find<CheckBox>("DesktopChoice").IsChecked == true ? "1" : "0",
            Find<CheckBox>("PackChoice").IsChecked == true ? "1" : "0", Find<CheckBox>("CleanChoice").IsChecked == true ? "1" : "0" },
            Encoding.Unicode);
        return request;
    }
    /// <summary>
    /// status.txt sits next to the request file; a missing or locked file reads as "", which
    /// UpdateStage ignores.
    /// </summary>
    private static string ReadStatus(string request) {
        try {
            string path = Path.Combine(Path.GetDirectoryName(request), "status.txt");
            return File.ReadAllText(path).Trim();
        } catch (IOException) { return ""; }
    }
    /// <summary>
    /// Called on a thread-pool thread and blocks until the installer exits, returning its exit
    /// code. The temp folder is new for each run, so the File.Copy below never finds an existing
    /// worker copy.
    /// </summary>
    private int RunInstaller(string request) {
        string program = installer;
        if (uninstall) {
            program = Path.Combine(Path.GetDirectoryName(request), "uninstall-worker.exe");
            // NSIS offers no safe in-place self-deletion, so uninstall through a temporary
            // copy while the worker removes the real directory and Windows integration.
            File.Copy(installer, program);
        }
        // /S runs silently. Remove mode passes the install folder through _?=, and the other modes
        // append the already-validated folder unquoted after /D=, placed last.
        var info = new ProcessStartInfo(program) {
            Arguments = uninstall ? "/S /LUMI_WORKER _?=" + install
                : "/S /LUMI_WORKER " + (updating ? "/UPDATE " : "") + "/D=" + selectedInstall,
            WorkingDirectory = Path.GetDirectoryName(program), UseShellExecute = false,
            CreateNoWindow = true
        };
        // Environment variables can be set only because UseShellExecute is false; they give the
        // worker the request and status file paths.
        info.EnvironmentVariables["LUMI_SETUP_REQUEST"] = request;
        info.EnvironmentVariables["LUMI_SETUP_STATUS"] = Path.Combine(Path.GetDirectoryName(request), "status.txt");
        using (Process process = Process.Start(info)) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
    /// <summary>
    /// With empty next and back labels, neither button is shown, so the user cannot navigate while
    /// work runs.
    /// </summary>
    private void ShowProgress() {
        Show("Progress", "", updating ? T("正在更新 Lumi", "Updating Lumi")
            : uninstall ? T("正在卸载", "Uninstalling") : T("正在安装 Lumi", "Installing Lumi"),
             "", "", "", "");
    }
    /// <summary>
    /// The single entry point for the primary button. It handles the post-success actions, the
    /// welcome-to-options switch, and a full install, update or remove run, including retries from
    /// the failure page.
    /// </summary>
    private async Task Next() {
        if (busy || transitioning) return;
        if (succeeded) {
            if (uninstall) await CloseAfterMotion();
            else await OpenInstalledLauncher();
            return;
        }
        if (page == 0) {
            await SwitchWelcome(false);
            return;
        }
        // Clears any earlier path error before validating again.
        Visible("PathError", false);
        if (!uninstall && !updating) {
            // The launcher and game files must use different folders.
            try {
                // Both folders are validated, then compared, then probed for write access; the
                // first error is shown on the page, and the run does not start or set busy.
                selectedInstall = ValidateDirectory(Find<TextBox>("ProgramPath").Text);
                selectedGames = ValidateDirectory(Find<TextBox>("GamePath").Text);
                if (string.Equals(selectedGames, selectedInstall, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException(T("程序和游戏文件需要放在不同的文件夹。",
                                                  "Use different folders for the launcher and game files."));
                CheckWritable(selectedInstall);
                CheckWritable(selectedGames);
            } catch (Exception error) {
                Text("PathError", error.Message);
                Visible("PathError", true);
                return;
            }
        } else selectedInstall = install;
        // Set before the page transition so closing and clicks stay blocked for the whole run.
        busy = true;
        Text("ProgressInstallPath", T("程序  ", "Launcher  ") + selectedInstall);
        Text("ProgressGamePath", uninstall || updating ? "" : T("游戏  ", "Games  ") + selectedGames);
        Text("ProgressText", uninstall
            ? T("正在移除启动器程序", "Removing the launcher")
            : updating ? T("正在更新启动器文件", "Updating launcher files")
            : T("正在安装启动器文件", "Installing launcher files"));
        Text("ProgressHint", T("请保持此窗口打开。", "Keep this window open."));
        ProgressBar meter = Find<ProgressBar>("ProgressBar");
        // Resetting these lets a retry start the bar from 0 and accept low checkpoints again.
        lastStage = null;
        lastCheckpoint = 0;
        meter.Value = 0;
        await TransitionTo(ShowProgress);
        meter.ApplyTemplate();
        // The fill is scaled horizontally from 0 with a new transform each run; UpdateStage
        // animates its ScaleX.
        Border fill = (Border)meter.Template.FindName("BarFill", meter);
        ScaleTransform scale = new ScaleTransform(0, 1);
        fill.RenderTransform = scale;
        string request = null;
        Exception failure = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        // Poll the worker's status file to advance the progress bar.
        timer.Tick += (s, e) => UpdateStage(meter, scale, ReadStatus(request));
        try {
            request = NewRequest();
            progressGleam = StartGleam(meter);
            timer.Start();
            // Waiting on the pool thread keeps the UI and the animations responsive; execution
            // resumes on the UI thread.
            int exitCode = await Task.Run(() => RunInstaller(request));
            // Read again after exit, because the last poll may have missed the final status write.
            string stage = ReadStatus(request);
            bool scanned = stage.StartsWith("done:", StringComparison.Ordinal);
            // Treat either the plain or the scan-suffixed terminal stage as successful,
            // while still requiring a zero exit code.
            if (exitCode != 0 || (stage != "done" && !scanned))
                throw new InvalidOperationException(
                    (updating ? T("更新未完成。请关闭正在运行的 Lumi 后重试。代码 ",
                        "Update did not finish. Close any running Lumi window and retry. Code ")
                    : uninstall
                        ? T("卸载未完成。请关闭正在运行的 Lumi 后重试。代码 ",
                            "Uninstall did not finish. Close any running Lumi window and retry. Code ")
                        : T("安装未完成。请关闭正在运行的 Lumi 后重试。代码 ",
                            "Installation did not finish. Close any running Lumi window and retry. Code "))
                    + exitCode);
            // Removal also counts as failed while the binary is still present in the install
            // folder.
            if (uninstall && File.Exists(Path.Combine(install, binary)))
                throw new InvalidOperationException(T("程序仍在使用中。请关闭 Lumi 后重试。",
                                                      "The launcher is still in use. Close Lumi and retry."));
            if (!uninstall && !File.Exists(Path.Combine(selectedInstall, binary)))
                throw new IOException(T("没有找到安装后的程序文件。", "The installed launcher file was not found."));
            timer.Stop();
            // Drives the bar to 100 and waits for that animation before leaving the progress page.
            await UpdateStage(meter, scale, "done");
            succeeded = true; Result = 0;
            if (uninstall) {
                busy = false;
                // Read before the transition so the summary reflects the checkbox state used for
                // this run.
                bool cleanedSettings = Find<CheckBox>("CleanChoice").IsChecked == true;
                await TransitionTo(() => {
                    Text("SummaryTitle", cleanedSettings
                        ? T("Lumi 设置已清除，游戏文件已保留", "Lumi settings removed; game files kept")
                        : T("设置和游戏文件已保留", "Settings and game files were kept"));
                    Text("SummaryText", T("已有实例、存档、截图和 Java 仍在原位置。",
                                          "Your instances, worlds, screenshots, and Java remain in their original locations."));
                    Show("Summary", "", T("Lumi 已卸载", "Lumi is uninstalled"), "", "",
                         T("完成", "Done"), ""); }); }
            else if (updating) {
                await CloseAfterMotion();
            }
            else if (Find<CheckBox>("LaunchChoice").IsChecked == true) {
                await OpenInstalledLauncher();
            }
            else {
                int foundGames = 0;
                // NumberStyles.None accepts digits only. For example, "done:4" gives 4, while a
                // malformed suffix leaves 0 and hides the Summary section.
                if (scanned) Int32.TryParse(stage.Substring("done:".Length),
                                  NumberStyles.None, CultureInfo.InvariantCulture, out foundGames);
                StopGleam();
                busy = false;
                await TransitionTo(() => ShowInstallComplete(foundGames));
            }
        } catch (Exception error) { failure = error; }
        finally {
            // Always stops polling and the sweep, then deletes the temp folder with the request,
            // status file and any worker copy; a failed delete is ignored.
            timer.Stop(); StopGleam();
            if (request != null) {
                try { Directory.Delete(Path.GetDirectoryName(request), true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            } }
        if (failure != null) {
            // Page 2 sends Back to the options in install mode. The Retry button calls Next again,
            // which revalidates the text boxes and reruns the installer.
            busy = false; page = 2; Result = 2;
            await TransitionTo(() => {
                Text("SummaryTitle", updating ? T("更新未完成", "Update did not finish")
                    : uninstall ? T("卸载未完成", "Uninstall did not finish") : T("安装未完成", "Installation did not finish"));
                Text("SummaryText", failure.Message);
                Show("Summary", "", T("请检查后重试", "Check and try again"), "", "", T("重试", "Retry"),
                     uninstall || updating ? T("取消", "Cancel") : T("上一步", "Back"));
            });
        }
    }
}
}
