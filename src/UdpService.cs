/*
 * Exchanges JSON over UDP with sensors. StartAsync launches two background receive loops, one on
 * the sensor port and one on the config port, sharing one cancellation source; Stop cancels it and
 * closes both clients. Every received datagram is reported through MessageReceived, but only
 * sensor-port packets of type "sensor_data" are parsed into a new SensorStatus and raised through
 * SensorDataReceived, from a pool thread. Outgoing setup commands and a debug fake reading are
 * serialized with camelCase and sent to one computed broadcast address per active IPv4 interface.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelsaFen;

/// <summary>
/// Сервис для обмена UDP сообщениями с датчиками
/// </summary>
public class UdpService
{
    private UdpClient? _clientSensors;
    private UdpClient? _clientConfig;
    /// <summary>
    /// Created in StartAsync and cancelled in Stop; both loops read its token.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public event Action<SensorStatus>? SensorDataReceived;
    /// <summary>
    /// The arguments are a label of the form "[rx:port] ← remote", the port, the decoded text and
    /// the raw bytes.
    /// </summary>
    public event Action<string, int, string, byte[]>? MessageReceived;

    public Task StartAsync()
    {
        _cts = new CancellationTokenSource();
        
        // Запускаем прием данных с датчиков (порт 4300)
        _ = Task.Run(() => ListenSensors(_cts.Token));
        
        // Запускаем прием конфигурации (порт 4301)
        _ = Task.Run(() => ListenConfig(_cts.Token));
        
        // Returns at once, so a bind failure such as a busy port is not seen by the caller; it is
        // only printed by the loop's catch.
        return Task.CompletedTask;
    }

    public void Stop()
    {
        // ReceiveAsync takes no token, so closing the clients is what ends a pending receive; the
        // loop then exits through its catch.
        _cts?.Cancel();
        _clientSensors?.Close();
        _clientConfig?.Close();
    }

    private async Task ListenSensors(CancellationToken ct)
    {
        try
        {
            // Binds the fixed port on all local addresses; if it is taken, the constructor throws
            // and this loop ends.
            _clientSensors = new UdpClient(Settings.PortSensors);
            
            while (!ct.IsCancellationRequested)
            {
                var result = await _clientSensors.ReceiveAsync();
                // Re-checked after waking, so a datagram that arrives during shutdown is dropped.
                if (ct.IsCancellationRequested) break;
                
                var json = Encoding.UTF8.GetString(result.Buffer);
                LogMessage(Settings.PortSensors, result.RemoteEndPoint.ToString(), json, result.Buffer);
                
                // Parse errors are swallowed inside, so one malformed packet does not end the
                // loop.
                ProcessSensorData(json);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Console.WriteLine($"ListenSensors error: {ex.Message}");
        }
    }

    private async Task ListenConfig(CancellationToken ct)
    {
        try
        {
            // Packets on the config port are only logged and never parsed.
            _clientConfig = new UdpClient(Settings.PortConfig);
            
            while (!ct.IsCancellationRequested)
            {
                var result = await _clientConfig.ReceiveAsync();
                if (ct.IsCancellationRequested) break;
                
                var json = Encoding.UTF8.GetString(result.Buffer);
                LogMessage(Settings.PortConfig, result.RemoteEndPoint.ToString(), json, result.Buffer);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Console.WriteLine($"ListenConfig error: {ex.Message}");
        }
    }

    private void ProcessSensorData(string json)
    {
        try
        {
            var doc = JsonDocument.Parse(json);
            // A missing "type" makes GetProperty throw, and the catch drops the packet.
            var type = doc.RootElement.GetProperty("type").GetString();
            
            if (type != "sensor_data") return;
            
            if (!doc.RootElement.TryGetProperty("from", out var fromEl)) return;
            var from = fromEl.GetString() ?? "";
            
            // A missing field defaults to 0, but a non-numeric value makes GetDouble throw and the
            // whole packet is dropped.
            double power = doc.RootElement.TryGetProperty("power", out var p) ? p.GetDouble() : 0;
            double current = doc.RootElement.TryGetProperty("current", out var c) ? c.GetDouble() : 0;
            double voltage = doc.RootElement.TryGetProperty("voltage", out var v) ? v.GetDouble() : 0;
            // Only exactly 1 counts as blinking; 2 or 0 do not.
            int blink = doc.RootElement.TryGetProperty("blink", out var b) ? b.GetInt32() : 0;
            
            // error: массив кодов ошибок (или пустой если ошибок нет)
            var errorCodes = new List<int>();
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Array)
            {
                foreach (var code in err.EnumerateArray())
                {
                    // Non-integer entries are skipped, e.g. ["x", 3, 2.5] yields [3].
                    if (code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var intCode))
                        errorCodes.Add(intCode);
                }
            }
            
            // A new object is built for each packet; DisplayName stays unset, so it shows the MAC
            // from "from".
            var status = new SensorStatus
            {
                Id = from,
                Power = power,
                Current = current,
                Voltage = voltage,
                IsBlinking = blink == 1,
                ErrorCodes = errorCodes,
                LastSeenTime = DateTime.Now
            };

            SensorDataReceived?.Invoke(status);
        }
        catch { }
    }

    public async Task SendBlinkAsync(string mac)
    {
        // The object values let "data" serialize as a number. The message is broadcast, and the
        // target MAC travels only in "to".
        var msg = new Dictionary<string, object>
        {
            ["type"] = "setup",
            ["to"] = mac,
            ["setup"] = "blink",
            ["data"] = Settings.BlinkTime
        };
        await SendBroadcastAsync(Settings.PortConfig, msg);
    }

    /// <summary>
    /// Отправляет WiFi конфигурацию всем датчикам (SSID)
    /// </summary>
    public async Task SendWifiConfigAsync(string ssid, string password)
    {
        // The camelCase policy does not rename dictionary keys, so "SSID" goes out in capitals.
        var msg = new Dictionary<string, string>
        {
            ["type"] = "setup",
            ["to"] = "FF:FF:FF:FF:FF:FF",
            ["setup"] = "SSID",
            ["SSID"] = ssid,
            ["password"] = password
        };
        await SendBroadcastAsync(Settings.PortConfig, msg);
    }

    /// <summary>
    /// Отправляет WiFi конфигурацию конкретному датчику по MAC (broadcast IP + MAC в to)
    /// </summary>
    public Task SendWifiConfigAsync(string ssid, string password, string mac)
    {
        var msg = new Dictionary<string, string>
        {
            ["type"] = "setup",
            ["to"] = mac,
            ["setup"] = "SSID",
            ["SSID"] = ssid,
            ["password"] = password
        };
        return SendBroadcastAsync(Settings.PortConfig, msg);
    }

    /// <summary>
    /// Отправляет WiFi конфигурацию списку датчиков (по одному сообщению на устройство)
    /// </summary>
    public async Task SendWifiConfigAsync(string ssid, string password, IEnumerable<string> macs)
    {
        // Materializes the list once to avoid enumerating twice; an empty list falls back to one
        // message addressed to the all-ones MAC.
        var macList = macs as ICollection<string> ?? macs.ToList();
        if (macList.Count == 0)
        {
            await SendWifiConfigAsync(ssid, password);
            return;
        }
        // Sends run one after another, and an exception stops the remaining MACs.
        foreach (var mac in macList)
            await SendWifiConfigAsync(ssid, password, mac);
    }

    /// <summary>
    /// Отправляет фиктивный датчик для отладки
    /// </summary>
    public async Task SendFakeSensorAsync(double current, double voltage, double power)
    {
        var msg = new
        {
            type = "sensor_data",
            from = "00:00:00:00:00:00",
            current,
            voltage,
            power
        };
        // Фиктивный датчик: патчим запятую только для этого сообщения
        await SendBroadcastAsync(Settings.PortSensors, msg, fixDecimalSeparator: true);
    }

    private async Task SendBroadcastAsync(int port, object message, bool fixDecimalSeparator = false)
    {
        var json = JsonSerializer.Serialize(message, _jsonOptions);
        // Turns any comma between two digits into a dot, e.g. "1,5" becomes "1.5"; setup messages
        // skip this, so a password like "1,2" is sent unchanged.
        if (fixDecimalSeparator)
            json = Regex.Replace(json, @"(\d),(\d)", "$1.$2");
        var data = Encoding.UTF8.GetBytes(json);

        // Собираем broadcast-адреса всех активных сетевых интерфейсов
        var broadcastAddresses = GetBroadcastAddresses();

        // One client serves every endpoint; EnableBroadcast is needed before sending to a
        // broadcast address.
        using var client = new UdpClient();
        client.EnableBroadcast = true;

        // With no qualifying interface, nothing is sent and no error is raised.
        foreach (var ip in broadcastAddresses)
        {
            var endPoint = new IPEndPoint(ip, port);
            await client.SendAsync(data, data.Length, endPoint);
        }
    }

    /// <summary>
    /// Вычисляет broadcast-адреса всех активных сетевых интерфейсов
    /// </summary>
    private List<IPAddress> GetBroadcastAddresses()
    {
        var result = new List<IPAddress>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are used, since IPv6 has no broadcast.
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                // broadcast: заменяем последний октет на 255
                var bytes = addr.Address.GetAddressBytes();
                bytes[3] = 255; 
                result.Add(new IPAddress(bytes));
            }
        }

        return result;
    }

    private void LogMessage(int port, string remote, string json, byte[] data)
    {
        MessageReceived?.Invoke($"[rx:{port}] ← {remote}", port, json, data);
    }
}
