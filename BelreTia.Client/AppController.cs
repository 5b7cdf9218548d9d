using System;
using System.Threading;
using System.Threading.Tasks;
using BelreTia.Core;

namespace BelreTia.Client
{
    /// <summary>
    /// The tray client's brain, short of pixels. It talks to the service over one pipe connection
    /// that it opens and reads to the end for each request — never interactive.
    ///
    /// It owns the sign-in PKCE so the browser can come back as a link, and the service loses
    /// nothing to a client that exits mid-flow. When the pipe is dead — the service was stopped,
    /// deleted, upgraded — <c>ServiceUnavailable</c> is true and <c>Last</c> keeps the previous answer.
    /// </summary>
    public sealed class AppController
    {
        private readonly IServiceChannel _channel;
        private Pkce? _pending;
        private int _polling;

        public AppController(IServiceChannel channel) => _channel = channel;

        /// <summary>The latest response; null before the first answer.</summary>
        public PipeResponse? Last { get; private set; }

        public bool ServiceUnavailable { get; private set; }

        public event Action? Changed;

        public async Task RefreshAsync(CancellationToken ct = default)
        {
            if (Interlocked.Exchange(ref _polling, 1) == 1) return;
            try { await SendAsync(new(Pipe.Commands.Status), ct); }
            finally { Volatile.Write(ref _polling, 0); }
        }

        /// <summary>The URL to open in the browser, kept so its reply can be claimed.</summary>
        public string SignInUrl(SignIn.Provider provider)
        {
            _pending = Pkce.Make();
            return SignIn.StartUrl(provider, _pending);
        }

        /// <summary>One-tap sign-in's return: takes the code out of belretia://, if the link is ours.</summary>
        public async Task<bool> HandleCallbackAsync(string url, CancellationToken ct = default)
        {
            var pending = _pending;
            if (pending == null) return false;
            var code = SignIn.Code(url, pending);
            if (code == null) return false;
            _pending = null;
            await SendAsync(new(Pipe.Commands.SignIn, code, pending.Verifier), ct);
            return true;
        }

        public Task SubmitTwoFactorAsync(string code, CancellationToken ct = default) =>
            SendAsync(new(Pipe.Commands.TwoFactor, Code: code.Trim()), ct);

        // The tray's clicks. Connect means "last time, or the place shown, or the first listed".
        public Task ToggleAsync(CancellationToken ct = default) =>
            Last?.State.Kind is null or "failed" or "idle"
                ? ConnectAsync(Last?.LastLocation ?? Display.Selected(Last ?? Empty)?.Code ?? "de", ct)
                : DisconnectAsync(ct);

        public Task ConnectAsync(string code, CancellationToken ct = default) => SendAsync(new(Pipe.Commands.Connect, Code: code), ct);
        public Task DisconnectAsync(CancellationToken ct = default) => SendAsync(new(Pipe.Commands.Disconnect), ct);
        public Task RemoveDeviceAsync(CancellationToken ct = default) => SendAsync(new(Pipe.Commands.RemoveDevice), ct);
        public Task SignOutAsync(CancellationToken ct = default) => SendAsync(new(Pipe.Commands.SignOut), ct);
        public Task SetKillSwitchAsync(bool on, CancellationToken ct = default) => SendAsync(new PipeRequest(Pipe.Commands.SetKillSwitch, On: on), ct);

        private async Task SendAsync(PipeRequest req, CancellationToken ct)
        {
            try { Last = await _channel.SendAsync(req, ct); ServiceUnavailable = false; }
            catch (ServiceUnavailableException) { ServiceUnavailable = true; }
            Changed?.Invoke();
        }

        private static readonly PipeResponse Empty = new(
            true, null, false, "none", new("idle", null, null), null, null, null, null, false, false, null);
    }

    /// <summary>The service couldn't be reached at all.</summary>
    public sealed class ServiceUnavailableException : Exception
    {
        public ServiceUnavailableException(Exception inner) : base("belreTia service unavailable", inner) { }
    }
}
