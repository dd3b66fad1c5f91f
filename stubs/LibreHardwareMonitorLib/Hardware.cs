// Substituto da LibreHardwareMonitorLib (nenhum registro a serve aqui): so os membros que
// Programa.cs chama, com as leituras feitas nas fontes do proprio Linux (/proc e /sys).
using System;
using System.Collections.Generic;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, Memory }
    public enum SensorType { Load, Temperature, Data }

    public interface IParameter { }
    public interface IComputer { void Traverse(IVisitor visitor); }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        Identifier Identifier { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        Identifier Identifier { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
    }

    public class Identifier
    {
        private readonly string caminho;
        public Identifier(string caminho) { this.caminho = caminho; }
        public override string ToString() { return caminho; }
    }

    public class Sensor : ISensor
    {
        public string Name { get; }
        public SensorType SensorType { get; }
        public Identifier Identifier { get; }
        public float? Value { get; private set; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }
        public readonly string Fonte;   // arquivo da temperatura, se houver

        public Sensor(string nome, SensorType tipo, string id, string fonte)
        {
            Name = nome; SensorType = tipo; Identifier = new Identifier(id); Fonte = fonte;
        }

        public void Definir(float v)
        {
            Value = v;
            if (!Min.HasValue || v < Min) Min = v;
            if (!Max.HasValue || v > Max) Max = v;
        }
    }

    // Uma CPU (carga de /proc/stat, temperaturas de /sys/class/thermal) ou a memoria (/proc/meminfo).
    public class Componente : IHardware
    {
        private readonly List<Sensor> sensores = new List<Sensor>();
        private long ocupadoAnt, totalAnt;
        public string Name { get; }
        public HardwareType HardwareType { get; }
        public Identifier Identifier { get; }
        public ISensor[] Sensors { get { return sensores.ToArray(); } }
        public IHardware[] SubHardware { get; } = new IHardware[0];

        public Componente(HardwareType tipo, string nome, string id)
        {
            HardwareType = tipo; Name = nome; Identifier = new Identifier(id);
            if (tipo == HardwareType.Memory)
            {
                Novo("Memory Used", SensorType.Data, "/data/0", null);
                Novo("Memory Available", SensorType.Data, "/data/1", null);
                Novo("Memory", SensorType.Load, "/load/0", null);
                return;
            }
            Novo("CPU Total", SensorType.Load, "/load/0", null);
            if (Directory.Exists("/sys/class/thermal"))
                foreach (string z in Directory.GetDirectories("/sys/class/thermal", "thermal_zone*"))
                    if (File.Exists(z + "/temp")) Novo(Path.GetFileName(z), SensorType.Temperature, "/temperature/" + (sensores.Count - 1), z + "/temp");
            Update();   // base para a carga da proxima leitura
        }

        private void Novo(string nome, SensorType tipo, string id, string fonte)
        {
            sensores.Add(new Sensor(nome, tipo, Identifier + id, fonte));
        }

        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }

        public void Update()
        {
            if (HardwareType == HardwareType.Memory) { Memoria(); return; }
            string[] c = File.ReadAllLines("/proc/stat")[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            long total = 0;
            for (int i = 1; i <= 8 && i < c.Length; i++) total += long.Parse(c[i]);
            long ocupado = total - long.Parse(c[4]) - long.Parse(c[5]);   // menos idle e iowait
            if (totalAnt > 0 && total > totalAnt) sensores[0].Definir(100f * (ocupado - ocupadoAnt) / (total - totalAnt));
            ocupadoAnt = ocupado;
            totalAnt = total;
            foreach (Sensor s in sensores)
                if (s.Fonte != null)
                    try { s.Definir(int.Parse(File.ReadAllText(s.Fonte)) / 1000f); }
                    catch (IOException) { }   // zona sem leitura agora (ex.: dispositivo desligado)
        }

        private void Memoria()
        {
            float total = 0, livre = 0;
            foreach (string l in File.ReadAllLines("/proc/meminfo"))
            {
                string[] p = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (p[0] == "MemTotal:") total = long.Parse(p[1]) / 1048576f;     // kB -> GB
                if (p[0] == "MemAvailable:") livre = long.Parse(p[1]) / 1048576f;
            }
            sensores[0].Definir(total - livre);
            sensores[1].Definir(livre);
            sensores[2].Definir(100f * (total - livre) / total);
        }
    }

    public class Computer : IComputer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public List<IHardware> Hardware { get; } = new List<IHardware>();

        // Placa de video, placa-mae, armazenamento, controladoras e rede nao tem fonte aqui.
        public void Open()
        {
            // Only CPU and memory are ever built here, and the other Is...Enabled flags are never
            // read. The library, by contrast, adds GPU, motherboard, storage, controller and
            // network hardware when those flags are set.
            if (IsCpuEnabled && File.Exists("/proc/stat")) Hardware.Add(new Componente(HardwareType.Cpu, NomeCpu(), "/cpu/0"));
            if (IsMemoryEnabled && File.Exists("/proc/meminfo")) Hardware.Add(new Componente(HardwareType.Memory, "Memory", "/ram"));
        }

        private static string NomeCpu()
        {
            foreach (string l in File.ReadLines("/proc/cpuinfo"))
                if (l.StartsWith("model name")) return l.Substring(l.IndexOf(':') + 1).Trim();
            return "CPU";
        }

        /// <summary>
        /// This body is empty in this stub, whereas the library's Close closes the hardware it
        /// opened and releases its driver.
        /// </summary>
        public void Close() { }   // nada aberto para fechar

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware h in Hardware) h.Accept(visitor);
        }
    }
}
