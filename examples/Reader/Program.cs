// The reader program's part: a connection from ConfigConnect, a driver on it, one read or write.
//   Reader [--record LOG] "<connection type>" Prop=Value... -- <driver> [Model=N] get|gets|arh|set NameP1 NameP2 [...]
//     get  NameP1 NameP2 [NameP3 NameP4 NameP5]     GetCurrPar
//     gets NameP1 NameP2 [NameP2 ...]               GetCurrPars
//     arh  NameP1 NameP2 NameP3 FROM TO             GetArhPar
//     set  NameP1 NameP2 VALUE                      NewCurrPar
//   Reader play LOG <driver>                         replays a recorded session
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using DeviceWork;
using SerialObbelix;
using SerialObbelix.ConfigConnect;

static class Program
{
    static int Main(string[] args)
    {
        // Play mode is detected before options are read, so --record cannot be combined with play.
        if (args.Length >= 3 && args[0] == "play") return Play(args[1], args[2]);
        int a = 0;
        string record = null;
        if (args.Length > 1 && args[0] == "--record") { record = args[1]; a = 2; }
        int sep = Array.IndexOf(args, "--", a);
        // The separator must have a connection type before it. After it there must be at least the
        // driver, the command and one parameter name.
        if (sep < a + 1 || args.Length < sep + 4)
        {
            Console.Error.WriteLine("Reader [--record LOG] \"<connection type>\" Prop=Value... -- <driver> [Model=N] get|gets|arh|set NameP1 NameP2 [...]");
            Console.Error.WriteLine("Reader play LOG <driver>");
            return 2;
        }

        // Соединение: тип по его тексту, настройки - через свойства, которые даёт редактор (как таблица свойств).
        var config = new ConfigConnect();
        var editor = new ConfigConnectEditor();
        PropertyDescriptor type = editor.GetProperties(null, config, null)["TypeConnect"];
        type.SetValue(config, type.Converter.ConvertFrom(null, CultureInfo.InvariantCulture, args[a]));
        // The properties are fetched again after TypeConnect is set, so the Prop=Value names are
        // looked up among the descriptors the editor returns for the chosen type.
        PropertyDescriptorCollection props = editor.GetProperties(null, config, null);
        for (int i = a + 1; i < sep; i++)
        {
            // An argument without '=' gives -1 here, and Substring then throws. An unknown
            // property name gives a null descriptor.
            int eq = args[i].IndexOf('=');
            PropertyDescriptor pd = props[args[i].Substring(0, eq)];
            pd.SetValue(config, pd.Converter.ConvertFrom(null, CultureInfo.InvariantCulture, args[i].Substring(eq + 1)));
        }
        var connected = new ManualResetEvent(false);
        // The handler is attached before Connect, so a connection that completes at once still
        // sets the event. WaitOne has no timeout and blocks until the event is raised.
        config.ConnectEvent = (s, e) => connected.Set();
        config.Connect();
        connected.WaitOne();
        if (!config.ConnectSerial.Connected)
        {
            Console.WriteLine("Нет соединения: " + config);
            return 1;
        }

        int c = sep + 1;
        DeviceBase device = CreateDevice(args[c++]);
        // Model= is optional and is taken only if it comes directly after the driver name.
        if (args[c].StartsWith("Model=")) device.Model = int.Parse(args[c++].Substring(6));
        if (record != null) Emulator.Events = new Emulator.Recorder(record, d => false);
        // Events is replaced by the recorder before the port is wrapped, so the recorder filters
        // all traffic of this session.
        device.ComPort = Emulator.Events.FilterSerial(config.ConnectSerial);
        Emulator.Events.SwitchDevice(device);

        string command = args[c++];
        string[] p = args.Skip(c).ToArray();
        // Missing positional arguments become empty strings, so "get A B" fills NameP3 to NameP5
        // with "".
        string Arg(int i) => i < p.Length ? p[i] : string.Empty;
        switch (command)
        {
            case "get":
                var pv = new ParamVal { NameP1 = Arg(0), NameP2 = Arg(1), NameP3 = Arg(2), NameP4 = Arg(3), NameP5 = Arg(4) };
                Emulator.Events.CurrPar(pv);
                Print(pv.NameP2, device.GetCurrPar(pv.NameP1, pv.NameP2, pv.NameP3, pv.NameP4, pv.NameP5));
                break;
            case "gets":
                // The first argument is the shared NameP1 and each later one becomes a NameP2, so
                // "gets A x y" reads (A,x) and (A,y).
                ParamVal[] pvs = p.Skip(1).Select(n => new ParamVal { NameP1 = p[0], NameP2 = n, NameP3 = "", NameP4 = "", NameP5 = "" }).ToArray();
                Emulator.Events.CurrPars(pvs);
                device.GetCurrPars(pvs);
                foreach (ParamVal v in pvs) Print(v.NameP2, v.val);
                break;
            case "arh":
                // DateTime.Parse uses the current culture, so the FROM and TO formats depend on
                // the machine settings.
                var ap = new ParamValArh { NameP1 = Arg(0), NameP2 = Arg(1), NameP3 = Arg(2), NameP4 = "", NameP5 = "", DateStart = DateTime.Parse(Arg(3)), DateEnd = DateTime.Parse(Arg(4)) };
                Emulator.Events.ArhPar(ap);
                object arh = device.GetArhPar(ap.NameP1, ap.NameP2, ap.NameP3, ap.NameP4, ap.NameP5, ap.DateStart, ap.DateEnd);
                // Each element of an enumerable result is cast to ParametrValue; any other result
                // is printed as a single value, or as null if it is not a ParametrValue.
                if (arh is IEnumerable list) foreach (ParametrValue v in list) Print(ap.NameP2 + " " + v.Time, v);
                else Print(ap.NameP2, arh as ParametrValue);
                break;
            case "set":
                Print(Arg(1), device.NewCurrPar(Arg(0), Arg(1), "", "", "", Arg(2)));
                break;
            default:
                Console.Error.WriteLine("unknown command " + command);
                config.Disconnect();
                return 2;
        }
        config.Disconnect();
        return 0;
    }

    /// <summary>Драйвер по имени класса среди наследников DeviceBase в DeviceWork.dll.</summary>
    static DeviceBase CreateDevice(string name)
    {
        // First throws if no DeviceBase subclass in that assembly has exactly this short name.
        Type t = typeof(DeviceBase).Assembly.GetTypes().First(x => x.Name == name && typeof(DeviceBase).IsAssignableFrom(x));
        return (DeviceBase)Activator.CreateInstance(t);
    }

    static void Print(string name, ParametrValue v)
    {
        if (v == null) Console.WriteLine("{0}\tnull", name);
        else Console.WriteLine("{0}\t{1}\t{2} ({3})", name, Convert.ToString(v.Value, CultureInfo.InvariantCulture), v.Qualit, Qualities.GetCommentQualities(v.Qualit));
    }

    static int Play(string log, string driver)
    {
        // Every device the log asks for is created from the same driver name, and the model and
        // serial are ignored.
        var player = new Emulator.Player { OnLog = Console.WriteLine, OnCreateDevice = (model, serial) => CreateDevice(driver) };
        Emulator.Events = player;
        if (!player.Load(log)) return 1;
        foreach (var d in player.UsedDevices.Values) Console.WriteLine("Устройство: " + d.name);
        player.Play(new Emulator.Player.Cancel());
        return 0;
    }
}
