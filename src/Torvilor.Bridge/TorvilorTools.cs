/*
 * Exposes one MCP tool that validates the device session and forwards C# code, a request
 * identifier and an optional session to the Revit connection. It returns the reply serialized as
 * JSON, and Try maps failures into McpException values for the client.
 */
using System.ComponentModel;

using Torvilor.Desktop;

using ModelContextProtocol;
using ModelContextProtocol.Server;

using System.Text.Json;

using App.Strings;

namespace Torvilor.Bridge;

/// <summary>
/// Both constructor dependencies are the singletons the launcher registers, so every tool call
/// shares one DeviceSession and one RevitConnection.
/// </summary>
[McpServerToolType]
public sealed class TorvilorTools(DeviceSession session, RevitConnection connection)
{
    /// <summary>
    /// The flags declare the tool as state-changing, destructive and not idempotent; repeat-call
    /// rules are given to the client in the parameter descriptions.
    /// </summary>
    [McpServerTool(Name = "execute_revit_code", ReadOnly = false, Destructive = true, Idempotent = false)]
    [Description("C# kodunu Revit API bağlamında senkron çalıştırır. uiapp (UIApplication), app, uidoc ve doc hazırdır; aktif belge yoksa uidoc/doc null olabilir. Revit DB/UI, System ve LINQ içe aktarılmıştır; ek using direktifleri desteklenir. Okuma ve değişiklik için doğrudan Revit API kullanın; değişikliklerde kod kendi using Transaction'ını açıp commit eder. return ile JSON'a çevrilebilir sonuç döndürün; Task/async kullanmayın. Her yeni işlem için yeni UUID requestId üretin. queued/running/delivery_unknown yanıtında aynı sessionId, requestId ve kodla tekrar çağırın. Tek oturum otomatik seçilir; birden fazla varsa yanıt oturumları döndürür, kod çalışmaz.")]
    public Task<string> Execute([Description("C# metot gövdesi; isteğe bağlı using direktifleri ve return sonucu.")] string code, [Description("Bu işleme ait UUID. Yanıt kaybolursa veya işlem sürüyorsa aynı kod ve aynı kimlikle tekrar çağırın.")] Guid requestId, CancellationToken ct, [Description("Revit oturum kimliği. Tek açık oturumda ilk çağrıda boş bırakılabilir; tekrarlarda dönen kimliği kullanın.")] Guid? sessionId = default) => Try(async () =>
    {
        // Session validation runs before anything reaches Revit, so a failure here means the code
        // was never sent.
        await session.ValidateAsync(ct);
        var reply = await connection.ExecuteAsync(code, requestId, sessionId, ct);
        var status = reply.Outcome.Status;
        // Only these four statuses return normally; any other status is raised as an McpException
        // whose message is the whole reply as JSON.
        if (status != StringTable.GetCachedString36() && status != StringTable.GetCachedString37() && status != StringTable.GetCachedString38() && status != StringTable.GetCachedString39())
            throw new McpException(JsonSerializer.Serialize(reply, Protocol.Json));
        return reply;
    });

    /// <summary>
    /// McpException and cancellation pass through unchanged. A TorvilorException becomes its code,
    /// separator and message, in the same format the launcher prints. Any other exception is
    /// replaced by a fixed message, so its details are not returned.
    /// </summary>
    static async Task<string> Try<T>(Func<Task<T>> operation)
    {
        try { return JsonSerializer.Serialize(await operation(), Protocol.Json); }
        catch (McpException) { throw; }
        catch (TorvilorException exception) { throw new McpException(exception.Code + StringTable.GetCachedString23() + exception.Message); }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { throw new McpException(StringTable.GetCachedString29()); }
    }
}
