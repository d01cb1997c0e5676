/*
 * Tests DeviceSession and PlatformClient with no real licence server. The Platform handler records
 * each request path and answers through a function the test supplies. Refusal awaits an action,
 * requires a TorvilorException and returns its Code, so each test compares error codes directly.
 * Handlers that throw, together with an empty Paths list, show that a request was refused before
 * anything was sent.
 */
using System.Net;
using System.Text;
using Torvilor.Desktop;

namespace Torvilor.Tests;

sealed class Platform(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public readonly List<string> Paths = [];
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Records only the absolute path, so assertions can check which endpoint was called and
        // how many times.
        Paths.Add(request.RequestUri!.AbsolutePath);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string body) => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
}

public class LicenceTests
{
    const string Origin = "https://licence.invalid";
    const string Code = "XR-ABCD-EFGH-JKMN";
    static readonly string Token = new('t', 40);

    /// <summary>
    /// Fails the test if the action completes or throws any other exception type.
    /// </summary>
    static async Task<string> Refusal(Func<Task> action) => (await Assert.ThrowsAsync<TorvilorException>(action)).Code;

    [Fact]
    public async Task MalformedCodesAndNamesAreRefusedBeforeAnythingIsSent()
    {
        // Any request reaching this handler would throw, and the empty Paths check at the end
        // confirms that validation happens locally.
        var platform = new Platform(_ => throw new InvalidOperationException());
        var session = new DeviceSession(new PlatformClient(new HttpClient(platform), Origin), new MemoryCredentialStore(), Guid.NewGuid());
        // Surrounding spaces are trimmed and letters are upper-cased: " xr-abcd-efgh-jkmn "
        // becomes "XR-ABCD-EFGH-JKMN".
        Assert.Equal("XR-ABCD-EFGH-JKMN", DeviceSession.NormalizeActivationCode(" xr-abcd-efgh-jkmn "));
        // Each of these is refused as invalid_activation: an inner space, a 0 in the last group, a
        // missing group, and a 65-character string.
        foreach (var code in new[] { "xr abcd-efgh-jkmn", "XR-ABCD-EFGH-JKM0", "XR-ABCD-EFGH", new string('A', 65) })
            Assert.Equal("invalid_activation", await Refusal(() => session.ActivateAsync(code, "Workstation", default)));
        // A valid code with the device name " A " is refused as invalid_input instead.
        Assert.Equal("invalid_input", await Refusal(() => session.ActivateAsync(Code, " A ", default)));
        Assert.Empty(platform.Paths);
    }

    [Fact]
    public async Task NoStoredLicenceIsRefused()
    {
        var session = new DeviceSession(new PlatformClient(new HttpClient(new Platform(_ => throw new InvalidOperationException())), Origin), new MemoryCredentialStore(), Guid.NewGuid());
        Assert.Equal("missing_license", await Refusal(() => session.ValidateAsync(default)));
    }

    [Fact]
    public void OnlyABareHttpsOrLoopbackOriginIsAccepted()
    {
        // Each of these origins is refused with api_url: plain http to a non-loopback host, a
        // path, user info, a query, and a relative string.
        foreach (var origin in new[] { "http://licence.example", "https://licence.example/api", "https://user@licence.example", "https://licence.example/?a=1", "relative" })
            Assert.Equal("api_url", Assert.Throws<TorvilorException>(() => new PlatformClient(new HttpClient(), origin)).Code);
        // Plain http is accepted when the host is a loopback address.
        Assert.True(new PlatformClient(new HttpClient(), "http://127.0.0.1:5000").Origin.IsLoopback);
    }

    [Theory]
    [InlineData("{\"error\":\"revoked\"}", "revoked")]
    [InlineData("{\"error\":\"no_such_code\"}", "unavailable")]
    [InlineData("{\"error\":7}", "unavailable")]
    [InlineData("not json", "unavailable")]
    public async Task PlatformErrorsMapToTheirCode(string body, string code)
    {
        var platform = new Platform(_ => Platform.Json(HttpStatusCode.Forbidden, body));
        var client = new PlatformClient(new HttpClient(platform), Origin);
        Assert.Equal(code, await Refusal(() => client.ValidateAsync(Token, default)));
        // Exactly one request is made, to the validate endpoint under Protocol.ApiPrefix. That
        // request is the one whose failure is mapped.
        Assert.Equal(Protocol.ApiPrefix + "/api/v1/licences/validate", Assert.Single(platform.Paths));
    }

    [Fact]
    public async Task AStoredTokenRejectedAsInvalidSessionFallsThroughToActivation()
    {
        // Validate answers invalid_session and every other endpoint answers "missing". The session
        // therefore has to move on to activation for "missing" to surface.
        var platform = new Platform(request => Platform.Json(HttpStatusCode.Unauthorized, request.RequestUri!.AbsolutePath.EndsWith("validate") ? "{\"error\":\"invalid_session\"}" : "{\"error\":\"missing\"}"));
        var store = new MemoryCredentialStore();
        await store.WriteAsync(Token, default);
        var session = new DeviceSession(new PlatformClient(new HttpClient(platform), Origin), store, Guid.NewGuid());
        Assert.Equal("missing", await Refusal(() => session.ActivateAsync(Code, "Workstation", default)));
        // The last request proves activation was actually attempted after the stored token was
        // rejected.
        Assert.EndsWith("/api/v1/activate", platform.Paths[^1]);
    }

    [Fact]
    public async Task ATokenForAnotherProductIsNotStored()
    {
        // A well-formed token response whose product field is "other".
        var token = $"{{\"accessToken\":\"{Token}\",\"tokenType\":\"device\",\"expiresAt\":\"2999-01-01T00:00:00Z\",\"activationId\":\"{Guid.NewGuid()}\",\"product\":\"other\",\"companyName\":\"C\"}}";
        var store = new MemoryCredentialStore();
        var session = new DeviceSession(new PlatformClient(new HttpClient(new Platform(_ => Platform.Json(HttpStatusCode.OK, token))), Origin), store, Guid.NewGuid());
        // The response is refused as protocol_error, and the store stays empty, so nothing is
        // written before the product is checked.
        Assert.Equal("protocol_error", await Refusal(() => session.ActivateAsync(Code, "Workstation", default)));
        Assert.Null(await store.ReadAsync(default));
    }
}
