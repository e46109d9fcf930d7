// Stand-in for Unity's Input System package (Unity.InputSystem), written from the plug-in's calls; not Unity's code.
// Controls hold state a test or the example sets (Keyboard.current.Press(Key.E), Mouse.current.SetDelta …);
// changes are queued and applied by InputSystem.Update(), which the frame loop calls once per frame,
// so wasPressedThisFrame / wasReleasedThisFrame compare this frame with the previous one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities {
    public readonly partial struct ReadOnlyArray<TValue> : IReadOnlyList<TValue> {
        private readonly TValue[] items;
        public ReadOnlyArray(TValue[] array) { items = array ?? new TValue[0]; }
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
        public TValue[] ToArray() => (TValue[])(items ?? new TValue[0]).Clone();
        public int IndexOf(Predicate<TValue> predicate) { for (int i = 0; i < Count; i++) if (predicate(items[i])) return i; return -1; }
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(items ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}

namespace UnityEngine.InputSystem {
    public enum Key {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9, Backslash = 10, LeftBracket = 11,
        RightBracket = 12, Minus = 13, Equals = 14, A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, I = 23, J = 24, K = 25, L = 26, M = 27,
        N = 28, O = 29, P = 30, Q = 31, R = 32, S = 33, T = 34, U = 35, V = 36, W = 37, X = 38, Y = 39, Z = 40, Digit1 = 41, Digit2 = 42, Digit3 = 43,
        Digit4 = 44, Digit5 = 45, Digit6 = 46, Digit7 = 47, Digit8 = 48, Digit9 = 49, Digit0 = 50, LeftShift = 51, RightShift = 52, LeftAlt = 53,
        RightAlt = 54, LeftCtrl = 55, RightCtrl = 56, LeftMeta = 57, RightMeta = 58, ContextMenu = 59, Escape = 60, LeftArrow = 61, RightArrow = 62,
        UpArrow = 63, DownArrow = 64, Backspace = 65, PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71, CapsLock = 72, NumLock = 73,
        PrintScreen = 74, ScrollLock = 75, Pause = 76, NumpadEnter = 77, NumpadDivide = 78, NumpadMultiply = 79, NumpadPlus = 80, NumpadMinus = 81,
        NumpadPeriod = 82, NumpadEquals = 83, Numpad0 = 84, Numpad1 = 85, Numpad2 = 86, Numpad3 = 87, Numpad4 = 88, Numpad5 = 89, Numpad6 = 90, Numpad7 = 91,
        Numpad8 = 92, Numpad9 = 93, F1 = 94, F2 = 95, F3 = 96, F4 = 97, F5 = 98, F6 = 99, F7 = 100, F8 = 101, F9 = 102, F10 = 103, F11 = 104, F12 = 105,
        OEM1 = 106, OEM2 = 107, OEM3 = 108, OEM4 = 109, OEM5 = 110, IMESelected = 111, AltGr = RightAlt, LeftWindows = LeftMeta, RightWindows = RightMeta,
        LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta
    }
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    public abstract partial class InputControl {
        public string name { get; internal set; } = "";
        public string displayName { get; internal set; } = "";
        public string shortDisplayName { get; internal set; }
        public InputDevice device { get; internal set; }
        public InputControl parent { get; internal set; }
        public string path => device == null || device == this ? "/" + name : "/" + device.name + "/" + name;
        public string layout => GetType().Name.Replace("Control", "");
        /// <summary>
        /// Always false in this stub, whereas in the package a control marked noisy in its layout
        /// reports true.
        /// </summary>
        public bool noisy => false;
        public abstract object ReadValueAsObject();
        public virtual float EvaluateMagnitude() => 0f;
        public bool IsActuated(float threshold = 0f) => EvaluateMagnitude() > threshold;
        // Moves queued state into the current frame; called by InputSystem.Update().
        internal virtual void Step() { }
        internal virtual void ResetState() { }
        public override string ToString() => $"{layout}:{path}";
    }

    public abstract partial class InputControl<TValue> : InputControl where TValue : struct {
        public abstract TValue ReadValue();
        public abstract TValue ReadValueFromPreviousFrame();
        public TValue value => ReadValue();
        public TValue ReadDefaultValue() => default;
        public override object ReadValueAsObject() => ReadValue();
    }

    public abstract partial class InputDevice : InputControl {
        internal readonly List<InputControl> controls = new List<InputControl>();
        private static int nextId = 1;
        public int deviceId { get; } = nextId++;
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public double lastUpdateTime { get; internal set; }
        /// <summary>
        /// Only the device's direct children are listed here: the x and y parts of position, delta,
        /// radius and scroll are left out. The package's allControls includes every nested control.
        /// </summary>
        public ReadOnlyArray<InputControl> allControls => controls.ToArray();
        public virtual void MakeCurrent() { }
        public override object ReadValueAsObject() => null;
        internal T Add<T>(T control, string controlName, string display) where T : InputControl {
            control.name = controlName; control.displayName = display; control.device = this; control.parent = this;
            controls.Add(control);
            return control;
        }
        public InputControl TryGetChildControl(string path) {
            if (string.IsNullOrEmpty(path)) return null;
            string[] parts = path.Split('/');
            InputControl found = controls.FirstOrDefault(c => string.Equals(c.name, parts[0], StringComparison.OrdinalIgnoreCase));
            if (found is Vector2Control v && parts.Length > 1) return string.Equals(parts[1], "x", StringComparison.OrdinalIgnoreCase) ? v.x : string.Equals(parts[1], "y", StringComparison.OrdinalIgnoreCase) ? v.y : null;
            return found;
        }
        internal override void Step() { foreach (var c in controls) c.Step(); }
        internal override void ResetState() { foreach (var c in controls) c.ResetState(); }
    }

    public partial class Keyboard : InputDevice {
        private readonly KeyControl[] keys = new KeyControl[(int)Key.IMESelected + 1];
        private readonly Queue<char> typed = new Queue<char>();
        public Keyboard() {
            name = displayName = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key))) {
                if (k == Key.None || keys[(int)k] != null) continue;
                keys[(int)k] = Add(new KeyControl { keyCode = k, scanCode = (int)k }, InputSystem.ControlName(k), InputSystem.KeyDisplayName(k));
            }
            anyKey = Add(new AnyKeyControl(this), "anyKey", "Any Key");
            shiftKey = Add(new EitherButtonControl(this[Key.LeftShift], this[Key.RightShift]), "shift", "Shift");
            ctrlKey = Add(new EitherButtonControl(this[Key.LeftCtrl], this[Key.RightCtrl]), "ctrl", "Control");
            altKey = Add(new EitherButtonControl(this[Key.LeftAlt], this[Key.RightAlt]), "alt", "Alt");
        }
        public static Keyboard current { get { InputSystem.Ensure(); return _current; } private set => _current = value; }
        private static Keyboard _current;
        public override void MakeCurrent() => current = this;
        internal static void Forget(Keyboard k) { if (_current == k) _current = null; }
        public event Action<char> onTextInput;
        public event Action<IMECompositionString> onIMECompositionChange;
        public KeyControl this[Key key] => key > Key.None && (int)key < keys.Length && keys[(int)key] != null ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));
        public ReadOnlyArray<KeyControl> allKeys => keys.Where(k => k != null).ToArray();
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        /// <summary>
        /// Always null in this stub, whereas the package gives the keyboard's IME-selected button
        /// control.
        /// </summary>
        public KeyControl imeSelected => null;
        /// <summary>
        /// A fixed "US" in this stub, whereas the package reports the layout name of the system
        /// keyboard.
        /// </summary>
        public string keyboardLayout => "US";
        /// <summary>
        /// Empty in this stub, so the IME is never turned on or off. The package passes the request
        /// on to the keyboard device.
        /// </summary>
        public void SetIMEEnabled(bool enabled) { }
        /// <summary>
        /// Empty in this stub, whereas the package passes the cursor position on to the IME.
        /// </summary>
        public void SetIMECursorPosition(Vector2 position) { }
        public KeyControl spaceKey => this[Key.Space]; public KeyControl enterKey => this[Key.Enter]; public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote]; public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon]; public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period]; public KeyControl slashKey => this[Key.Slash];
        public KeyControl backslashKey => this[Key.Backslash]; public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket]; public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals]; public KeyControl aKey => this[Key.A]; public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C]; public KeyControl dKey => this[Key.D]; public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F]; public KeyControl gKey => this[Key.G]; public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I]; public KeyControl jKey => this[Key.J]; public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L]; public KeyControl mKey => this[Key.M]; public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O]; public KeyControl pKey => this[Key.P]; public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R]; public KeyControl sKey => this[Key.S]; public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U]; public KeyControl vKey => this[Key.V]; public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X]; public KeyControl yKey => this[Key.Y]; public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1]; public KeyControl digit2Key => this[Key.Digit2]; public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4]; public KeyControl digit5Key => this[Key.Digit5]; public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7]; public KeyControl digit8Key => this[Key.Digit8]; public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0]; public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift]; public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt]; public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl]; public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta]; public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape]; public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow]; public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow]; public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown]; public KeyControl pageUpKey => this[Key.PageUp]; public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End]; public KeyControl insertKey => this[Key.Insert]; public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock]; public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen]; public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause]; public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide]; public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus]; public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPeriodKey => this[Key.NumpadPeriod]; public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad0Key => this[Key.Numpad0]; public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2]; public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4]; public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6]; public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8]; public KeyControl numpad9Key => this[Key.Numpad9]; public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2]; public KeyControl f3Key => this[Key.F3]; public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5]; public KeyControl f6Key => this[Key.F6]; public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8]; public KeyControl f9Key => this[Key.F9]; public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11]; public KeyControl f12Key => this[Key.F12]; public KeyControl oem1Key => this[Key.OEM1];
        public KeyControl oem2Key => this[Key.OEM2]; public KeyControl oem3Key => this[Key.OEM3]; public KeyControl oem4Key => this[Key.OEM4];
        public KeyControl oem5Key => this[Key.OEM5];
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName) => keys.FirstOrDefault(k => k != null && string.Equals(k.displayName, displayName, StringComparison.OrdinalIgnoreCase));

        // Test side: the change shows from the next InputSystem.Update(). Presses also reach the
        // IMGUI passes as KeyDown events, typed text also reaches onTextInput.
        public void Press(Key key) { this[key].Press(); ToGui(key); }
        public void Release(Key key) => this[key].Release();
        public void Tap(Key key) { this[key].Tap(); ToGui(key); }
        public void TypeText(string text) {
            foreach (char c in text ?? "") { typed.Enqueue(c); GUI.KeyDown(GUI.KeyCodeFor(c), c); }
        }
        private static void ToGui(Key key) {
            KeyCode code = InputSystem.ToKeyCode(key);
            char c = code >= KeyCode.A && code <= KeyCode.Z ? (char)code : code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9 ? (char)code : key == Key.Space ? ' ' : '\0';
            GUI.KeyDown(code, c);
        }
        internal override void ResetState() { base.ResetState(); typed.Clear(); }
        internal void FlushText() {
            while (typed.Count > 0) { char c = typed.Dequeue(); onTextInput?.Invoke(c); }
        }
    }

    public partial struct IMECompositionString : IEnumerable<char> {
        private readonly string text;
        public IMECompositionString(string characters) { text = characters ?? ""; }
        public int Count => text?.Length ?? 0;
        public char this[int index] => text[index];
        public override string ToString() => text ?? "";
        public IEnumerator<char> GetEnumerator() => (text ?? "").GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Pointer : InputDevice {
        public Pointer() {
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new DeltaControl(), "delta", "Delta");
            radius = Add(new Vector2Control(), "radius", "Radius");
            pressure = Add(new AxisControl(), "pressure", "Pressure");
        }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public Vector2Control radius { get; }
        public AxisControl pressure { get; }
        /// <summary>
        /// Null for a plain Pointer in this stub, whereas the package gives every pointer its own
        /// press control.
        /// </summary>
        public virtual ButtonControl press => null;
        /// <summary>
        /// Always the current Mouse in this stub, whereas the package gives the pointer used most
        /// recently, which may be a pen or touchscreen.
        /// </summary>
        public static Pointer current => Mouse.current;
    }

    public partial class Mouse : Pointer {
        public Mouse() {
            name = displayName = "Mouse";
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button");
            leftButton.shortDisplayName = "LMB";
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button");
            rightButton.shortDisplayName = "RMB";
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button");
            middleButton.shortDisplayName = "MMB";
            forwardButton = Add(new ButtonControl(), "forwardButton", "Forward");
            backButton = Add(new ButtonControl(), "backButton", "Back");
            scroll = Add(new DeltaControl(), "scroll", "Scroll");
        }
        public static new Mouse current { get { InputSystem.Ensure(); return _current; } private set => _current = value; }
        private static Mouse _current;
        public override void MakeCurrent() => current = this;
        internal static void Forget(Mouse m) { if (_current == m) _current = null; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public DeltaControl scroll { get; }
        public override ButtonControl press => leftButton;
        public void WarpCursorPosition(Vector2 position) => this.position.Set(position);

        // Test side. Positions are screen pixels with y from the bottom, as Unity's are; position
        // changes at once, delta and scroll count for the next frame only.
        public void SetPosition(Vector2 screenPosition) => position.Set(screenPosition);
        public void SetDelta(Vector2 value) => delta.Queue(value);
        public void SetScroll(Vector2 value) => scroll.Queue(value);
        public void Scroll(float y) => scroll.Queue(new Vector2(0f, y));
        public void Move(Vector2 screenPosition) {
            Vector2 from = position.ReadValue();
            position.Set(screenPosition);
            delta.Queue(screenPosition - from);
        }
    }

    public static partial class InputSystem {
        private static bool ready;
        internal static readonly List<InputDevice> deviceList = new List<InputDevice>();
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        public static int updateCount { get; private set; }
        /// <summary>
        /// A fixed string in this stub, whereas the package's version property gives the package
        /// version as a System.Version.
        /// </summary>
        public static string version => "1.7.0 stand-in";
        public static event Action onBeforeUpdate;
        public static event Action onAfterUpdate;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action<object, InputActionChange> onActionChange;
        public static ReadOnlyArray<InputDevice> devices { get { Ensure(); return deviceList.ToArray(); } }

        /// <summary>
        /// On first access, a Keyboard and a Mouse are created and made current, so
        /// Keyboard.current and Mouse.current are never null until RemoveDevice is called. In the
        /// package they are null when the platform reports no such device.
        /// </summary>
        internal static void Ensure() {
            if (ready) return;
            ready = true;
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new() {
            ready = true;
            var device = new TDevice();
            if (name != null) device.name = name;
            device.added = true;
            deviceList.Add(device);
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
            return device;
        }
        public static void RemoveDevice(InputDevice device) {
            if (device == null || !deviceList.Remove(device)) return;
            device.added = false;
            if (device is Keyboard k) Keyboard.Forget(k);
            if (device is Mouse m) Mouse.Forget(m);
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }
        /// <summary>
        /// Only the flag changes here: no onDeviceChange event is raised, and Update still steps a
        /// disabled device. In the package, a disabled device gets no input and listeners are told.
        /// </summary>
        public static void EnableDevice(InputDevice device) => device.enabled = true;
        public static void DisableDevice(InputDevice device) => device.enabled = false;
        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice { Ensure(); return deviceList.OfType<TDevice>().LastOrDefault(); }

        // One input frame: queued control changes come in, typed characters reach onTextInput,
        // enabled actions fire started/performed/canceled. The frame loop calls this first thing
        // each frame; tests without a loop may call it themselves.
        public static void Update() {
            Ensure();
            onBeforeUpdate?.Invoke();
            updateCount++;
            // lastUpdateTime is set to the update count, not to the time of the last event in
            // seconds as in the package.
            foreach (var d in deviceList.ToArray()) { d.Step(); d.lastUpdateTime = updateCount; }
            foreach (var k in deviceList.OfType<Keyboard>().ToArray()) k.FlushText();
            foreach (var a in enabledActions.ToArray()) a.Evaluate();
            onAfterUpdate?.Invoke();
        }

        // Puts every control back to rest, drops queued changes, typed text and action states.
        public static void ResetDevice(InputDevice device, bool alsoResetDontResetControls = false) => device?.ResetState();
        public static void ResetAll() {
            Ensure();
            foreach (var d in deviceList) d.ResetState();
            foreach (var a in enabledActions.ToArray()) a.Reset();
        }

        /// <summary>
        /// Only "device/control" paths, with at most one x or y step below a control, are resolved,
        /// and the first device that has the control wins. Wildcards, usages and deeper paths give
        /// null here, unlike the package's path lookup.
        /// </summary>
        public static InputControl FindControl(string path) {
            Ensure();
            if (string.IsNullOrEmpty(path)) return null;
            string p = path.Trim().TrimStart('/');
            int slash = p.IndexOf('/');
            if (slash < 0) return null;
            string dev = p.Substring(0, slash).Trim('<', '>'), rest = p.Substring(slash + 1);
            foreach (var d in deviceList) {
                bool match = string.Equals(d.name, dev, StringComparison.OrdinalIgnoreCase) || d.GetType().Name.Equals(dev, StringComparison.OrdinalIgnoreCase)
                    || (dev.Equals("Pointer", StringComparison.OrdinalIgnoreCase) && d is Pointer);
                if (!match) continue;
                var c = d.TryGetChildControl(rest);
                if (c != null) return c;
            }
            return null;
        }

        // Several keys share a value (AltGr, LeftWindows …); the canonical name is used.
        internal static string KeyName(Key k) => k switch { Key.RightAlt => "RightAlt", Key.LeftMeta => "LeftMeta", Key.RightMeta => "RightMeta", _ => k.ToString() };
        internal static string ControlName(Key k) {
            string n = KeyName(k);
            return n.StartsWith("OEM") ? "oem" + n.Substring(3) : char.ToLowerInvariant(n[0]) + n.Substring(1);
        }
        internal static string KeyDisplayName(Key k) {
            string n = KeyName(k);
            if (n.Length == 1) return n;
            if (n.StartsWith("Digit")) return n.Substring(5);
            return k switch {
                Key.Backquote => "`", Key.Quote => "'", Key.Semicolon => ";", Key.Comma => ",", Key.Period => ".", Key.Slash => "/", Key.Backslash => "\\",
                Key.LeftBracket => "[", Key.RightBracket => "]", Key.Minus => "-", Key.Equals => "=", Key.LeftCtrl => "Left Control", Key.RightCtrl => "Right Control",
                _ => Words(n),
            };
        }
        internal static string Words(string camel) {
            var sb = new StringBuilder();
            for (int i = 0; i < camel.Length; i++) {
                char c = camel[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && !char.IsUpper(camel[i - 1])) sb.Append(' ').Append(c);
                else if (char.IsDigit(c) && !char.IsDigit(camel[i - 1])) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
        internal static KeyCode ToKeyCode(Key k) {
            if (k >= Key.A && k <= Key.Z) return KeyCode.A + (k - Key.A);
            if (k >= Key.Digit1 && k <= Key.Digit9) return KeyCode.Alpha1 + (k - Key.Digit1);
            if (k >= Key.Numpad0 && k <= Key.Numpad9) return KeyCode.Keypad0 + (k - Key.Numpad0);
            if (k >= Key.F1 && k <= Key.F12) return KeyCode.F1 + (k - Key.F1);
            return k switch {
                Key.Digit0 => KeyCode.Alpha0, Key.Space => KeyCode.Space, Key.Enter => KeyCode.Return, Key.Tab => KeyCode.Tab, Key.Escape => KeyCode.Escape,
                Key.Backspace => KeyCode.Backspace, Key.Delete => KeyCode.Delete, Key.NumpadEnter => KeyCode.KeypadEnter,
                Key.LeftArrow => KeyCode.LeftArrow, Key.RightArrow => KeyCode.RightArrow, Key.UpArrow => KeyCode.UpArrow, Key.DownArrow => KeyCode.DownArrow,
                Key.LeftShift => KeyCode.LeftShift, Key.RightShift => KeyCode.RightShift, Key.LeftCtrl => KeyCode.LeftControl, Key.RightCtrl => KeyCode.RightControl,
                Key.LeftAlt => KeyCode.LeftAlt, Key.RightAlt => KeyCode.RightAlt, Key.Home => KeyCode.Home, Key.End => KeyCode.End,
                Key.PageUp => KeyCode.PageUp, Key.PageDown => KeyCode.PageDown, Key.Insert => KeyCode.Insert,
                Key.Comma => KeyCode.Comma, Key.Period => KeyCode.Period, Key.Slash => KeyCode.Slash, Key.Minus => KeyCode.Minus, Key.Equals => KeyCode.Equals,
                _ => KeyCode.None,
            };
        }
    }

    public enum InputDeviceChange { Added = 0, Removed = 1, Disconnected = 2, Reconnected = 3, Enabled = 4, Disabled = 5, UsageChanged = 6, ConfigurationChanged = 7, SoftReset = 8, HardReset = 9 }
    public enum InputActionChange { ActionEnabled, ActionDisabled, ActionMapEnabled, ActionMapDisabled, ActionStarted, ActionPerformed, ActionCanceled, BoundControlsAboutToChange, BoundControlsChanged }

    public static partial class InputControlPath {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }
        public const char Separator = '/';
        // "<Keyboard>/e" reads "E [Keyboard]", or "E" without the device.
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null) {
            if (string.IsNullOrEmpty(path)) return "";
            string p = path.Trim().TrimStart('/');
            int slash = p.IndexOf('/');
            string dev = slash < 0 ? "" : p.Substring(0, slash).Trim('<', '>', '{', '}'), rest = slash < 0 ? p : p.Substring(slash + 1);
            var found = control ?? InputSystem.FindControl(path);
            string name;
            if (found != null) name = (options & HumanReadableStringOptions.UseShortNames) != 0 && !string.IsNullOrEmpty(found.shortDisplayName) ? found.shortDisplayName : found.displayName;
            else name = string.Join("/", rest.Split('/').Select(part => part.Length == 1 ? part.ToUpperInvariant() : InputSystem.Words(part.Trim('<', '>', '{', '}'))));
            if ((options & HumanReadableStringOptions.OmitDevice) != 0 || dev.Length == 0) return name;
            return name + " [" + InputSystem.Words(dev) + "]";
        }
        public static string TryGetDeviceLayout(string path) {
            if (string.IsNullOrEmpty(path)) return null;
            string p = path.TrimStart('/');
            int slash = p.IndexOf('/');
            return (slash < 0 ? p : p.Substring(0, slash)).Trim('<', '>');
        }
        public static string TryGetControlLayout(string path) => InputSystem.FindControl(path)?.layout;
        /// <summary>
        /// The path is resolved to a single control here and compared by reference, so a pattern
        /// that fits several controls matches only the first one found. The package matches the
        /// path pattern against the control's own path.
        /// </summary>
        public static bool Matches(string expected, InputControl control) => control != null && InputSystem.FindControl(expected) == control;
    }

    public partial struct InputBinding : IEquatable<InputBinding> {
        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null) {
            this.path = path; this.action = action; this.groups = groups; this.processors = processors; this.interactions = interactions; this.name = name;
            id = Guid.NewGuid(); overridePath = null; overrideInteractions = null; overrideProcessors = null; isComposite = false; isPartOfComposite = false;
        }
        public string name { get; set; }
        public Guid id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string overrideInteractions { get; set; }
        public string processors { get; set; }
        public string overrideProcessors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
        public string effectiveInteractions => overrideInteractions ?? interactions;
        public string effectiveProcessors => overrideProcessors ?? processors;
        public bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;
        public string ToDisplayString() => InputControlPath.ToHumanReadableString(effectivePath, InputControlPath.HumanReadableStringOptions.OmitDevice);
        public bool Equals(InputBinding other) => path == other.path && action == other.action && overridePath == other.overridePath && isComposite == other.isComposite;
        public override bool Equals(object obj) => obj is InputBinding b && Equals(b);
        public override int GetHashCode() => (path ?? "").GetHashCode() ^ (action ?? "").GetHashCode();
        public override string ToString() => $"{action}:{effectivePath}";
    }

    public sealed partial class InputAction {
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();
        private bool actuated;
        private object lastValue;
        private int pressedUpdate = -1, releasedUpdate = -1, performedUpdate = -1;
        /// <summary>
        /// Interactions and processors are stored but never applied. Evaluate treats every binding
        /// as a plain press or value, unlike the package, where they shape when an action fires and
        /// what it reads.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null) {
            this.name = name ?? ""; this.type = type; this.expectedControlType = expectedControlType; this.interactions = interactions; this.processors = processors;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding, interactions, processors);
        }
        public string name { get; private set; }
        public InputActionType type { get; private set; }
        public Guid id { get; } = Guid.NewGuid();
        public string expectedControlType { get; set; }
        public string interactions { get; }
        public string processors { get; }
        public InputActionMap actionMap { get; internal set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool inProgress => phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
        public bool triggered => performedUpdate == InputSystem.updateCount && performedUpdate >= 0;
        public InputControl activeControl { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => bindingList.ToArray();
        public ReadOnlyArray<InputControl> controls => bindingList.Where(b => !b.isComposite).Select(b => InputSystem.FindControl(b.effectivePath)).Where(c => c != null).ToArray();
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// A control that is already held when the action is enabled counts as actuated, so no
        /// started or performed event fires until it is released and pressed again. In the package,
        /// a Value action makes an initial state check and performs right away.
        /// </summary>
        public void Enable() {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            actuated = Actuated(out _);
            if (!InputSystem.enabledActions.Contains(this)) InputSystem.enabledActions.Add(this);
        }
        public void Disable() {
            if (!enabled) return;
            if (inProgress) { phase = InputActionPhase.Canceled; Raise(canceled, activeControl); }
            enabled = false;
            phase = InputActionPhase.Disabled;
            actuated = false; activeControl = null;
            InputSystem.enabledActions.Remove(this);
        }
        public void Reset() { actuated = false; activeControl = null; if (enabled) phase = InputActionPhase.Waiting; }

        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null) {
            var b = new InputBinding(path, name, groups, processors, interactions);
            bindingList.Add(b);
            return new BindingSyntax(this, bindingList.Count - 1);
        }
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null) {
            bindingList.Add(new InputBinding(composite, name, null, processors, interactions) { isComposite = true, name = composite });
            return new CompositeSyntax(this, bindingList.Count - 1);
        }
        public void ApplyBindingOverride(string newPath, string group = null, string path = null) {
            for (int i = 0; i < bindingList.Count; i++) {
                var b = bindingList[i];
                if (b.isComposite || (path != null && b.path != path) || (group != null && b.groups != group)) continue;
                b.overridePath = newPath; bindingList[i] = b;
            }
        }
        public void RemoveAllBindingOverrides() {
            for (int i = 0; i < bindingList.Count; i++) { var b = bindingList[i]; b.overridePath = null; bindingList[i] = b; }
        }

        // Button-like reading: the first bound control actuated past its press point wins.
        private bool Actuated(out InputControl control) {
            foreach (var b in bindingList) {
                if (b.isComposite) continue;
                var c = InputSystem.FindControl(b.effectivePath);
                if (c == null) continue;
                bool on = c is ButtonControl button ? button.isPressed : c.EvaluateMagnitude() > 0f;
                if (on) { control = c; return true; }
            }
            control = null;
            return false;
        }
        internal void Evaluate() {
            bool now = Actuated(out InputControl control);
            object value = ReadValueAsObject();
            if (now && !actuated) {
                activeControl = control;
                pressedUpdate = InputSystem.updateCount;
                phase = InputActionPhase.Started;
                Raise(started, control);
                phase = InputActionPhase.Performed;
                performedUpdate = InputSystem.updateCount;
                Raise(performed, control);
            } else if (now && type != InputActionType.Button && !Equals(value, lastValue)) {
                activeControl = control;
                performedUpdate = InputSystem.updateCount;
                Raise(performed, control);
            } else if (!now && actuated) {
                releasedUpdate = InputSystem.updateCount;
                phase = InputActionPhase.Canceled;
                Raise(canceled, activeControl);
                phase = InputActionPhase.Waiting;
                activeControl = null;
            }
            actuated = now;
            lastValue = value;
        }
        private void Raise(Action<CallbackContext> handlers, InputControl control) {
            var ctx = new CallbackContext(this, phase, control);
            handlers?.Invoke(ctx);
            actionMap?.RaiseTriggered(ctx);
        }

        public TValue ReadValue<TValue>() where TValue : struct {
            object v = ReadValueAsObject();
            if (v is TValue t) return t;
            if (typeof(TValue) == typeof(float) && v is Vector2 vec) return (TValue)(object)vec.magnitude;
            // A value of the wrong type gives default here, apart from the Vector2-to-float and
            // bool cases above, whereas the package throws InvalidOperationException.
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)IsPressed();
            return default;
        }
        public object ReadValueAsObject() {
            foreach (var b in bindingList) {
                if (b.isComposite) continue;
                var c = InputSystem.FindControl(b.effectivePath);
                if (c != null && c.EvaluateMagnitude() > 0f) return c.ReadValueAsObject();
            }
            var first = bindingList.Where(b => !b.isComposite).Select(b => InputSystem.FindControl(b.effectivePath)).FirstOrDefault(c => c != null);
            return first?.ReadValueAsObject();
        }
        public float GetControlMagnitude() => activeControl?.EvaluateMagnitude() ?? 0f;
        public bool IsPressed() => enabled && Actuated(out _);
        public bool IsInProgress() => inProgress;
        public bool WasPressedThisFrame() => enabled && pressedUpdate == InputSystem.updateCount && pressedUpdate >= 0;
        public bool WasReleasedThisFrame() => enabled && releasedUpdate == InputSystem.updateCount && releasedUpdate >= 0;
        public bool WasPerformedThisFrame() => enabled && triggered;
        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        public partial struct CallbackContext {
            private readonly InputAction owner;
            private readonly InputActionPhase atPhase;
            private readonly InputControl source;
            internal CallbackContext(InputAction action, InputActionPhase phase, InputControl control) {
                // time is the update count, not seconds, and startTime always equals it, so
                // duration is always 0. In the package, startTime is when the action started.
                owner = action; atPhase = phase; source = control; time = InputSystem.updateCount; startTime = time;
            }
            public InputAction action => owner;
            public InputActionPhase phase => atPhase;
            public InputControl control => source;
            public bool started => atPhase == InputActionPhase.Started;
            public bool performed => atPhase == InputActionPhase.Performed;
            public bool canceled => atPhase == InputActionPhase.Canceled;
            public double time { get; }
            public double startTime { get; }
            public double duration => time - startTime;
            public TValue ReadValue<TValue>() where TValue : struct => owner?.ReadValue<TValue>() ?? default;
            public object ReadValueAsObject() => owner?.ReadValueAsObject();
            public bool ReadValueAsButton() => source is ButtonControl b ? b.isPressed : (owner?.IsPressed() ?? false);
            public override string ToString() => $"{owner}: {atPhase}";
        }

        public partial struct BindingSyntax {
            private readonly InputAction owner;
            private readonly int index;
            internal BindingSyntax(InputAction action, int index) { owner = action; this.index = index; }
            public bool valid => owner != null && index >= 0 && index < owner.bindingList.Count;
            public InputBinding binding => owner.bindingList[index];
            public BindingSyntax WithPath(string path) { var b = owner.bindingList[index]; b.path = path; owner.bindingList[index] = b; return this; }
            public BindingSyntax WithGroup(string group) { var b = owner.bindingList[index]; b.groups = group; owner.bindingList[index] = b; return this; }
            public BindingSyntax WithName(string name) { var b = owner.bindingList[index]; b.name = name; owner.bindingList[index] = b; return this; }
            public BindingSyntax WithInteraction(string interaction) { var b = owner.bindingList[index]; b.interactions = interaction; owner.bindingList[index] = b; return this; }
            public BindingSyntax WithProcessor(string processor) { var b = owner.bindingList[index]; b.processors = processor; owner.bindingList[index] = b; return this; }
            public BindingSyntax WithOverride(string path) { var b = owner.bindingList[index]; b.overridePath = path; owner.bindingList[index] = b; return this; }
        }

        public partial struct CompositeSyntax {
            private readonly InputAction owner;
            private readonly int index;
            internal CompositeSyntax(InputAction action, int index) { owner = action; this.index = index; }
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null) {
                // Composite parts are kept as ordinary bindings, so each part is read on its own:
                // a held "<Keyboard>/w" part yields its float, not a Vector2 built from all the
                // parts as a package composite would.
                owner.bindingList.Add(new InputBinding(binding, owner.name, groups, processors, null, name) { isPartOfComposite = true });
                return this;
            }
        }
    }

    public sealed partial class InputActionMap : IEnumerable<InputAction> {
        internal readonly List<InputAction> actionList = new List<InputAction>();
        public InputActionMap() : this(null) { }
        public InputActionMap(string name) { this.name = name ?? ""; }
        public string name { get; private set; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionAsset asset { get; internal set; }
        public bool enabled => actionList.Count > 0 && actionList.Any(a => a.enabled);
        public ReadOnlyArray<InputAction> actions => actionList.ToArray();
        public ReadOnlyArray<InputBinding> bindings => actionList.SelectMany(a => a.bindingList).ToArray();
        public event Action<InputAction.CallbackContext> actionTriggered;
        internal void RaiseTriggered(InputAction.CallbackContext ctx) => actionTriggered?.Invoke(ctx);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) {
            var found = actionList.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || a.id.ToString() == actionNameOrId?.Trim('{', '}'));
            if (found == null && throwIfNotFound) throw new ArgumentException($"Cannot find action '{actionNameOrId}' in map '{name}'");
            return found;
        }
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null) {
            var action = new InputAction(name, type, null, interactions, processors, expectedControlLayout) { actionMap = this };
            if (!string.IsNullOrEmpty(binding)) action.AddBinding(binding, interactions, processors, groups);
            actionList.Add(action);
            return action;
        }
        public void Enable() { foreach (var a in actionList) a.Enable(); }
        public void Disable() { foreach (var a in actionList) a.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => actionList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => asset != null ? asset.name + ":" + name : name;
    }

    public partial class InputActionAsset : ScriptableObject, IEnumerable<InputAction> {
        internal readonly List<InputActionMap> mapList = new List<InputActionMap>();
        public ReadOnlyArray<InputActionMap> actionMaps => mapList.ToArray();
        public ReadOnlyArray<InputBinding> bindings => mapList.SelectMany(m => m.actionList).SelectMany(a => a.bindingList).ToArray();
        public bool enabled => mapList.Any(m => m.enabled);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        // "Map/Action" looks in that map only; a bare name searches every map in order.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) {
            InputAction found = null;
            if (!string.IsNullOrEmpty(actionNameOrId)) {
                int slash = actionNameOrId.IndexOf('/');
                if (slash > 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
                else foreach (var m in mapList) if ((found = m.FindAction(actionNameOrId)) != null) break;
            }
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'");
            return found;
        }
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) {
            var found = mapList.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase) || m.id.ToString() == nameOrId?.Trim('{', '}'));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'");
            return found;
        }
        public InputActionMap AddActionMap(string name) {
            var map = new InputActionMap(name) { asset = this };
            mapList.Add(map);
            return map;
        }
        public void AddActionMap(InputActionMap map) { map.asset = this; mapList.Add(map); }
        public void Enable() { foreach (var m in mapList) m.Enable(); }
        public void Disable() { foreach (var m in mapList) m.Disable(); }
        public bool Contains(InputAction action) => mapList.Any(m => m.actionList.Contains(action));
        public IEnumerator<InputAction> GetEnumerator() => mapList.SelectMany(m => m.actionList).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// The JSON is ignored and an empty asset is returned, whereas the package parses the maps,
        /// actions and bindings from it.
        /// </summary>
        public static InputActionAsset FromJson(string json) => new InputActionAsset();
    }

    public enum PlayerNotifications { SendMessages = 0, BroadcastMessages = 1, InvokeUnityEvents = 2, InvokeCSharpEvents = 3 }

    // Assigning actions enables the default map (or every map), as PlayerInput does when enabled.
    public partial class PlayerInput : MonoBehaviour {
        private InputActionAsset asset;
        public InputActionAsset actions {
            get => asset;
            set {
                asset = value;
                if (asset == null) { currentActionMap = null; return; }
                var map = string.IsNullOrEmpty(defaultActionMap) ? null : asset.FindActionMap(defaultActionMap);
                if (map != null) { currentActionMap = map; map.Enable(); }
                else { currentActionMap = asset.actionMaps.Count > 0 ? asset.actionMaps[0] : null; asset.Enable(); }
            }
        }
        public string defaultActionMap { get; set; }
        public InputActionMap currentActionMap { get; set; }
        public string currentControlScheme { get; set; } = "Keyboard&Mouse";
        public PlayerNotifications notificationBehavior { get; set; } = PlayerNotifications.InvokeCSharpEvents;
        /// <summary>
        /// Always 0 in this stub, whereas the package numbers each joined player.
        /// </summary>
        public int playerIndex => 0;
        public bool inputIsActive => currentActionMap != null && currentActionMap.enabled;
        public Camera camera { get; set; }
        public event Action<InputAction.CallbackContext> onActionTriggered;
        public void ActivateInput() { if (currentActionMap != null) currentActionMap.Enable(); else asset?.Enable(); }
        public void DeactivateInput() { if (currentActionMap != null) currentActionMap.Disable(); else asset?.Disable(); }
        public void SwitchCurrentActionMap(string mapNameOrId) {
            currentActionMap?.Disable();
            currentActionMap = asset?.FindActionMap(mapNameOrId, true);
            currentActionMap?.Enable();
        }
        /// <summary>
        /// Always null in this stub, whereas the package returns the joined PlayerInput with that
        /// index.
        /// </summary>
        public static PlayerInput GetPlayerByIndex(int playerIndex) => null;
    }
}

