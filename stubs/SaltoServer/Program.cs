// Stand-in for the SALTO access control server on this machine, written from the requests the plug-in
// sends. Requests and answers are framed STP/00/<byte length>/<xml>. It serves the SaltoDBDoor,
// SaltoDBLocker, SaltoDBHotelRoom and SaltoDBUser elements of the data file it is given, in pages of
// MaxCount after StartingFromExtDoorID / StartingFromExtUserID (EOF 0 while more follow), and its
// OnlineDoorStatus elements, whose DoorStatus the commands change (this stand-in's codes: 1 closed,
// 2 opened, 3 emergency open, 4 emergency closed). Nothing is written back to the file. --page-size
// caps the pages below MaxCount, as a server may.
//   dotnet SaltoServer.dll --port 8100 --data salto.xml [--page-size 2]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace SaltoServerStandIn;

public static class Program
{
    private const int Closed = 1, Opened = 2, EmergencyOpen = 3, EmergencyClosed = 4;

    private static readonly Dictionary<string, (string List, string Element, string Key, string Start)> Lists = new()
    {
        ["SaltoDBDoorList.Read"] = ("SaltoDBDoorList", "SaltoDBDoor", "ExtDoorID", "StartingFromExtDoorID"),
        ["SaltoDBLockerList.Read"] = ("SaltoDBLockerList", "SaltoDBLocker", "ExtDoorID", "StartingFromExtDoorID"),
        ["SaltoDBHotelRoomList.Read"] = ("SaltoDBHotelRoomList", "SaltoDBHotelRoom", "ExtDoorID", "StartingFromExtDoorID"),
        ["SaltoDBUserList.Read"] = ("SaltoDBUserList", "SaltoDBUser", "ExtUserID", "StartingFromExtUserID")
    };

    private static readonly Dictionary<string, int> Commands = new()
    {
        ["OnlineDoor.Open"] = Opened,
        ["OnlineDoor.Close"] = Closed,
        ["OnlineDoor.EmergencyOpen"] = EmergencyOpen,
        ["OnlineDoor.EmergencyClose"] = EmergencyClosed,
        ["OnlineDoor.EndOfEmergency"] = Closed
    };

    private static XElement _data;
    private static int _pageSize = int.MaxValue;

    public static async Task Main(string[] args)
    {
        int port = 8100;
        string data = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--data": data = args[i + 1]; break;
                case "--page-size": _pageSize = int.Parse(args[i + 1]); break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        _data = XElement.Load(data ?? throw new ArgumentException("--data is required"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SALTO server stand-in listening on 127.0.0.1:{port} with {data}");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private static void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] request;
                while ((request = ReadFrame(stream)) != null)
                {
                    byte[] answer = Encoding.UTF8.GetBytes(Answer(XElement.Parse(Encoding.UTF8.GetString(request))).ToString(SaveOptions.DisableFormatting));
                    stream.Write(Encoding.ASCII.GetBytes($"STP/00/{answer.Length}/"));
                    stream.Write(answer);
                }
            }
            catch (Exception e) when (e is IOException or System.Xml.XmlException or InvalidDataException)
            {
                Console.WriteLine("Connection ended: " + e.Message);
            }
        }
    }

    /// <returns>The frame's XML, or null when the connection ends before a frame</returns>
    private static byte[] ReadFrame(Stream stream)
    {
        var header = new StringBuilder();
        int slashes = 0;
        while (slashes < 3)
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                return header.Length == 0 ? null : throw new EndOfStreamException("Connection closed in a frame header");
            }
            slashes += b == '/' ? 1 : 0;
            header.Append((char)b);
        }
        string[] fields = header.ToString().Split('/');
        if (fields[0] != "STP" || !int.TryParse(fields[2], out int length))
        {
            throw new InvalidDataException("Not an STP frame: " + header);
        }
        var body = new byte[length];
        stream.ReadExactly(body);
        return body;
    }

    public static XElement Answer(XElement request)
    {
        string name = (string)request.Element("RequestName");
        XElement parameters = request.Element("Params") ?? new XElement("Params");
        var answer = new XElement("RequestResponse", new XElement("RequestName", name));
        lock (_data)
        {
            if (name != null && Lists.TryGetValue(name, out var list))
            {
                int max = Math.Min((int?)parameters.Element("MaxCount") ?? int.MaxValue, _pageSize);
                string start = (string)parameters.Element(list.Start);
                var rest = _data.Elements(list.Element)
                    .OrderBy(x => (string)x.Element(list.Key), StringComparer.Ordinal)
                    .Where(x => start == null || string.CompareOrdinal((string)x.Element(list.Key), start) > 0)
                    .ToList();
                answer.Add(new XElement("Params",
                    new XElement(list.List, rest.Take(max).Select(x => new XElement(x))),
                    new XElement("EOF", rest.Count > max ? 0 : 1)));
            }
            else if (name == "OnlineDoor.GetOnlineStatusList")
            {
                var wanted = DoorIds(parameters);
                answer.Add(new XElement("Params", new XElement("OnlineDoorStatusList",
                    OnlineDoors().Where(x => wanted.Count == 0 || wanted.Contains((string)x.Element("DoorID"))).Select(x => new XElement(x)))));
            }
            else if (name != null && Commands.TryGetValue(name, out int status))
            {
                var doors = DoorIds(parameters);
                foreach (XElement door in OnlineDoors().Where(x => doors.Contains((string)x.Element("DoorID"))))
                {
                    door.SetElementValue("DoorStatus", status);
                }
                string[] unknown = doors.Where(x => !OnlineDoors().Any(y => (string)y.Element("DoorID") == x)).ToArray();
                answer.Add(unknown.Length == 0
                    ? new XElement("Params")
                    : Exception(404, "No online door " + string.Join(", ", unknown)));
                Console.WriteLine($"{name}: {string.Join(", ", doors)}");
            }
            else
            {
                answer.Add(Exception(1, "Unknown request " + name));
            }
        }
        return answer;
    }

    private static IEnumerable<XElement> OnlineDoors() => _data.Elements("OnlineDoorStatus");

    private static List<string> DoorIds(XElement parameters)
    {
        return parameters.Element("ExtDoorIDList")?.Elements("ExtDoorID").Select(x => x.Value.Trim()).ToList() ?? new List<string>();
    }

    private static XElement Exception(int code, string message)
    {
        return new XElement("Exception", new XElement("Code", code), new XElement("Message", message));
    }
}
