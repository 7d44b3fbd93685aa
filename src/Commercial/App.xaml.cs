/*
 * Runs a WPF tray application that allows only one instance per logon session, using a named
 * mutex, and lets a second launch wake the first through a named auto-reset event before it exits.
 * The first instance loads settings and forces three of them off. It builds the license,
 * face-detection, presence and camera objects around that one settings object, shows the notch
 * window and a tray icon, and starts capture only when licensed or in trial. Wake signals arrive
 * on the thread pool and are marshalled to the UI thread. On exit the handles are released before
 * the components are disposed.
 */
using App2;
using App.Calibration;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ShoulderSurfingApp.Commercial;

public class App : Application
{
    /// <summary>
    /// Held from startup until OnExit; the Local\ prefix scopes it, and the wake event, to the
    /// current logon session.
    /// </summary>
    static Mutex singleInstanceMutex;
    static EventWaitHandle wakeUpEvent;
    static RegisteredWaitHandle wakeUpRegistration;
    const string SingleInstanceMutexName = @"Local\Gazecam_SingleInstance_Mutex";
    const string WakeUpEventName = @"Local\Gazecam_WakeUp_Event";
    FaceDetector faceDetector;
    PresenceMonitor presenceMonitor;
    CameraCapture cameraCapture;
    LicenseCommands licenseCommands;
    LicenseManager licenseManager;
    CommercialDynamicNotchWindow notchWindow;
    TrayIconHost? trayIconHost;
    bool contentLoaded;

    [DllImport("shell32.dll", EntryPoint = "SetCurrentProcessExplicitAppUserModelID", SetLastError = true)]
    static extern void SetAppUserModelId([MarshalAs(UnmanagedType.LPWStr)] string s);

    public App()
    {
        // Closing the notch window does not end the process; only Shutdown or ForceShutdown does.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogError(StringTable.GetString580(), e.ExceptionObject as Exception);
        // Setting Handled keeps UI-thread exceptions from terminating the app, unlike the
        // AppDomain handler above, which can only log.
        DispatcherUnhandledException += (_, e) => { LogError(StringTable.GetString581(), e.Exception); e.Handled = true; };
    }

