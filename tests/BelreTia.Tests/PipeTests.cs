/*
 * Checks the newline framing in Pipe over memory streams. A read stops at '\n', returns trailing
 * text that has no newline, and returns null at end of stream. A line longer than MaxLineBytes is
 * refused. A write appends exactly one newline in UTF-8.
 */
using System.Text;
using BelreTia.Core;

namespace BelreTia.Tests;

public class PipeTests
{
    [Fact]
    public async Task LinesAreSplitOnNewlineAndEndAtEof()
    {
        var s = new MemoryStream(Encoding.UTF8.GetBytes("{\"cmd\":\"status\"}\nlast"));
        Assert.Equal("{\"cmd\":\"status\"}", await Pipe.ReadLineAsync(s, default));
        Assert.Equal("last", await Pipe.ReadLineAsync(s, default));
        Assert.Null(await Pipe.ReadLineAsync(s, default));
    }

    [Fact]
    public async Task AnEndlessLineIsRefused()
    {
        // One byte past the limit with no newline in it, so the reader can never finish a line.
        var s = new MemoryStream(new byte[Pipe.MaxLineBytes + 1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Pipe.ReadLineAsync(s, default));
    }

    [Fact]
    public async Task WritingAddsOneNewlineAndRefusesAnother()
    {
        var s = new MemoryStream();
        // The non-ASCII é checks that the text is written as UTF-8.
        await Pipe.WriteLineAsync(s, "héllo", default);
        Assert.Equal("héllo\n", Encoding.UTF8.GetString(s.ToArray()));
        await Assert.ThrowsAsync<ArgumentException>(() => Pipe.WriteLineAsync(s, "a\nb", default));
    }
}
