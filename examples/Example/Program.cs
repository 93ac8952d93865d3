// Shows each job of the engine library through its public API, against whatever libMatlabEngine
// lies beside the program (here the stand-in built from stubs/).
using System;
using System.IO;
using System.Threading;
using MathWorks.MATLAB.Engine;
using MathWorks.MATLAB.Exceptions;

// The session exists only inside this block, and Dispose runs at its closing brace even when a
// call below throws.
using (MATLABEngine matlab = MATLABEngine.StartMATLAB("-nodesktop"))
{
    Console.WriteLine("Started a session with -nodesktop.");
    // Each double becomes a 1-element double array through MATLABArrayFactory.CreateArray. Feval
    // sends the function's text to Console.Out and blocks until the call ends.
    matlab.Feval("disp", 0d, 1d);

    // An outputCount of 1 asks for one result. Only 1-element arrays come back as a plain double,
    // so [1 2 3] + 10 = [11 12 13] returns as a double[] and the cast on sum[0] holds.
    object[] sum = await matlab.FevalAsync("plus", 1, Console.Out, Console.Error,
        CancellationToken.None, new[] { 1d, 2d, 3d }, 10d);
    Console.WriteLine($"plus([1 2 3], 10) = [{string.Join(" ", (double[])sum[0])}]");

    var errors = new StringWriter();
    // The second writer collects whatever the call writes to its error stream, so the warning's
    // text ends up in the StringWriter and not on the console.
    await matlab.FevalAsync("warning", 0, Console.Out, errors, CancellationToken.None, "low memory");
    Console.Write($"On the error writer: {errors}");

    matlab.Workspace["x"] = 42d;
    matlab.Workspace["greeting"] = "hello";
    // Each read runs evalin on 'base' and blocks. The value 42 comes back as a double because it
    // is a 1-element array.
    Console.WriteLine($"Workspace: x = {matlab.Workspace["x"]}, greeting = {matlab.Workspace["greeting"]}");

    try
    {
        // The session's error message reaches FevalTaskBuilder.OnException and is thrown from
        // Feval as MATLABExecutionException.
        matlab.Feval("error", "Something went wrong.");
    }
    catch (MATLABExecutionException e)
    {
        Console.WriteLine($"Host error caught: {e.Message}");
    }

    // The token fires after 200 ms, long before pause(60) would end on its own.
    using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
    try
    {
        // If the native side accepts the cancel, the task ends as cancelled. A
        // TaskCanceledException is an OperationCanceledException, so the catch below takes it.
        await matlab.FevalAsync("pause", 0, Console.Out, Console.Error, cts.Token, 60d);
    }
    catch (OperationCanceledException)
    {
        Console.WriteLine("pause(60) cancelled by its token.");
    }
}
Console.WriteLine("Session disposed.");

using (MATLABEngine shared = MATLABEngine.ConnectMATLAB())
{
    shared.Workspace["y"] = 7d;
    string[] names = MATLABEngine.FindMATLAB();
    Console.WriteLine($"Shared sessions: {string.Join(", ", names)}");
    // Both new connections read the y = 7 set through shared, which shows they reach the same
    // session.
    using (MATLABEngine first = MATLABEngine.ConnectMATLAB())
    using (MATLABEngine byName = MATLABEngine.ConnectMATLAB(names[0]))
    {
        Console.WriteLine($"ConnectMATLAB() sees y = {first.Workspace["y"]}; ConnectMATLAB(\"{names[0]}\") sees y = {byName.Workspace["y"]}");
    }
    try
    {
        // Per FromMatlabNotFound, the thrown message lists the shared sessions that do exist.
        MATLABEngine.ConnectMATLAB("NoSuchSession");
    }
    catch (MATLABNotAvailableException e)
    {
        Console.WriteLine($"Unknown name caught: {e.Message}");
    }
}

MATLABEngine.TerminateEngineClient();
Console.WriteLine("Engine client terminated.");
// Each call here is expected to throw. The test of termination searches the output for each of
// these three job lines.
foreach (var (job, call) in new (string, Action)[]
{
    ("StartMATLAB", () => MATLABEngine.StartMATLAB()),
    ("FindMATLAB", () => MATLABEngine.FindMATLAB()),
    ("ConnectMATLAB", () => MATLABEngine.ConnectMATLAB()),
})
{
    try
    {
        call();
    }
    catch (MATLABNotAvailableException e)
    {
        Console.WriteLine($"{job} after termination: {e.GetType().Name}: {e.Message}");
    }
}
