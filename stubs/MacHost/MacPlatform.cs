// Stand-in for the Mac Catalyst platform, which can't run here: it does the part of the
// platform that the app needs and no more. It gives MAUI's plain net10.0 build what it lacks
// (Preferences in a JSON file, SecureStorage in memory, FileSystem folders, DeviceInfo, a main
// thread with a dispatcher), builds the app through MauiProgram.CreateMauiApp, creates its
// window with a handler whose MauiContext wraps the app's services, delivers alerts (each is
// recorded and its button pressed) and enables the pages it shows. It draws nothing: Program
// prints the current page as text.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using MauiApp1;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace MacHost;

public sealed class MacPlatform
{
    private static readonly BlockingCollection<Action> Queue = new();
    private static Thread? _uiThread;
    private static long _lastActivity;

    public static JsonPreferences Preferences { get; private set; } = null!;
    public static string DataFolder { get; private set; } = "";

    public MauiApp MauiApp { get; }
    public App App { get; }
    public Window Window { get; }
    public List<AlertArguments> Alerts { get; } = new();
    public event Action<AlertArguments>? AlertShown;
    public event Action? Quit;

    /// <summary>Once a process: the Essentials and the UI thread this host gives MAUI.</summary>
    public static void Initialize(string dataFolder)
    {
        if (_uiThread != null) return;
        DataFolder = Directory.CreateDirectory(dataFolder).FullName;
        Preferences = new JsonPreferences(Path.Combine(DataFolder, "preferences.json"));
        SetInternal(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        SetInternal(typeof(SecureStorage), "SetDefault", new HostSecureStorage());
        SetInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem(DataFolder));
        SetInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        SetInternal(typeof(MainThread), "SetCustomImplementation", (Func<bool>)IsUiThread, (Action<Action>)Post);
        DispatcherProvider.SetCurrent(new HostDispatcherProvider());

        _uiThread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine($"[ui] {e}"); }
                Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
            }
        }) { IsBackground = true, Name = "Main thread" };
        _uiThread.Start();
    }

    private static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    public static bool IsUiThread() => Thread.CurrentThread == _uiThread;

    public static void Post(Action action) => Queue.Add(action);

    /// <summary>Runs the function on the main thread and waits for its task.</summary>
    public static Task<T> RunAsync<T>(Func<Task<T>> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () =>
        {
            try { tcs.SetResult(await func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task;
    }

    public static Task RunAsync(Func<Task> func) => RunAsync(async () => { await func(); return true; });

    public static Task<T> RunAsync<T>(Func<T> func) => RunAsync(() => Task.FromResult(func()));

    /// <summary>Waits until the main thread has had nothing to do for the given time, at most maxWait.</summary>
    public static async Task SettleAsync(int quietMs = 800, int maxWaitMs = 15000)
    {
        var end = Environment.TickCount64 + maxWaitMs;
        Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
        while (Environment.TickCount64 < end)
        {
            await Task.Delay(100);
            if (Queue.Count == 0 && Environment.TickCount64 - Interlocked.Read(ref _lastActivity) >= quietMs) return;
        }
    }

    /// <summary>On the main thread: builds the app as the platform's app delegate does and opens its window.</summary>
    public MacPlatform()
    {
        MauiApp = MauiProgram.CreateMauiApp();
        var context = new MauiContext(new HostServices(MauiApp.Services, this));
        App = (App)MauiApp.Services.GetRequiredService<IApplication>();
        App.Handler = new HostHandler(context, this);
        App.PageAppearing += (_, page) => EnablePage(page);

        Window = (Window)((IApplication)App).CreateWindow(null);
        Window.Handler = new HostHandler(context, this);
        var alertManager = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Window)!;
        alertManager.GetType().GetMethod("Subscribe")!.Invoke(alertManager, null);
        Window.Page!.IsPlatformEnabled = true;
        if (Window.Page is NavigationPage nav) nav.CurrentPage.IsPlatformEnabled = true;
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    /// <summary>
    /// A page the platform shows is enabled, and what it asked for before (alerts) is delivered,
    /// as when the platform's navigation to it finishes.
    /// </summary>
    private static void EnablePage(Page page)
    {
        page.IsPlatformEnabled = true;
        typeof(Page).GetMethod("FlushPendingActions", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(page, [page, EventArgs.Empty]);
    }

    /// <summary>The page on top: the navigation stack's current page.</summary>
    public Page CurrentPage => Window.Page is NavigationPage nav ? nav.CurrentPage : Window.Page!;

    /// <summary>
    /// Unlike a platform alert, which waits for the user's tap, this returns an already finished
    /// task, so the page awaiting DisplayAlert goes on at once.
    /// </summary>
    private Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        lock (Alerts) Alerts.Add(alert);
        AlertShown?.Invoke(alert);
        // The only button, or the accept button, is pressed.
        return Task.FromResult(alert.Accept != null);
    }

    private sealed class HostServices(IServiceProvider inner, MacPlatform host) : IServiceProvider, IKeyedServiceProvider
    {
        private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

        public object? GetService(Type serviceType) => inner.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            AlertKey.Equals(serviceKey) && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? new Func<Page, AlertArguments, Task<bool>>(host.ShowAlert)
                : (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType}");
    }

    /// <summary>Handler of the application and its window: a MauiContext, and close/quit.</summary>
    private sealed class HostHandler(IMauiContext context, MacPlatform host) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext { get; private set; } = context;
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        /// <summary>
        /// Property changes are ignored and PlatformView stays null, whereas a platform handler
        /// passes each change to a native view; nothing is drawn as a result.
        /// </summary>
        public void UpdateValue(string property) { }
        public void DisconnectHandler() => VirtualView = null;

        public void Invoke(string command, object? args)
        {
            if (command is "CloseWindow" or "Terminate") host.Quit?.Invoke();
        }
    }

    private sealed class UiSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => MacPlatform.Post(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class HostDispatcherProvider : IDispatcherProvider
    {
        private readonly HostDispatcher _dispatcher = new();
        /// <summary>
        /// Every thread gets this one dispatcher, and all its work goes to the main-thread queue.
        /// MAUI's own provider gives null on a thread that has no dispatcher, so code that checks
        /// GetForCurrentThread for null finds one everywhere here.
        /// </summary>
        public IDispatcher? GetForCurrentThread() => _dispatcher;
    }

    private sealed class HostDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => !IsUiThread();

        public bool Dispatch(Action action)
        {
            Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => Post(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new HostTimer();
    }

    private sealed class HostTimer : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            _timer ??= new Timer(_ => Post(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private sealed class HostFileSystem(string root) : IFileSystem
    {
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "Cache")).FullName;
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "AppData")).FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>The keychain's stand-in: this host has none, so secure values last while it runs.</summary>
    private sealed class HostSecureStorage : ISecureStorage
    {
        private readonly ConcurrentDictionary<string, string> _values = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
        /// <summary>
        /// A null value is stored here, whereas MAUI's SecureStorage throws ArgumentNullException
        /// for a null value or a blank key.
        /// </summary>
        public Task SetAsync(string key, string value) => Task.FromResult(_values[key] = value);
        public bool Remove(string key) => _values.TryRemove(key, out _);
        public void RemoveAll() => _values.Clear();
    }

    private sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "Mac";
        public string Manufacturer => "Apple";
        public string Name => Environment.MachineName;
        public string VersionString => Version.ToString();
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.MacCatalyst;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }
}

/// <summary>Preferences kept in one JSON file, written on every change.</summary>
public sealed class JsonPreferences : IPreferences
{
    private readonly string _file;
    private readonly JsonObject _values;

    public JsonPreferences(string file)
    {
        _file = file;
        _values = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new() : new();
    }

    private static string Key(string key, string? sharedName) => sharedName == null ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_values) return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null) => Change(() => _values.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) =>
        Change(() =>
        {
            foreach (var key in _values.Select(kv => kv.Key).Where(k => sharedName == null || k.StartsWith(sharedName + "/")).ToList())
                _values.Remove(key);
        });

    /// <summary>
    /// Any value that JSON can serialize is kept, and null is kept as a JSON null, so ContainsKey
    /// still returns true. MAUI's Preferences throws NotSupportedException for types outside its
    /// supported list and removes the key when given null.
    /// </summary>
    public void Set<T>(string key, T value, string? sharedName = null) =>
        Change(() => _values[Key(key, sharedName)] = value == null ? null : JsonSerializer.SerializeToNode(value));

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_values)
            return _values.TryGetPropertyValue(Key(key, sharedName), out var node) && node != null ? node.Deserialize<T>()! : defaultValue;
    }

    private void Change(Action change)
    {
        lock (_values)
        {
            change();
            File.WriteAllText(_file, _values.ToJsonString());
        }
    }
}
