using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// The calls to the online licence server: activation with an account key, the daily refresh, the
    /// account's seats, buying and the account key's replacement. The server is the one the setting
    /// <see cref="ServerVariable"/> names; without it this build offers no online licences. Every answer
    /// that carries a licence is verified against the build's keys before it is stored.
    /// </summary>
    public static class LicenceService
    {
        /// <summary>The base address of the licence server (http or https).</summary>
        public const string ServerVariable = "TEKLA_MCP_LICENCE_SERVER";

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>Whether online licences can be asked for here.</summary>
        public static bool Available => BackendBase(out _) is not null;

        /// <summary>The licence server's base address, or null with why there is none.</summary>
        public static string? BackendBase(out string? detail)
        {
            detail = null;
            string? configured = EnvVars.Get(ServerVariable)?.Trim();
            if (string.IsNullOrEmpty(configured))
            {
                detail = "online licences are not available: no licence server is set (OBDEDOR_LICENCE_SERVER).";
                return null;
            }
            if (!Uri.TryCreate(configured, UriKind.Absolute, out Uri? uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                detail = "online licences are not available: OBDEDOR_LICENCE_SERVER (" + configured + ") is not an http address.";
                return null;
            }
            return configured!.TrimEnd('/') + "/";
        }

        /// <summary>Takes a seat of the account for this computer and stores the licence it gets.</summary>
        public static LicenceCallResult Activate(string key)
        {
            string? normalised = AccountKey.Normalise(key, out string? problem);
            if (normalised is null) return new LicenceCallResult(false, "badKey", problem ?? string.Empty);
            SeatIdentity seat = SeatIdentity.Current;
            (LicenceCallResult result, JsonElement answer) = Call("activate", new Dictionary<string, object?>
            {
                ["accountKey"] = normalised,
                ["seat"] = seat.Seat,
                ["machine"] = seat.Machine,
                ["pcName"] = seat.PcName,
                ["windowsUser"] = seat.WindowsUser,
                ["version"] = BuildInfo.Stamp,
            });
            if (!result.Ok) return result;
            string? secret = OnlineJson.Text(answer, "secret");
            if (string.IsNullOrEmpty(secret)) return result with { Ok = false, Code = "invalid", Message = "The licence server's answer carries no secret." };
            return Store(result, answer, envelope => OnlineLicence.SaveActivation(envelope, secret!, result.Account));
        }

        /// <summary>Renews the stored online licence.</summary>
        public static LicenceCallResult Refresh()
        {
            (LicenceCallResult result, JsonElement answer) = CallWithSecret("refresh", new Dictionary<string, object?>());
            return result.Ok ? Store(result, answer, envelope => OnlineLicence.SaveLicence(envelope, result.Account)) : result;
        }

        /// <summary>The account's seats.</summary>
        public static LicenceCallResult Seats() => Saved(CallWithSecret("seats", new Dictionary<string, object?>()).Result);

        /// <summary>Frees a seat; this computer's own seat takes its online licence with it.</summary>
        public static LicenceCallResult ReleaseSeat(string seatId, bool thisSeat)
        {
            LicenceCallResult result = Saved(CallWithSecret("release", new Dictionary<string, object?> { ["seatId"] = seatId }).Result);
            if (result.Ok && thisSeat) OnlineLicence.Remove(LicenceRules.SeatReleased, result.Message);
            return result;
        }

        /// <summary>The payment page for a subscription of <paramref name="seats"/> seats, paid each month or year.</summary>
        public static LicenceCallResult Checkout(string interval, int seats) =>
            CallWithSecret("checkout", new Dictionary<string, object?> { ["interval"] = interval, ["seats"] = seats }).Result;

        /// <summary>The subscription's management page.</summary>
        public static LicenceCallResult Portal() => CallWithSecret("portal", new Dictionary<string, object?>()).Result;

        /// <summary>Has a confirmation code sent to the account's address, to replace the account key.</summary>
        public static LicenceCallResult ReplaceKeyStart() => CallWithSecret("replace-key", new Dictionary<string, object?>()).Result;

        /// <summary>Confirms the code; the answer carries the new account key.</summary>
        public static LicenceCallResult ReplaceKeyConfirm(string code) =>
            CallWithSecret("replace-key/confirm", new Dictionary<string, object?> { ["code"] = (code ?? string.Empty).Trim() }).Result;

        private static LicenceCallResult Saved(LicenceCallResult result)
        {
            if (result.Ok && result.Account is not null) OnlineLicence.SaveAccount(result.Account);
            return result;
        }

        // (the licence in the answer is stored only when it is genuine and for this computer's seat)
        private static LicenceCallResult Store(LicenceCallResult result, JsonElement answer, Func<string, bool> save)
        {
            string? envelope = OnlineJson.Text(answer, "licence");
            LicenceRead read = LicenceFile.Verify("the licence server's answer", envelope ?? string.Empty, Licence.Keys);
            if (envelope is null || read.Payload is null)
                return result with { Ok = false, Code = LicenceRules.Invalid, Message = "The licence server's licence is not genuine: " + (read.Problem ?? "none was sent") + "." };
            if (!save(envelope)) return result with { Ok = false, Code = "writeFailed", Message = "The licence could not be stored in " + OnlineLicence.Folder + "." };
            ClockMark.ResetAfterServer(read.Payload.IssuedUtc, DateTime.UtcNow);
            Licence.Refresh();
            return result with { Licence = Licence.Current, Message = result.Message.Length > 0 ? result.Message : "The online licence is stored: " + Licence.Describe(Licence.Current) };
        }

        private static (LicenceCallResult Result, JsonElement Answer) CallWithSecret(string path, Dictionary<string, object?> body)
        {
            string? secret = OnlineLicence.ReadSecret();
            if (secret is null)
                return (new LicenceCallResult(false, "noSecret", "This computer holds no online licence: enter the account key first."), default);
            body["secret"] = secret;
            body["seat"] = SeatIdentity.Current.Seat;
            (LicenceCallResult result, JsonElement answer) = Call(path, body);
            // A terminal answer ends the online licence here (accountEnded keeps the secret).
            if (result.Code is LicenceRules.AccountEnded or LicenceRules.SeatReleased)
                OnlineLicence.Remove(result.Code, result.Message);
            return (result, answer);
        }

        // One POST of a JSON body to the server; every failure becomes a result, never an exception.
        private static (LicenceCallResult Result, JsonElement Answer) Call(string path, Dictionary<string, object?> body)
        {
            string? server = BackendBase(out string? detail);
            if (server is null) return (new LicenceCallResult(false, "notAvailable", "Not available: " + detail), default);
            string url = server + "v1/" + path;
            try
            {
                using var client = new HttpClient { Timeout = Timeout };
                using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                using HttpResponseMessage response = client.PostAsync(url, content).GetAwaiter().GetResult();
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                JsonElement answer;
                try { using var document = JsonDocument.Parse(text); answer = document.RootElement.Clone(); }
                catch (JsonException)
                {
                    return (new LicenceCallResult(false, "badAnswer", "The licence server answered HTTP " + (int)response.StatusCode +
                        " without JSON.", (int)response.StatusCode) { Url = url }, default);
                }
                bool ok = response.IsSuccessStatusCode && answer.ValueKind == JsonValueKind.Object
                    && answer.TryGetProperty("ok", out JsonElement okElement) && okElement.ValueKind == JsonValueKind.True;
                var seats = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("seats", out JsonElement list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Select(SeatInfo.From).Where(s => s is not null).ToList()
                    : new List<SeatInfo>();
                return (new LicenceCallResult(ok, OnlineJson.Text(answer, "code") ?? (ok ? LicenceRules.Ok : "refused"),
                    OnlineJson.Text(answer, "message") ?? string.Empty, (int)response.StatusCode)
                {
                    Url = OnlineJson.Text(answer, "url") ?? url,
                    Account = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("account", out JsonElement account) ? AccountInfo.From(account) : null,
                    Seats = seats,
                    AccountKey = OnlineJson.Text(answer, "accountKey"),
                    RetryAfterSeconds = response.Headers.RetryAfter?.Delta is TimeSpan wait ? (int)wait.TotalSeconds : OnlineJson.Int(answer, "retryAfterSeconds"),
                }, answer);
            }
            catch (Exception ex) when (ex is HttpRequestException or WebException or IOException or OperationCanceledException)
            {
                return (new LicenceCallResult(false, "unreachable", "The licence server (" + server + ") cannot be reached: " +
                    (ex.InnerException ?? ex).Message) { Url = url, Unreachable = true }, default);
            }
        }
    }
}
