using Avalonia;
using Avalonia.Headless;
using ToSing;

[assembly: AvaloniaTestApplication(typeof(ToSing.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToSing.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
