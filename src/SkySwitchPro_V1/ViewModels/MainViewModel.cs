/*
 * Connects the SkySwitch client to the WPF window. The client's events arrive on a background
 * thread and are marshalled onto the UI dispatcher; there each STATUS record is kept raw in
 * _lastStatus and formatted into the bound strings and brushes, with optional offsets. Connecting
 * opens the port at 115200 baud and sends HELLO; the link counts as connected only if the reply
 * carries a firmware or serial value. Dispatcher timers then poll STATUS every second, rewrite the
 * Boltwood file every 5 s and append a weather CSV row every 10 s; the last two run only while
 * connected and switched on. Settings go through the property setters at construction and are
 * saved debounced or at once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.CompilerServices;

using SkySwitchPro_V1.Core.Commands;
using SkySwitchPro_V1.Core.Client;
using SkySwitchPro_V1.Core.Models;
using SkySwitchPro_V1.Serial;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using SkySwitchPro_V1.Core.Protocol;
using SkySwitchPro_V1.Core.Settings;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;

namespace SkySwitchPro_V1.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Debounce timer for ScheduleSave: every change restarts it, and its tick saves once, 400 ms
    /// after the last change.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// True only while LoadSettings pushes stored values through the setters. It blocks saving and
    /// keeps DarkMode from sending a command.
    /// </summary>
    private bool _suspendSave;
    /// <summary>
    /// When set, SKYSWITCH lines that arrive outside a handshake update the firmware and serial
    /// texts; the first such line with either value clears it.
    /// </summary>
    private bool _awaitHelloInfo;
    /// <summary>
    /// Non-null only while ValidateSkySwitchHandshakeAsync waits for the HELLO reply. The read loop
    /// completes it from its own thread, which is why Client_RawLineReceived reads it with
    /// Volatile.Read.
    /// </summary>
    private TaskCompletionSource<(string? fw, string? sn)>? _handshakeTcs;

    /// <summary>
    /// Set while a DARK line from the device is applied, so that the DarkMode setter does not send
    /// the same value straight back.
    /// </summary>
    private bool _suppressDarkModeCommand;
    /// <summary>
    /// Last STATUS record, holding raw device values. Offsets are added each time it is shown or
    /// written and are never stored in it, so offset changes cannot stack.
    /// </summary>
    private StatusDto? _lastStatus;
    private readonly SkySwitchClient _client;
    /// <summary>
    /// Shared with the client; DisposeAsync also closes it directly as a last step.
    /// </summary>
    private readonly SerialPortTransport _transport = new();

    /// <summary>
    /// Depends on two properties, so the setters of IsConnected and PulseCooldownRemaining both
    /// raise a change for CanPulse.
    /// </summary>
    public bool CanPulse => IsConnected && PulseCooldownRemaining == 0;



    
    /// <summary>
    /// UI dispatcher; every binding update coming from a background-thread event is posted through
    /// it.
    /// </summary>
    private readonly Dispatcher _ui;
    private readonly DispatcherTimer _statusTimer;
    private readonly DispatcherTimer _boltwoodTimer;
    private readonly DispatcherTimer _weatherStatsTimer;

    // Uptime
    private string _uptime = "-";
    public string Uptime
    {
        get => _uptime;
        set
        {
            _uptime = value;
            OnPropertyChanged();
        }
    }

    // Temperature
    private string _temp = "-";
    public string Temp
    {
        get => _temp;
        set
        {
            _temp = value;
            OnPropertyChanged();
        }
    }

    // Humidity
    private string _rh = "-";
    public string Rh
    {
        get => _rh;
        set
        {
            _rh = value;
            OnPropertyChanged();
        }
    }

    // Pressure
    private string _press = "-";
    public string Press
    {
        get => _press;
        set
        {
            _press = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<string> Ports { get; } = new();

    private string? _selectedPort;
    /// <summary>
    /// Changing the port re-evaluates whether Connect can run.
    /// </summary>
    public string? SelectedPort
    {
        get => _selectedPort;
        set
        {
            _selectedPort = value;
            OnPropertyChanged();
            UpdateCommands();
        }
    }
    
    /// <summary>
    /// Unsubscribing first stops read-loop events from posting UI work during teardown. The
    /// transport is closed even when not connected; a second close is harmless because CloseAsync
    /// swaps the port out before disposing it. The semaphores are disposed last, after the timers
    /// that start writes have been stopped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // 1) SkySwitchClient event’lerini kes (dispose edilse bile güvenlik için)
        try
        {
            _client.StatusReceived -= Client_StatusReceived;
            _client.Error -= Client_Error;
            _client.RawLineReceived -= Client_RawLineReceived;
        }
        catch { }

        // 2) Bağlıysak düzgün kapat (timerlar da durur)
        if (IsConnected)
        {
            try
            {
                await DisconnectAsync().ConfigureAwait(false);
            }
            catch
            {
                // UI tear-down sırasında patlamasın
            }
        }

        // 3) Son güvenlik: transport kapalı olsun
        try
        {
            await _transport.CloseAsync().ConfigureAwait(false);
        }
        catch { }

        // 4) Timer’ları kesin durdur (Dispose yok ama Stop çok iyi)
        try { _statusTimer?.Stop(); } catch { }
        try { _boltwoodTimer?.Stop(); } catch { }
        try { _weatherStatsTimer?.Stop(); } catch { }
        try { _saveTimer?.Stop(); } catch { }

        // 5) Semaphore dispose
        try { _boltwoodWriteLock.Dispose(); } catch { }
        try { _weatherStatsWriteLock.Dispose(); } catch { }
    }

    public bool IsSkySwitchConnected => IsConnected;

    // --- Unified connection model (USB + mount data validity) ---
    private bool _isConnected;
    /// <summary>
    /// Acts only on a real change. Each change also starts or stops the logging timers through
    /// UpdateLoggingState and re-evaluates every command.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            if (_isConnected == value) return;
            _isConnected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanPulse));

            UpdateLoggingState();
            UpdateCommands();
        }
    }

    private string _connectionStatusText = "DISCONNECTED";
    public string ConnectionStatusText
    {
        get => _connectionStatusText;
        private set { _connectionStatusText = value; OnPropertyChanged(); }
    }

    private Brush _connectionStatusBrush = Brushes.IndianRed;
    public Brush ConnectionStatusBrush
    {
        get => _connectionStatusBrush;
        private set { _connectionStatusBrush = value; OnPropertyChanged(); }
    }

    private string _skySwitchConnText = "Not connected";
    public string SkySwitchConnText
    {
        get => _skySwitchConnText;
        private set { _skySwitchConnText = value; OnPropertyChanged(); }
    }

    private Brush _skySwitchConnBrush = Brushes.IndianRed;
    public Brush SkySwitchConnBrush
    {
        get => _skySwitchConnBrush;
        private set { _skySwitchConnBrush = value; OnPropertyChanged(); }
    }

    private string _portStatusText = "Port: -";
    public string PortStatusText
    {
        get => _portStatusText;
        private set { _portStatusText = value; OnPropertyChanged(); }
    }

    // Start false: until STATUS arrives, decide by IsConnected (+ optional timeout)
    private bool _hasStatus = false;
    public bool HasStatus
    {
        get => _hasStatus;
        private set { _hasStatus = value; OnPropertyChanged(); }
    }

    private bool _mountOn = false;
    public bool MountOn
    {
        get => _mountOn;
        private set { _mountOn = value; OnPropertyChanged(); }
    }

    private string _utcTimeText = "UTC: --:--:--";
    public string UtcTimeText
    {
        get => _utcTimeText;
        private set { _utcTimeText = value; OnPropertyChanged(); }
    }

    // Status bar
    private string _timeScheduleText = "Time schedule: OFF";
    public string TimeScheduleText
    {
        get => _timeScheduleText;
        private set { _timeScheduleText = value; OnPropertyChanged(); }
    }

    private Brush _timeScheduleBrush = Brushes.IndianRed;
    public Brush TimeScheduleBrush
    {
        get => _timeScheduleBrush;
        private set { _timeScheduleBrush = value; OnPropertyChanged(); }
    }

    private string _refractionText = "Refraction: OFF";
    public string RefractionText
    {
        get => _refractionText;
        private set { _refractionText = value; OnPropertyChanged(); }
    }

    private Brush _refractionBrush = Brushes.IndianRed;
    public Brush RefractionBrush
    {
        get => _refractionBrush;
        private set { _refractionBrush = value; OnPropertyChanged(); }
    }

    private string _offsetsText = "Offsets: OFF";
    public string OffsetsText
    {
        get => _offsetsText;
        private set { _offsetsText = value; OnPropertyChanged(); }
    }

    private Brush _offsetsBrush = Brushes.IndianRed;
    public Brush OffsetsBrush
    {
        get => _offsetsBrush;
        private set { _offsetsBrush = value; OnPropertyChanged(); }
    }

    private string _darkModeText = "Dark mode: OFF";
    public string DarkModeText
    {
        get => _darkModeText;
        private set { _darkModeText = value; OnPropertyChanged(); }
    }

    private Brush _darkModeBrush = Brushes.IndianRed;
    public Brush DarkModeBrush
    {
        get => _darkModeBrush;
        private set { _darkModeBrush = value; OnPropertyChanged(); }
    }

    private string _boltwoodText = "Boltwood: OFF";
    public string BoltwoodText
    {
        get => _boltwoodText;
        private set { _boltwoodText = value; OnPropertyChanged(); }
    }

    private Brush _boltwoodBrush = Brushes.IndianRed;
    public Brush BoltwoodBrush
    {
        get => _boltwoodBrush;
        private set { _boltwoodBrush = value; OnPropertyChanged(); }
    }

    private string _weatherLogText = "Weather log: OFF";
    public string WeatherLogText
    {
        get => _weatherLogText;
        private set { _weatherLogText = value; OnPropertyChanged(); }
    }

    private Brush _weatherLogBrush = Brushes.IndianRed;
    public Brush WeatherLogBrush
    {
        get => _weatherLogBrush;
        private set { _weatherLogBrush = value; OnPropertyChanged(); }
    }

    private string _lastErrorText = "";
    public string LastErrorText
    {
        get => _lastErrorText;
        private set { _lastErrorText = value; OnPropertyChanged(); }
    }

    // Mount connection status - based on UTC data validity
    private string _mountConnText = "Not connected";
    public string MountConnText
    {
        get => _mountConnText;
        private set { _mountConnText = value; OnPropertyChanged(); }
    }

    private Brush _mountConnBrush = Brushes.IndianRed;
    public Brush MountConnBrush
    {
        get => _mountConnBrush;
        private set { _mountConnBrush = value; OnPropertyChanged(); }
    }

    // Dewpoint (computed from temp + RH)
    private string _dewPoint = "--";
    public string DewPoint
    {
        get => _dewPoint;
        private set { _dewPoint = value; OnPropertyChanged(); }
    }

    // GPS data
    private string _gpsSatsText = "-";
    public string GpsSatsText
    {
        get => _gpsSatsText;
        private set { _gpsSatsText = value; OnPropertyChanged(); }
    }

    private string _gpsLonText = "-";
    public string GpsLonText
    {
        get => _gpsLonText;
        private set { _gpsLonText = value; OnPropertyChanged(); }
    }

    private string _gpsLatText = "-";
    public string GpsLatText
    {
        get => _gpsLatText;
        private set { _gpsLatText = value; OnPropertyChanged(); }
    }

    private string _gpsAltText = "-";
    public string GpsAltText
    {
        get => _gpsAltText;
        private set { _gpsAltText = value; OnPropertyChanged(); }
    }

    // GPS connection status - based on GPS data validity
    private string _gpsConnText = "Not connected";
    public string GpsConnText
    {
        get => _gpsConnText;
        private set { _gpsConnText = value; OnPropertyChanged(); }
    }

    private Brush _gpsConnBrush = Brushes.IndianRed;
    public Brush GpsConnBrush
    {
        get => _gpsConnBrush;
        private set { _gpsConnBrush = value; OnPropertyChanged(); }
    }

    // Weather sensor connection status - separate binding for BME/weather sensor data
    private string _weatherConnText = "Not connected";
    public string WeatherConnText
    {
        get => _weatherConnText;
        private set { _weatherConnText = value; OnPropertyChanged(); }
    }

    private Brush _weatherConnBrush = Brushes.IndianRed;
    public Brush WeatherConnBrush
    {
        get => _weatherConnBrush;
        private set { _weatherConnBrush = value; OnPropertyChanged(); }
    }

    private string _softwareVersionText = "--";
    public string SoftwareVersionText
    {
        get => _softwareVersionText;
        private set { _softwareVersionText = value; OnPropertyChanged(); }
    }

    private string _firmwareVersionText = "--";
    public string FirmwareVersionText
    {
        get => _firmwareVersionText;
        private set { _firmwareVersionText = value; OnPropertyChanged(); }
    }

    private string _serialNumberText = "--";
    public string SerialNumberText
    {
        get => _serialNumberText;
        private set { _serialNumberText = value; OnPropertyChanged(); }
    }
    
    /// <summary>
    /// Seconds left before another pulse is allowed. Pulse sets it to 32, and each status timer
    /// tick lowers it by one, so it only counts down while that timer runs.
    /// </summary>
    private int _pulseCooldownRemaining = 0;
    public int PulseCooldownRemaining
    {
        get => _pulseCooldownRemaining;
        private set
        {
            if (_pulseCooldownRemaining == value)
                return;

            _pulseCooldownRemaining = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanPulse));
            UpdateCommands();
        }
    }

    private bool _enableBoltwood;
    /// <summary>
    /// Switching on fills an empty path with the default file and creates that file, then saves at
    /// once instead of waiting for the debounce. UpdateLoggingState starts the 5 s Boltwood timer
    /// only if the link is also connected.
    /// </summary>
    public bool EnableBoltwood
    {
        get => _enableBoltwood;
        set
        {
            if (_enableBoltwood == value) return;

            _enableBoltwood = value;
            OnPropertyChanged();

            UpdateBoltwoodStatusBar();

            // eğer Boltwood’u aç ve path boşsa default bas
            if (_enableBoltwood && string.IsNullOrWhiteSpace(_boltwoodPath))
            {
                _boltwoodPath = SettingsStore.DefaultBoltwoodPath();
                OnPropertyChanged(nameof(BoltwoodPath));
            }

            if (_enableBoltwood)
                EnsureBoltwoodFileExists();

            ScheduleSave();
            SaveSettingsNow();
            UpdateLoggingState();
        }
    }

    private string _boltwoodPath = "";
    /// <summary>
    /// Setting the path only queues a debounced save; the file is created by the dialog or when
    /// Boltwood is switched on.
    /// </summary>
    public string BoltwoodPath
    {
        get => _boltwoodPath;
        set
        {
            if (_boltwoodPath == value) return;
            _boltwoodPath = value;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    // --- Weather statistics logging ---
    private static readonly TimeSpan WeatherStatsInterval = TimeSpan.FromSeconds(10);
    private bool _enableWeatherStats;
    /// <summary>
    /// Works like EnableBoltwood: it defaults the path, creates the CSV with its header line, saves
    /// at once, and lets UpdateLoggingState start the 10 s timer when connected.
    /// </summary>
    public bool EnableWeatherStats
    {
        get => _enableWeatherStats;
        set
        {
            if (_enableWeatherStats == value) return;

            _enableWeatherStats = value;
            OnPropertyChanged();
            UpdateWeatherLogStatusBar();

            // eğer stats’i aç ve path boşsa default bas
            if (_enableWeatherStats && string.IsNullOrWhiteSpace(_weatherStatsPath))
            {
                _weatherStatsPath = SettingsStore.DefaultStatsPath();
                OnPropertyChanged(nameof(WeatherStatsPath));
            }

            if (_enableWeatherStats)
                EnsureWeatherStatsFileExists();

            ScheduleSave();
            SaveSettingsNow();
            UpdateLoggingState();
        }
    }

    private string _weatherStatsPath = "";
    public string WeatherStatsPath
    {
        get => _weatherStatsPath;
        set
        {
            if (_weatherStatsPath == value) return;
            _weatherStatsPath = value;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    private bool _darkMode;
    /// <summary>
    /// A change made in the UI is sent as DARK;val=1 or DARK;val=0, except while settings load,
    /// while the device's own DARK line is applied, or while disconnected. A failed send only sets
    /// LastErrorText.
    /// </summary>
    public bool DarkMode
    {
        get => _darkMode;
        set
        {
            if (_darkMode == value) return;

            _darkMode = value;
            OnPropertyChanged();

            UpdateDarkModeStatusBar();

            // csak UI->cihaz, echo’da KAPALI!
            if (!_suspendSave && !_suppressDarkModeCommand && IsConnected)
            {
                try { _client.SetDarkMode(value); }
                catch (Exception ex) { LastErrorText = ex.Message; }
            }

            ScheduleSave();
        }
    }


    // --- Corrections / offsets ---
    private bool _applyOffsets;
    /// <summary>
    /// Toggling redraws Temp, Rh, Press and DewPoint from the last status right away instead of
    /// waiting for the next STATUS.
    /// </summary>
    public bool ApplyOffsets
    {
        get => _applyOffsets;
        set
        {
            if (_applyOffsets == value) return;

            _applyOffsets = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OffsetsStatusText));
            
            // Apply offset change to UI immediately
            ApplyOffsetsToLastStatus();

            UpdateOffsetsStatusBar();
            
            

            ScheduleSave();
        }
    }


    public string OffsetsStatusText => ApplyOffsets ? "Offsets: ON" : "Offsets: OFF";

    private double _tempOffsetC;
    /// <summary>
    /// The 1e-6 tolerance treats float-equal values as no change; any real change redraws the
    /// readings and queues a save. The pressure and humidity offsets below work the same way.
    /// </summary>
    public double TempOffsetC
    {
        get => _tempOffsetC;
        set
        {
            if (Math.Abs(_tempOffsetC - value) < 0.000001) return;
            _tempOffsetC = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(TempOffsetText));
            ApplyOffsetsToLastStatus();
            ScheduleSave();
        }
    }

    public string TempOffsetText => $"{TempOffsetC:0.0}";

    private double _pressOffsetHpa;
    public double PressOffsetHpa
    {
        get => _pressOffsetHpa;
        set
        {
            if (Math.Abs(_pressOffsetHpa - value) < 0.000001) return;
            _pressOffsetHpa = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PressOffsetText));
            ApplyOffsetsToLastStatus();
            ScheduleSave();
        }
    }

    public string PressOffsetText => $"{PressOffsetHpa:0.0}";

    private double _rhOffsetPct;
    public double RhOffsetPct
    {
        get => _rhOffsetPct;
        set
        {
            if (Math.Abs(_rhOffsetPct - value) < 0.000001) return;
            _rhOffsetPct = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RhOffsetText));
            ApplyOffsetsToLastStatus();
            ScheduleSave();
        }
    }

    public string RhOffsetText => $"{RhOffsetPct:0.0}";

    public RelayCommand SetOffsetsCommand { get; }

    public RelayCommand RefreshPortsCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand DisconnectCommand { get; }
    public RelayCommand PulseCommand { get; }
    public RelayCommand SetBoltwoodPathCommand { get; }
    public RelayCommand SetWeatherStatsPathCommand { get; }
    
    
    private readonly SettingsStore _settingsStore = new();
    private AppSettings _settings = new();
    private readonly SemaphoreSlim _boltwoodWriteLock = new(1, 1);
    private readonly SemaphoreSlim _weatherStatsWriteLock = new(1, 1);

    /// <summary>
    /// Order matters. The save timer exists before LoadSettings because its setters call
    /// ScheduleSave. The logging timers are created afterwards, which is why UpdateLoggingState
    /// tolerates null timers. The UpdateLoggingState at the end applies the loaded switches once
    /// the timers exist.
    /// </summary>
    public MainViewModel(Dispatcher ui)
    {
        _ui = ui ?? throw new ArgumentNullException(nameof(ui));

        SoftwareVersionText = GetSoftwareVersionText();

        _saveTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, _ui)
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // Stopping first makes the debounce fire once for each burst of changes.
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveSettingsNow();
        };

        LoadSettings();

        _client = new SkySwitchClient(_transport);
        _client.StatusReceived += Client_StatusReceived;
        _client.Error += Client_Error;
        _client.RawLineReceived += Client_RawLineReceived;

        RefreshPortsCommand = new RelayCommand(RefreshPorts);

        ConnectCommand = new AsyncRelayCommand(
            async () => { await ConnectAsync().ConfigureAwait(false); },
            CanConnect);

        DisconnectCommand = new AsyncRelayCommand(
            async () => { await DisconnectAsync().ConfigureAwait(false); },
            () => IsConnected);

        SetOffsetsCommand = new RelayCommand(SetOffsets);

        PulseCommand = new RelayCommand(Pulse, () => CanPulse);

        // Both path dialogs are enabled only while connected.
        SetBoltwoodPathCommand = new RelayCommand(SetBoltwoodPath, () => IsConnected);

        SetWeatherStatsPathCommand = new RelayCommand(SetWeatherStatsPath, () => IsConnected);

        // Timer runs on UI thread
        _statusTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, _ui)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Each 1 s tick polls STATUS and lowers the pulse cooldown by one.
        _statusTimer.Tick += (_, _) =>
        {
            if (IsConnected)
                RequestStatus();

            if (PulseCooldownRemaining > 0)
                PulseCooldownRemaining--;
        };

        _boltwoodTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, _ui)
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // The task is not awaited. TryWriteBoltwoodFileAsync checks the connection and the switch
        // itself, and serialises writes with its own lock.
        _boltwoodTimer.Tick += (_, _) => TryWriteBoltwoodFileAsync();

        _weatherStatsTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, _ui)
        {
            Interval = WeatherStatsInterval
        };
        // Skips the tick when disconnected or switched off. The append is not awaited, so appends
        // that overlap queue on _weatherStatsWriteLock.
        _weatherStatsTimer.Tick += (_, _) =>
        {
            if (!IsConnected) return;
            if (!EnableWeatherStats) return;
            TryAppendWeatherStatsLineAsync();
        };
        
        UpdateLoggingState();
        RefreshPorts();
        UpdateCommands();
    }


    /// <summary>
    /// Runs on the read loop's thread for every line. While a handshake is pending, the first
    /// non-empty line decides it: a SKYSWITCH or INFO line resolves it with that line's fw and sn
    /// values, and any other line resolves it empty, which makes the connect fail. Outside a
    /// handshake, DARK lines set the toggle on the UI thread, and SKYSWITCH lines update the
    /// firmware and serial texts only while _awaitHelloInfo is set.
    /// </summary>
    private void Client_RawLineReceived(object? sender, string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;

        // 0) connect handshake varsa onu çözdür
        var hs = Volatile.Read(ref _handshakeTcs);
        if (hs != null)
        {
            // SKYSWITCH;fw=1.0.7;sn=SS-00001
            // veya INFO;...
            if (line.StartsWith("SKYSWITCH;", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("INFO;", StringComparison.OrdinalIgnoreCase))
            {
                string? fw = null;
                string? sn = null;

                // Segments are matched by prefix, ignoring case, so 'FW=2' gives fw '2'; a key
                // that is absent leaves its value null.
                foreach (var part in line.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Trim();

                    if (kv.StartsWith("fw=", StringComparison.OrdinalIgnoreCase))
                        fw = kv.Substring(3).Trim();
                    else if (kv.StartsWith("sn=", StringComparison.OrdinalIgnoreCase))
                        sn = kv.Substring(3).Trim();
                }

                // İlk validate edilen fw/sn'i handshake'e bas
                hs.TrySetResult((fw, sn));
                return;
            }

            // başka satır geldiyse handshake'i boş sonuçla bitir
            hs.TrySetResult((null, null));
            return;
        }

        // 1) DARK; cihazdan gelen tek doğruluk
        if (line.StartsWith("DARK;", StringComparison.Ordinal))
        {
            // The prefix test ignores nothing and is case-sensitive. A DARK line whose val is not
            // 0 or 1 is dropped without touching the toggle, and the method still returns below.
            if (KeyValueLineParser.TryParse(line, out var tag, out var kv) &&
                string.Equals(tag, "DARK", StringComparison.Ordinal) &&
                KeyValueLineParser.TryGetBool01(kv, "val", out var darkVal))
            {
                // Applied on the UI thread with the echo suppressed, then saved immediately. The
                // finally clears the flag even if the setter throws.
                _ = _ui.InvokeAsync(() =>
                {
                    _suppressDarkModeCommand = true;
                    try
                    {
                        DarkMode = darkVal;
                        SaveSettingsNow();
                    }
                    finally
                    {
                        _suppressDarkModeCommand = false;
                    }
                });
            }

            return; // DARK; satırıydı, bırak
        }

        // 2) Handshake mode (INFO/SKYSWITCH satırları)
        if (!_awaitHelloInfo)
            return;

        // sadece SKYSWITCH satırlarını kabul et (spam ignore)
        if (!line.StartsWith("SKYSWITCH;", StringComparison.OrdinalIgnoreCase))
            return;

        string? fw2 = null;
        string? sn2 = null;

        foreach (var part in line.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Trim();

            if (kv.StartsWith("fw=", StringComparison.OrdinalIgnoreCase))
                fw2 = kv.Substring(3).Trim();
            else if (kv.StartsWith("sn=", StringComparison.OrdinalIgnoreCase))
                sn2 = kv.Substring(3).Trim();
        }

        // Only non-blank values overwrite the displayed texts, and the first line that carries
        // either one ends the wait.
        if (!string.IsNullOrWhiteSpace(fw2) || !string.IsNullOrWhiteSpace(sn2))
        {
            _awaitHelloInfo = false;

            _ = _ui.InvokeAsync(() =>
            {
                if (!string.IsNullOrWhiteSpace(fw2))
                    FirmwareVersionText = fw2;

                if (!string.IsNullOrWhiteSpace(sn2))
                    SerialNumberText = sn2;
            });
        }
    }





    /// <summary>
    /// Posts each record to the UI thread and derives every displayed value from it. Example with
    /// offsets on (+0.5 °C, +2 %, -1 hPa): TempCx10 215, Rhx10 480 and PressHpaX10 10132 become
    /// 22.0 °C, 50.0 % and 1012.2 hPa. Humidity is clamped to 0..100 after the offset is added, so
    /// 99.0 % plus 2 shows 100.0 %.
    /// </summary>
    private void Client_StatusReceived(object? sender, StatusDto st)
    {
        _ = _ui.InvokeAsync(() =>
        {
            // Uptime
            _lastStatus = st;
            Uptime = $"{st.UptimeSeconds} s";
            MountOn = st.MountOn;

            HasStatus = true;

            // Environment: Temp/RH/Press
            double tempC = st.TempCx10 / 10.0;
            double rh    = st.Rhx10   / 10.0;
            double press = st.PressHpaX10 / 10.0;

            if (ApplyOffsets)
            {
                tempC += TempOffsetC;
                rh    += RhOffsetPct;
                press += PressOffsetHpa;
            }

            rh = Math.Clamp(rh, 0.0, 100.0);

            Temp  = $"{tempC:F1} °C";
            Rh    = $"{rh:F1} %";
            Press = $"{press:F1} hPa";

            // Dew point
            if (st.BmeOk && rh > 0)
            {

                // Reached only with a working BME sensor and positive humidity; in every other
                // case the dew point shows '--'.
                DewPoint = $"{CalcDewPointC(tempC, rh):F1} °C";

            }
            else
            {
                DewPoint = "--";
            }

            // GPS data
            if (IsConnected && st.GpsOk && st.GpsValid)
            {
                GpsSatsText = $"{st.Sats}";

                // Divides the fixed-point values: LatE7 -125000000 becomes -12.5, shown as 12° 30′
                // 00.00″ S, and AltCm 12340 becomes 123.4 m. Without a fix, the branch below still
                // shows satellites and a waiting text; without a GPS module, dashes are shown.
                double lat = st.LatE7 / 1e7;
                double lon = st.LonE7 / 1e7;
                double alt = st.AltCm / 100.0;

                GpsLonText = FormatDms(lon, true);
                GpsLatText = FormatDms(lat, false);
                GpsAltText = $"{alt:F1} m";
            }
            else if (IsConnected && st.GpsOk && !st.GpsValid)
            {
                // GPS module OK but no fix yet
                GpsSatsText = $"{st.Sats}";
                GpsLatText =  "waiting for GPS data";
                GpsLonText =  "waiting for GPS data";
                GpsAltText =  "waiting for GPS data";
            }
            else
            {
                GpsSatsText = "-";
                GpsLatText  = "-";
                GpsLonText  = "-";
                GpsAltText  = "-";
            }

            // UTC time from GPS
            if (st.UtcOk && st.UtcHms > 0)
            {
                // UtcHms packs HHmmss into one integer: 93005 gives hh 9, mm 30 and ss 5, shown as
                // 09:30:05.
                int hh = st.UtcHms / 10000;
                int mm = (st.UtcHms / 100) % 100;
                int ss = st.UtcHms % 100;
                UtcTimeText = $"UTC: {hh:00}:{mm:00}:{ss:00}";
            }
            else
            {
                UtcTimeText = "UTC: --:--:--";
            }

            // Mount connection status - requires IsConnected AND HasStatus
            bool mountConnected = IsConnected && HasStatus;
            // HasStatus was set true above, so this indicator follows IsConnected.
            MountConnText = mountConnected ? "Connected" : "Not connected";
            MountConnBrush = mountConnected ? Brushes.LightGreen : Brushes.IndianRed;

            // The GPS and weather indicators follow the module flags in each record, not whether
            // their data is valid.
            GpsConnText  = (IsConnected && st.GpsOk) ? "Connected" : "Not connected";
            GpsConnBrush = (IsConnected && st.GpsOk) ? Brushes.LightGreen : Brushes.IndianRed;

            WeatherConnText  = (IsConnected && st.BmeOk) ? "Connected" : "Not connected";
            WeatherConnBrush = (IsConnected && st.BmeOk) ? Brushes.LightGreen : Brushes.IndianRed;
        })
        .Task.ContinueWith(t =>
        {
            _ = t.IsFaulted;
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Raised when the read loop fails, for example when the port disappears. On the UI thread it
    /// starts closing the client without waiting, stops the three device timers, and resets every
    /// reading and indicator. Setting IsConnected to false also stops the logging timers and
    /// disables the commands that need a connection.
    /// </summary>
    private void Client_Error(object? sender, Exception ex)
    {
        _ = _ui.InvokeAsync(() =>
        {
            try { _client.DisconnectAsync(); } catch { }

            _statusTimer.Stop();
            _boltwoodTimer.Stop();
            _weatherStatsTimer.Stop();

            IsConnected = false;
            HasStatus = false;
            LastErrorText = ex.Message;

            ResetLiveData();

            ConnectionStatusText = "DISCONNECTED";
            ConnectionStatusBrush = Brushes.IndianRed;
            SkySwitchConnText = "Not connected";
            SkySwitchConnBrush = Brushes.IndianRed;
            PortStatusText = "Port: -";

            UtcTimeText = "UTC: --:--:--";

            UpdateCommands();
        })
        .Task.ContinueWith(t =>
        {
            _ = t.IsFaulted;
        }, TaskScheduler.Default);
    }
    
    /// <summary>
    /// Rebuilds the list sorted without regard to case. The current selection survives if its port
    /// still exists; otherwise the first port is chosen. With no ports the selection is left as it
    /// was, but CanConnect then stays false.
    /// </summary>
    public void RefreshPorts()
    {
        var ports = SerialPort.GetPortNames();

        Ports.Clear();
        Array.Sort(ports, StringComparer.OrdinalIgnoreCase);

        foreach (var p in ports)
            Ports.Add(p);

        if (Ports.Count > 0)
        {
            if (SelectedPort == null || !Ports.Contains(SelectedPort))
                SelectedPort = Ports[0];
        }

        UpdateCommands();
    }

    /// <summary>
    /// Needs a selection and at least one listed port, and no open link.
    /// </summary>
    private bool CanConnect() =>
        !IsConnected &&
        !string.IsNullOrWhiteSpace(SelectedPort) &&
        Ports.Count > 0;

    /// <summary>
    /// The completion source is created before HELLO is written, so a fast reply cannot be missed.
    /// The result is ok only when a reply arrives within timeoutMs (2000 by default) and carries a
    /// non-blank fw or sn. The finally clears the field so later SKYSWITCH lines take the normal
    /// path.
    /// </summary>
    private async Task<(bool ok, string? fw, string? sn)> ValidateSkySwitchHandshakeAsync(int timeoutMs = 2000)
    {
        _handshakeTcs = new TaskCompletionSource<(string? fw, string? sn)>();

        try
        {
            _client.Hello();

            // Task.Delay acts as the timeout; if it finishes first, the pending source is dropped
            // by the finally.
            var completed = await Task.WhenAny(_handshakeTcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (completed != _handshakeTcs.Task)
                return (false, null, null);

            var (fw, sn) = await _handshakeTcs.Task.ConfigureAwait(false);
            bool ok = !string.IsNullOrWhiteSpace(fw) || !string.IsNullOrWhiteSpace(sn);
            return (ok, fw, sn);
        }
        finally
        {
            _handshakeTcs = null;
        }
    }
    /// <summary>
    /// Refreshes the port list, opens the port at 115200 baud, waits 1.5 s, and runs the HELLO
    /// handshake; only then is the link marked connected and polling started. A failed handshake or
    /// any exception closes the client again and resets the display. The finally always
    /// re-evaluates the commands.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (IsConnected) return;
        if (string.IsNullOrWhiteSpace(SelectedPort)) return;

        // Captured before RefreshPorts runs, because RefreshPorts may replace SelectedPort with
        // the first available port.
        var portToConnect = SelectedPort;

        await _ui.InvokeAsync(RefreshPorts).Task.ConfigureAwait(false);

        if (!Ports.Contains(portToConnect))
        {
            await _ui.InvokeAsync(() =>
            {
                LastErrorText = $"Port {portToConnect} is no longer available. Please check the USB connection and select a valid port.";
                ConnectionStatusText = "DISCONNECTED";
                ConnectionStatusBrush = Brushes.IndianRed;
            }).Task.ConfigureAwait(false);

            return;
        }

        try
        {
            await _client.ConnectAsync(portToConnect, 115200).ConfigureAwait(false);
            await Task.Delay(1500).ConfigureAwait(false);

            var (ok, skySwitchFw, skySwitchSn) = await ValidateSkySwitchHandshakeAsync().ConfigureAwait(false);
            if (!ok)
            {
                try { await _client.DisconnectAsync().ConfigureAwait(false); } catch { }

                await _ui.InvokeAsync(() =>
                {
                    IsConnected = false;
                    LastErrorText = "Invalid COM port (not a SkySwitch). Select the correct port.";

                    ConnectionStatusText = "DISCONNECTED";
                    ConnectionStatusBrush = Brushes.IndianRed;

                    SkySwitchConnText = "Not connected";
                    SkySwitchConnBrush = Brushes.IndianRed;

                    MountOn = false;

                    MountConnText = "Not connected";
                    MountConnBrush = Brushes.IndianRed;

                    GpsConnText = "Not connected";
                    GpsConnBrush = Brushes.IndianRed;

                    WeatherConnText = "Not connected";
                    WeatherConnBrush = Brushes.IndianRed;

                    PortStatusText = "Port: -";
                    UtcTimeText = "UTC: --:--:--";

                    TimeScheduleText = "Time schedule: OFF";
                    TimeScheduleBrush = Brushes.IndianRed;

                    RefractionText = "Refraction: OFF";
                    RefractionBrush = Brushes.IndianRed;

                    UpdateCommands();
                }).Task.ConfigureAwait(false);

                return;
            }

            await _ui.InvokeAsync(() =>
            {
                // A failed PING is ignored here; write errors surface through the status poll
                // instead.
                try { _client.Ping(); } catch { }

                _awaitHelloInfo = false;

                // Becoming connected starts the Boltwood and weather timers if they are switched
                // on.
                IsConnected = true;
                LastErrorText = "";

                ConnectionStatusText = "CONNECTED";
                ConnectionStatusBrush = Brushes.LightGreen;
                SkySwitchConnText = "Connected";
                SkySwitchConnBrush = Brushes.LightGreen;
                PortStatusText = $"Port: {portToConnect}";

                if (!string.IsNullOrWhiteSpace(skySwitchFw))
                    FirmwareVersionText = skySwitchFw;

                if (!string.IsNullOrWhiteSpace(skySwitchSn))
                    SerialNumberText = skySwitchSn;

                MountConnText = "Not connected";
                MountConnBrush = Brushes.IndianRed;

                GpsConnText = "Not connected";
                GpsConnBrush = Brushes.IndianRed;

                WeatherConnText = "Not connected";
                WeatherConnBrush = Brushes.IndianRed;

                // Polling starts only after IsConnected is true, since RequestStatus returns early
                // while disconnected.
                _statusTimer.Start();

                // Asks the device for its dark-mode state; the DARK reply then updates the toggle
                // without echoing it back.
                try { _client.RequestDarkMode(); } catch { }
            }).Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            try { await _client.DisconnectAsync().ConfigureAwait(false); } catch { }

            await _ui.InvokeAsync(() =>
            {
                IsConnected = false;

                // A port that has vanished reports 'not available' in its IOException message, so
                // the list is refreshed to let the user pick again.
                if (ex is IOException ioEx && ioEx.Message.Contains("not available"))
                {
                    LastErrorText = $"Cannot connect: {ex.Message}";
                    RefreshPorts();
                }
                else
                {
                    LastErrorText = ex.Message;
                }

                ConnectionStatusText = "DISCONNECTED";
                ConnectionStatusBrush = Brushes.IndianRed;

                SkySwitchConnText = "Not connected";
                SkySwitchConnBrush = Brushes.IndianRed;

                MountOn = false;

                MountConnText = "Not connected";
                MountConnBrush = Brushes.IndianRed;

                GpsConnText = "Not connected";
                GpsConnBrush = Brushes.IndianRed;

                WeatherConnText = "Not connected";
                WeatherConnBrush = Brushes.IndianRed;

                PortStatusText = "Port: -";
                UtcTimeText = "UTC: --:--:--";

                TimeScheduleText = "Time schedule: OFF";
                TimeScheduleBrush = Brushes.IndianRed;

                RefractionText = "Refraction: OFF";
                RefractionBrush = Brushes.IndianRed;
            }).Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on every path, including the early returns above.
            await _ui.InvokeAsync(UpdateCommands).Task.ConfigureAwait(false);
        }
    }




    /// <summary>
    /// Cancels any pending handshake and stops polling and the weather timer; the Boltwood timer
    /// stops when IsConnected turns false. It waits at most 2 s for the client to close, then
    /// resets the UI either way. Errors from the close, such as those from an unplugged device, are
    /// ignored.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (!IsConnected) return;

        _awaitHelloInfo = false;
        _handshakeTcs?.TrySetCanceled();
        _handshakeTcs = null;

        _statusTimer.Stop();
        _weatherStatsTimer.Stop();

        try
        {
            var disconnectTask = _client.DisconnectAsync();
            var timeoutTask = Task.Delay(2000);
            var completedTask = await Task.WhenAny(disconnectTask, timeoutTask).ConfigureAwait(false);
            if (completedTask != timeoutTask)
                await disconnectTask.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Can be from USB unplug or invalid port; ignore
        }

        // TÜM UI state set ettiğimizi BURADA topluyoruz
        await _ui.InvokeAsync(() =>
        {
            // Turning IsConnected false here also runs UpdateLoggingState and re-evaluates the
            // commands.
            IsConnected = false;
            LastErrorText = "";
            HasStatus = false;

            ResetLiveData();

            MountConnText = "Not connected";
            MountConnBrush = Brushes.IndianRed;

            ConnectionStatusText = "DISCONNECTED";
            ConnectionStatusBrush = Brushes.IndianRed;

            SkySwitchConnText = "Not connected";
            SkySwitchConnBrush = Brushes.IndianRed;

            MountOn = false;

            MountConnText = "Not connected";
            MountConnBrush = Brushes.IndianRed;

            GpsConnText = "Not connected";
            GpsConnBrush = Brushes.IndianRed;

            WeatherConnText = "Not connected";
            WeatherConnBrush = Brushes.IndianRed;

            PortStatusText = "Port: -";
            UtcTimeText = "UTC: --:--:--";

            TimeScheduleText = "Time schedule: OFF";
            TimeScheduleBrush = Brushes.IndianRed;

            RefractionText = "Refraction: OFF";
            RefractionBrush = Brushes.IndianRed;

            UpdateCommands();
        }).Task.ConfigureAwait(false);
    }


    // Clear displayed values when disconnected
    private void ResetLiveData()
    {
        // Clears every reading to its placeholder. The status-bar updates at the end reflect the
        // saved switches, which keep their values across disconnects.
        Uptime = "-";
        Temp = "-";
        Rh = "-";
        Press = "-";
        DewPoint = "--";

        MountOn = false;

        HasStatus = false;
        UtcTimeText = "UTC: --:--:--";

        MountConnText = "Not connected";
        MountConnBrush = Brushes.IndianRed;

        GpsConnText = "Not connected";
        GpsConnBrush = Brushes.IndianRed;

        WeatherConnText = "Not connected";
        WeatherConnBrush = Brushes.IndianRed;



        GpsSatsText = "-";
        GpsLatText = "-";
        GpsLonText = "-";
        GpsAltText = "-";

        // Reset status bar states
        UpdateOffsetsStatusBar();
        UpdateDarkModeStatusBar();
        UpdateBoltwoodStatusBar();
        UpdateWeatherLogStatusBar();
    }

    // Apply offset changes to last known status immediately
    private void ApplyOffsetsToLastStatus()
    {
        // Recomputes the environment readings from the raw stored record, so switching offsets off
        // returns exactly to the device values. Called on the UI thread from the offset setters;
        // before the first STATUS it does nothing.
        if (_lastStatus is null)
            return;

        var st = _lastStatus;

        double tempC = st.TempCx10 / 10.0;
        double rh = st.Rhx10 / 10.0;
        double press = st.PressHpaX10 / 10.0;

        if (ApplyOffsets)
        {
            tempC += TempOffsetC;
            rh += RhOffsetPct;
            press += PressOffsetHpa;
        }

        rh = Math.Clamp(rh, 0.0, 100.0);

        // Update UI immediately
        Temp = $"{tempC:F1} °C";
        Rh = $"{rh:F1} %";
        Press = $"{press:F1} hPa";

        // Dew point depends on temp+rh (so recalc as well)
        if (st.BmeOk && rh > 0)
            DewPoint = $"{CalcDewPointC(tempC, rh):F1} °C";
        else
            DewPoint = "--";
    }

    /// <summary>
    /// Asks for the three offsets in turn. Cancelling or entering unparsable text at any prompt
    /// abandons all three, so the offsets change together or not at all.
    /// </summary>
    private void SetOffsets()
    {
        if (!TryAskDouble("Temperature offset [°C]", TempOffsetC, out var t)) return;
        if (!TryAskDouble("Pressure offset [hPa]", PressOffsetHpa, out var p)) return;
        if (!TryAskDouble("Humidity offset [%]", RhOffsetPct, out var h)) return;

        TempOffsetC = t;
        PressOffsetHpa = p;
        RhOffsetPct = h;
    }

    /// <summary>
    /// The default shows one decimal, so accepting it unchanged rounds the offset; for example 0.26
    /// comes back as 0.3. An empty answer, which is also what Cancel returns, gives false.
    /// </summary>
    private static bool TryAskDouble(string title, double current, out double value)
    {
        value = current;

        string s = Microsoft.VisualBasic.Interaction.InputBox(
            Prompt: title,
            Title: "SkySwitch Pro",
            DefaultResponse: current.ToString("0.0", CultureInfo.InvariantCulture));

        if (string.IsNullOrWhiteSpace(s))
            return false;

        // Commas become dots before an invariant parse, so '1,5' gives 1.5 whatever the system
        // culture.
        s = s.Trim().Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Called from the 1 s timer on the UI thread. A failed write means the link is gone, so the
    /// client is closed synchronously and the display is reset in place.
    /// </summary>
    public void RequestStatus()
    {
        if (!IsConnected) return;

        try
        {
            _client.RequestStatus();
        }
        catch (Exception ex)
        {
            try { _client.Disconnect(); } catch { }

            LastErrorText = ex.Message;
            IsConnected = false;
            ResetLiveData();

            ConnectionStatusText = "DISCONNECTED";
            ConnectionStatusBrush = Brushes.IndianRed;

            SkySwitchConnText = "Not connected";
            SkySwitchConnBrush = Brushes.IndianRed;

            MountOn = false;

            MountConnText = "Not connected";
            MountConnBrush = Brushes.IndianRed;

            GpsConnText = "Not connected";
            GpsConnBrush = Brushes.IndianRed;

            WeatherConnText = "Not connected";
            WeatherConnBrush = Brushes.IndianRed;

            PortStatusText = "Port: -";
            UtcTimeText = "UTC: --:--:--";

            TimeScheduleText = "Time schedule: OFF";
            TimeScheduleBrush = Brushes.IndianRed;

            RefractionText = "Refraction: OFF";
            RefractionBrush = Brushes.IndianRed;

            UpdateCommands();
        }
    }

    /// <summary>
    /// Raises CanExecuteChanged on every command that depends on the connection, the selection or
    /// the cooldown.
    /// </summary>
    private void UpdateCommands()
    {
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        PulseCommand.RaiseCanExecuteChanged();
        SetBoltwoodPathCommand.RaiseCanExecuteChanged();
        SetWeatherStatsPathCommand.RaiseCanExecuteChanged();
    }


    private void UpdateLoggingState()
    {
        // Covers the setters that LoadSettings runs in the constructor before these timers exist.
        if (_boltwoodTimer is null || _weatherStatsTimer is null)
            return;

        // Boltwood: only when connected AND enabled
        if (IsConnected && EnableBoltwood)
            _boltwoodTimer.Start();
        else
            _boltwoodTimer.Stop();

        // Weather: only when connected AND enabled
        if (IsConnected && EnableWeatherStats)
            _weatherStatsTimer.Start();
        else
            _weatherStatsTimer.Stop();
    }

    /// <summary>
    /// Magnus approximation with a = 17.62 and b = 243.12 °C. Example: 20 °C and 50 % give alpha ≈
    /// 1.339 - 0.693 = 0.646, and a dew point of 243.12 × 0.646 / (17.62 - 0.646) ≈ 9.3 °C.
    /// </summary>
    private static double CalcDewPointC(double tempC, double rhPercent)
    {
        // The lower bound of 1 % keeps the logarithm finite when humidity is 0 or below.
        double rh = Math.Clamp(rhPercent, 1.0, 100.0);
        // Magnus formula
        double a = 17.62;
        double b = 243.12;
        double alpha = (a * tempC) / (b + tempC) + Math.Log(rh / 100.0);
        double td = (b * alpha) / (a - alpha);
        return td;
    }

    /// <summary>
    /// Blocking form of DisposeAsync that swallows every error.
    /// </summary>
    public void Dispose()
    {
        try
        {
            var task = DisposeAsync().AsTask();
            if (_ui.CheckAccess())
            {
                // On the UI thread: keep the dispatcher running while waiting, as DisconnectAsync awaits work queued onto it
                var frame = new DispatcherFrame();
                task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
            task.GetAwaiter().GetResult();
        }
        catch { }
    }

    // Load persisted settings and apply to view model (UI + commands)
    private void LoadSettings()
    {
        // Stored values go through the public setters so their side effects run. _suspendSave
        // stops any save or dark-mode command in the meantime. Setters return early when the
        // stored value equals the current one (false or 0 on first load), so the status bars are
        // also refreshed explicitly.
        _suspendSave = true;
        try
        {
            // Never throws for a missing or corrupt file, because the store falls back to
            // defaults.
            _settings = _settingsStore.Load();

            // Boltwood: ilk önce enabled'ı bas, path settingsten gelsin
            EnableBoltwood = _settings.EnableBoltwood;
            BoltwoodPath   = _settings.BoltwoodPath;

            // Offsets
            ApplyOffsets   = _settings.ApplyOffsets;
            TempOffsetC    = _settings.TempOffsetC;
            PressOffsetHpa = _settings.PressOffsetHpa;
            RhOffsetPct    = _settings.RhOffsetPct;

            UpdateOffsetsStatusBar();
            OnPropertyChanged(nameof(ApplyOffsets));
            UpdateBoltwoodStatusBar();
            UpdateWeatherLogStatusBar();

            // Weather stats
            EnableWeatherStats = _settings.EnableWeatherStats;
            WeatherStatsPath   = _settings.WeatherStatsPath;

            // Dark mode (optional)
            DarkMode = _settings.DarkMode;
        }
        finally
        {
            _suspendSave = false;
        }
    }

    // Debounce save
    private void ScheduleSave()
    {
        // Stop then Start restarts the 400 ms interval, so a run of edits produces a single save.
        if (_suspendSave) return;

        _saveTimer.Stop();
        _saveTimer.Start();
    }

    // Save immediately
    public void SaveSettingsNow()
    {
        // Copies every persisted property into _settings and writes the file. It is also called
        // when the window closes and after toggles that should not wait for the debounce.
        if (_suspendSave) return;

        _settings.ApplyOffsets   = ApplyOffsets;
        _settings.TempOffsetC    = TempOffsetC;
        _settings.PressOffsetHpa = PressOffsetHpa;
        _settings.RhOffsetPct    = RhOffsetPct;

        _settings.EnableBoltwood = EnableBoltwood;
        _settings.BoltwoodPath   = BoltwoodPath;

        _settings.EnableWeatherStats = EnableWeatherStats;
        _settings.WeatherStatsPath   = WeatherStatsPath;

        _settings.DarkMode = DarkMode;

        try
        {
            _settingsStore.Save(_settings);
        }
        catch
        {
            // Settings persistence must not crash the app
        }
    }

    /// <summary>
    /// Creates the folder and an empty file if either is missing; any failure is ignored without a
    /// message.
    /// </summary>
    private void EnsureBoltwoodFileExists()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_boltwoodPath))
                return;

            var dir = Path.GetDirectoryName(_boltwoodPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            if (!File.Exists(_boltwoodPath))
                File.WriteAllText(_boltwoodPath, string.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A new file gets the semicolon-separated header with five columns. An existing file is left
    /// as it is, and failures go to LastErrorText.
    /// </summary>
    private void EnsureWeatherStatsFileExists()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(WeatherStatsPath))
                return;

            var dir = Path.GetDirectoryName(WeatherStatsPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            if (!File.Exists(WeatherStatsPath))
            {
                // Use CRLF for Windows (matches other exporters)
                File.WriteAllText(WeatherStatsPath, "timestamp;press_hpa;temp_c;rh_pct;dewpoint_c\r\n");
            }
        }
        catch (Exception ex)
        {
            LastErrorText = ex.Message;
        }
    }

    /// <summary>
    /// Appends a CSV row with current environment values.
    /// Timestamp format: yyyy-MM-dd HH:mm:ss
    /// </summary>
    private void TryAppendWeatherStatsLine()
    {
        try
        {
            if (_lastStatus is null)
                return;

            if (string.IsNullOrWhiteSpace(WeatherStatsPath))
                return;

            EnsureWeatherStatsFileExists();

            var st = _lastStatus;

            double tempC = st.TempCx10 / 10.0;
            double rh = st.Rhx10 / 10.0;
            double press = st.PressHpaX10 / 10.0;

            if (ApplyOffsets)
            {
                tempC += TempOffsetC;
                rh += RhOffsetPct;
                press += PressOffsetHpa;
            }

            rh = Math.Clamp(rh, 0.0, 100.0);

            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            // match requested format
            string line = $"{ts}; {press:F1}; {tempC:F1}; {rh:F1}\r\n";

            File.AppendAllText(WeatherStatsPath, line, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            LastErrorText = ex.Message;
        }
    }

    /// <summary>
    /// Appends one row: the local time in invariant 'yyyy-MM-dd HH:mm:ss' form, then pressure,
    /// temperature, humidity and dew point with one decimal, separated by '; ' and ended by CRLF.
    /// The numbers use the current culture's decimal separator. Offsets and the humidity clamp
    /// match the display, so a row repeats what was shown.
    /// </summary>
    private async Task TryAppendWeatherStatsLineAsync()
    {
        if (_lastStatus is null) return;
        if (string.IsNullOrWhiteSpace(WeatherStatsPath)) return;

        // Only one append runs at a time; overlapping ticks wait here in turn.
        await _weatherStatsWriteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureWeatherStatsFileExists();

            var st = _lastStatus;

            double tempC = st.TempCx10 / 10.0;
            double rh    = st.Rhx10   / 10.0;
            double press = st.PressHpaX10 / 10.0;

            if (ApplyOffsets)
            {
                tempC += TempOffsetC;
                rh    += RhOffsetPct;
                press += PressOffsetHpa;
            }

            rh = Math.Clamp(rh, 0.0, 100.0);
            // The dew point is computed for every row, whatever the BME flag says.
            double dew = CalcDewPointC(tempC, rh);

            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string line = $"{ts}; {press:F1}; {tempC:F1}; {rh:F1}; {dew:F1}\r\n";

            await Task.Run(() => File.AppendAllText(WeatherStatsPath, line, Encoding.UTF8))
                      .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastErrorText = ex.Message;
        }
        finally
        {
            _weatherStatsWriteLock.Release();
        }
    }
    
    private void TryWriteBoltwoodFile()
    {
        // Sync wrapper
        TryWriteBoltwoodFileAsync(); // fire-and-forget
    }
    
    /// <summary>
    /// Overwrites the whole file with one line 'timestamp; pressure; temperature', both values with
    /// one decimal and an invariant dot, for example ending in '1012.2; 22.0'. Without a status, or
    /// with the BME sensor down, it writes 'Error: no BME data' instead. Any exception writes
    /// 'Error: ' followed by its message.
    /// </summary>
    private async Task TryWriteBoltwoodFileAsync()
    {
        if (!IsConnected) return;
        if (!EnableBoltwood) return;

        // Falls back to the stored setting when the property is blank.
        var path = string.IsNullOrWhiteSpace(BoltwoodPath) ? _settings.BoltwoodPath : BoltwoodPath;
        if (string.IsNullOrWhiteSpace(path)) return;

        await _boltwoodWriteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            if (_lastStatus is null || !_lastStatus.BmeOk)
            {
                await Task.Run(() => File.WriteAllText(path, "Error: no BME data", Encoding.UTF8))
                          .ConfigureAwait(false);
                return;
            }

            double tempC = _lastStatus.TempCx10 / 10.0;
            double pressHpa = _lastStatus.PressHpaX10 / 10.0;
            double rh = _lastStatus.Rhx10 / 10.0;

            if (ApplyOffsets)
            {
                tempC += TempOffsetC;
                pressHpa += PressOffsetHpa;
                rh += RhOffsetPct;
            }

            rh = Math.Clamp(rh, 0.0, 100.0);

            var pStr = pressHpa.ToString("0.0", CultureInfo.InvariantCulture);
            var tStr = tempC.ToString("0.0", CultureInfo.InvariantCulture);

            var line = $"{ts}; {pStr}; {tStr}";

            await Task.Run(() => File.WriteAllText(path, line, Encoding.UTF8))
                      .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            try
            {
                await Task.Run(() => File.WriteAllText(path, "Error: " + ex.Message, Encoding.UTF8))
                          .ConfigureAwait(false);
            }
            catch { }
        }
        finally
        {
            // Reached on every path after the wait, including the early return inside the try.
            _boltwoodWriteLock.Release();
        }
    }
    
    
    /// <summary>
    /// Sends a 2000 ms pulse and blocks the button for 32 status ticks, about 32 s. A write failure
    /// closes the client and resets the display as for a lost connection.
    /// </summary>
    private void Pulse()
    {
        if (!IsConnected) return;
        try
        {
            _client.Pulse(2000);
            PulseCooldownRemaining = 32;
        }
        catch (Exception ex)
        {
            LastErrorText = ex.Message;
            try { _client.Disconnect(); } catch { }

            IsConnected = false;

            ResetLiveData();

            ConnectionStatusText = "DISCONNECTED";
            ConnectionStatusBrush = Brushes.IndianRed;

            SkySwitchConnText = "Not connected";
            SkySwitchConnBrush = Brushes.IndianRed;

            UpdateCommands();
        }
    }
    /// <summary>
    /// Lets the user pick the output file, starting in the current file's folder or the default
    /// WeatherLogs folder. It creates the file empty if missing and saves the setting at once.
    /// Errors, including those from creating the file, go to LastErrorText.
    /// </summary>
    private void SetBoltwoodPath()
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Select Boltwood output file",
                Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*",
                FileName = string.IsNullOrWhiteSpace(BoltwoodPath) ? "10micronRefraction.txt" : Path.GetFileName(BoltwoodPath),
                InitialDirectory = GetInitialDirFromPathOrDefault(BoltwoodPath)
            };

            if (dlg.ShowDialog() != true)
                return;

            BoltwoodPath = dlg.FileName;

            // Create if not exists (Boltwood yazımı için)
            EnsureFileExists(BoltwoodPath);

            // Persist
            ScheduleSave();
            SaveSettingsNow();
        }
        catch (Exception ex)
        {
            LastErrorText = ex.Message;
        }
    }
    /// <summary>
    /// Same flow as SetBoltwoodPath, for the weather CSV.
    /// </summary>
    private void SetWeatherStatsPath()
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Select weather statistics log file",
                Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
                FileName = string.IsNullOrWhiteSpace(WeatherStatsPath) ? "weather_log.csv" : Path.GetFileName(WeatherStatsPath),
                InitialDirectory = GetInitialDirFromPathOrDefault(WeatherStatsPath)
            };

            if (dlg.ShowDialog() != true)
                return;

            WeatherStatsPath = dlg.FileName;

            // If the file doesn't exist, create it (Boltwood "Save as" behavior)
            EnsureFileExists(WeatherStatsPath);

            // Persist immediately (also triggers debounce save)
            ScheduleSave();
            SaveSettingsNow();
        }
        catch (Exception ex)
        {
            LastErrorText = ex.Message;
        }
    }

    // Decimal degrees -> "34° 51′ 32.44″ E/W" ; "36° 36′ 53.16″ N/S"
// hemisphere determined by deg >= 0 ? first : second
    private static string FormatDms(double deg, bool isLon)
    {
        // Example: 7.25 as a longitude gives hemisphere E, 7 degrees, 0.25 × 60 = 15 minutes and 0
        // seconds, shown as '7° 15′ 00.00″ E'.
        string hemi = isLon ? (deg >= 0 ? "E" : "W") : (deg >= 0 ? "N" : "S");
        deg = Math.Abs(deg);

        int d = (int)Math.Floor(deg);
        double minFloat = (deg - d) * 60.0;
        int m = (int)Math.Floor(minFloat);
        double sec = (minFloat - m) * 60.0;

        // sec formatting: 32.442 -> 32.44
        return $"{d}° {m:00}′ {sec:00.00}″ {hemi}";
    }




    /// <summary>
    /// Returns the folder of the given path if it exists; otherwise it returns the default
    /// WeatherLogs folder, which both dialogs share.
    /// </summary>
    private static string GetInitialDirFromPathOrDefault(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    return dir;
            }
        }
        catch { }

        // default logs folder
        var defaultLogsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SkySwitchPro",
            "WeatherLogs"
        );

        // Creating the default folder is outside the try, so a failure here reaches the calling
        // dialog method.
        Directory.CreateDirectory(defaultLogsDir);
        return defaultLogsDir;
    }
    
    /// <summary>
    /// Each status-bar pair mirrors one switch: ON or OFF text with a green or red brush.
    /// </summary>
    private void UpdateOffsetsStatusBar()
    {
        
        OffsetsText  = ApplyOffsets ? "Offsets: ON" : "Offsets: OFF";
        OffsetsBrush = ApplyOffsets ? Brushes.LightGreen : Brushes.IndianRed;
    }

    private void UpdateBoltwoodStatusBar()
    {
        
        BoltwoodText  = EnableBoltwood ? "Boltwood log: ON" : "Boltwood log: OFF";
        BoltwoodBrush = EnableBoltwood ? Brushes.LightGreen : Brushes.IndianRed;
    }

    private void UpdateWeatherLogStatusBar()
    {
        WeatherLogText  = EnableWeatherStats ? "Weather log: ON" : "Weather log: OFF";
        WeatherLogBrush = EnableWeatherStats ? Brushes.LightGreen : Brushes.IndianRed;
    }

    private void UpdateDarkModeStatusBar()
    {
        DarkModeText  = DarkMode ? "Dark mode: ON" : "Dark mode: OFF";
        DarkModeBrush = DarkMode ? Brushes.LightGreen : Brushes.IndianRed;
    }

    /// <summary>
    /// Prefers the informational version and keeps only the part before the first '+'. It falls
    /// back to the three-part assembly version, then to '--'.
    /// </summary>
    private static string GetSoftwareVersionText()
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

        string? info =
            asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        string? fallback = asm.GetName().Version?.ToString(3);

        var raw = string.IsNullOrWhiteSpace(info) ? (fallback ?? "--") : info!;
        return raw.Split('+')[0]; // InformationalVersion içindeki +commit kısmını atar
    }
    
    /// <summary>
    /// Unlike the two Ensure methods above, this one lets exceptions reach its caller.
    /// </summary>
    private static void EnsureFileExists(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        if (!File.Exists(filePath))
            File.WriteAllText(filePath, string.Empty);
    }
    
    // ---- PropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the property name when called from a setter; derived properties
    /// are named explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
