/*
 * Refreshes the hardware sensors through LibreHardwareMonitorLib on a background thread once a
 * second and keeps the latest reading as a JSON string. A loopback-only HTTP loop on the main
 * thread serves that string and starts or stops a PresentMon frametime capture. The two threads
 * share only the snapshot, which is swapped under a lock; the capture process is touched only by
 * the main thread. The server shuts down on /sair or after about 20 seconds without other
 * requests, then stops the capture, the listener and the sensors.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using LibreHardwareMonitor.Hardware;

/*
 * KillLagSensores
 *   Le os sensores com a LibreHardwareMonitorLib e entrega JSON na porta 8098.
 *
 *   Rotas:
 *     GET /              -> leitura atual
 *     GET /fps/iniciar   -> inicia a captura de frametime
 *     GET /fps/parar     -> encerra a captura
 *     GET /fps/estado    -> estado da captura
 *     GET /sair          -> encerra
 */
public class Visitante : IVisitor
{
    /// <summary>
    /// Traverse hands each top-level hardware item back to this visitor, so every item gets
    /// refreshed.
    /// </summary>
    public void VisitComputer(IComputer computer) { computer.Traverse(this); }
    public void VisitHardware(IHardware hardware)
    {
        // Update refreshes this item's values before Ler serializes them; sub-hardware is
        // refreshed recursively, and sensors and parameters need no action here.
        hardware.Update();
        foreach (IHardware sub in hardware.SubHardware) sub.Accept(this);
    }
    public void VisitSensor(ISensor sensor) { }
    public void VisitParameter(IParameter parameter) { }
}

public static class Programa
{
    private static Computer pc;
    private static readonly object trava = new object();
    /// <summary>
    /// Served until the first Ler pass finishes; clients can tell it apart by "pronto" being false.
    /// </summary>
    private static string ultimoJson = "{\"sensores\":[],\"pronto\":false}";
    /// <summary>
    /// Idle timer behind the 20-second shutdown; every handled route except /sair resets it.
    /// </summary>
    private static DateTime ultimaConsulta = DateTime.UtcNow;
    private static int porta = 8098;
    private static string presentMon = null;       // caminho do PresentMon.exe (segundo argumento)
    private static Process fps = null;             // captura em andamento

    public static int Main(string[] args)
    {
        int n;
        // A non-numeric or missing first argument keeps the default port.
        if (args.Length > 0 && int.TryParse(args[0], out n)) porta = n;
        if (args.Length > 1) presentMon = args[1];

        pc = new Computer();
        pc.IsCpuEnabled = true;          // temperatura da CPU
        pc.IsGpuEnabled = true;          // temperatura da placa de video
        pc.IsMemoryEnabled = true;
        pc.IsMotherboardEnabled = true;  // temperatura da placa-mae / VRM
        pc.IsStorageEnabled = true;      // temperatura do NVMe
        pc.IsControllerEnabled = true;
        pc.IsNetworkEnabled = false;

        // Exit codes: 2 when the sensors can't be opened, 3 when the listener can't start.
        try { pc.Open(); }
        catch (Exception ex) { Console.Error.WriteLine("abrir: " + ex.Message); return 2; }

        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        try { http.Start(); }
        catch (Exception ex) { Console.Error.WriteLine("porta: " + ex.Message); return 3; }

        // As a background thread it doesn't keep the process alive after Main returns.
        Thread th = new Thread(Ler);
        th.IsBackground = true;
        th.Start();

        Console.WriteLine("pronto " + porta);

        IAsyncResult pendente = null;
        while (true)
        {
            // With the one-second wait below, exit comes between 20 and about 21 seconds after the
            // last request.
            if ((DateTime.UtcNow - ultimaConsulta).TotalSeconds > 20) break;

            // One pending accept is kept across iterations; the timed wait lets the idle check run
            // even with no traffic.
            if (pendente == null) pendente = http.BeginGetContext(null, null);
            if (!pendente.AsyncWaitHandle.WaitOne(1000)) continue;

            HttpListenerContext ctx;
            // A failed accept is dropped and a new one is started on the next pass.
            try { ctx = http.EndGetContext(pendente); }
            catch { pendente = null; continue; }
            pendente = null;

            try
            {
                string rota = ctx.Request.Url.AbsolutePath;
                // /sair answers before leaving the loop and doesn't reset the idle timer.
                if (rota == "/sair") { Responder(ctx, "{\"ok\":true}"); break; }
                ultimaConsulta = DateTime.UtcNow;

                if (rota == "/fps/iniciar") { Responder(ctx, FpsIniciar(ctx.Request.QueryString["csv"], ctx.Request.QueryString["excluir"])); continue; }
                if (rota == "/fps/parar") { FpsParar(); Responder(ctx, "{\"ok\":true}"); continue; }
                if (rota == "/fps/estado") { Responder(ctx, "{\"rodando\":" + (fps != null && !fps.HasExited ? "true" : "false") + "}"); continue; }

                // Any other path, "/" included, gets the latest snapshot.
                string resp;
                lock (trava) { resp = ultimoJson; }
                Responder(ctx, resp);
            }
            catch { }
        }

        FpsParar();
        try { http.Stop(); } catch { }
        try { pc.Close(); } catch { }
        return 0;
    }

    /* --- captura de frametime (PresentMon) --- */

