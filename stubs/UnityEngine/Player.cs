// Stand-in for the Unity player, the host's part: builds a scene's objects from their [SerializeField] fields
// (in place of a scene file), runs the frame loop, shows the active UI on the console and takes
// `click NAME` and `set NAME TEXT` from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Player
    {
        private const int FrameMilliseconds = 1000 / 30;

        private readonly List<GameObject> _roots = new List<GameObject>();
        private readonly Dictionary<Type, ScriptableObject> _assets = new Dictionary<Type, ScriptableObject>();

        public Player()
        {
            Application.quitRequested = false;
        }

        public bool HasQuit => Application.quitRequested;

        public void RegisterAsset(ScriptableObject asset)
        {
            _assets[asset.GetType()] = asset;
        }

        /// A root object carrying a component of type T, filled from its serialized fields.
        public T Build<T>() where T : Component
        {
            var root = new GameObject(typeof(T).Name);
            _roots.Add(root);
            return (T)Fill(root, typeof(T));
        }

        private Component Fill(GameObject owner, Type type)
        {
            var component = owner.AddComponent(type);
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!field.IsDefined(typeof(SerializeField), false))
                {
                    continue;
                }

                if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType))
                {
                    _assets.TryGetValue(field.FieldType, out var asset);
                    field.SetValue(component, asset);
                }
                else if (field.FieldType == typeof(GameObject))
                {
                    field.SetValue(component, owner.AddChild(field.Name));
                }
                else if (typeof(Component).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(component, Fill(owner.AddChild(field.Name), field.FieldType));
                }
            }

            Call(component, "Awake");
            return component;
        }

        /// One frame: Start before a behaviour's first Update, then Update, on behaviours active in the hierarchy.
        public void Frame()
        {
            foreach (var behaviour in Components<MonoBehaviour>().ToList())
            {
                if (!behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }

                Call(behaviour, "Update");
            }
        }

        /// Runs frames, one at least, until the condition holds (true) or the player quits or the time runs out (false).
        public bool RunUntil(Func<bool> condition, double timeoutSeconds = 30)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                if (HasQuit || clock.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    return false;
                }

                Frame();
                Thread.Sleep(FrameMilliseconds);
            }
            while (!condition());

            return true;
        }

        /// The console window: frames until Application.Quit or the end of standard input.
        public void Run()
        {
            var commands = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    commands.Enqueue(line);
                }
                commands.Enqueue(null);
            }) { IsBackground = true }.Start();

            Console.WriteLine("commands: click NAME | set NAME TEXT (NAME: an object's name, or a path of names)");
            string shown = null;
            while (!HasQuit)
            {
                Frame();
                var screen = Screen();
                if (screen != shown)
                {
                    Console.WriteLine(screen);
                    shown = screen;
                }

                while (!HasQuit && commands.TryDequeue(out var command))
                {
                    if (command == null)
                    {
                        Application.Quit();
                    }
                    else
                    {
                        Command(command);
                    }
                }

                Thread.Sleep(FrameMilliseconds);
            }
        }

        private void Command(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2 && words[0] == "click")
            {
                Click(words[1]);
            }
            else if (words.Length >= 2 && words[0] == "set")
            {
                Set(words[1], words.Length == 3 ? words[2] : "");
            }
            else if (words.Length > 0)
            {
                Console.WriteLine("unknown command: " + line);
            }
        }

        /// Clicks the active button of that name; returns whether one was clicked.
        public bool Click(string name)
        {
            var button = Find<Button>(name);
            if (button != null)
            {
                Invoke(button.onClick.Invoke);
            }
            return button != null;
        }

        /// Types into the active input field of that name; returns whether one took the text.
        public bool Set(string name, string text)
        {
            var inputField = Find<InputField>(name);
            if (inputField == null)
            {
                return false;
            }

            if (inputField.readOnly)
            {
                Console.WriteLine($"{name} is read-only");
                return false;
            }

            inputField.text = text;
            return true;
        }

        /// The active component of type T whose path holds the given names, one after another.
        private T Find<T>(string name) where T : Component
        {
            var wanted = "/" + name.Trim('/') + "/";
            var found = Components<T>()
                .Where(component => component.gameObject.activeInHierarchy && (Path(component.gameObject) + "/").Contains(wanted))
                .ToList();
            if (found.Count != 1)
            {
                Console.WriteLine(found.Count == 0
                    ? $"no active {typeof(T).Name} named {name}"
                    : $"{name} names several: " + string.Join(", ", found.Select(component => Path(component.gameObject))));
                return null;
            }
            return found[0];
        }

        /// The active UI, a line each: Text, InputField, Slider, Button, and objects that hold nothing by name.
        public string Screen()
        {
            var screen = new StringBuilder("---- screen ----\n");
            foreach (var gameObject in Objects().Where(gameObject => gameObject.activeInHierarchy))
            {
                var path = Path(gameObject).Substring(1);
                if (gameObject.components.Count == 0 && gameObject.children.Count == 0)
                {
                    screen.AppendLine($"[{path}]");
                }

                foreach (var component in gameObject.components)
                {
                    switch (component)
                    {
                        case Text text:
                            screen.AppendLine($"Text {path}: {text.text ?? gameObject.name}");
                            break;
                        case InputField inputField:
                            screen.AppendLine($"InputField {path}: {inputField.text}" + (inputField.readOnly ? " (read-only)" : ""));
                            break;
                        case Slider slider:
                            screen.AppendLine($"Slider {path}: {slider.value * 100:F0}%");
                            break;
                        case Button _:
                            screen.AppendLine($"Button {path}");
                            break;
                    }
                }
            }
            return screen.ToString();
        }

        private IEnumerable<GameObject> Objects()
        {
            var stack = new Stack<GameObject>(Enumerable.Reverse(_roots));
            while (stack.Count > 0)
            {
                var gameObject = stack.Pop();
                yield return gameObject;
                for (var i = gameObject.children.Count - 1; i >= 0; i--)
                {
                    stack.Push(gameObject.children[i]);
                }
            }
        }

        private IEnumerable<T> Components<T>() where T : Component
        {
            return Objects().SelectMany(gameObject => gameObject.components.OfType<T>());
        }

        private static string Path(GameObject gameObject)
        {
            return gameObject == null ? "" : Path(gameObject.parent) + "/" + gameObject.name;
        }

        private static void Call(Component component, string method)
        {
            var callback = component.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (callback != null)
            {
                Invoke(() => callback.Invoke(component, null));
            }
        }

        /// Held while the scripts run: download handlers are called between frames, as on Unity's main thread.
        internal static readonly object MainThread = new object();

        /// As in Unity, an exception thrown by a callback or a click is logged and the loop goes on.
        private static void Invoke(Action action)
        {
            lock (MainThread)
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError((e as TargetInvocationException)?.InnerException ?? e);
            }
        }
    }
}
