using System.Reflection;
using System.Threading;
using Xunit;
using Xunit.Sdk;

// The services keep static state (translator credentials, crypto values) and show forms on the
// test thread, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestRuns]

/// <summary>
/// Counts the tests started. A dialog answerer polls only while the test that started it runs, so
/// an answer left over from one test never types into the dialog of the next.
/// </summary>
public class TestRunsAttribute : BeforeAfterTestAttribute
{
    public static int Started;

    public override void Before(MethodInfo methodUnderTest)
    {
        Interlocked.Increment(ref Started);
    }
}