    private static string FpsIniciar(string csv, string excluir)
    {
        // Each failure is reported as JSON with ok false rather than as an HTTP error status.
        if (presentMon == null || !File.Exists(presentMon)) return "{\"ok\":false,\"erro\":\"PresentMon não encontrado\"}";
        if (string.IsNullOrEmpty(csv)) return "{\"ok\":false,\"erro\":\"sem arquivo de saída\"}";
        // The path is later wrapped in quotes on the command line, so a quote or a trailing
        // backslash could break out of it.
        if (csv.IndexOf('"') >= 0 || csv.EndsWith("\\")) return "{\"ok\":false,\"erro\":\"arquivo de saída inválido\"}";
        // The path is resolved first (a relative path uses the current directory), then must start
        // with the temp folder, compared case-sensitively.
        csv = Path.GetFullPath(csv);   // so dentro da pasta temporaria
        if (!csv.StartsWith(Path.GetTempPath(), StringComparison.Ordinal)) return "{\"ok\":false,\"erro\":\"arquivo de saída inválido\"}";
        // An already running capture is reported with "ja", and the new arguments are ignored.
        if (fps != null && !fps.HasExited) return "{\"ok\":true,\"ja\":true}";

        try { if (File.Exists(csv)) File.Delete(csv); } catch { }

        StringBuilder a = new StringBuilder();
        a.Append("--output_file \"").Append(csv).Append("\" --stop_existing_session --session_name KillLag --timed 14400");
        if (!string.IsNullOrEmpty(excluir))
        {
            // Comma-separated names, trimmed; empty names and names that could break the quoting
            // are skipped.
            foreach (string p in excluir.Split(','))
            {
                string nome = p.Trim();
                if (nome.Length > 0 && nome.IndexOf('"') < 0 && !nome.EndsWith("\\")) a.Append(" --exclude \"").Append(nome).Append('"');
            }
        }

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(presentMon, a.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            // Disposes the previous process object, which has already exited by this point.
            FpsParar();   // libera a anterior, que ja terminou
            fps = Process.Start(psi);
            // Draining both redirected pipes keeps the child from blocking on a full buffer.
            fps.BeginOutputReadLine();
            fps.BeginErrorReadLine();
            return "{\"ok\":true}";
        }
        catch (Exception ex) { return "{\"ok\":false,\"erro\":\"" + Esc(ex.Message) + "\"}"; }
    }

    private static void FpsParar()
    {
        try
        {
            // Kill, then wait up to 3 seconds; errors are swallowed and fps ends up null in every
            // case.
            if (fps != null && !fps.HasExited) { fps.Kill(); fps.WaitForExit(3000); }
            if (fps != null) fps.Dispose();
        }
        catch { }
        fps = null;
    }

    private static void Responder(HttpListenerContext ctx, string corpo)
    {
        // The length is the UTF-8 byte count, e.g. "não" is 4 bytes for 3 characters.
        byte[] b = Encoding.UTF8.GetBytes(corpo);
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b, 0, b.Length);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Escapes quote and backslash, replaces control characters below 32 with a space, and returns
    /// an empty string for null.
    /// </summary>
    private static string Esc(string s)
    {
        if (s == null) return "";
        StringBuilder o = new StringBuilder();
        foreach (char c in s)
        {
            if (c == '"') o.Append("\\\"");
            else if (c == '\\') o.Append("\\\\");
            else if (c < 32) o.Append(' ');
            else o.Append(c);
        }
        return o.ToString();
    }

    private static string Num(float? v)
    {
        // Missing, NaN or infinite values become JSON null; otherwise at most two decimals with a
        // dot, e.g. 45.678 gives "45.68" and 40 gives "40".
        if (!v.HasValue || !float.IsFinite(v.Value)) return "null";
        return v.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds each snapshot off the lock and swaps it in whole; a failed pass is logged and retried
    /// a second later.
    /// </summary>
    private static void Ler()
    {
        Visitante vis = new Visitante();
        while (true)
        {
            try
            {
                pc.Accept(vis);

                StringBuilder sb = new StringBuilder();
                // "o" gives an ISO 8601 round-trip UTC timestamp.
                sb.Append("{\"pronto\":true,\"em\":\"").Append(DateTime.UtcNow.ToString("o")).Append("\",\"hardware\":[");
                bool primeiro = true;

                foreach (IHardware hw in pc.Hardware)
                {
                    Hw(sb, hw, ref primeiro);
                }
                sb.Append("]}");

                lock (trava) { ultimoJson = sb.ToString(); }
            }
            catch (Exception ex) { Console.Error.WriteLine("ler: " + ex.Message); }
            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// The caller's flag places commas between sibling items; each nesting level uses its own flag
    /// for its sub-hardware list.
    /// </summary>
    private static void Hw(StringBuilder sb, IHardware hw, ref bool primeiro)
    {
        if (!primeiro) sb.Append(',');
        primeiro = false;

        sb.Append("{\"nome\":\"").Append(Esc(hw.Name)).Append("\",\"tipo\":\"").Append(hw.HardwareType.ToString()).Append("\",\"id\":\"").Append(Esc(hw.Identifier.ToString())).Append("\",\"sensores\":[");
        bool p = true;
        foreach (ISensor s in hw.Sensors)
        {
            if (!p) sb.Append(',');
            p = false;
            sb.Append("{\"nome\":\"").Append(Esc(s.Name)).Append("\",\"tipo\":\"").Append(s.SensorType.ToString()).Append("\",\"id\":\"").Append(Esc(s.Identifier.ToString())).Append("\",\"valor\":").Append(Num(s.Value)).Append(",\"min\":").Append(Num(s.Min)).Append(",\"max\":").Append(Num(s.Max)).Append('}');
        }
        sb.Append("],\"sub\":[");
        {
            bool p2 = true;
            foreach (IHardware sub in hw.SubHardware)
            {
                Hw(sb, sub, ref p2);
            }
        }
        sb.Append("]}");
    }
}
