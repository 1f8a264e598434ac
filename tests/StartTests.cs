/*
 * Main called with no arguments must return exit code 1.
 */
using Xunit;

namespace Security.Tests;

public class StartTests
{
    [Fact]
    public void WrongArgumentsPrintUsageAndFail()
    {
        int code = Program.Main(new string[0]);
        Assert.Equal(1, code);
    }
}