namespace UnityEngine.InputSystem.Controls {
    public partial class AxisControl : InputControl<float> {
        internal float now, before;
        internal readonly Queue<float> queued = new Queue<float>();
        public override float ReadValue() => now;
        public override float ReadValueFromPreviousFrame() => before;
        public override float EvaluateMagnitude() => Math.Abs(now);
        // Test side: the value is taken at the next InputSystem.Update(); one queued value per frame.
        public void Queue(float value) => queued.Enqueue(value);
        public void Set(float value) { queued.Clear(); now = value; }
        internal override void Step() { before = now; if (queued.Count > 0) now = queued.Dequeue(); }
        internal override void ResetState() { queued.Clear(); now = before = 0f; }
    }

    public partial class ButtonControl : AxisControl {
        public float pressPoint { get; set; } = -1f;
        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : 0.5f;
        /// <summary>
        /// Changing this field has no effect here, because pressPointOrDefault uses a fixed 0.5. In
        /// the package, it is the fallback press point.
        /// </summary>
        public static float s_GlobalDefaultButtonPressPoint = 0.5f;
        internal virtual float Now => now;
        internal virtual float Before => before;
        public bool IsValueConsideredPressed(float value) => value >= pressPointOrDefault;
        public bool isPressed => Now >= pressPointOrDefault;
        public bool wasPressedThisFrame => Now >= pressPointOrDefault && Before < pressPointOrDefault;
        public bool wasReleasedThisFrame => Now < pressPointOrDefault && Before >= pressPointOrDefault;
        public override float ReadValue() => Now;
        public override float ReadValueFromPreviousFrame() => Before;
        public override float EvaluateMagnitude() => Math.Abs(Now);
        // Press and Release hold from the next update on; Tap is pressed for exactly one frame.
        public void Press() => Queue(1f);
        public void Release() => Queue(0f);
        public void Tap() { Queue(1f); Queue(0f); }
    }