    protected override void OnStartup(StartupEventArgs s)
    {
        base.OnStartup(s);
        try
        {
            try { SetAppUserModelId(StringTable.GetString365()); } catch { }

            var createdNew = false;
            ShieldSettings settings;
            // Owning the mutex on creation means createdNew is false when another instance holds
            // it. An abandoned mutex or any other creation error counts as a first instance, so
            // the app still starts.
            try { singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew); }
            catch (AbandonedMutexException) { createdNew = true; }
            catch (Exception ex) { LogError(StringTable.GetString367(), ex); createdNew = true; }

            // A second instance signals the running one's wake event and shuts down without
            // building anything.
            if (!createdNew)
            {
                LogInfo(StringTable.GetString368());
                try
                {
                    if (EventWaitHandle.TryOpenExisting(WakeUpEventName, out var h))
                    {
                        h.Set();
                        h.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    LogError(StringTable.GetString370(), ex);
                }

                Shutdown();
                return;
            }

            try
            {
                wakeUpEvent = new EventWaitHandle(false, EventResetMode.AutoReset, WakeUpEventName);
                // A timeout of -1 waits indefinitely and executeOnlyOnce false re-arms the wait.
                // Because the event is auto-reset, each later launch fires OnWakeUpSignaled once.
                // If this fails, startup continues but later launches cannot wake this instance.
                wakeUpRegistration = ThreadPool.RegisterWaitForSingleObject(wakeUpEvent, OnWakeUpSignaled, null, -1, false);
            }
            catch (Exception ex)
            {
                LogError(StringTable.GetString371(), ex);
            }

            LogInfo(StringTable.GetString372());

            settings = ShieldSettings.LoadSettings();
            // These flags are overridden after loading, whatever was saved, before any component
            // receives the settings.
            settings.DeveloperTestMode = false;
            settings.SoloTestMode = false;
            settings.EnableWalkAwayGuard = false;

            licenseManager = new LicenseManager();
            faceDetector = new FaceDetector();
            presenceMonitor = new PresenceMonitor();
            licenseCommands = new LicenseCommands(settings, presenceMonitor, licenseManager);
            cameraCapture = new CameraCapture(faceDetector, presenceMonitor, settings);

            // BindHost links the license manager to the same settings and presence monitor the
            // other components share.
            licenseManager.BindHost(settings, presenceMonitor);
            notchWindow = new CommercialDynamicNotchWindow(settings, cameraCapture, licenseCommands, licenseManager);
            MainWindow = notchWindow;
            notchWindow.Show();
            trayIconHost = new TrayIconHost(settings, cameraCapture, notchWindow);

            // Without a license or active trial the window and tray still appear but the camera
            // stays off.
            if (licenseManager.LicenseInfo.IsLicensed || licenseManager.LicenseInfo.IsTrialActive)
            {
                cameraCapture.Start();
            }
            else
            {
                LogInfo(StringTable.GetString373());
            }

            LogInfo(StringTable.GetString374());
            // Fire-and-forget: the trim runs on a pool continuation about 3.5 seconds later and
            // its task is discarded.
            _ = Task.Delay(3500).ContinueWith(_ => MemoryTrimmer.TrimWorkingSet());
        }
        catch (Exception ex)
        {
            LogError(StringTable.GetString375(), ex);
            MessageBox.Show(StringTable.GetString376() + ex.Message + StringTable.GetString377() + ex.StackTrace,
                StringTable.GetString378(), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    public static void ForceShutdown()
    {
        LogInfo(StringTable.GetString379());
        try
        {
            // Invoke lets callers on any thread run Shutdown on the UI thread. If there is no
            // Application or the call throws, the process exits with code 0.
            if (Current != null) Current.Dispatcher.Invoke(() => Current.Shutdown());
            else Environment.Exit(0);
        }
        catch
        {
            Environment.Exit(0);
        }
    }

    public static void LogInfo(string s)
    {
        // Logging errors are swallowed so a locked log file never breaks the caller.
        try
        {
            var line = $"{StringTable.GetString380()}{DateTime.Now.ToString(StringTable.GetString381())}{StringTable.GetString382()}{s}{StringTable.GetString383()}";
            Console.WriteLine(line);
            File.AppendAllText(StringTable.GetString384(), line);
        }
        catch
        {
        }
    }

    public static void LogError(string s, Exception ex)
    {
        // Here the line is built outside any try. A null ex leaves the message, stack and
        // inner-message parts empty.
        var line = $"{StringTable.GetString380()}{DateTime.Now.ToString(StringTable.GetString381())}{StringTable.GetString385()}{s}{StringTable.GetString386()}{ex?.Message}{StringTable.GetString383()}{ex?.StackTrace}{StringTable.GetString387()}{ex?.InnerException?.Message}{StringTable.GetString377()}";
        Console.Error.WriteLine(line);
        try { File.AppendAllText(StringTable.GetString384(), line); } catch { }
    }

    void OnWakeUpSignaled(object s, bool timedOut)
    {
        try
        {
            // Called on a pool thread; BeginInvoke queues HandleWakeUp to the dispatcher without
            // blocking.
            Dispatcher.BeginInvoke(new Action(HandleWakeUp));
        }
        catch (Exception ex)
        {
            LogError(StringTable.GetString388(), ex);
        }
    }

    protected override void OnExit(ExitEventArgs s)
    {
        LogInfo(StringTable.GetString389());
        try
        {
            // Unregistering first stops the pool wait from firing on a disposed handle.
            wakeUpRegistration?.Unregister(null);
            wakeUpEvent?.Dispose();
            wakeUpEvent = null;

            if (singleInstanceMutex != null)
            {
                // ReleaseMutex throws if this thread does not own the mutex; that is ignored so
                // disposal still runs.
                try { singleInstanceMutex.ReleaseMutex(); } catch { }
                singleInstanceMutex.Dispose();
                singleInstanceMutex = null;
            }
        }
        catch
        {
        }
        // Each component is null-checked because startup may have failed before creating it.
        licenseManager?.Shutdown();
        trayIconHost?.Dispose();
        cameraCapture?.Dispose();
        licenseCommands?.Dispose();
        base.OnExit(s);
    }

    public void InitializeComponent()
    {
        if (contentLoaded)
        {
            return;
        }
        contentLoaded = true;
        var uri = new Uri(StringTable.GetString390(), UriKind.Relative);
        LoadComponent(this, uri);
    }

    [STAThread]
    public static void Main()
    {
        var app
            = new App();
        app.InitializeComponent();
        app.Run();
    }

    void HandleWakeUp()
    {
        LogInfo(StringTable.GetString391());
        // notchWindow is null if startup failed before it was created.
        notchWindow?.ShowNotch();
    }
}
