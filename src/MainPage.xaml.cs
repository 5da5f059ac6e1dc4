/*
 * Shows live readings from sensors that report over UDP, and lets the user rename, highlight,
 * delete and reconfigure them. The constructor loads saved Wi-Fi networks and sensor names,
 * subscribes to the UDP service, and starts three background tasks: listening, the idle check and
 * the announcement fetch. Incoming packets are marshalled to the main thread, where they update or
 * add entries in Sensors and recompute TotalPower. The Sensors collection and the name dictionary
 * are touched only inside main-thread callbacks or UI handlers. The page is its own binding
 * context, so the XAML binds directly to these properties.
 */
using Microsoft.Maui.Controls.Xaml;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace SelsaFen;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MainPage : ContentPage, INotifyPropertyChanged
{
    private readonly UdpService _udpService = new();
    public ObservableCollection<SensorStatus> Sensors { get; } = [];
    private readonly Random _random = new();
    private bool _showSettings = false;
    private double _totalPower = 0;
    /// <summary>
    /// Maps a sensor's MAC id to its user-given name. It starts empty and is replaced once
    /// LoadSensorNames finishes, so packets arriving before then see no saved names.
    /// </summary>
    private Dictionary<string, string> _sensorNames = new();
    private string? _announcementUrl;
    private bool _isWideLayout;
    
    public ICommand LongPressCommand => new Command<string>(OnLongPress);

    public double TotalPower
    {
        get => _totalPower;
        private set
        {
            // Raises a change notification only on a real change. For example, sensors at 450 W
            // and 300 W give 750, and a later packet that keeps the sum at 750 raises nothing.
            if (_totalPower != value)
            {
                _totalPower = value;
                OnPropertyChanged(nameof(TotalPower));
            }
        }
    }

    private async void OnLongPress(string mac)
    {
        if (!string.IsNullOrEmpty(mac))
        {
            await EditSensorNameAsync(mac);
        }
    }
    public bool ShowSettings
    {
        get => _showSettings;
        set
        {
            if (_showSettings != value)
            {
                _showSettings = value;
                OnPropertyChanged(nameof(ShowSettings));
            }
        }
    }

    private void UpdateTotals()
    {
        TotalPower = Sensors.Sum(s => s.Power);
    }

    public MainPage()
    {
        InitializeComponent();
        BindingContext = this;
        Title = Settings.AppTitle;
        // Both loaders are async void and are not awaited, so the constructor continues while they
        // run.
        LoadConfiguration();
        LoadSensorNames();

        _udpService.SensorDataReceived += OnSensorDataReceived;
        _ = _udpService.StartAsync();
        // Runs the idle loop on the thread pool. It never ends, and it only posts the actual
        // checks back to the main thread.
        _ = Task.Run(CheckIdleSensors);
        _ = LoadAnnouncementAsync();
    }

    private async Task LoadAnnouncementAsync()
    {
        var data = await AnnouncementService.FetchAsync();
        // A null result leaves the announcement area hidden.
        if (data == null) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            var hasHtml = !string.IsNullOrWhiteSpace(data.Html);
            if (hasHtml)
            {
                AnnouncementWebView.Source = new HtmlWebViewSource { Html = data.Html };
                AnnouncementWebView.IsVisible = true;
            }
            else
            {
                AnnouncementWebView.IsVisible = false;
            }

            var hasUrl = !string.IsNullOrWhiteSpace(data.Url);
            if (hasUrl)
            {
                _announcementUrl = data.Url;
                AnnouncementLinkLabel.Text = string.IsNullOrWhiteSpace(data.UrlText) ? data.Url : data.UrlText;
                AnnouncementLinkLabel.IsVisible = true;
            }
            else
            {
                AnnouncementLinkLabel.IsVisible = false;
            }

            // The container becomes visible whenever data arrives, even if both the HTML and the
            // link are blank.
            AnnouncementContainer.IsVisible = true;
        });
    }

    private async void AnnouncementLink_Tapped(object sender, EventArgs e)
    {
        var url = _announcementUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        await Launcher.OpenAsync(url);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Crossing the threshold switches the grid to two columns. Below it, the grid has one
        // column. The span is only changed when the width crosses the threshold, not on every
        // resize.
        var isWide = width >= Settings.WideLayoutThreshold;
        if (_isWideLayout != isWide)
        {
            _isWideLayout = isWide;
            if (SensorsLayout != null)
                SensorsLayout.Span = _isWideLayout ? 2 : 1;
        }
    }

    private async void LoadConfiguration()
    {
        var nets = await ConfigurationStorage.LoadAllAsync();
        if (nets.Count > 0)
        {
            // Pre-fills the entries with the first saved network. The picker is not given a
            // selected index here.
            SsidEntry.Text = nets[0].Ssid;
            PasswordEntry.Text = nets[0].Password;
        }
        SavedNetworksPicker.ItemsSource = nets;
    }

    private void SavedNetworksPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (SavedNetworksPicker.SelectedItem is WifiNetwork net)
        {
            SsidEntry.Text = net.Ssid;
            PasswordEntry.Text = net.Password;
        }
    }

    private void TogglePasswordVisibility_Clicked(object sender, System.EventArgs e)
    {
        PasswordEntry.IsPassword = !PasswordEntry.IsPassword;
        PasswordVisibilityButton.Source = PasswordEntry.IsPassword ? "eye.png" : "eye_off.png";
    }

    private async Task RefreshSavedNetworksAsync()
    {
        var nets = await ConfigurationStorage.LoadAllAsync();
        SavedNetworksPicker.ItemsSource = nets;
        // Selecting index 0 fires SelectedIndexChanged, which copies that network back into the
        // entries.
        if (nets.Count > 0) SavedNetworksPicker.SelectedIndex = 0;
    }

    private async void LoadSensorNames()
    {
        _sensorNames = await ConfigurationStorage.LoadSensorNamesAsync();
    }

    private async Task SaveSensorNamesAsync()
    {
        await ConfigurationStorage.SaveSensorNamesAsync(_sensorNames);
    }

    private void OnSensorDataReceived(SensorStatus newData)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var existing = Sensors.FirstOrDefault(s => s.Id == newData.Id);
            if (existing != null)
            {
                var oldErrors = existing.ErrorCodes.Count;
                // Updates the existing object in place, so its card keeps its selection, blink and
                // idle state.
                existing.Current = newData.Current;
                existing.Voltage = newData.Voltage;
                existing.Power = newData.Power;
                existing.ErrorCodes = newData.ErrorCodes;
                existing.LastSeenTime = DateTime.Now;
                // re-insert when the number of errors changes so the card is rebuilt
                if (existing.ErrorCodes.Count != oldErrors)
                {
                    // Putting the item back at the same index keeps the order. For example, a
                    // sensor at position 3 is removed and then inserted at 3 again.
                    var idx = Sensors.IndexOf(existing);
                    Sensors.Remove(existing);
                    Sensors.Insert(idx, existing);
                    // force CollectionView to rebind by re-setting ItemsSource
                    SensorsCollectionView.ItemsSource = null;
                    SensorsCollectionView.ItemsSource = Sensors;
                }
                // Applies a saved name only while the display name still equals the MAC id. This
                // covers names that loaded after the sensor first appeared, and it never
                // overwrites a name the user has set.
                if (_sensorNames.TryGetValue(existing.Id, out var savedName) && existing.DisplayName == existing.Id)
                {
                    existing.DisplayName = savedName;
                }
                // Starts a reset timer only on a false-to-true transition. Repeated blinking
                // packets therefore do not stack timers, and the first timer clears the flag.
                if (newData.IsBlinking && !existing.IsBlinking)
                {
                    existing.IsBlinking = true;
                    _ = Task.Delay(Settings.BlinkHighlightTime).ContinueWith(_ =>
                        MainThread.BeginInvokeOnMainThread(() => existing.IsBlinking = false));
                }
                UpdateTotals();
                UpdateDebugLabel();
            }
            else
            {
                // An unknown id becomes a new card. This includes a sensor deleted earlier, which
                // reappears with its saved name if one exists.
                if (_sensorNames.TryGetValue(newData.Id, out var savedName))
                {
                    newData.DisplayName = savedName;
                }
                Sensors.Add(newData);
                if (newData.IsBlinking)
                {
                    _ = Task.Delay(Settings.BlinkHighlightTime).ContinueWith(_ =>
                        MainThread.BeginInvokeOnMainThread(() => newData.IsBlinking = false));
                }
                UpdateTotals();
                UpdateDebugLabel();
            }
        });
    }

    private void SensorCard_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is BindableObject element && element.BindingContext is SensorStatus sensor)
        {
            // The selection chooses which sensors SetConfig_Clicked targets.
            sensor.IsSelected = !sensor.IsSelected;
        }
    }

    private async void SetConfig_Clicked(object sender, EventArgs e)
    {
        // Input is trimmed before validation. For example, a seven-character password such as
        // "abc1234" is rejected even if it had surrounding spaces.
        var ssid = SsidEntry.Text?.Trim() ?? "";
        var password = PasswordEntry.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(ssid) || string.IsNullOrWhiteSpace(password) || password.Length < 8)
        {
            await DisplayAlert("Error", "SSID and password (min 8 chars) required", "OK");
            return;
        }

        // The selected ids are captured before the confirmation dialog, so taps made while the
        // dialog is open do not change the targets.
        var selectedMacs = Sensors.Where(s => s.IsSelected).Select(s => s.Id).ToList();
        var targetMessage = selectedMacs.Count > 0
            ? $"Отправить на {selectedMacs.Count} датчик(ов)?"
            : "Отправить на ВСЕ датчики?";
        var confirm = await DisplayAlert("Отправка настроек", targetMessage, "Отправить", "Отмена");
        if (!confirm) return;

        // The network is saved and the picker refreshed before anything is sent.
        await ConfigurationStorage.SaveAsync(ssid, password);
        await RefreshSavedNetworksAsync();
        if (selectedMacs.Count > 0)
        {
            // Sends to each selected sensor one after another. With no selection, a single call
            // without a MAC is made instead.
            foreach (var mac in selectedMacs)
                await _udpService.SendWifiConfigAsync(ssid, password, mac);
        }
        else
        {
            await _udpService.SendWifiConfigAsync(ssid, password);
        }
        ShowSettings = false;
    }

    private async void SendFakeSensor_Clicked(object sender, EventArgs e)
    {
        // Current falls in [0, 5) and voltage in [220, 230). For example, 2.0 A at 225 V gives 450
        // W.
        double current = _random.NextDouble() * 5.0;
        double voltage = 220.0 + _random.NextDouble() * 10.0;
        double power = current * voltage;

        await _udpService.SendFakeSensorAsync(current, voltage, power);
    }

    private void ToggleSettings_Clicked(object sender, EventArgs e)
    {
        ShowSettings = !ShowSettings;
    }

    private async void Blink_Clicked(object sender, EventArgs e)
    {
        if (sender is Button button && button.CommandParameter is string mac)
        {
            // The command is sent before the local highlight starts. The highlight is shown only
            // if a sensor with that id is currently listed.
            await _udpService.SendBlinkAsync(mac);

            var sensor = Sensors.FirstOrDefault(s => s.Id == mac);
            if (sensor != null)
            {
                sensor.IsBlinking = true;
                _ = Task.Delay(Settings.BlinkHighlightTime).ContinueWith(_ =>
                    MainThread.BeginInvokeOnMainThread(() => sensor.IsBlinking = false));
            }
        }
    }

    private async void EditSensorName_Clicked(object sender, EventArgs e)
    {
        if (sender is Button button && button.CommandParameter is string mac)
        {
            await EditSensorNameAsync(mac);
        }
    }

    private async void DeleteSensor_Clicked(object sender, EventArgs e)
    {
        if (sender is Button button && button.CommandParameter is string mac)
        {
            var sensor = Sensors.FirstOrDefault(s => s.Id == mac);
            if (sensor != null)
            {
                var confirm = await DisplayAlert("Удаление датчика", $"Удалить датчик {sensor.DisplayName} ({sensor.Id})?", "Удалить", "Отмена");
                if (confirm)
                    Sensors.Remove(sensor);
            }
        }
    }

    private async Task EditSensorNameAsync(string mac)
    {
        var sensor = Sensors.FirstOrDefault(s => s.Id == mac);
        if (sensor != null)
        {
            var name = await DisplayPromptAsync("Имя датчика", "Введите имя для этого датчика:", "OK", "Отмена", initialValue: sensor.DisplayName, placeholder: sensor.DisplayName);
            // A null result means the prompt was cancelled, and nothing changes. A blank entry
            // resets the name to the MAC id, and that id is stored as the saved name.
            if (name == null) return;
            var finalName = string.IsNullOrWhiteSpace(name) ? mac : name;
            sensor.DisplayName = finalName;
            _sensorNames[mac] = finalName;
            // Every rename writes the whole dictionary back to storage.
            await SaveSensorNamesAsync();
        }
    }

    private async Task CheckIdleSensors()
    {
        while (true)
        {
            await Task.Delay(1000);
            // The time is taken on the background thread before dispatching, so all sensors in one
            // pass are compared against the same instant.
            var now = DateTime.Now;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var sensor in Sensors)
                {
                    // Режим простоя, если данные не приходили >= 10 секунд
                    var isIdle = (now - sensor.LastSeenTime).TotalMilliseconds >= Settings.IdleRemoveDelay;
                    // The flag is recomputed on every pass, so a sensor that reports again leaves
                    // the idle state on the next tick.
                    sensor.IsIdle = isIdle;
                }
            });
        }
    }

    /// <summary>
    /// Rebuilds the whole debug text from scratch after each packet. It does nothing if the editor
    /// is not present.
    /// </summary>
    private void UpdateDebugLabel()
    {
        if (DebugEditor == null) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"=== DEBUG INFO [{DateTime.Now:HH:mm:ss.fff}] ===");
        sb.AppendLine($"Датчиков: {Sensors.Count}");
        sb.AppendLine();
        foreach (var sensor in Sensors)
        {
            sb.AppendLine($"--- Sensor: {sensor.Id} ---");
            sb.AppendLine($"  Current: {sensor.Current:F3} A");
            sb.AppendLine($"  Voltage: {sensor.Voltage:F1} V");
            sb.AppendLine($"  Power:   {sensor.Power:F1} W");
            sb.AppendLine($"  LastSeen: {sensor.LastSeen:HH:mm:ss}");
            if (sensor.IsSelected) sb.AppendLine($"  [ВЫБРАН для Set]");
            if (sensor.HasErrors) sb.AppendLine($"  Errors:  {sensor.ErrorCodesText} ({sensor.ErrorDescription})");
            sb.AppendLine();
        }
        DebugEditor.Text = sb.ToString();
    }

    /// <summary>
    /// Declared with new, so it hides the event inherited from the page. TotalPower and
    /// ShowSettings notify through this event.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
