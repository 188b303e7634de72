// Stand-in for the VR headset (a device): a console program. It pairs and connects (LAN, or through
// the registry and relay with --remote), prints the settings and messages it receives and each
// second's video frames, writes the received video to a file, and sends what a person types.
// Usage: Headset --account ID [--platform Meta] [--streamer 127.0.0.1] [--address 127.0.0.2]
//                [--remote] [--video headset.h264]
using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using CyveRel.Headset;
using CyveRel.Interfaces;
using CyveRel.Mobile;
using CyveRel.Net;

var options = args.Select((a, i) => (a, i)).Where(p => p.a.StartsWith("--")).ToDictionary(p => p.a[2..], p => p.i + 1 < args.Length && !args[p.i + 1].StartsWith("--") ? args[p.i + 1] : "true");
string Option(string name, string fallback) => options.TryGetValue(name, out var value) ? value : fallback;

var streamer = IPAddress.Parse(Option("streamer", "127.0.0.1"));
using var headset = new Headset(IPAddress.Parse(Option("address", "127.0.0.2")), Enum.Parse<Platform>(Option("platform", "Meta")), Option("account", "headset-user"));
var discovery = new IPEndPoint(streamer, 38850);
headset.Messaging.Message += (sender, message) =>
{
    var text = message.MessageType is MessageType.VideoThumbnail ? $"{message.Reader.ReadString()} ({message.Reader.ReadInt32()} bytes of JPEG)" : message.TextReader.ReadToEnd();
    Console.WriteLine($"[{message.MessageType}] {text}");
};
headset.Messaging.StatusChanged += (sender, e) => Console.WriteLine($"Messaging {headset.Messaging.Status}");

if (options.ContainsKey("remote"))
{
    var computer = headset.FindComputers().FirstOrDefault() ?? throw new InvalidOperationException("The registry knows no computer for this account");
    Console.WriteLine($"Found {computer.Name} ({computer.Description}) at the registry; meeting it at the relay");
    await headset.ConnectRemoteAsync(computer, int.Parse(Option("relay-port", "38860")));
}
else
{
    Computer? computer;
    while ((computer = await headset.PairAsync(discovery, TimeSpan.FromSeconds(3))) == null)
        Console.WriteLine($"Waiting for the streamer to allow {headset.Platform} user '{headset.AccountID}'...");
    Console.WriteLine($"Paired with {computer.Name} ({computer.Description}), streamer {computer.StreamerVersion}");
    await headset.ConnectAsync(computer, discovery);
}
Console.WriteLine("Connected");


var video = File.Create(Option("video", "headset.h264"));
var receiving = Task.Run(() =>
{
    var data = new byte[1 << 20];
    var count = 0;
    try
    {
        while (true)
        {
            var metadata = headset.Data.ReadFrame(ref data);
            lock (video)
                video.Write(data, 0, metadata.DataSize);
            if (count++ % 60 == 0)
                Console.WriteLine($"[frame] #{metadata.FrameIndex} {metadata.Source} {metadata.RenderResolution.Width}x{metadata.RenderResolution.Height} {metadata.DataSize} bytes{(metadata.IsSyncFrame ? " sync" : string.Empty)}");
        }
    }
    catch (Exception)
    {
        Console.WriteLine("Video ended");
    }
});
var listening = Task.Run(() =>
{
    long bytes = 0;
    while (headset.Audio.ReadSample(out var sample) > 0)
    {
        if ((bytes += sample.Length) % (192_000 * 5) < sample.Length)
            Console.WriteLine($"[audio] {bytes} bytes received");
    }
});

var frame = new FrameData();
var mic = false;
var micTask = Task.Run(async () =>
{
    var tone = new byte[1920];
    for (long n = 0; ; n++)
    {
        await Task.Delay(20);
        if (!mic || !headset.Connected)
            continue;
        for (var i = 0; i < 960; i++)
            BinaryPrimitives.WriteInt16LittleEndian(tone.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * 330 * (n * 960 + i) / 48000) * 6000));
        unsafe
        {
            fixed (byte* pointer = tone)
                headset.Audio.WriteSample((IntPtr)pointer, tone.Length);
        }
    }
});

void Send(MessageType type, Action<NetMessage>? write = null)
{
    var message = NetMessage.CreateOutgoing(type);
    write?.Invoke(message);
    message.TextWriter.Flush();
    message.SendTo(headset.Messaging);
}

void SendInput()
{
    frame.FrameIndex++;
    headset.Data.WriteFrameData(frame);
    frame.InputState.KeyboardState.ResetPressed();
    frame.InputState.MouseState.Reset();
}

