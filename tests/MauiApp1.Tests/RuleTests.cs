/*
 * RuleTests checks rules without starting the app: the AES round trip, the security config lookup,
 * the unzip guard and the colour lookup. ServiceRuleTests joins the App collection, so
 * AppFixture's backend is up and BACKEND_BASE_URL points at it. It calls services and the backend
 * directly, and its overlap tests use AppFixture.HoldRequests to keep two requests in flight at
 * once.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using MauiApp1.Platforms.MacCatalyst;
using MauiApp1.Services;
using MauiApp1.Utilities;

namespace MauiApp1.Tests;

public class RuleTests
{
    [Fact]
    public void Crypto_RoundTripKeepsTheFirstBlock()
    {
        var key = SensitiveDataManager.AesKey;
        var text = "{\"account\":\"demo\",\"password\":\"密码 123\"}";
        // Encrypt gives Base64 text; EncryptWithOutBase64 gives raw bytes, which the test encodes
        // so that Decrypt takes them the same way. The text mixes non-ASCII characters with a
        // space, and a longer key must round-trip too.
        Assert.Equal(text, CryptoHelper.Decrypt(CryptoHelper.Encrypt(text, key), key));
        Assert.Equal(text, CryptoHelper.Decrypt(Convert.ToBase64String(CryptoHelper.EncryptWithOutBase64(text, key)), key));
        var longKey = key + "-longer";
        Assert.Equal(text, CryptoHelper.Decrypt(CryptoHelper.Encrypt(text, longKey), longKey));
    }

    [Fact]
    public void SecurityConfig_ReadsBothKeys_IgnoresCase_AndRefusesAnUnknownKey()
    {
        // The lookup ignores the case of the name; an unknown name throws KeyNotFoundException
        // instead of returning null.
        Assert.Equal(16, SecurityConfigReader.GetValue("AppKeyPart2").Length);
        Assert.Equal(SecurityConfigReader.GetValue("AppKeyPart1"), SecurityConfigReader.GetValue("appkeypart1"));
        Assert.Throws<KeyNotFoundException>(() => SecurityConfigReader.GetValue("K1"));
    }

    [Fact]
    public async Task Decompress_RefusesAnEntryOutsideTheTarget()
    {
        var folder = Directory.CreateTempSubdirectory("unzip").FullName;
        var zip = Path.Combine(folder, "evil.zip");
        // Disposing the archive at the end of the using writes the zip before the extraction reads
        // it.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("../escaped.txt");
        (bool Ok, string Message) result = default;

        // Failure comes back through the callback, not as an exception. With the target
        // folder/target, ../escaped.txt would resolve to folder/escaped.txt, which must not
        // appear.
        await new DecompressUrl().ExtractFileAsync(zip, Path.Combine(folder, "target"), (ok, message) => result = (ok, message));

        Assert.False(result.Ok);
        Assert.StartsWith("解压失败", result.Message);
        Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ColourLookup_FindsTheGroupOfTheColour()
    {
        // Read in groups of four: [0,255,0] matches the second group and gives 19. [0,0,255]
        // appears nowhere. [1,2,3] are the last three values with no fourth, so no group matches.
        // A null list gives null.
        List<int> colors = [255, 0, 0, 18, 0, 255, 0, 19, 1, 2, 3];
        Assert.Equal(19, MacColorMonitorService.FindKeyCode(colors, [0, 255, 0]));
        Assert.Null(MacColorMonitorService.FindKeyCode(colors, [0, 0, 255]));
        Assert.Null(MacColorMonitorService.FindKeyCode(colors, [1, 2, 3]));
        Assert.Null(MacColorMonitorService.FindKeyCode(null, [255, 0, 0]));
    }
}

[Collection("App")]
public class ServiceRuleTests
{
    [Fact]
    public async Task Signature_WithTheAppKeyIsAccepted_AndAnyOtherIsRefused()
    {
        // Signs a request as the app does: the MD5 of the query text with the app key appended.
        // Each name and value is AES-encrypted, and appid goes plain. The backend answers code 1
        // when the signature matches and 0 otherwise.
        async Task<int> PostSignedWith(string appKey)
        {
            var aes = SensitiveDataManager.AesKey;
            var signature = CryptoHelper.GetMd5Hash("request_safe_code=abc&timestamp=1" + appKey);
            var body = new Dictionary<string, string> { ["appid"] = "3" };
            foreach (var (k, v) in new[] { ("request_safe_code", "abc"), ("timestamp", "1"), ("signature", signature) })
                body[CryptoHelper.Encrypt(k, aes)] = CryptoHelper.Encrypt(v, aes);
            using var http = new HttpClient();
            var reply = await http.PostAsJsonAsync(AppFixture.BackendUrl + "api/app/get_version_list", body);
            return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32();
        }

        Assert.Equal(1, await PostSignedWith(SensitiveDataManager.AppKey));
        Assert.Equal(0, await PostSignedWith("another-key"));
    }

    [Fact]
    public async Task Login_IgnoresRepliesOnceANewerRequestHasStarted()
    {
        var networking = BaseNetworkingService.Instance;
        var results = new List<string?>();
        // One delegate serves as both the success and the failure callback, so any reply at all
        // lands in results.
        Func<LoginResult, Task> record = r => { lock (results) results.Add(r.Message); return Task.CompletedTask; };

        // No reply comes back before the newer request has started.
        var hold = AppFixture.HoldRequests = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The login and the version-list request share BaseNetworkingService.Instance; starting
        // the second must make the login drop its reply.
        var login = new LoginService(networking).LoginAsync("demo", "wrong", "code", "info", record, record, null);
        var newer = networking.BaseNetworkingAsync("api/app/get_version_list");
        // Cleared before the release, so requests sent after this point are not held.
        AppFixture.HoldRequests = null;
        hold.SetResult();
        await Task.WhenAll(login, newer);

        Assert.Empty(results);
    }

    [Fact]
    public async Task Recharge_OverlappingCalls_OnlyTheNewerGetsItsReply_Once()
    {
        var recharge = new CardRechargeService(BaseNetworkingService.Instance);
        var results = new List<string>();
        Func<RechargeResult, Task> Record(string call) => r => { lock (results) results.Add(call + r.Message); return Task.CompletedTask; };

        var hold = AppFixture.HoldRequests = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both calls are held at the backend. The exact list shows the first gave no callback and
        // the second gave its refusal once.
        var first = recharge.RechargeAsync("demo", "CARD-1", Record("1:"), Record("1:"));
        var second = recharge.RechargeAsync("demo", "CARD-2", Record("2:"), Record("2:"));
        AppFixture.HoldRequests = null;
        hold.SetResult();
        await Task.WhenAll(first, second);

        Assert.Equal(["2:卡密无效"], results);
    }

    [Fact]
    public async Task DownloadUrl_UnknownVariable_GivesTheServersReason()
    {
        string? error = null;
        // Only the failure callback is given; its message is the backend's text for an unknown
        // variable.
        await new DownLoadUrlService(BaseNetworkingService.Instance).GetDownloadUrlsAsync("no_such_variable",
            null, r => { error = r.Message; return Task.CompletedTask; }, null);
        Assert.Equal("变量不存在", error);
    }
}
