using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using ServerStandIn;
using Xunit;

namespace AIDesktopTools.Tests;

/// <summary>What the API tests share: an answer awaited, and a user of the stand-in server signed in.</summary>
internal static class StandInSession
{
    internal static Task<ResponseData> Call(Action<HttpUtils.ResponseEvent> call)
    {
        var done = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
        call(resp => done.TrySetResult(resp));
        return done.Task.WaitAsync(TimeSpan.FromSeconds(60));
    }

    /// <summary>Points the program at the stand-in, signs in through ServerAPI and gives the user credits.</summary>
    internal static async Task<string> SignIn(string baseUrl, string account, string password, int credits)
    {
        Config.get().ServerHostOverride = baseUrl;
        var resp = await Call(cb => new ServerAPI().login(account, password, cb));
        Assert.False(resp.IsError(), resp.RawData);
        StandIn.SetCredits(account, credits);
        return Config.get().UserBaseInfo.Token = resp.GetString("msg.token");
    }

    /// <summary>Points the program at a listener on a free local port, which answers only what the test makes it.</summary>
    internal static System.Net.HttpListener ListenAsTheServer(out string address)
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        address = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        Config.get().ServerHostOverride = address;
        return listener;
    }
}
