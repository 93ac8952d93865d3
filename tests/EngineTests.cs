// One test per job of the engine library, through MATLABEngine's public statics and the engines
// they return, against the libMatlabEngine stand-in built beside the tests.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MathWorks.MATLAB.Engine;
using MathWorks.MATLAB.Exceptions;
using Xunit;

public class EngineTests
{
    // Like a UI thread blocked on a task: what is posted to it never runs.
    private sealed class BlockedContext : SynchronizationContext
    {
        /// <summary>
        /// Post drops the callback, so any continuation posted to this context never runs.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { }
    }

    [Fact]
    public async Task StartsWithAndWithoutOptions()
    {
        using (var plain = MATLABEngine.StartMATLAB())
        using (var withOptions = MATLABEngine.StartMATLAB("-nodesktop", "-nosplash", "-nodisplay", "-nojvm"))
        using (var started = await MATLABEngine.StartMATLABAsync(new[] { "-nosplash" }, new CancellationTokenSource().Token))
        {
            foreach (var engine in new[] { plain, withOptions, started })
            {
                // 2 + 3 returns as the double 5 because a 1-element result is unwrapped.
                Assert.Equal(5d, (await engine.FevalAsync("plus", 1, null, null, CancellationToken.None, 2d, 3d))[0]);
            }
        }
    }

    [Fact]
    public async Task StartRejectsBadOptionsAndNullOptions()
    {
        // Both option strings are expected to be refused as MATLABNotAvailableException, while a
        // null options array is refused as an argument error.
        Assert.Throws<MATLABNotAvailableException>(() => MATLABEngine.StartMATLAB("-bogus"));
        Assert.Throws<MATLABNotAvailableException>(() => MATLABEngine.StartMATLAB("-r"));
        Assert.Throws<ArgumentNullException>(() => MATLABEngine.StartMATLAB((string[])null));
        await Assert.ThrowsAsync<ArgumentNullException>(() => MATLABEngine.StartMATLABAsync((string[])null));
        // ThrowsAnyAsync also accepts a TaskCanceledException from a start given a token that is
        // already cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => MATLABEngine.StartMATLABAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task FindsAndConnectsToSharedSessions()
    {
        // The test starts with no shared session. The unnamed ConnectMATLAB then leaves exactly
        // one, which Assert.Single pulls out of FindMATLABAsync.
        Assert.Empty(MATLABEngine.FindMATLAB());
        using var launched = MATLABEngine.ConnectMATLAB();
        launched.Workspace["v"] = 3d;
        string name = Assert.Single(await MATLABEngine.FindMATLABAsync());

        using (var first = MATLABEngine.ConnectMATLAB())
        using (var byName = MATLABEngine.ConnectMATLAB(name))
        using (var connected = await MATLABEngine.ConnectMATLABAsync(name))
        {
            // The variable set through launched is seen by all three connections, so they reach
            // one session.
            Assert.Equal(3d, first.Workspace["v"]);
            Assert.Equal(3d, byName.Workspace["v"]);
            Assert.Equal(3d, connected.Workspace["v"]);
        }
        Assert.Equal(name, Assert.Single(MATLABEngine.FindMATLAB()));

        // A caller that blocks on the task from a context that runs no posts still gets the engine.
        var context = SynchronizationContext.Current;
        // The blocked context is current only while the call starts. If the call captured the
        // context, its continuation would never run, and the 5-second Wait turns such a hang into
        // a failure rather than a stuck test.
        SynchronizationContext.SetSynchronizationContext(new BlockedContext());
        var fromBlockedContext = MATLABEngine.ConnectMATLABAsync(name);
        SynchronizationContext.SetSynchronizationContext(context);
        Assert.True(fromBlockedContext.Wait(TimeSpan.FromSeconds(5)));
        fromBlockedContext.Result.Dispose();

        // A lower-cased name must not match, so lookup is case-sensitive. The message contains
        // name because it lists the existing sessions.
        var e = Assert.Throws<MATLABNotAvailableException>(() => MATLABEngine.ConnectMATLAB(name.ToLowerInvariant()));
        Assert.Contains(name, e.Message);
        await Assert.ThrowsAsync<MATLABNotAvailableException>(() => MATLABEngine.ConnectMATLABAsync("missing"));

        // Disposing the launching engine removes the shared session. The using declaration
        // disposes it again at the end of the method.
        launched.Dispose();
        Assert.Empty(MATLABEngine.FindMATLAB());
    }

    [Fact]
    public async Task FevalWritesTextReturnsResultsAndThrowsHostErrors()
    {
        using var engine = MATLABEngine.StartMATLAB();
        var output = new StringWriter();
        var error = new StringWriter();

        await engine.FevalAsync("disp", 0, output, error, CancellationToken.None, "hi", new[] { 1d, 2d });
        await engine.FevalAsync("warning", 0, output, error, CancellationToken.None, "careful");
        var sum = await engine.FevalAsync("plus", 1, output, error, CancellationToken.None, new[] { 1d, 2d }, 10d);

        // Each argument of disp is written on its own line, and a double array is written
        // space-separated.
        Assert.Equal("hi\n1 2\n", output.ToString());
        Assert.Equal("Warning: careful\n", error.ToString());
        Assert.Equal(new[] { 11d, 12d }, sum[0]);
        // Feval rethrows through GetAwaiter().GetResult(), so the exception arrives unwrapped
        // rather than inside an AggregateException.
        Assert.Equal("boom", Assert.Throws<MATLABExecutionException>(() => engine.Feval("error", "boom")).Message);
    }

    [Fact]
    public async Task CancellingStopsARunningCall()
    {
        using var engine = MATLABEngine.StartMATLAB();
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var watch = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => engine.FevalAsync("pause", 0, null, null, cts.Token, 30d));

        // A 10-second limit, far below the 30 seconds of pause, shows the wait ended early.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        // The token has already fired, so this second call is expected to end as cancelled too.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => engine.FevalAsync("pause", 0, null, null, cts.Token, 30d));
        // The engine still answers after both cancelled calls.
        Assert.Equal(2d, (await engine.FevalAsync("plus", 1, null, null, CancellationToken.None, 1d, 1d))[0]);
    }

