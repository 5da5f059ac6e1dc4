/*
 * Integration tests for UdpService that use real UDP sockets on the sensor and config ports. A
 * shared fixture starts the service once and blocks until each port has heard a loopback probe.
 * Each test attaches a handler to SensorDataReceived or MessageReceived, triggers sends, and waits
 * up to five seconds for a marker message. Handlers are removed in finally blocks so later tests
 * on the same service see no stray events.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SelsaFen.Tests;

/// <summary>
/// Один UdpService на все тесты класса: он занимает порты 4300 и 4301, как в приложении.
/// Широковещательные пакеты идут только внутри сетевого пространства имён тестового скрипта.
/// </summary>
public sealed class UdpServiceFixture : IDisposable
{
    public UdpService Service { get; } = new();

    public UdpServiceFixture()
    {
        // Any value other than 1, including an unset variable, makes the fixture throw before the
        // service starts.
        if (Environment.GetEnvironmentVariable("SELSAFEN_TEST_NETNS") != "1")
            throw new InvalidOperationException("UDP-тесты шлют broadcast: запускайте их только через tests/run.sh");
        // Wait blocks because a constructor cannot await, and a failed start surfaces as an
        // AggregateException.
        Service.StartAsync().Wait();
        // Ждём, пока оба порта начнут принимать: шлём пробу, пока MessageReceived её не покажет
        foreach (var port in new[] { Settings.PortSensors, Settings.PortConfig })
        {
            var heard = new ManualResetEventSlim();
            // The handler filters by port, so a probe heard on the other port does not end this
            // port's wait.
            void OnMessage(string _, int p, string json, byte[] __) { if (p == port) heard.Set(); }
            Service.MessageReceived += OnMessage;
            using var probe = new UdpClient();
            // The probe is resent every 100 ms, up to 50 times (about five seconds), because a
            // datagram sent before the socket binds is lost.
            for (var i = 0; i < 50 && !heard.Wait(100); i++)
                probe.Send("probe"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, port));
            Service.MessageReceived -= OnMessage;
            if (!heard.IsSet) throw new InvalidOperationException($"Порт {port} не слушается");
        }
    }

    /// <summary>
    /// Stop runs once, after all tests of the class have finished.
    /// </summary>
    public void Dispose() => Service.Stop();
}

public class UdpServiceTests(UdpServiceFixture fixture) : IClassFixture<UdpServiceFixture>
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly UdpService _service = fixture.Service;

    /// <summary>Собирает датчики из SensorDataReceived, пока не придёт датчик с MAC last</summary>
    private async Task<List<SensorStatus>> ReceiveSensorsUntilAsync(string last, Func<Task> act)
    {
        var received = new ConcurrentQueue<SensorStatus>();
        var done = new TaskCompletionSource();
        // Every sensor is queued, including those before the marker, and TrySetResult tolerates
        // the marker MAC arriving more than once.
        void OnSensor(SensorStatus s) { received.Enqueue(s); if (s.Id == last) done.TrySetResult(); }
        _service.SensorDataReceived += OnSensor;
        try
        {
            await act();
            // If the marker never arrives, WaitAsync throws TimeoutException after five seconds
            // and fails the test, while finally still detaches the handler.
            await done.Task.WaitAsync(Timeout);
        }
        finally { _service.SensorDataReceived -= OnSensor; }
        return [.. received];
    }

    /// <summary>Собирает JSON, пришедшие на порт настройки 4301, до метки end, которую шлёт сам тест</summary>
    private async Task<List<JsonElement>> ReceiveConfigAsync(Func<Task> act)
    {
        var received = new ConcurrentQueue<string>();
        var done = new TaskCompletionSource();
        void OnMessage(string _, int port, string json, byte[] __)
        {
            // Traffic on the sensor port is ignored by this collector.
            if (port != Settings.PortConfig) return;
            // Any config-port message other than the end marker is queued as raw text and parsed
            // only after the wait.
            if (json == "end") done.TrySetResult(); else received.Enqueue(json);
        }
        _service.MessageReceived += OnMessage;
        try
        {
            await act();
            using var client = new UdpClient();
            // The marker is sent only after act completes, so the service's messages are expected
            // to be queued ahead of it.
            await client.SendAsync("end"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, Settings.PortConfig));
            await done.Task.WaitAsync(Timeout);
        }
        finally { _service.MessageReceived -= OnMessage; }
        return received.Select(json => JsonDocument.Parse(json).RootElement).ToList();
    }

    [Fact]
    public async Task SensorData_RaisesSensorWithItsValues_OtherMessagesRaiseNothing()
    {
        using var client = new UdpClient();
        var sensors = new IPEndPoint(IPAddress.Loopback, Settings.PortSensors);
        // Only the last datagram is valid sensor_data. The setup message, the truncated JSON and
        // the plain text must raise no sensor, which Assert.Single checks.
        string[] datagrams =
        [
            """{"type":"setup","from":"11:11:11:11:11:11","power":1}""",
            """{"type":"sensor_data","from":"22:22:22:22:22:22","power":""",
            "not json",
            """{"type":"sensor_data","from":"AA:BB:CC:DD:EE:01","power":1150.5,"current":5.02,"voltage":229.3,"blink":1,"error":[1,99]}""",
        ];

        var received = await ReceiveSensorsUntilAsync("AA:BB:CC:DD:EE:01", async () =>
        {
            foreach (var datagram in datagrams)
                await client.SendAsync(Encoding.UTF8.GetBytes(datagram), sensors);
        });

        var sensor = Assert.Single(received);
        Assert.Equal(1150.5, sensor.Power);
        Assert.Equal(5.02, sensor.Current);
        Assert.Equal(229.3, sensor.Voltage);
        Assert.True(sensor.IsBlinking);
        // Unknown code 99 is kept in ErrorCodes alongside 1, and blink 1 turns into IsBlinking
        // true.
        Assert.Equal([1, 99], sensor.ErrorCodes);
    }

    [Fact]
    public async Task FakeSensor_ComesBackThroughBroadcastAsZeroMacSensor()
    {
        // The fake sensor goes out as a broadcast and is heard back on the sensor port under the
        // MAC 00:00:00:00:00:00, which serves as the stop marker.
        var received = await ReceiveSensorsUntilAsync("00:00:00:00:00:00",
            () => _service.SendFakeSensorAsync(2.5, 225.25, 563.125));

        // Last is used instead of Single because the collector keeps every sensor seen, and only
        // the final one is known to carry the zero MAC.
        var sensor = received.Last();
        Assert.Equal(2.5, sensor.Current);
        Assert.Equal(225.25, sensor.Voltage);
        Assert.Equal(563.125, sensor.Power);
        Assert.False(sensor.IsBlinking);
        Assert.False(sensor.HasErrors);
    }

    [Fact]
    public async Task Blink_ArrivesOnConfigPortAsSetupBlinkToThatMac()
    {
        var messages = await ReceiveConfigAsync(() => _service.SendBlinkAsync("AA:BB:CC:DD:EE:02"));

        var blink = Assert.Single(messages);
        Assert.Equal("setup", blink.GetProperty("type").GetString());
        Assert.Equal("AA:BB:CC:DD:EE:02", blink.GetProperty("to").GetString());
        Assert.Equal("blink", blink.GetProperty("setup").GetString());
        // The blink request is a setup message sent only to the given MAC, with data 20.
        Assert.Equal(20, blink.GetProperty("data").GetInt32());
    }

    [Fact]
    public async Task WifiConfig_GoesToAllWithoutMac_OneMessagePerMacOtherwise()
    {
        var messages = await ReceiveConfigAsync(async () =>
        {
            await _service.SendWifiConfigAsync("Дом", "secret123");
            // An empty MAC list behaves like no list: one message addressed to FF:FF:FF:FF:FF:FF.
            await _service.SendWifiConfigAsync("Дом", "secret123", []);
            await _service.SendWifiConfigAsync("Дом", "secret123", ["AA:BB:CC:DD:EE:03", "AA:BB:CC:DD:EE:04"]);
        });

        // Four messages arrive in call order: two broadcast-addressed ones, then one for each
        // listed MAC.
        Assert.Equal(["FF:FF:FF:FF:FF:FF", "FF:FF:FF:FF:FF:FF", "AA:BB:CC:DD:EE:03", "AA:BB:CC:DD:EE:04"],
            messages.Select(m => m.GetProperty("to").GetString()));
        // Every message carries the same setup type, SSID and password, whatever its address.
        Assert.All(messages, m =>
        {
            Assert.Equal("setup", m.GetProperty("type").GetString());
            Assert.Equal("SSID", m.GetProperty("setup").GetString());
            Assert.Equal("Дом", m.GetProperty("SSID").GetString());
            Assert.Equal("secret123", m.GetProperty("password").GetString());
        });
    }
}
