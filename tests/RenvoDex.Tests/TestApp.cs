using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RenvoDex.Cards;
using RenvoDex.Controllers;
using Stubs;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(RenvoDex.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RenvoDex.Tests;

// Dialogs run headless; the card tests expect stubs/card/setup.sh to have run (one or two cards).
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static int FirstSlot() => new Smartcard().ReadAllCards()[0].slotId;

    /// <summary>The cmdurl of a session: a whitelisted host, reached through the proxy that Session sets up.</summary>
    public const string CmdUrl = "http://test1.certvendor.example/bku";

    /// <summary>Runs /sydera/start against a BKU server stand-in answering with the batches; returns the result and what was posted.</summary>
    public static Task<(IActionResult result, List<JObject> posted)> Session(params string[] batches) => SessionAt(CmdUrl, batches);

    /// <summary>As Session, with this cmdurl; every http request of RenvoDex goes through a proxy to the stand-in.</summary>
    public static async Task<(IActionResult result, List<JObject> posted)> SessionAt(string cmdurl, params string[] batches)
    {
        using var server = new BkuServer("[" + string.Join(",", batches) + "]");
        await using var proxy = await Proxy(server.Url);
        var controller = new BkuController(NullLogger<BkuController>.Instance) { ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() } };
        IWebProxy saved = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy(proxy.Urls.First());
        try
        {
            IActionResult result = await controller.Start("sid", cmdurl).WaitAsync(TimeSpan.FromSeconds(60));
            return (result, server.Posted.Select(JObject.Parse).ToList());
        }
        finally
        {
            HttpClient.DefaultProxy = saved;
        }
    }

    /// <summary>An http proxy on loopback that posts each request's body to target and answers with its answer.</summary>
    static async Task<WebApplication> Proxy(string target)
    {
        var app = WebApplication.Create();
        var client = new HttpClient(new HttpClientHandler { UseProxy = false });
        app.Run(async ctx =>
        {
            var answer = await client.PostAsync(target, new StreamContent(ctx.Request.Body));
            ctx.Response.StatusCode = (int)answer.StatusCode;
            await answer.Content.CopyToAsync(ctx.Response.Body);
        });
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        return app;
    }

    public static string Batch(params string[] commands) => "{\"statusCode\":0,\"errorMsg\":\"OK\",\"commands\":[" + string.Join(",", commands) + "]}";

    public static string Url(IActionResult result) => Assert.IsType<RedirectResult>(result).Url;

    /// <summary>Windows opened while the returned list is alive (headless: no lifetime lists them).</summary>
    public static List<Window> Opened(out IDisposable handler)
    {
        var opened = new List<Window>();
        handler = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, e) => opened.Add((Window)s!));
        return opened;
    }

    public static async Task<T> WaitFor<T>(List<Window> opened) where T : Window
    {
        for (int i = 0; i < 500; i++)
        {
            if (opened.OfType<T>().FirstOrDefault(w => w.IsVisible) is T w) return w;
            await Task.Delay(20);
        }
        throw new TimeoutException(typeof(T).Name + " did not open");
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
