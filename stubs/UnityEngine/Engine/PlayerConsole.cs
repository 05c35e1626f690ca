// Stand-in for the screen, mouse and keyboard of Unity's player (the engine is not available here):
// one command a line drives Input and the frame loop; UI commands go to UnityEngine.UI.UiConsole.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerConsole
    {
        // Runs one command and the frames it needs; returns what it printed.
        public static string Execute(string line)
        {
            var w = new StringWriter();
            Run(line, w);
            return w.ToString();
        }

        internal static void Run(string line, TextWriter output)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                return;
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), args = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            var a = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (cmd)
                {
                    case "key":
                        var keys = a[0].Split('+').Select(Input.ParseKey).ToList();
                        keys.ForEach(Input.Press);
                        Frames(1);
                        keys.ForEach(Input.Release);
                        Frames(1);
                        break;
                    case "hold":
                        Input.Press(Input.ParseKey(a[0]));
                        Frames(1);
                        break;
                    case "release":
                        Input.Release(Input.ParseKey(a[0]));
                        Frames(1);
                        break;
                    case "mouse":
                        Move(Num(a[0]), Num(a[1]));
                        break;
                    case "click-at":
                        Move(Num(a[0]), Num(a[1]));
                        Click(Button(a, 2));
                        break;
                    case "double-click-at":
                        Move(Num(a[0]), Num(a[1]));
                        Click(0);
                        Click(0);
                        break;
                    case "drag-at":
                        float x1 = Num(a[0]), y1 = Num(a[1]), x2 = Num(a[2]), y2 = Num(a[3]);
                        var button = Input.ParseKey("Mouse" + Button(a, 4));
                        Move(x1, y1);
                        Input.Press(button);
                        Frames(1);
                        // Unlike a real mouse, the drag moves in ten equal steps of one frame
                        // each, with the button held for eleven frames: from (0,0) to (100,50) the
                        // pointer passes (10,5), (20,10) and on to (100,50).
                        for (int i = 1; i <= 10; i++)
                            Move(x1 + (x2 - x1) * i / 10f, y1 + (y2 - y1) * i / 10f);
                        Input.Release(button);
                        Frames(1);
                        break;
                    case "scroll":
                        Input.Scroll(Num(a[0]));
                        Frames(1);
                        break;
                    case "send":
                        Send(a[0], a[1], a.Length > 2 ? string.Join(" ", a.Skip(2)) : null, output);
                        Frames(1);
                        break;
                    case "frames":
                        Frames(int.Parse(a[0], CultureInfo.InvariantCulture));
                        break;
                    case "wait":
                        Wait(Num(a[0]));
                        break;
                    case "show":
                        ShowCamera(output);
                        UiShow(a.Length > 0 ? args : null, output);
                        break;
                    case "clipboard":
                        output.WriteLine(GUIUtility.systemCopyBuffer);
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    default:
                        if (UiExecute(cmd, args, output))
                            Frames(1);
                        else
                            output.WriteLine("unknown command: " + line);
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                output.WriteLine("bad command: " + line + " (" + e.Message + ")");
            }
        }

        // The UI side of the console (UnityEngine.UI.UiConsole): one frame runs after a command it knows.
        static bool UiExecute(string command, string args, TextWriter output) => UnityEngine.UI.UiConsole.Execute(command, args, output);
        static void UiShow(string name, TextWriter output) => UnityEngine.UI.UiConsole.Show(name, output);

        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static int Button(string[] a, int i) => a.Length <= i ? 0 : a[i] == "right" ? 1 : a[i] == "middle" ? 2 : a[i] == "left" ? 0 : throw new FormatException("button " + a[i]);

        /// <summary>
        /// Frames run only when a command asks for them, unlike a Unity player, whose loop keeps
        /// running between inputs.
        /// </summary>
        static void Frames(int n)
        {
            for (int i = 0; i < n && !PlayerLoop.IsQuitting; i++)
                PlayerLoop.RunFrame();
        }

        static void Move(float x, float y)
        {
            Input.MoveMouse(new Vector2(x, y));
            Frames(1);
        }

        static void Click(int button)
        {
            var k = KeyCode.Mouse0 + button;
            Input.Press(k);
            Frames(1);
            Input.Release(k);
            Frames(1);
        }

        // Frames until that much game time and wall-clock time have passed (background tasks run meanwhile).
        static void Wait(float seconds)
        {
            // Frames run back to back with no frame rate; the loop sleeps 5 ms between frames only
            // while wall-clock time is still short of the wait.
            var clock = Stopwatch.StartNew();
            float end = Time.time + seconds;
            while (!PlayerLoop.IsQuitting && (Time.time < end || clock.Elapsed.TotalSeconds < seconds))
            {
                PlayerLoop.RunFrame();
                if (clock.Elapsed.TotalSeconds < seconds)
                    Thread.Sleep(5);
            }
        }

        // GameObject.SendMessage with ARG converted to the receiving method's parameter type.
        static void Send(string name, string method, string arg, TextWriter output)
        {
            var go = GameObject.FindAny(name);
            if (go == null)
            {
                output.WriteLine("not found: " + name);
                return;
            }
            if (arg == null)
            {
                go.SendMessage(method);
                return;
            }
            // Unity's SendMessage passes the value unchanged, whereas here the text is converted
            // to the parameter type of the first one-argument method found (enums by name,
            // ignoring case). It stays a string when no method is found or the type is string or
            // object.
            var type = go.GetComponents<MonoBehaviour>().Select(mb => MonoBehaviour.FindMethod(mb.GetType(), method, 1))
                .FirstOrDefault(m => m != null)?.GetParameters()[0].ParameterType;
            object value = arg;
            if (type != null && type != typeof(string) && type != typeof(object))
                value = type.IsEnum ? Enum.Parse(type, arg, true) : Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
            go.SendMessage(method, value);
        }

        static void ShowCamera(TextWriter output)
        {
            var cam = Camera.main;
            if (cam == null)
            {
                output.WriteLine("camera: none");
                return;
            }
            output.WriteLine(string.Format(CultureInfo.InvariantCulture, "camera {0}: position {1} rotation {2} {3}", cam.name,
                Vec(cam.transform.position), Vec(cam.transform.eulerAngles),
                cam.orthographic ? "orthographic size " + cam.orthographicSize.ToString("0.###", CultureInfo.InvariantCulture)
                    : "perspective fieldOfView " + cam.fieldOfView.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        static string Vec(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);
    }
}
