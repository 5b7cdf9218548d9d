/*
 * Checks the static Display helpers that turn an answer from the service into what the window
 * shows: a progress fraction, clock and status text, notices, the selected location and a callout.
 * Most of these come back as a Text holding a resource key and its arguments.
 */
using BelreTia.Client;
using BelreTia.Core;

namespace BelreTia.Tests;

public class DisplayTests
{
    [Fact]
    public void ProgressCreepsWhileWaitingAndStopsShortOfDone()
    {
        var waiting = new StateView("waiting_ready");
        // The two numbers act as start and now in milliseconds. Now before start stays at 0.15,
        // one minute gives 0.5 and ten minutes 0.85. Connecting shows a fixed 0.92 and connected
        // shows no progress.
        Assert.Equal(0.15, Display.Progress(waiting, 10_000, 5_000), 3);
        Assert.Equal(0.5, Display.Progress(waiting, 0, 60_000), 3);
        Assert.Equal(0.85, Display.Progress(waiting, 0, 600_000), 3);
        Assert.Equal(0.92, Display.Progress(new StateView("connecting"), null, 0));
        Assert.Equal(0.0, Display.Progress(new StateView("connected"), 0, 1));
    }

    [Fact]
    public void ClockAndStatusLine()
    {
        // 3723 seconds is 1 h 2 min 3 s. Without hours the minutes run past 60, and a negative
        // count shows 0:00.
        Assert.Equal("1:02:03", Display.Clock(3723, withHours: true));
        Assert.Equal("62:03", Display.Clock(3723, withHours: false));
        Assert.Equal("0:00", Display.Clock(-5, withHours: false));
        // Connected from 1 000 to 66 000 ms is 65 s, shown as 0:01:05.
        Assert.Equal(new Text("ConnectedSince", "0:01:05"), Display.StatusLine(new StateView("connected"), 1_000, 66_000));
        Assert.Equal(new Text("StartingServer"), Display.StatusLine(new StateView("waiting_ready"), null, 0));
        Assert.Equal(new Text("Reconnecting"), Display.ButtonLabel(new StateView("reconnecting")));
    }

    [Fact]
    public void NoticesReadTheirCodeOrFallBackToTheirText()
    {
        Assert.Null(Display.Notice(null));
        Assert.Equal(new Text("StartLimit"), Display.Notice(new Notice("start_limit")));
        Assert.Equal(new Text("FreePlan"), Display.Notice(new Notice("free_plan")));
        Assert.Equal(new Text("ProblemCapacity"), Display.Notice(new Notice("capacity")));
        // An unknown code shows its own message as Raw text, or ProblemUnknown when it has none.
        Assert.Equal(new Text("Raw", "Server is on fire"), Display.Notice(new Notice("new_code", "Server is on fire")));
        Assert.Equal(new Text("ProblemUnknown"), Display.Notice(new Notice("new_code")));
        Assert.Equal(new Text("PlanUnavailable"), Display.NotIncluded("something_new"));
    }

    [Fact]
    public void SelectedIsTheCurrentThenTheLastThenTheFirstPlace()
    {
        var status = Responses.Status(true, "", Responses.Location("de"), Responses.Location("nl"));
        // The last location "nl" wins when it is listed, and an unlisted "xx" falls back to the
        // first, "de". A connected state's own location wins over both, and with no status there
        // is nothing to select.
        Assert.Equal("nl", Display.Selected(Responses.Of("idle", lastLocation: "nl", status: status))!.Code);
        Assert.Equal("de", Display.Selected(Responses.Of("idle", lastLocation: "xx", status: status))!.Code);
        Assert.Equal("nl", Display.Selected(Responses.Of("connected", status: status) with { State = new StateView("connected", "nl") })!.Code);
        Assert.Null(Display.Selected(Responses.Of("idle")));
    }

    [Fact]
    public void CalloutExplainsFailureOtherSessionsAndPlans()
    {
        var status = Responses.Status(false, "free_plan", Responses.Location("de"));
        var failed = Responses.Of("idle", status: status) with { State = new StateView("failed", "de", "failed") };
        // The failure callout names the country from the upper-cased code.
        Assert.Equal(new Text("ProblemFailed", Display.Country("DE")), Display.Callout(failed));
        Assert.Equal(new Text("ReconnectingExplain", "City de"), Display.Callout(failed with { State = new StateView("reconnecting", "de") }));
        Assert.Equal(new Text("InUseByOtherSession"), Display.Callout(Responses.Of("idle", owner: "other")));
        Assert.Equal(new Text("FreePlan"), Display.Callout(Responses.Of("idle", status: status)));
        Assert.Equal(new Text("AsUsual"), Display.Callout(Responses.Of("idle")));
    }
}
