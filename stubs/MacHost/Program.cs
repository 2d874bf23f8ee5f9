// Console front of the Mac Catalyst host stand-in: starts the app at its login page, then reads
// commands on standard input and prints the current page as text after each one.
//   type NAME TEXT    puts TEXT into the entry NAME (its x:Name or placeholder)
//   click NAME        clicks the button NAME (its x:Name or its text)
//   check NAME        ticks or unticks the check box NAME
//   quit
// Preferences and caches live in MACHOST_DATA (default: ~/.local/share/MauiApp1).
using System.Text;
using Microsoft.Maui.LifecycleEvents;

namespace MacHost;

public static class Program
{
    public static async Task Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        MacPlatform.Initialize(Environment.GetEnvironmentVariable("MACHOST_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MauiApp1"));
        var host = await MacPlatform.RunAsync(() => new MacPlatform());
        host.AlertShown += alert => Console.WriteLine($"[提示框] {alert.Title}: {alert.Message}  [{alert.Accept ?? alert.Cancel}] (已按下)");
        host.Quit += () => Exit(host);

        await MacPlatform.SettleAsync();
        Console.WriteLine(await MacPlatform.RunAsync(() => Commands.Describe(host.CurrentPage)));
        while (Console.ReadLine() is { } line)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "quit") Exit(host);
            var result = await MacPlatform.RunAsync(() => parts switch
            {
                ["type", var name, var text] => Commands.Type(host.CurrentPage, name, text),
                ["type", var name] => Commands.Type(host.CurrentPage, name, ""),
                ["click", _, ..] => Commands.Click(host.CurrentPage, line.Trim()[5..].Trim()),
                ["check", var name] => Commands.Check(host.CurrentPage, name),
                _ => "命令: type NAME TEXT | click NAME | check NAME | quit",
            });
            Console.WriteLine(result);
            await MacPlatform.SettleAsync();
            Console.WriteLine(await MacPlatform.RunAsync(() => Commands.Describe(host.CurrentPage)));
        }
        Exit(host);
    }

    private static void Exit(MacPlatform host)
    {
        host.MauiApp.Services.GetService<ILifecycleEventService>()?
            .InvokeEvents<iOSLifecycle.SceneDidDisconnect>(nameof(iOSLifecycle.SceneDidDisconnect), del => del(host.Window));
        Environment.Exit(0);
    }
}
