// Stand-in for the Unity engine (UnityEngine.dll), which no registry serves: a plain replacement with
// only the members that the plug-ins call, plus Engine, which plays the part of Unity's player loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    /// <summary>
    /// Member values differ from Unity's KeyCode, so only the names carry over.
    /// </summary>
    public enum KeyCode
    {
        None, Space, Escape, LeftShift, LeftControl, A, D, S, W, Mouse0, Mouse1,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum CursorLockMode { None, Locked, Confined }

    /// <summary>
    /// Unity's player loop: Awake when a component is created, then every frame Update, LateUpdate
    /// and OnGUI on each live component, called by reflection as Unity does.
    /// </summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();

        public static MonoBehaviour AddComponent(Type type)
        {
            var behaviour = (MonoBehaviour)Activator.CreateInstance(type);
            _live.Add(behaviour);
            Call(behaviour, "Awake");
            return behaviour;
        }

        /// <summary>One frame with the caller's input; click and slider number what the last frame drew.</summary>
        public static void Frame(ICollection<KeyCode> down, ICollection<KeyCode> held, Vector2 mouse,
            int click = 0, int slider = 0, float value = 0f)
        {
            Time.time += Time.deltaTime;
            Input.Set(down, held, mouse);
            foreach (MonoBehaviour b in _live) Call(b, "Update");
            foreach (MonoBehaviour b in _live) Call(b, "LateUpdate");
            GUILayout.Begin(click, slider, value);
            foreach (MonoBehaviour b in _live)
            {
                GUI.changed = false;
                // Each component's OnGUI runs once per frame here, while Unity calls it once for
                // every GUI event, layout and repaint included.
                Call(b, "OnGUI");
            }
        }

        /// <summary>A new scene: no components, no camera, time zero, nothing drawn.</summary>
        public static void Reset()
        {
            _live.Clear();
            Camera.main = null;
            Time.time = 0f;
            GUILayout.Begin(0, 0, 0f);
        }

        static void Call(MonoBehaviour b, string name)
        {
            MethodInfo m = b.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Unity logs a component's exception and goes on with the frame.
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException ex) { Console.WriteLine("Exception in " + b.GetType().Name + "." + name + ": " + ex.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Fixed at one sixtieth of a second, where Unity's varies from frame to frame.
        /// </summary>
        public static float deltaTime => 1f / 60f;
    }

    public static class Input
    {
        static ICollection<KeyCode> _down = new KeyCode[0], _held = new KeyCode[0];
        static Vector2 _mouse;

        internal static void Set(ICollection<KeyCode> down, ICollection<KeyCode> held, Vector2 mouse)
        {
            _down = down;
            _held = held;
            _mouse = mouse;
        }

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        public static bool GetKey(KeyCode key) => _down.Contains(key) || _held.Contains(key);

        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                // Keys give -1, 0 or 1 at once here, while Unity's default axes ease in and out
                // and also read the arrow keys.
                case "Vertical": return Key(KeyCode.W) - Key(KeyCode.S);
                case "Horizontal": return Key(KeyCode.D) - Key(KeyCode.A);
                case "Mouse X": return _mouse.x;
                case "Mouse Y": return _mouse.y;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static float Key(KeyCode key) => GetKey(key) ? 1f : 0f;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Camera
    {
        /// <summary>
        /// Settable here; in Unity main is read-only and finds the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public Transform transform { get; } = new Transform();
    }

    public class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public void Normalize()
        {
            float m = magnitude;
            this = m > 1e-5f ? this * (1f / m) : new Vector3();
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Degrees, turning about z, then x, then y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad / 2f, s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public Vector3 eulerAngles
        {
            get
            {
                // Read back from the matrix of y * x * z: m12 = -sin x, m02 and m22 give y, m10 and m11 give z.
                float m12 = 2f * (y * z - w * x);
                float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                return new Vector3(Wrap(Math.Asin(Mathf.Clamp(-m12, -1f, 1f))), Wrap(Math.Atan2(m02, m22)), Wrap(Math.Atan2(m10, m11)));
            }
        }

        // Radians to degrees in [0, 360); adding 0 turns -0 into 0.
        static float Wrap(double radians)
        {
            float d = (float)(radians * Mathf.Rad2Deg) % 360f;
            return d < 0f ? (d + 360f) % 360f : d + 0f;
        }

        /// <summary>Normalised blend along the shorter way round, t clamped to [0, 1].</summary>
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            float sign = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f ? -1f : 1f;
            var q = new Quaternion(a.x + (sign * b.x - a.x) * t, a.y + (sign * b.y - a.y) * t, a.z + (sign * b.z - a.z) * t, a.w + (sign * b.w - a.w) * t);
            float m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + w t + u x t, with u the vector part and t = 2 u x v.
            float tx = 2f * (q.y * v.z - q.z * v.y), ty = 2f * (q.z * v.x - q.x * v.z), tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz, v.z + q.w * tz + q.x * ty - q.y * tx);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        /// <summary>The shortest signed step from current to target, in (-180, 180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float d = (target - current) % 360f;
            if (d < 0f) d += 360f;
            return d > 180f ? d - 360f : d;
        }
    }

    // Nothing is placed on a screen here, so a rectangle holds nothing.
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public class Rigidbody
    {
        Vector3 _linearVelocity, _angularVelocity;

        public bool isKinematic { get; set; }

        public Vector3 linearVelocity
        {
            get => _linearVelocity;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (isKinematic) Console.WriteLine("Setting linear velocity of a kinematic body is not supported.");
                else _linearVelocity = value;
            }
        }

        public Vector3 angularVelocity
        {
            get => _angularVelocity;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (isKinematic) Console.WriteLine("Setting angular velocity of a kinematic body is not supported.");
                else _angularVelocity = value;
            }
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool changed { get; set; }

        /// <summary>
        /// Does nothing here; Unity lets the user drag the window by this area.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }
    }

    public class GUILayoutOption
    {
    }

    /// <summary>
    /// Immediate-mode layout that draws nothing: it records each label, button and slider of a frame
    /// as text, a row per horizontal group, and plays back the caller's click or slider drag.
    /// </summary>
    public static class GUILayout
    {
        public static List<string> Drawn { get; } = new List<string>();

        static StringBuilder _row;
        static int _buttons, _sliders, _click, _slide;
        static float _value;

        internal static void Begin(int click, int slider, float value)
        {
            Drawn.Clear();
            _row = null;
            _buttons = _sliders = 0;
            _click = click;
            _slide = slider;
            _value = value;
        }

        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Drawn.Add("== " + text + " ==");
            // The body runs at once and in place here; Unity calls window functions later, in its
            // own pass, and may hand back a moved or resized rectangle.
            func(id);
            return clientRect;
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { _row = new StringBuilder(); }

        public static void EndHorizontal()
        {
            Drawn.Add(_row.ToString().TrimEnd());
            _row = null;
        }

        /// <summary>
        /// The position comes back unchanged; Unity returns it moved by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options) => Put(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            int n = ++_buttons;
            Put("[" + n + " " + text + "]");
            // True only for the button numbered by the frame's click; Unity's is true when the
            // mouse is released over the button.
            return n == _click;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            int n = ++_sliders;
            if (n == _slide)
            {
                value = _value;
                GUI.changed = true;
            }
            // A slider holds no value past its ends.
            value = Mathf.Clamp(value, leftValue, rightValue);
            Put(string.Format(CultureInfo.InvariantCulture, "<{0}: {1:0.###} in {2:0.##}..{3:0.##}>", n, value, leftValue, rightValue));
            return value;
        }

        // Sizes only place controls, and nothing is placed here.
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        static void Put(string text)
        {
            if (_row != null) _row.Append(text).Append("  ");
            else Drawn.Add(text);
        }
    }
}
