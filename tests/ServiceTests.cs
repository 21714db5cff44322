/*
 * Runs the licence and pipe-server workers in the test process and drives them through the Engine
 * client, against the disk table that CROSSDISK_DISKS names. All tests share one fixture through
 * the "service" collection, so xUnit runs them one after another and server state such as mounted
 * letters and the licence carries over between them. Each test that mounts calls Server.UnmountAll
 * in finally so the next one finds M: free.
 */
using CrossDisk;
using Xunit;

namespace CrossDisk.Tests;

/// <summary>The service's workers, started once for the run as Service.Main starts them, with the
/// disk engine's stand-in reading the shipped table.</summary>
public sealed class ServiceFixture : IDisposable
{
    readonly CancellationTokenSource stop = new();

    public ServiceFixture()
    {
        // Set before either worker starts, so the server reads the table copied beside the test
        // binaries.
        Environment.SetEnvironmentVariable("CROSSDISK_DISKS", Path.Combine(AppContext.BaseDirectory, "disks.tsv"));
        // The tasks are not awaited; Dispose stops them by cancelling the shared token.
        _ = Task.Run(() => Licence.Run(stop.Token));
        _ = Task.Run(() => Server.Run(stop.Token));
    }

    public void Dispose()
    {
        stop.Cancel();
        // Removes any drive still mounted so none outlives the run.
        Server.UnmountAll();
    }
}

/// <summary>The pipe's name is fixed, so one server serves every test that uses it.</summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

[Collection("service")]
public class ServiceTests
{
    static async Task<MacVolume> Volume(string name) => (await Engine.List()).Single(v => v.Name == name);

    [Fact]
    public async Task ListGivesEveryVolumeOfTheTable()
    {
        var all = await Engine.List();
        Assert.Null(Engine.ListError);
        Assert.Equal(new[] { "Macintosh HD", "Private", "Time Machine" }, all.Select(v => v.Name));
        Assert.Equal(new[] { false, true, false }, all.Select(v => v.Encrypted));
        Assert.Equal(new MacVolume(@"\\.\PhysicalDrive2", "HFS+", 209735680, 999790264320, "-", "Time Machine",
            false, null), all[2]);
        Assert.All(all, v => Assert.Null(v.Letter));
    }

    [Fact]
    public async Task MountReadOnlyThenEject()
    {
        try
        {
            // With nothing mounted the first letter given is M, and a read-only mount returns an
            // empty note.
            Assert.Equal(('M', false, ""), await Engine.Mount(await Volume("Macintosh HD"), false));
            var mounted = await Volume("Macintosh HD");
            Assert.Equal('M', mounted.Letter);
            Assert.False(mounted.Writable);
            await Engine.Eject(mounted);
            Assert.Null((await Volume("Macintosh HD")).Letter);
            Assert.False(Directory.Exists(@"M:\"));
        }
        finally { Server.UnmountAll(); }
    }

    [Fact]
    public async Task MountForWritingStaysReadOnlyWithoutALicence()
    {
        try
        {
            var (_, writable, note) = await Engine.Mount(await Volume("Macintosh HD"), true);
            Assert.False(writable);
            Assert.StartsWith("licence:", note);
        }
        finally { Server.UnmountAll(); }
    }

    [Fact]
    public async Task AnEncryptedVolumeMountsWithItsPasswordOnly()
    {
        try
        {
            var v = await Volume("Private");
            Assert.Equal("the cave in the story", await Engine.Hint(v));
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Mount(v, false, "open up"));
            Assert.Equal("wrong password", e.Message);
            Assert.Equal('M', (await Engine.Mount(v, false, "sesame")).Letter);
        }
        finally { Server.UnmountAll(); }
    }

    [Fact]
    public async Task TheLicenceRefusesWriting()
    {
        var li = await Engine.Licence();
        Assert.NotEqual("unknown", li.State);
        Assert.False(li.Allowed);
        // An empty key is refused as "invalid_key" with no licence info.
        Assert.Equal((null, "invalid_key"), await Engine.LicenceAction("ACTIVATE\t"));
        var (info, refused) = await Engine.LicenceAction("DEACTIVATE");
        Assert.Null(refused);
        Assert.False(info.Allowed);
    }

    [Fact]
    public async Task TheServiceRefusesAStrangeDiskAndALetterItDidNotMount()
    {
        var v = await Volume("Macintosh HD");
        // Only Disk changes, so the refusal comes from the disk not being one the server listed.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Mount(v with { Disk = @"C:\" }, false));
        Assert.Equal("bad disk", e.Message);
        // A letter the server did not mount is refused, even though the volume itself is real.
        e = await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.Eject(v with { Letter = 'Z' }));
        Assert.Equal("not mounted by CrossDisk", e.Message);
    }

    [Fact]
    public async Task UnmountAllUnmountsWhatIsMounted()
    {
        try
        {
            await Engine.Mount(await Volume("Time Machine"), false);
            Assert.True(Directory.Exists(@"M:\"));
        }
        finally { Server.UnmountAll(); }
        // Checked after finally: UnmountAll must both remove the drive and clear the volume's
        // Letter.
        Assert.False(Directory.Exists(@"M:\"));
        Assert.Null((await Volume("Time Machine")).Letter);
    }
}
