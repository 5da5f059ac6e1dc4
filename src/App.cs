namespace SelsaFen;

/// <summary>
/// Приложение: окно с главной страницей и отправка статистики использования при запуске
/// </summary>
public class App : Application
{
	/// <summary>
	/// Starting the stats upload here means it is not sent again when a window is added.
	/// </summary>
	protected override Window CreateWindow(IActivationState? activationState)
		=> new(new NavigationPage(new MainPage()));

	protected override void OnStart()
	{
		base.OnStart();
		// Fire-and-forget: startup never waits for the stats upload.
		_ = UsageStatsService.SendUsageStatsAsync();
	}
}
