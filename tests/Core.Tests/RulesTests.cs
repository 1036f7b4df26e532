/*
 * Checks KeyValueLineParser on "TAG;key=value" lines and 0/1 flags, and when AsyncRelayCommand and
 * RelayCommand report themselves executable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SkySwitchPro_V1.Core.Commands;
using SkySwitchPro_V1.Core.Protocol;
using Xunit;

namespace Core.Tests;

public class RulesTests
{
    [Fact]
    public void ParserTakesTagAndPairsAndRejectsMalformedLines()
    {
        // Spaces around keys and values and a trailing ';' are accepted.
        Assert.True(KeyValueLineParser.TryParse("DARK; val = 1 ;", out var tag, out var kv));
        Assert.Equal("DARK", tag);
        Assert.True(KeyValueLineParser.TryGetBool01(kv, "val", out var on) && on);

        // A tag with no pairs still parses, giving an empty dictionary.
        Assert.True(KeyValueLineParser.TryParse("PONG", out tag, out kv));
        Assert.Equal("PONG", tag);
        Assert.Empty(kv);

        // An empty tag or a pair without '=' fails the whole line.
        Assert.False(KeyValueLineParser.TryParse(";val=1", out _, out _));
        Assert.False(KeyValueLineParser.TryParse("DARK;val", out _, out _));
    }

    [Fact]
    public void Bool01TakesOnlyZeroOrOne()
    {
        KeyValueLineParser.TryParse("DARK;a=0;b=2;c=true", out _, out var kv);
        Assert.True(KeyValueLineParser.TryGetBool01(kv, "a", out var a) && !a);
        // Only "0" and "1" count; "2", "true" and a missing key all fail.
        Assert.False(KeyValueLineParser.TryGetBool01(kv, "b", out _));
        Assert.False(KeyValueLineParser.TryGetBool01(kv, "c", out _));
        Assert.False(KeyValueLineParser.TryGetBool01(kv, "missing", out _));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AsyncCommandIsNotExecutableWhileItRuns(bool throws)
    {
        var gate = new TaskCompletionSource();
        var cmd = new AsyncRelayCommand(async () =>
        {
            await gate.Task.ConfigureAwait(false);
            if (throws) throw new InvalidOperationException();
        });

        // The delegate stops at the gate, so the command is still running here.
        cmd.Execute(null);
        Assert.False(cmd.CanExecute(null));

        gate.SetResult();
        // SpinUntil because completion may be seen on another thread; the throws case checks that
        // a run ending in an exception also makes the command executable again.
        Assert.True(SpinWait.SpinUntil(() => cmd.CanExecute(null), 2000));
    }

    [Fact]
    public void RelayCommandFollowsItsCanExecute()
    {
        bool allowed = false;
        // The predicate is read on each call, so changing allowed changes the result.
        var cmd = new RelayCommand(() => { }, () => allowed);
        Assert.False(cmd.CanExecute(null));
        allowed = true;
        Assert.True(cmd.CanExecute(null));
    }
}
