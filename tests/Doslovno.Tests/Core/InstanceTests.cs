/*
 * Tests how single-instance names are built and checks that the guard lets only one holder be
 * primary at a time. Names live in the session-local namespace. The data-directory variant adds a
 * 16-hex-digit hash of the normalised path, so separate data folders get separate instances.
 */
using Doslovno.Core.Runtime;

namespace Doslovno.Tests.Core;

public class InstanceTests
{
    [Fact]
    public void ForNormalRun_NamesObjectsInTheSessionNamespace()
    {
        var identity = InstanceNames.ForNormalRun();

        Assert.Equal(@"Local\Doslovno.SingleInstance", identity.MutexName);
        Assert.Equal(@"Local\Doslovno.Activate", identity.ActivationEventName);
    }

    [Fact]
    public void ForDataDirectory_HashesTheNormalizedPath()
    {
        var hash = InstanceNames.HashOf("c:/data/");

        Assert.Matches("^[0-9a-f]{16}$", hash);
        // Case, slash direction, surrounding spaces and a trailing separator do not change the
        // hash, while a different folder name does.
        Assert.Equal(hash, InstanceNames.HashOf(@" C:\DATA "));
        Assert.NotEqual(hash, InstanceNames.HashOf(@"C:\DATA2"));
        Assert.Equal(
            new InstanceIdentity($@"Local\Doslovno.UiTest.{hash}.SingleInstance", $@"Local\Doslovno.UiTest.{hash}.Activate"),
            InstanceNames.ForDataDirectory(@"C:\Data"));
    }

    [Theory]
    [InlineData(" ")]
    [InlineData(@"Global\Doslovno")]
    public void Names_RejectBlankPrefixOrKernelNamespace(string prefix)
    {
        Assert.ThrowsAny<ArgumentException>(() => InstanceNames.ForNormalRun(prefix));
    }

    [Fact]
    public void TryAcquire_FirstIsPrimaryUntilDisposed()
    {
        // A random prefix keeps this mutex apart from any other run.
        var identity = InstanceNames.ForNormalRun("DoslovnoTest" + Guid.NewGuid().ToString("N"));

        using (var first = SingleInstanceGuard.TryAcquire(identity))
        using (var second = SingleInstanceGuard.TryAcquire(identity))
        {
            Assert.True(first.IsPrimary);
            Assert.False(second.IsPrimary);
            // Only the primary may listen for activation; the second holder throws when it tries.
            Assert.Throws<InvalidOperationException>(() => second.ListenForActivation(() => { }));
        }

        // Once both guards are disposed, the name is free again and a new guard becomes primary.
        using var next = SingleInstanceGuard.TryAcquire(identity);
        Assert.True(next.IsPrimary);
    }
}
