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
}
