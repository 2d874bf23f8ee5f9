// Stand-in for the app's server, which can't be had here. It speaks the protocol that
// BaseNetworkingService sends: a POST of a JSON object whose keys and values are AES-128-CBC
// encrypted (key and IV both the AES key) and base64-encoded, except "appid"; an MD5 signature
// over the other parameters followed by the app key; a reply whose data is encrypted the same way.
// The membership endpoints are a licence server's and always refuse. The rest does real work on
// the data files in BackendData/. Start: dotnet run --project stubs/Backend [--urls URL]
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

public static class BackendServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var protocol = new Protocol(builder.Configuration["AppKey"]!, builder.Configuration["AesKey"]!);
        var data = Path.Combine(AppContext.BaseDirectory, "BackendData");
        var accounts = new ConcurrentDictionary<string, string>(ReadJson<Dictionary<string, string>>(data, "accounts.json"));

        app.MapGet("/addons/{name}.zip", (string name) =>
        {
            var folder = Path.Combine(data, "addons", name);
            if (name.Contains("..") || !Directory.Exists(folder)) return Results.NotFound();
            var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(folder, zip);
            return Results.File(zip.ToArray(), "application/zip", name + ".zip");
        });

        app.MapPost("/{**path}", async (HttpContext http, string path) =>
        {
            var body = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(http.Request.Body) ?? [];
            if (protocol.Open(body) is not { } p) return Refuse("签名错误");
            string Param(string key) => p.GetValueOrDefault(key, "");

            switch (string.Join('/', path.Split('/', StringSplitOptions.RemoveEmptyEntries)))
            {
                case "api/member_app/login":
                    if (!accounts.TryGetValue(Param("account"), out var password)) return Refuse("账号不存在");
                    return Refuse(password == Param("password") ? "会员时长已到期" : "密码错误");
                case "api/member_app/register":
                    return Refuse("注册码无效");
                case "api/member_app/use_card":
                    return Refuse("卡密无效");
                case "api/member_app/get_user_info":
                    return Refuse("登录已失效，请重新登录");
                case "api/member_app/reset_account_password":
                    var account = Param("account");
                    if (!accounts.TryGetValue(account, out var current)) return Refuse("账号不存在");
                    if (current != Param("original_password")) return Refuse("原密码错误");
                    if (Param("new_password").Length == 0) return Refuse("新密码不能为空");
                    accounts[account] = Param("new_password");
                    return Reply(new { moreOtherData = new { request_safe_code = Param("request_safe_code") } });
                case "api/app/get_version_list":
                    return Reply(ReadJson<JsonObject>(data, "versions.json"));
                case "api/app/get_variable_info":
                    var name = Param("variable_name");
                    if (name is "retail_addons_new2" or "wlk_addons_new2")
                        return Reply(new { content = $"{http.Request.Scheme}://{http.Request.Host}/addons/{name[..name.IndexOf('_')]}.zip" });
                    var variable = ReadJson<JsonObject>(data, "variables.json")[name];
                    return variable == null ? Refuse("变量不存在") : Reply(new { content = variable.ToJsonString() });
                default:
                    return Results.NotFound();
            }
        });
        return app;

        IResult Refuse(string reason) => Results.Json(new { code = 0, message = reason });
        IResult Reply(object payload) => Results.Json(new { code = 1, message = "请求成功", data = protocol.Encrypt(JsonSerializer.Serialize(payload)) });
    }

    private static T ReadJson<T>(string folder, string file) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(folder, file)))!;
}

/// <summary>The request's encryption and signature, as the server checks them.</summary>
public sealed class Protocol(string appKey, string aesKey)
{
    private readonly byte[] _key = Encoding.UTF8.GetBytes(aesKey);

    /// <summary>The decrypted parameters, or null when appid or the signature is wrong.</summary>
    public Dictionary<string, string>? Open(Dictionary<string, string> body)
    {
        if (body.GetValueOrDefault("appid") != "3") return null;
        try
        {
            var p = body.Where(kv => kv.Key != "appid").ToDictionary(kv => Decrypt(kv.Key), kv => Decrypt(kv.Value));
            var signed = string.Join('&', p.Where(kv => kv.Key != "signature").OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}={kv.Value}")) + appKey;
            var expected = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(signed)));
            return p.GetValueOrDefault("signature") == expected ? p : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }

    public string Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), _key));
    }

    private string Decrypt(string base64)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(base64), _key));
    }
}
