/*
 * These tests run StopTorravan.exe through Install, with and without a service answering on port
 * 9998. In both cases the program must log its end and delete the whole app folder, and it must
 * stop a running service first.
 */
using Xunit;

namespace Torravan.Tests;

public class StopTorravanTests
{
    [Fact]
    public void StopsTheServiceAndRemovesItsFolder()
    {
        using var install = new Install("stop-running");
        var bin = Directory.CreateDirectory(Path.Combine(install.Dir, "LibreriasTorraVan", "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "javaw.exe"), "");
        // A read-only file inside LibreriasTorraVan must not keep the app folder from being
        // deleted.
        File.SetAttributes(Path.Combine(bin, "javaw.exe"), FileAttributes.ReadOnly);
        var running = install.StartService();

        var log = install.Run("StopTorravan.exe");

        Assert.Contains("Respuesta: Servicio apagado", log);
        Assert.True(running.WaitForExit(5000));
        Assert.False(Install.Answers());
        Assert.Contains("Eliminando LibreriasTorraVan fin..", log);
        Assert.False(Directory.Exists(install.Dir));
    }

    [Fact]
    public void RemovesItsFolderWithNoServiceRunning()
    {
        using var install = new Install("stop-alone");

        var log = install.Run("StopTorravan.exe");

        // With no service answering, no stop answer may appear in the log.
        Assert.DoesNotContain("Respuesta: ", log);
        Assert.Contains("Eliminando LibreriasTorraVan fin..", log);
        Assert.False(Directory.Exists(install.Dir));
    }
}
