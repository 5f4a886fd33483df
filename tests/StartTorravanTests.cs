/*
 * Each test builds a fresh install through Install, prepares files, environment variables or a
 * running service, runs StartTorravan.exe, and checks the log text that run added and the files it
 * left. Every test shares port 9998, so a test that leaves the service answering stops it itself
 * with Install.StopService, and Install.Dispose stops anything still answering.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Torravan.Tests;

public class StartTorravanTests
{
    [Fact]
    public void StopsTheRunningServiceFirst()
    {
        using var install = new Install("start-running");
        // Having the service answer before the run makes the program take its stop path first.
        var running = install.StartService();

        var log = install.Run("StartTorravan.exe");

        Assert.Contains("Respuesta Apagar: Servicio apagado", log);
        // The old process must exit and a new one must answer on the same port, which shows a
        // restart rather than the old service being kept.
        Assert.True(running.WaitForExit(5000));
        Assert.True(Install.WaitFor(answering: true), "the service was not started again");
        Install.StopService();
    }

    [Fact]
    public void ExtractsTheBundledRuntimeOnceAndDeletesTheArchive()
    {
        using var install = new Install("start-zip");
        var zip = Path.Combine(install.Dir, "LibreriasTorraVan_x86.zip");
        var bin = Path.Combine(install.Dir, "LibreriasTorraVan", "bin");
        // Zip puts every entry under LibreriasTorraVan/, so extracting into Dir gives
        // LibreriasTorraVan/bin/javaw.exe and LibreriasTorraVan/certificado.cer.
        Zip(zip, "bin/javaw.exe", "certificado.cer");

        var log = install.Run("StartTorravan.exe");

        Assert.Contains("Descomprimir ZIP", log);
        Assert.True(File.Exists(Path.Combine(bin, "javaw.exe")));
        Assert.True(File.Exists(Path.Combine(install.Dir, "LibreriasTorraVan", "certificado.cer")));
        Assert.False(File.Exists(zip));

        // LibreriasTorraVan is there now: a new archive is deleted without being extracted.
        Zip(zip, "bin/otro.exe");
        log = install.Run("StartTorravan.exe");

        Assert.Contains("Existe ZIP", log);
        Assert.DoesNotContain("Descomprimir ZIP", log);
        Assert.False(File.Exists(Path.Combine(bin, "otro.exe")));
        Assert.False(File.Exists(zip));
    }

    /// <summary>
    /// In the second and third rows, ProgramFiles points at a folder under Top that is never
    /// created, so the Java can be found only through the row's own variable.
    /// </summary>
    [Theory]
    [InlineData("ProgramFiles", null, "jdk1.8.0_202")]
    [InlineData("ProgramW6432", "Program Files (x86)", "jdk-17.0.2")]
    [InlineData("PROGRAMFILES(X86)", "Program Files", "jre-10.0.2")]
    public void CopiesASuitableInstalledJava(string variable, string? programFiles, string suitable)
    {
        using var install = new Install("start-java");
        var folder = Path.Combine(install.Top, "Programas");
        // jre1.6.0_45 sits beside the suitable folder, and the assertions require the suitable one
        // to be copied, so the program must pass over the 1.6 folder.
        foreach (var java in new[] { "jre1.6.0_45", suitable })
        {
            var bin = Directory.CreateDirectory(Path.Combine(folder, "Java", java, "bin")).FullName;
            // Each javaw.exe holds its folder's name, so reading the copied file shows which Java
            // was taken.
            File.WriteAllText(Path.Combine(bin, "javaw.exe"), java);
        }
        if (programFiles != null) install.Environment["ProgramFiles"] = Path.Combine(install.Top, programFiles);
        install.Environment[variable] = folder;

        var log = install.Run("StartTorravan.exe");

        Assert.Contains("Copiando la carpeta Java ... " + suitable, log);
        Assert.Equal(suitable, File.ReadAllText(Path.Combine(install.Dir, "LibreriasTorraVan", "bin", "javaw.exe")));
    }

    [Fact]
    public void ReplacesTheLocalhostCertificate()
    {
        using var install = new Install("start-certificate");
        // Install points CERTUTIL_STORE at Store, and the root store is read as one file per
        // certificate, named by its SHA-1 hash.
        var root = Directory.CreateDirectory(Path.Combine(install.Store, "root")).FullName;
        // certutil -v prints each certificate it deletes: more than a pipe holds for 40 of them.
        for (var i = 0; i < 40; i++) File.WriteAllBytes(Path.Combine(root, "anterior" + i + ".cer"), Certificate());
        var certificate = Certificate();
        Directory.CreateDirectory(Path.Combine(install.Dir, "LibreriasTorraVan"));
        File.WriteAllBytes(Path.Combine(install.Dir, "LibreriasTorraVan", "certificado.cer"), certificate);

        var log = install.Run("StartTorravan.exe");

        Assert.Contains("Instalación de certificado correcta: Deleting certificate: subject=CN = 127.0.0.1", log);
        Assert.Contains("Instalación de certificado correcta: Certificate added to store root", log);
        var stored = Assert.Single(Directory.GetFiles(root));
        Assert.Equal(Convert.ToHexString(SHA1.HashData(certificate)) + ".cer", Path.GetFileName(stored));
        Assert.True(Install.WaitFor(answering: true), "the service was not started");
        Install.StopService();
    }

    [Fact]
    public void StartsTheServiceFromPathWhenNoRuntimeIsFound()
    {
        using var install = new Install("start-service");
        // This test needs the port free, because it checks that no stop call is logged.
        Assert.False(Install.Answers(), "a service is already running on port 9998");

        var log = install.Run("StartTorravan.exe");

        Assert.DoesNotContain("Respuesta Apagar", log);
        // The run must keep going after this failed addstore, still logging success and starting
        // the service.
        Assert.Contains("Instalación de certificado erronea : CertUtil: -addstore command FAILED", log);
        Assert.Contains("Ejecucion Correcta", log);
        Assert.Contains("Fin de Proceso", log);
        Assert.True(Install.WaitFor(answering: true), "the service was not started");
        // The service answers the stop call with "Servicio apagado" and a newline.
        Assert.Equal("Servicio apagado\n", Install.StopService());
    }

    /// <summary>Writes an archive whose entries lie under LibreriasTorraVan/.</summary>
    static void Zip(string path, params string[] names)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var name in names)
        {
            using var entry = new StreamWriter(zip.CreateEntry("LibreriasTorraVan/" + name).Open());
            entry.Write(name);
        }
    }

    /// <summary>A new self-signed certificate for CN=127.0.0.1, DER encoded.</summary>
    static byte[] Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // A new key on each call gives every certificate different DER bytes, so the 40 earlier
        // files and the installed one all get distinct hash names.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        return certificate.RawData;
    }
}