    public partial class KeyControl : ButtonControl {
        public Key keyCode { get; set; }
        public int scanCode { get; set; }
    }

    public partial class AnyKeyControl : ButtonControl {
        private readonly Keyboard keyboard;
        public AnyKeyControl() { }
        internal AnyKeyControl(Keyboard keyboard) { this.keyboard = keyboard; }
        internal override float Now => keyboard != null && keyboard.allKeys.Any(k => k.now >= k.pressPointOrDefault) ? 1f : 0f;
        internal override float Before => keyboard != null && keyboard.allKeys.Any(k => k.before >= k.pressPointOrDefault) ? 1f : 0f;
    }

    // shiftKey, ctrlKey and altKey: pressed while either side is.
    public partial class EitherButtonControl : ButtonControl {
        private readonly ButtonControl a, b;
        internal EitherButtonControl(ButtonControl a, ButtonControl b) { this.a = a; this.b = b; }
        internal override float Now => Math.Max(a.ReadValue(), b.ReadValue());
        internal override float Before => Math.Max(a.ReadValueFromPreviousFrame(), b.ReadValueFromPreviousFrame());
    }

    public partial class IntegerControl : InputControl<int> {
        internal int now, before;
        public override int ReadValue() => now;
        public override int ReadValueFromPreviousFrame() => before;
        public override float EvaluateMagnitude() => Math.Abs(now);
        public void Set(int value) => now = value;
        internal override void Step() => before = now;
        internal override void ResetState() => now = before = 0;
    }

