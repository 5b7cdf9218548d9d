using System.IO.Pipes;
using System.Text;

namespace BelreTia.Core;

/// <summary>Named-pipe protocol.</summary>
public static class Pipe
{
    public const string Name = "belretia";

    /// <summary>Defensive cap on a pipe line: a peer that never
    /// sends a newline must not make us buffer without bound.</summary>
    public const int MaxLineBytes = 1 << 20;

    public static class Commands
    {
        public const string Status = "status";
        public const string SignIn = "signin";
        public const string TwoFactor = "twofactor";
        public const string SignOut = "signout";
        public const string Connect = "connect";
        public const string Disconnect = "disconnect";
        public const string RemoveDevice = "remove_device";
        public const string SetKillSwitch = "set_kill_switch";
    }

    public static class Errors
    {
        public const string BusyOtherSession = "busy_other_session";
        public const string NotSignedIn = "not_signed_in";
        public const string BadRequest = "bad_request";
    }

    // MARK: Line framing (pipe messages are a single newline-terminated JSON line each way)

    /// <summary>Reads one line (without the newline). <c>null</c> = EOF before any byte. Throws
    /// <see cref="InvalidDataException"/> past <see cref="MaxLineBytes"/>.</summary>
    public static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        using var buf = new MemoryStream();
        // One byte per read never consumes past the newline, leaving the next message in the
        // stream.
        var one = new byte[1];
        while (true)
        {
            var n = await s.ReadAsync(one, ct);
            // EOF after some bytes returns the partial line as though it were newline-terminated;
            // only an immediate EOF yields null.
            if (n == 0) return buf.Length == 0 ? null : Encoding.UTF8.GetString(buf.ToArray());
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(buf.ToArray());
            // Checked before writing, so a line of exactly MaxLineBytes bytes is accepted; the
            // next non-newline byte throws.
            if (buf.Length >= MaxLineBytes) throw new InvalidDataException("line too long");
            buf.WriteByte(one[0]);
        }
    }

    public static async Task WriteLineAsync(Stream s, string line, CancellationToken ct)
    {
        // A JSON value never contains a raw newline (they are always escaped inside strings); if
        // some caller hands us one, refuse instead of corrupting the stream framing.
        if (line.Contains('\n')) throw new ArgumentException("line contains a newline", nameof(line));
        await s.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), ct);
        // Flushing after each line lets the peer read the message without waiting for more output.
        await s.FlushAsync(ct);
    }
}
