/*
 * Draws the animated mascot and its status badge from the State, ReducedMotion, ColorOverride,
 * Mature and Sidebar properties. Any change to these restarts the animation clock and calls
 * RenderState, which starts or stops the timer and then draws one frame at once. While the timer
 * runs, each tick samples a pose from MonsterMotion, pushes it and the flags into Scene, and
 * refreshes the badge. Loaded and Unloaded attach and detach the window-state and system-animation
 * listeners that also call RenderState.
 */
using RealtorAuto.Core;

namespace RealtorAuto.Desktop.Controls;

public partial class MonsterStatus
{
    /// <summary>
    /// Each property here calls Update when its value changes; default values alone do not trigger
    /// it.
    /// </summary>
    public static readonly System.Windows.DependencyProperty StateProperty =
        System.Windows.DependencyProperty.Register(
            nameof(State), typeof(string), typeof(MonsterStatus),
            new System.Windows.PropertyMetadata("Idle", Update));

    public static readonly System.Windows.DependencyProperty ReducedMotionProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ReducedMotion), typeof(bool), typeof(MonsterStatus),
            new System.Windows.PropertyMetadata(false, Update));

    public static readonly System.Windows.DependencyProperty ColorOverrideProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ColorOverride), typeof(string), typeof(MonsterStatus),
            new System.Windows.PropertyMetadata("green", Update));

    public static readonly System.Windows.DependencyProperty MatureProperty =
        System.Windows.DependencyProperty.Register(
            nameof(Mature), typeof(bool), typeof(MonsterStatus),
            new System.Windows.PropertyMetadata(false, Update));

    public static readonly System.Windows.DependencyProperty SidebarProperty =
        System.Windows.DependencyProperty.Register(
            nameof(Sidebar), typeof(bool), typeof(MonsterStatus),
            new System.Windows.PropertyMetadata(false, Update));

    public string State
    {
        get => (string)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public bool ReducedMotion
    {
        get => (bool)GetValue(ReducedMotionProperty);
        set => SetValue(ReducedMotionProperty, value);
    }

    public string ColorOverride
    {
        get => (string)GetValue(ColorOverrideProperty);
        set => SetValue(ColorOverrideProperty, value);
    }

    public bool Mature
    {
        get => (bool)GetValue(MatureProperty);
        set => SetValue(MatureProperty, value);
    }

    public bool Sidebar
    {
        get => (bool)GetValue(SidebarProperty);
        set => SetValue(SidebarProperty, value);
    }

    // The timer drives redraws; the stopwatch supplies the animation time.
    private readonly System.Windows.Threading.DispatcherTimer timer = new(
        System.Windows.Threading.DispatcherPriority.Render);
    private readonly System.Diagnostics.Stopwatch clock = new();
    /// <summary>
    /// State plus pose action last written to the badge, so the text is rebuilt only when either
    /// changes.
    /// </summary>
    private string lastAction = "";
    /// <summary>
    /// Starts at a random value from 0 to 11 and is passed to MonsterMotion.Sample with each pose.
    /// </summary>
    private int sequence = Random.Shared.Next(12);
    /// <summary>
    /// Kept so Unloaded detaches from the same window it subscribed to.
    /// </summary>
    private System.Windows.Window ownerWindow;

    public MonsterStatus()
    {
        InitializeComponent();
        timer.Tick += (_, _) => Tick();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => RenderState();
    }

    private static void Update(System.Windows.DependencyObject d,
        System.Windows.DependencyPropertyChangedEventArgs e)
    {
        var monster = (MonsterStatus)d;
        // Each switch into Working moves sequence by 5 modulo 12, so 9 becomes 2; because 5 and 12
        // share no factor, twelve switches visit every value once.
        if (e.Property == StateProperty && e.NewValue as string == "Working")
        {
            monster.sequence = (monster.sequence + 5) % 12;
        }

        // Any property change resets animation time to zero; RenderState stops the clock again if
        // animation is off.
        monster.clock.Restart();
        monster.RenderState();
    }

    private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // The event is static, so its handler is removed on Unloaded; otherwise it would keep the
        // control referenced.
        System.Windows.SystemParameters.StaticPropertyChanged += SystemChanged;
        ownerWindow = System.Windows.Window.GetWindow(this);
        if (ownerWindow is not null)
        {
            ownerWindow.StateChanged += WindowChanged;
        }

        clock.Start();
        RenderState();
    }

    private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        System.Windows.SystemParameters.StaticPropertyChanged -= SystemChanged;
        if (ownerWindow is not null)
        {
            ownerWindow.StateChanged -= WindowChanged;
        }

        ownerWindow = null;
        timer.Stop();
        clock.Stop();
    }

    private void WindowChanged(object sender, EventArgs e) => RenderState();
    private void SystemChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(System.Windows.SystemParameters.ClientAreaAnimation))
        {
            RenderState();
        }
    }

    private void RenderState()
    {
        // Tick dereferences Scene, so nothing is scheduled or drawn until Scene exists.
        if (Scene is null)
        {
            return;
        }

        // Minimized, hidden, offline, reduced-motion, and OS-disabled animation all render one still frame.
        var animate = IsLoaded && IsVisible && ownerWindow?.WindowState != System.Windows.WindowState.Minimized &&
            !ReducedMotion && System.Windows.SystemParameters.ClientAreaAnimation && State != "Offline";
        // Working and Evolving redraw every 50 ms, other states every 100 ms.
        timer.Interval = TimeSpan.FromMilliseconds(State is "Working" or "Evolving" ? 50 : 100);
        if (animate)
        {
            clock.Start();
            timer.Start();
        }
        else
        {
            timer.Stop();
            clock.Stop();
        }

        // One frame is drawn even when the timer is stopped, so the still pose at the frozen clock
        // time shows the latest properties.
        Tick();
    }

    private void Tick()
    {
        Scene.State = State;
        Scene.Time = clock.Elapsed.TotalSeconds;
        Scene.Mature = Mature;
        Scene.Sidebar = Sidebar;
        // Reduced is also set when the system turns off client-area animation, not only by
        // ReducedMotion.
        Scene.Reduced = ReducedMotion || !System.Windows.SystemParameters.ClientAreaAnimation;
        var pose = MonsterMotion.Sample(State, Scene.Time, ColorOverride, Scene.Reduced, sequence);
        // In the sidebar the sampled pose is copied with BodyScale set to 1.5.
        Scene.Pose = Sidebar ? pose with { BodyScale = 1.5 } : pose;
        Scene.InvalidateVisual();

        if (lastAction != State + Scene.Pose.Action || BadgeText.Text.Length == 0)
        {
            // Unlisted states, Idle included, get the default verb; the action follows a separator
            // only when it is non-empty.
            var verb = State switch
            {
                "Working" => "工作中",
                "Completed" => "完成！",
                "Evolving" => "進化中",
                "Paused" => "已暫停",
                "NeedsUser" => "需要你處理",
                "Offline" => "未連線",
                _ => "待命",
            };
            BadgeText.Text = $"{verb}{(Scene.Pose.Action.Length > 0 ? " · " + Scene.Pose.Action : "")}";
            lastAction = State + Scene.Pose.Action;
        }
    }
}