    public partial class Vector2Control : InputControl<Vector2> {
        internal Vector2 now, before;
        /// <summary>
        /// The x and y axes get a parent but no device, so their path reads "/x" or "/y". The
        /// package gives them the full path, such as "/Mouse/position/x".
        /// </summary>
        public Vector2Control() { x = new AxisControl { name = "x", displayName = "X", parent = this }; y = new AxisControl { name = "y", displayName = "Y", parent = this }; }
        public AxisControl x { get; }
        public AxisControl y { get; }
        public override Vector2 ReadValue() => now;
        public override Vector2 ReadValueFromPreviousFrame() => before;
        public override float EvaluateMagnitude() => now.magnitude;
        // Takes effect at once (a pointer position, not a per-frame motion).
        public void Set(Vector2 value) { now = value; x.now = value.x; y.now = value.y; }
        internal override void Step() { before = now; x.before = x.now; y.before = y.now; }
        internal override void ResetState() { Set(new Vector2(0f, 0f)); Step(); }
    }

    // Motion that counts for one frame: queued amounts add up and show for the next frame, then 0.
    public partial class DeltaControl : Vector2Control {
        private Vector2 pending;
        public AxisControl up => y;
        public AxisControl right => x;
        public void Queue(Vector2 amount) => pending = new Vector2(pending.x + amount.x, pending.y + amount.y);
        internal override void Step() { base.Step(); Set(pending); pending = new Vector2(0f, 0f); }
        internal override void ResetState() { pending = new Vector2(0f, 0f); base.ResetState(); }
    }

