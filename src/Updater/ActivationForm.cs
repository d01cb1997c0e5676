/*
 * Runs the desktop updater's device activation prompt and keeps it showing the local install and
 * update state. The constructor builds an HTTP client and a device session tied to the platform
 * origin. It then wires a nested handler object to the form's Shown, button, timer and close
 * events. _connectFlow holds the step the primary button runs: it starts as validation, switches
 * to code activation when the server asks for credentials, and becomes closing once connected. On
 * Shown, the plugin is synced on a worker thread and then validated, while a 2-second timer
 * redraws the installed-version text until the form closes and cancels the shared token.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torvilor.Desktop;
using Torvilor.Setup;

namespace Updater;

internal sealed class ActivationForm : UpdatePromptForm
{
    private readonly HttpClient _http;
    /// <summary>
    /// Its token goes to every session call, and both OnFormClosed and Dispose cancel it, so
    /// network work still pending when the window goes away is stopped.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    private readonly DeviceSession _session;
    private readonly bool _isEnterprise;
    /// <summary>
    /// This WinForms timer ticks on the UI thread, so the OnConfigure handler it drives can update
    /// controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer;
    /// <summary>
    /// Guards Dispose so the timer, token source and client are released only once.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The primary button invokes whatever is stored here at click time: ValidateAsync,
    /// ActivateAsync after EnterpriseSetup, or CloseAsync after Connected.
    /// </summary>
    private Func<Task>? _connectFlow;
    private readonly SetupPaths _paths;

    public ActivationForm(Package package, Registration registration, SetupPaths paths) : base(true, package.Version, true)
    {
        _paths = paths;
        _cts = new CancellationTokenSource();
        // Like the MCP server's client: no redirects, a 15-second timeout and a 4 MiB answer at most.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 4 * 1024 * 1024 };
        PlatformClient platform = new(_http, package.Origin);
        // The MCP server's store and identifier on Windows, so one activation serves both.
        string directory = Torvilor.Bridge.Installation.DirectoryFor(platform.Origin);
        _session = new DeviceSession(platform, new Torvilor.Bridge.WindowsCredentialStore(directory, platform.Origin), Torvilor.Bridge.Installation.LoadOrCreate(directory));
        _pollTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        // The handler object holds references back to this form, so its methods can reach the
        // private fields and methods they need.
        ActivationHandlers handlers = new() { Owner = this, Package = package, Paths = paths, Registration = registration };
        Shown += handlers.OnSyncAsync;
        AddPrimaryAction(handlers.OnPrimaryActionAsync);
        AddSecondaryAction(handlers.OnInstall);
        _pollTimer.Tick += handlers.OnConfigure;
        FormClosed += handlers.OnFormClosed;
        _connectFlow = ValidateAsync;
        // The first tick comes about 2000 ms after this, so the configuration text is filled in on
        // that tick rather than right away.
        _pollTimer.Start();
    }

    /// <summary>
    /// The detail text and the warning text are filled independently, so a damaged registration
    /// still leaves the update-check status visible.
    /// </summary>
    private void ShowInstalledConfiguration(Package package, Registration registration)
    {
        try
        {
            SetupState? state = registration.CurrentState();
            string? installed = state?.Version;
            // state is non-null whenever installed is. For example, installed "2.1" with package
            // "2.1" gets the current-version suffix, while "2.0" against "2.1" also names 2.1 as
            // available; Revit versions are listed once each.
            SetDetailText(installed is null
                ? "Revit не настроен."
                : $"Настроенная версия Torvilor: {installed}{(installed == package.Version ? " (актуальная)" : $". Доступная версия: {package.Version}")}. Revit: {string.Join(", ", state!.Entries.Select(e => e.RevitVersion).Distinct())}.{Environment.NewLine}{PluginPayload.ReadState(_paths)?.Message ?? "Plugin state не записан."}");
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or JsonException)
        {
            SetDetailText("Состояние регистрации повреждено. Запустите Torvilor.Setup для восстановления.");
        }

        // This runs after the try block whatever its result, so the last update check is shown
        // even when the registration read failed.
        UpdateStatus? status = UpdateService.ReadStatus();
        string updateDetail = status is null ? "Проверка обновлений ещё не выполнялась." : $"{status.Message}{Environment.NewLine}Последняя проверка: {status.CheckedAt.LocalDateTime:g}";
        SetWarningText(updateDetail);
    }

    /// <summary>
    /// Several server and client spellings share one message. A null or unknown code falls through
    /// to the generic message.
    /// </summary>
    private string CodeText(TorvilorException error) => error.Code switch
    {
        "auth.not_found" or "missing" => "Доступ не найден. Активируйте код доступа или войдите в ваш аккаунт.",
        "auth.quota_exceeded" or "device_seats_full" or "workstation_seats_full" or "already_paired_too_many_machines" => "Достигнут лимит активных устройств для этого аккаунта.",
        "auth.network_unreachable" or "network.failure" or "unavailable" => _isEnterprise
            ? "Не удалось настроить корпоративное подключение. Проверьте код доступа, права устройства и состояние сервера."
            : "Нет соединения с сервером. Проверьте интернет и повторите попытку.",
        "env.offline_grace_expired" => "Нет соединения с сервером, а офлайн-доступ истёк. Восстановите интернет и повторите попытку.",
        "auth.token_invalid" or "invalid" or "revoked" => "Сервер отклонил авторизацию. Проверьте данные доступа и повторите попытку.",
        "auth.rate_limited" or "rate.limited" => "Слишком много попыток. Подождите указанное время и повторите попытку.",
        _ => "Не удалось выполнить действие. Проверьте данные и сетевое подключение."
    };

    /// <summary>
    /// After this, the next press of the primary button sends the entered text to ActivateAsync.
    /// </summary>
    private void EnterpriseSetup()
    {
        _connectFlow = ActivateAsync;
        SetMode(Level.EnterCode, "Подключение устройства", "Код доступа активирует это устройство. Вход по почте подключает устройство к вашему аккаунту.", "Активировать");
    }

    private void Connected(string detail)
    {
        _connectFlow = CloseAsync;
        PluginState? state = PluginPayload.ReadState(_paths);
        // Only the exact status "device_synced" counts as confirmed. A missing plugin state file
        // gives the fallback message instead.
        bool synced = state?.Status == "device_synced";
        SetMode(Level.Connected, synced ? "Связь подтверждена" : "Связь требует внимания", synced ? detail + " Запустите команду Torvilor в Revit." : detail + " " + (state?.Message ?? "Состояние плагина неизвестно."), "Проверить подключение");
    }

    /// <summary>
    /// When AllowsCancel is false, it shows the unavailable mode and returns without changing
    /// _connectFlow. Otherwise it resets _connectFlow to itself, so a repair press retries
    /// validation.
    /// </summary>
    private async Task ValidateAsync()
    {
        if (!AllowsCancel)
        {
            SetMode(Level.Unavailable, "Подключение недоступно", "Проверка подключения недоступна в этом режиме.", "Закрыть");
            return;
        }

        _connectFlow = ValidateAsync;
        SetMode(Level.Checking, "Проверяем подключение", "Синхронизируем с Torvilor.Env и подключаем устройство к Revit.", "validate");
        try
        {
            License license = await _session.ValidateAsync(_cts.Token).ConfigureAwait(true);
            // The form may be disposed while the call is awaited, so it is checked before any
            // control is touched.
            if (!IsDisposed)
            {
                Connected(license.CompanyName);
            }
        }
        catch (TorvilorException error)
        {
            if (IsDisposed)
            {
                return;
            }

            // A null code becomes empty and so matches none of the credential cases, which leads
            // to the repair mode.
            string code = error.Code ?? string.Empty;
            // These codes mean no usable credential exists yet, so the user is sent to code entry
            // rather than repair.
            if (code is "auth.required" or "auth.token_invalid" or "missing_license" or "invalid_session")
            {
                EnterpriseSetup();
            }
            else
            {
                SetMode(Level.NeedsRepair, "Подключение не завершено", CodeText(error), "repair");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                SetMode(Level.NeedsRepair, "Что-то пошло не так", "Не удалось связаться с сервером. Повторите попытку.", "repair");
            }
        }
    }

    /// <summary>
    /// Any failure leaves _connectFlow on ActivateAsync, so pressing the button again retries with
    /// the current input.
    /// </summary>
    private async Task ActivateAsync()
    {
        if (!AllowsCancel)
        {
            return;
        }

        string code;
        try
        {
            // Code normalization throws TorvilorException for malformed input. The code is
            // rejected locally before any network call.
            code = DeviceSession.NormalizeActivationCode(InputText);
        }
        catch (TorvilorException)
        {
            SetMode(Level.CodeRejected, "Код доступа выглядит неполным", "Проверьте код доступа и повторите попытку.", "Активировать");
            return;
        }

        SetMode(Level.Activating, "Проверяем код", "Подключаем этот компьютер к корпоративной лицензии.", "activate");
        try
        {
            // Machine names shorter than two characters are replaced with a fixed workstation
            // label. For example, "A" is sent as "Torvilor workstation".
            License license = await _session.ActivateAsync(code, Environment.MachineName.Length >= 2 ? Environment.MachineName : "Torvilor workstation", _cts.Token).ConfigureAwait(true);
            if (!IsDisposed)
            {
                Connected(license.CompanyName);
            }
        }
        catch (TorvilorException error)
        {
            if (!IsDisposed)
            {
                SetMode(Level.CodeRejected, "Код не подошёл", CodeText(error), "Активировать");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!IsDisposed)
            {
                SetMode(Level.CodeRejected, "Что-то пошло не так", "Не удалось связаться с сервером. Повторите попытку.", "Активировать");
            }
        }
    }

    /// <summary>
    /// The timer is released first so no tick runs during teardown. The token is cancelled before
    /// its source and the client are disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            _pollTimer.Dispose();
            _cts.Cancel();
            _cts.Dispose();
            _http.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Wraps the synchronous Close so it fits the Func&lt;Task&gt; shape of _connectFlow.
    /// </summary>
    private Task CloseAsync()
    {
        Close();
        return Task.CompletedTask;
    }

    private sealed class ActivationHandlers
    {
        public ActivationForm Owner = null!;
        public Package Package = null!;
        public SetupPaths Paths = null!;
        public Registration Registration = null!;

        /// <summary>
        /// An async void method fits the EventHandler signature. ConfigureAwait(true) keeps the
        /// rest of the flow on the UI thread that owns the controls.
        /// </summary>
        internal async void OnPrimaryActionAsync(object? sender, EventArgs e)
        {
            if (Owner._connectFlow is not null)
            {
                await Owner._connectFlow().ConfigureAwait(true);
            }
        }

        internal void OnInstall(object? sender, EventArgs e)
        {
            try
            {
                UpdateService.LaunchInstaller(Package, Paths);
                Owner.SetWarningText("Установщик запущен.");
            }
            catch (Exception)
            {
                Owner.SetWarningText("Не удалось запустить установщик.");
            }
        }

        /// <summary>
        /// The sync finishes before validation starts, so validation and Connected read the plugin
        /// state it wrote. Task.Run keeps its file work off the UI thread.
        /// </summary>
        internal async void OnSyncAsync(object? sender, EventArgs e)
        {
            await Task.Run(SyncPluginForCurrentUser).ConfigureAwait(true);
            if (!Owner.IsDisposed)
            {
                await Owner.ValidateAsync().ConfigureAwait(true);
            }
        }

        internal void SyncPluginForCurrentUser()
        {
            try
            {
                using FileStream refreshLock = new(Paths.State + ".refresh.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Without a configured registration there is nothing to sync, and only the lock
                // file is touched.
                if (Registration.IsConfigured())
                {
                    PluginClient.ForCurrentUser(Paths).Sync();
                }
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
            }
        }

        internal void OnConfigure(object? sender, EventArgs e) => Owner.ShowInstalledConfiguration(Package, Registration);

        /// <summary>
        /// Stopping the timer ends the redraws, and cancelling the token makes awaiting session
        /// calls stop, with the flows ignoring any OperationCanceledException.
        /// </summary>
        internal void OnFormClosed(object? sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            Owner._pollTimer.Stop();
            Owner._cts.Cancel();
            Owner._http.Dispose();
        }
    }
}
