/*
 * Integration tests run the built KillLagSensores.dll as a child process through dotnet, passing
 * it a port and a PresentMon path, and drive it over HTTP on 127.0.0.1. Iniciar starts the process
 * and, unless told otherwise, waits for its first stdout line to announce readiness, so every Get
 * made afterwards reaches a listening server. Each test uses its own port and checks one
 * behaviour: the sensor JSON, /sair, shutdown when idle, a busy port, FPS capture, or the refusals
 * of capture requests. Most tests end the process through /sair.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

// Cada teste inicia o programa como os usuarios: dotnet KillLagSensores.dll <porta> <PresentMon>.
public class ProgramaTestes
{
    /// <summary>
    /// The PresentMon under the stubs folder, resolved four folders above the folder of the test
    /// binaries, is passed to the program as its second argument.
    /// </summary>
    private static readonly string presentMon = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/PresentMon"));
    private static readonly HttpClient cliente = new HttpClient();

    /// <summary>
    /// Passing pronto=false skips the readiness check for runs that are expected to exit before
    /// announcing a port. When tmp is given it becomes TMPDIR, from which .NET on Unix derives the
    /// temporary folder, so a test can choose the child's temporary folder.
    /// </summary>
    private static Process Iniciar(int porta, string pm, bool pronto = true, string tmp = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo("dotnet");
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "KillLagSensores.dll"));
        psi.ArgumentList.Add(porta.ToString());
        psi.ArgumentList.Add(pm);
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        if (tmp != null) psi.Environment["TMPDIR"] = tmp;
        Process p = Process.Start(psi);
        // Any other first line, or a stream closed before one arrives (ReadLine gives null), fails
        // the test before a request is sent.
        if (pronto) Assert.Equal("pronto " + porta, p.StandardOutput.ReadLine());
        return p;
    }

    private static string Get(int porta, string rota)
    {
        // This blocks on the async call, so a refused connection or a non-success status comes out
        // of .Result as an exception and fails the calling test.
        return cliente.GetStringAsync("http://127.0.0.1:" + porta + rota).Result;
    }

    private static JsonElement Hw(JsonElement raiz, string tipo)
    {
        // Returns the first entry of the hardware array whose tipo matches, and throws when none
        // matches, so the failure names the missing type.
        foreach (JsonElement h in raiz.GetProperty("hardware").EnumerateArray())
            if (h.GetProperty("tipo").GetString() == tipo) return h;
        throw new Exception("sem hardware " + tipo);
    }

    [Fact]
    public void LeituraTemCpuEMemoria()
    {
        using Process p = Iniciar(18101, presentMon);
        JsonElement raiz = default;
        JsonElement carga = default;
        // Polls up to 50 times, 200 ms apart (about 10 s), until pronto is true and the first CPU
        // sensor holds a number. The stub's Componente only sets load on an Update after the
        // baseline taken in its constructor, and only if /proc/stat's total has grown, so early
        // readings may carry no number.
        for (int i = 0; i < 50; i++)
        {
            raiz = JsonDocument.Parse(Get(18101, "/")).RootElement;
            if (raiz.GetProperty("pronto").GetBoolean())
            {
                carga = Hw(raiz, "Cpu").GetProperty("sensores")[0];
                if (carga.GetProperty("valor").ValueKind == JsonValueKind.Number) break;
            }
            Thread.Sleep(200);
        }
        // These checks run on the last reading of the loop, so a timeout shows up here as a
        // failure.
        Assert.Equal("Load", carga.GetProperty("tipo").GetString());
        Assert.Equal(JsonValueKind.Number, carga.GetProperty("valor").ValueKind);
        Assert.NotEmpty(Hw(raiz, "Memory").GetProperty("sensores").EnumerateArray());
        Get(18101, "/sair");
    }

    [Fact]
    public void SairEncerraComZero()
    {
        using Process p = Iniciar(18102, presentMon);
        Assert.Equal("{\"ok\":true}", Get(18102, "/sair"));
        Assert.True(p.WaitForExit(10000));
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void SemConsultaEncerraSozinhoEm20s()
    {
        using Process p = Iniciar(18103, presentMon);
        // Still alive at 15 s and gone by 30 s with exit code 0, which brackets the 20 s shutdown
        // without requests given by the test name.
        Assert.False(p.WaitForExit(15000));
        Assert.True(p.WaitForExit(15000));
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void PortaOcupadaSaiComTres()
    {
        // Holding the port on loopback first makes the program's own bind fail, so it exits with
        // code 3 without printing the ready line, hence pronto=false.
        TcpListener ocupante = new TcpListener(IPAddress.Loopback, 18104);
        ocupante.Start();
        try
        {
            using Process p = Iniciar(18104, presentMon, false);
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(3, p.ExitCode);
            // Read only after the process has exited, so ReadToEnd returns all of stderr.
            Assert.Contains("porta:", p.StandardError.ReadToEnd());
        }
        finally { ocupante.Stop(); }
    }

    [Fact]
    public void CapturaIniciaEParaOPresentMon()
    {
        string csv = Path.Combine(Directory.CreateTempSubdirectory().FullName, "frames.csv");
        using Process p = Iniciar(18105, presentMon);
        Assert.Equal("{\"ok\":true}", Get(18105, "/fps/iniciar?csv=" + Uri.EscapeDataString(csv) + "&excluir=a.exe,b.exe"));
        // Waits up to about 5 s (50 × 100 ms) because the file may still be missing or empty when
        // /fps/iniciar answers.
        for (int i = 0; i < 50 && (!File.Exists(csv) || new FileInfo(csv).Length == 0); i++) Thread.Sleep(100);
        Assert.StartsWith("Application,ProcessID,", File.ReadAllText(csv));
        Assert.Equal("{\"rodando\":true}", Get(18105, "/fps/estado"));
        // A second start while a capture is running is answered with "ja":true.
        Assert.Contains("\"ja\":true", Get(18105, "/fps/iniciar?csv=" + Uri.EscapeDataString(csv)));
        Assert.Equal("{\"ok\":true}", Get(18105, "/fps/parar"));
        Assert.Equal("{\"rodando\":false}", Get(18105, "/fps/estado"));
        Get(18105, "/sair");
    }

    [Fact]
    public void CapturaRecusaPedidosInvalidos()
    {
        // pasta holds fora.csv and is given to the program as pasta/tmp through TMPDIR, so
        // fora.csv lies outside the program's temporary folder.
        string pasta = Directory.CreateTempSubdirectory().FullName;
        string fora = Path.Combine(pasta, "fora.csv");
        File.WriteAllText(fora, "dados");
        using (Process p = Iniciar(18106, presentMon, true, Path.Combine(pasta, "tmp")))
        {
            Assert.Contains("sem arquivo de saída", Get(18106, "/fps/iniciar"));
            // %22 decodes to a double quote inside the csv value, which must be refused.
            Assert.Contains("arquivo de saída inválido", Get(18106, "/fps/iniciar?csv=a%22b.csv"));
            // fora da pasta temporaria: recusado, e o arquivo fica como estava
            Assert.Contains("arquivo de saída inválido", Get(18106, "/fps/iniciar?csv=" + Uri.EscapeDataString(fora)));
            Assert.Equal("dados", File.ReadAllText(fora));
            Get(18106, "/sair");
        }
        // Appending ".nao" gives a PresentMon path that does not exist. The server still starts
        // and announces its port, and only the capture request reports the missing executable.
        using (Process p = Iniciar(18107, presentMon + ".nao"))
        {
            Assert.Contains("PresentMon não encontrado", Get(18107, "/fps/iniciar?csv=x.csv"));
            Get(18107, "/sair");
        }
    }
}