    public partial class StickControl : Vector2Control { }
}

namespace UnityEngine.InputSystem.UI {
    using UnityEngine.EventSystems;

    // The UI input module: each frame the mouse's left button becomes pointer events on the topmost
    // UI graphic under the pointer (down and up on the pressed object, click when released over it).
    public partial class InputSystemUIInputModule : BaseInputModule {
        private PointerEventData pointer;
        private readonly List<RaycastResult> hits = new List<RaycastResult>();

        /// <summary>
        /// Only the left mouse button is handled: no drag, scroll, hover enter and exit, or
        /// keyboard navigation events are sent, unlike the package's UI input module.
        /// </summary>
        public override void Process() {
            var mouse = Mouse.current;
            if (mouse == null) return;
            pointer ??= new PointerEventData(eventSystem) { button = PointerEventData.InputButton.Left };
            Vector2 at = mouse.position.ReadValue();
            pointer.delta = at - pointer.position;
            pointer.position = at;
            if (mouse.leftButton.wasPressedThisFrame) {
                GameObject target = Hit();
                pointer.pressPosition = at;
                pointer.rawPointerPress = target;
                pointer.pointerPress = ExecuteEvents.ExecuteHierarchy(target, pointer, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                pointer.pointerClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                pointer.eligibleForClick = true;
            }
            if (mouse.leftButton.wasReleasedThisFrame && pointer.eligibleForClick) {
                ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerUpHandler);
                GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(Hit());
                if (click != null && click == pointer.pointerClick) ExecuteEvents.Execute(click, pointer, ExecuteEvents.pointerClickHandler);
                pointer.eligibleForClick = false;
                pointer.pointerPress = pointer.rawPointerPress = pointer.pointerClick = null;
            }
        }

        private GameObject Hit() {
            var system = eventSystem;
            if (system == null) return null;
            system.RaycastAll(pointer, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }
    }
}