Console.WriteLine("Commands: key NAME, lock caps|num|none, mouse DX DY, click [left|right|middle], drag DX DY, scroll N, touch X Y, mic on|off, set SETTING JSON, source Desktop|Video, switch, addmonitor, removemonitor, language, videos [FOLDER], thumbnails PATH, play PATH, seek SECONDS, stop, download URL, paste, screenshot, keyframe, quit");
string? line;
while (headset.Connected && (line = Console.ReadLine()) != null)
{
    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
        continue;
    var argument = parts.Length > 1 ? line.Trim()[(parts[0].Length + 1)..] : string.Empty;
    switch (parts[0])
    {
        case "key":
            var key = Enum.Parse<ScanCodes>(parts[1], true);
            frame.InputState.KeyboardState.IsActive = true;
            frame.InputState.KeyboardState[key] = KeyStateFlags.Pressed | KeyStateFlags.Triggered;
            SendInput();
            frame.InputState.KeyboardState[key] = KeyStateFlags.None;
            SendInput();
            break;
        case "lock":
            frame.LockStates = parts[1] switch { "caps" => LockStates.CapsLock, "num" => LockStates.NumLock, _ => LockStates.None };
            SendInput();
            break;
        case "mouse":
        case "drag":
            frame.InputState.MouseState.Active = true;
            frame.InputState.MouseState.LeftButton = parts[0] == "drag";
            frame.InputState.MouseState.X = float.Parse(parts[1]);
            frame.InputState.MouseState.Y = float.Parse(parts[2]);
            SendInput();
            frame.InputState.MouseState.LeftButton = false;
            SendInput();
            break;
        case "click":
            var button = parts.Length > 1 ? parts[1] : "left";
            frame.InputState.MouseState.Active = true;
            frame.InputState.MouseState.LeftButton = button == "left";
            frame.InputState.MouseState.RightButton = button == "right";
            frame.InputState.MouseState.MiddleButton = button == "middle";
            SendInput();
            frame.InputState.MouseState.LeftButton = frame.InputState.MouseState.RightButton = frame.InputState.MouseState.MiddleButton = false;
            SendInput();
            break;
        case "scroll":
            frame.InputState.MouseState.Active = true;
            frame.InputState.MouseState.ScrollY = int.Parse(parts[1]);
            SendInput();
            break;
        case "touch":
            frame.InputState.IsPointerActive = true;
            frame.InputState.RightPointerState = new RawPointerState { Active = true, X = float.Parse(parts[1]), Y = float.Parse(parts[2]) };
            SendInput();
            frame.InputState.RightPointerState.LeftDown = true;
            SendInput();
            frame.InputState.RightPointerState.LeftDown = false;
            SendInput();
            frame.InputState.IsPointerActive = false;
            frame.InputState.RightPointerState.Active = false;
            SendInput();
            break;
        case "mic":
            mic = parts.Length > 1 && parts[1] == "on";
            break;
        case "set":
            Send(MessageType.UserSettingsPropertyChanged, m => m.TextWriter.Write($"{{\"{parts[1]}\":{parts[2]}}}"));
            break;
        case "source":
            Send(MessageType.StreamerSettingsPropertyChanged, m => m.TextWriter.Write($"{{\"StreamingSource\":{(int)Enum.Parse<StreamingSource>(parts[1], true)}}}"));
            break;
        case "switch": Send(MessageType.SwitchMonitor); break;
        case "addmonitor": Send(MessageType.AddMonitor); break;
        case "removemonitor": Send(MessageType.RemoveMonitor); break;
        case "language": Send(MessageType.ChangeLanguage); break;
        case "keyframe": Send(MessageType.RestartStreaming); break;
        case "videos": Send(MessageType.RequestVideos, m => m.Writer.Write(argument)); break;
        case "thumbnails": Send(MessageType.RequestVideoThumbnails, m => m.TextWriter.Write(System.Text.Json.JsonSerializer.Serialize(new[] { argument }))); break;
        case "play": Send(MessageType.PlayVideo, m => m.Writer.Write(argument)); break;
        case "seek": Send(MessageType.SeekVideo, m => m.Writer.Write(double.Parse(argument, System.Globalization.CultureInfo.InvariantCulture))); break;
        case "stop": Send(MessageType.StopVideo); break;
        case "download": Send(MessageType.DownloadVideo, m => m.Writer.Write(argument)); break;
        case "paste": Send(MessageType.PasteUrl); break;
        case "screenshot": Console.WriteLine($"Sent {headset.SendScreenshot()}"); break;
        case "quit":
            headset.Disconnect();
            break;
        default:
            Console.WriteLine($"? {parts[0]}");
            break;
    }
}

headset.Disconnect();
await Task.WhenAny(receiving, Task.Delay(1000));
lock (video)
    video.Dispose();
Console.WriteLine("Disconnected");