    [Fact]
    public void WorkspaceSetsAndReadsVariables()
    {
        using var engine = MATLABEngine.StartMATLAB();
        engine.Workspace["x"] = new[] { 1d, 2d, 3d };
        engine.Workspace["s"] = "text";

        // A 3-element result comes back as a double[], which Assert.Equal compares element by
        // element.
        Assert.Equal(new[] { 1d, 2d, 3d }, engine.Workspace["x"]);
        Assert.Equal("text", engine.Workspace["s"]);
        // Reading a variable that was never set fails in the session, and the session's message
        // names the variable in quotes.
        Assert.Contains("'y'", Assert.Throws<MATLABExecutionException>(() => engine.Workspace["y"]).Message);
    }

    [Fact]
    public void DisposeEndsTheSessionOnce()
    {
        var engine = MATLABEngine.StartMATLAB();
        engine.Dispose();
        // The second Dispose must not throw. A later Feval fails as MATLABExecutionException, not
        // MATLABNotAvailableException.
        engine.Dispose();

        Assert.Throws<MATLABExecutionException>(() => engine.Feval("disp", 1d));
    }

    [Fact]
    public void TerminateEngineClientMakesStartFindAndConnectFail()
    {
        // Termination is one-way for the whole process, so it runs in the example's own process.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
        {
            RedirectStandardOutput = true,
        };
        // Runs Example.dll from the test output folder through dotnet.
        using var example = Process.Start(start);
        // Reading all of stdout before WaitForExit keeps a full pipe from blocking the child
        // process.
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        // Exit code 0 shows the example ran to its end without an unhandled exception.
        Assert.Equal(0, example.ExitCode);
        foreach (var job in new[] { "StartMATLAB", "FindMATLAB", "ConnectMATLAB" })
        {
            Assert.Contains($"{job} after termination: MATLABNotAvailableException", output);
        }
    }
}
