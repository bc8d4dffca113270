// Stand-in for the native renderer (zenletro_game.exe): it draws no game. It shows one window
// with its state as plain text and speaks the shell's HUD protocol over the loopback socket, so
// the shell runs without the real renderer, which replaces this build.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Renderer {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly SortedSet<string> keys = new SortedSet<string>();
    static bool focused;
    static int width, height;
    static double yaw, pitch;
    static volatile string shown = "";
    static StreamWriter writer;
    static Form window;

    [STAThread]
    static void Main(string[] args) {
        // The shell copies standard error to renderer.log.
        Console.Error.WriteLine("renderer stand-in, flags: " + string.Join(" ", args));
        width = int.Parse(Environment.GetEnvironmentVariable("ZENLETRO_HUD_WIDTH"));
        height = int.Parse(Environment.GetEnvironmentVariable("ZENLETRO_HUD_HEIGHT"));
        var client = new TcpClient("127.0.0.1",
            int.Parse(Environment.GetEnvironmentVariable("ZENLETRO_HUD_PORT")));
        client.NoDelay = true;
        var stream = client.GetStream();
        writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        // The shell drops a client whose first line is not its token.
        writer.WriteLine(Environment.GetEnvironmentVariable("ZENLETRO_HUD_TOKEN"));
        window = new Form {
            // Tick() finds the renderer's window by this title.
            Text = "Zenletro on Faiber Engine",
            ClientSize = new Size(width, height),
            BackColor = Color.Black, ForeColor = Color.White
        };
        window.Paint += (s, e) => TextRenderer.DrawText(e.Graphics, shown, window.Font,
            new Point(8, 8), window.ForeColor);
        SendState();
        new Thread(() => Read(new StreamReader(stream))) { IsBackground = true }.Start();
        Application.Run(window);
    }

    // Applies each [name, args] line from the shell; exits when the shell's connection closes.
    static void Read(StreamReader reader) {
        try {
            string line;
            while ((line = reader.ReadLine()) != null) {
                Console.Error.WriteLine("from shell: " + line);
                object[] message;
                try { message = json.Deserialize<object[]>(line); }
                catch { continue; }
                var values = message != null && message.Length == 2 ? message[1] as IList : null;
                if (values == null) continue;
                switch (message[0] as string) {
                    case "hostFocus": focused = (bool)values[0]; break;
                    case "resizeSurface":
                        width = Convert.ToInt32(values[0]); height = Convert.ToInt32(values[1]);
                        break;
                    case "addMouseLook":
                        yaw += Convert.ToDouble(values[0]); pitch += Convert.ToDouble(values[1]);
                        break;
                    case "key":
                        if ((bool)values[1]) keys.Add((string)values[0]);
                        else keys.Remove((string)values[0]);
                        break;
                    default: continue;
                }
                SendState();
            }
        }
        catch (IOException) { }
        Console.Error.WriteLine("shell connection closed");
        Environment.Exit(0);
    }

    // Sends the whole state as one JSON line and repaints the window with it.
    static void SendState() {
        shown = json.Serialize(new object[] { "state", new Dictionary<string, object> {
            { "focused", focused }, { "width", width }, { "height", height },
            { "yaw", yaw }, { "pitch", pitch }, { "keys", keys.ToArray() }
        } });
        writer.WriteLine(shown);
        if (window.IsHandleCreated) window.BeginInvoke(new Action(window.Invalidate));
    }
}
