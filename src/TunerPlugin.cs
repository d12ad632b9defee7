/*
 * Adds a draggable IMGUI window for editing another plugin's camera path, reaching its checkpoint
 * list, playback methods and flags through reflection because it is only a soft dependency. Awake
 * binds the config, resolves each type and member by name and installs Harmony prefixes; if a
 * required member is missing it logs and returns with Ready false, which keeps Update and OnGUI
 * inert. Update fills the shared static Cp with the other plugin's instance once it exists, then
 * handles the hotkey, the optional replacement freecam movement and the timed preview stop. OnGUI
 * and DrawWindow read and write checkpoint positions, rotations and segment durations on that
 * instance, caching per-segment durations between frames.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EllaVan.CinematicPathToolkit
{
    /// <summary>
    /// One place for every cinematic-path control.
    ///  * F6 opens a window where each checkpoint is a position triple (X/Y/Z) + view (X/Y),
    ///    each segment has its own duration plus one global speed (works in metres per second),
    ///    and ⊙ records / ← flies the camera there.
    ///  * Optionally takes over the freecam movement so each axis can be inverted.
    ///  * Optionally silences the per-frame kinematic velocity warnings.
    /// </summary>
    [BepInPlugin(Guid, "CinematicPath Toolkit", "1.0.0")]
    [BepInDependency(CinematicPathGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class TunerPlugin : BaseUnityPlugin
    {
        public const string Guid = "EllaVan.CinematicPathToolkit";
        public const string CinematicPathGuid = "pathmaker.cinematicpath";

        internal static ManualLogSource Log;
        internal static TunerPlugin Instance;
        internal static ConfigEntry<KeyCode> Hotkey;
        internal static ConfigEntry<float> MinDuration;
        internal static ConfigEntry<float> MaxDuration;
        internal static ConfigEntry<bool> TakeOverMove;
        internal static ConfigEntry<bool> InvForward;
        internal static ConfigEntry<bool> InvStrafe;
        internal static ConfigEntry<bool> InvUp;
        internal static ConfigEntry<bool> InvMouseX;
        internal static ConfigEntry<bool> InvMouseY;
        internal static ConfigEntry<float> FlySpeed;
        internal static ConfigEntry<bool> SuppressKinematicWarnings;
        internal static bool Ready { get; private set; }
        /// <summary>
        /// Read by the SkipWhileOpen prefix to suspend CinematicPath's Update, and checked in
        /// Update so the replacement movement pauses while the window is open.
        /// </summary>
        internal static bool Open;   // true = our window owns input

        // CinematicPath internals, reached through reflection
        internal static Type CpType, CkType;
        /// <summary>
        /// The other plugin's instance, filled lazily in Update; the FieldInfo and MethodInfo
        /// handles below are read and invoked against it, and while it is null OnGUI draws nothing.
        /// </summary>
        internal static object Cp;
        internal static FieldInfo CheckpointsField, ShowAllMenuField, IsPlayingField;
        internal static FieldInfo IsFreeCamField, IsEditModeField;
        internal static MethodInfo RecalcMethod, StartMethod, StopMethod, LengthMethod, VisualsMethod;
        internal static FieldInfo PosField, RotField, MoveSpeedField, RotSpeedField;

        void Awake()
        {
            Log = Logger;
            Instance = this;

            Hotkey = Config.Bind("General", "Toggle Hotkey", KeyCode.F6,
                "Open or close the tuner window. Close CinematicPath's own window first.");
            MinDuration = Config.Bind("General", "Min Duration", 0.3f,
                new ConfigDescription("Left end of the duration sliders (seconds).", new AcceptableValueRange<float>(0.1f, 5f)));
            MaxDuration = Config.Bind("General", "Max Duration", 30f,
                new ConfigDescription("Right end of the duration sliders (seconds).", new AcceptableValueRange<float>(5f, 120f)));

            // Optional: take the freecam movement over from CinematicPath. This replaces its own
            // handler wholesale, so it is the one way to flip individual axes. Off by default.
            const string MS = "Movement";
            TakeOverMove = Config.Bind(MS, "Take Over Movement", false,
                "Replace CinematicPath's freecam movement with this plugin's. Needed only if the controls feel wrong: it is the only way to flip axes. Default off = untouched.");
            InvForward = Config.Bind(MS, "Invert W/S", false, "Only used when Take Over Movement is on.");
            InvStrafe = Config.Bind(MS, "Invert A/D", false, "Only used when Take Over Movement is on.");
            InvUp = Config.Bind(MS, "Invert Space/Ctrl", false, "Only used when Take Over Movement is on (Space is up by default).");
            InvMouseX = Config.Bind(MS, "Invert Mouse X", false, "Only used when Take Over Movement is on.");
            InvMouseY = Config.Bind(MS, "Invert Mouse Y", false, "Only used when Take Over Movement is on.");
            FlySpeed = Config.Bind(MS, "Fly Speed", 8f,
                new ConfigDescription("Metres per second while flying (hold Left Shift for x2).", new AcceptableValueRange<float>(1f, 40f)));

            SuppressKinematicWarnings = Config.Bind("Logging", "Silence Kinematic Velocity Warnings", true,
                "Unity logs 'Setting linear/angular velocity of a kinematic body is not supported' once per frame while the freecam rig makes the player kinematic. Setting velocity on a kinematic body does nothing anyway, so the try is dropped here to keep the log (and the per-frame native logging) quiet. Turn off to restore default behaviour.");

            try
            {
                CpType = AccessTools.TypeByName("CinematicPath");
                CkType = AccessTools.TypeByName("Checkpoint");
                // Both types are looked up by bare name; if either is absent the method returns
                // before Ready is set, so the rest of the plugin stays idle.
                if (CpType == null || CkType == null) { Log.LogWarning("CinematicPath types not found - tuner idle."); return; }

                CheckpointsField = AccessTools.Field(CpType, "checkpoints");
                ShowAllMenuField = AccessTools.Field(CpType, "showAllMenu");
                IsPlayingField = AccessTools.Field(CpType, "isPlaying");
                IsFreeCamField = AccessTools.Field(CpType, "isFreeCam");
                IsEditModeField = AccessTools.Field(CpType, "isEditMode");
                RecalcMethod = AccessTools.Method(CpType, "RecalculateSegment");
                StartMethod = AccessTools.Method(CpType, "StartPlayback", new[] { typeof(int) });
                StopMethod = AccessTools.Method(CpType, "StopPlayback");
                LengthMethod = AccessTools.Method(CpType, "CalculateBezierLength");
                VisualsMethod = AccessTools.Method(CpType, "UpdateVisuals");
                PosField = AccessTools.Field(CkType, "pos");
                RotField = AccessTools.Field(CkType, "rot");
                MoveSpeedField = AccessTools.Field(CkType, "moveSpeed");
                RotSpeedField = AccessTools.Field(CkType, "rotSpeed");

                // Only these members are required; the menu, edit-mode, freecam, playing, visuals
                // and speed members are optional and each use of them checks for null first.
                if (CheckpointsField == null || RecalcMethod == null || StartMethod == null || StopMethod == null
                    || LengthMethod == null || PosField == null || RotField == null)
                {
                    Log.LogWarning("CinematicPath members changed - tuner idle. Missing: " +
                        (CheckpointsField == null ? "checkpoints " : "") + (RecalcMethod == null ? "RecalculateSegment " : "") +
                        (StartMethod == null ? "StartPlayback " : "") + (LengthMethod == null ? "CalculateBezierLength " : ""));
                    return;
                }

                // One Harmony instance under the plugin's GUID applies every patch below; a prefix
                // that returns false makes Harmony skip the patched original.
                var h = new Harmony(Guid);
                // Skip CinematicPath's Update while our window is open, so its input handling
                // cannot fight the tuner's.
                h.Patch(AccessTools.Method(CpType, "Update"),
                    prefix: new HarmonyMethod(typeof(TunerPlugin).GetMethod(nameof(SkipWhileOpen), BindingFlags.Static | BindingFlags.NonPublic)));

                // Optional: replace CinematicPath's freecam movement with this plugin's own, so
                // W/S, A/D, Space/Ctrl and the mouse can each be flipped independently.
                MethodInfo freecam = AccessTools.Method(CpType, "HandleFreeCamInput");
                // The prefix reads TakeOverMove on every call, so toggling that setting takes
                // effect without a restart.
                if (freecam != null)
                    h.Patch(freecam, prefix: new HarmonyMethod(typeof(TunerPlugin).GetMethod(nameof(SkipTheirMovement), BindingFlags.Static | BindingFlags.NonPublic)));

                // Ready is set before the optional kinematic patches, so an exception inside them
                // is logged by the catch but leaves the tuner working.
                Ready = true;
                Log.LogInfo("CinematicPath Toolkit v1.0.0 loaded (F6 = open).");

                // This setting is read once here, so only its value at startup decides whether the
                // velocity setters get patched.
                if (SuppressKinematicWarnings.Value)
                {
                    // Setters of both velocity properties.
                    MethodInfo setLin = AccessTools.PropertySetter(typeof(Rigidbody), "linearVelocity")
                        ?? AccessTools.Method(typeof(Rigidbody), "set_linearVelocity");
                    MethodInfo setAng = AccessTools.PropertySetter(typeof(Rigidbody), "angularVelocity")
                        ?? AccessTools.Method(typeof(Rigidbody), "set_angularVelocity");
                    if (setLin != null) h.Patch(setLin, prefix: new HarmonyMethod(typeof(TunerPlugin).GetMethod(nameof(SkipForKinematic), BindingFlags.Static | BindingFlags.NonPublic)));
                    if (setAng != null) h.Patch(setAng, prefix: new HarmonyMethod(typeof(TunerPlugin).GetMethod(nameof(SkipForKinematic), BindingFlags.Static | BindingFlags.NonPublic)));
                    Log.LogInfo("kinematic velocity warnings: " + (setLin != null && setAng != null ? "suppressed" : "patch target missing"));
                }
            }
            catch (Exception ex) { Log.LogError("Cinematic Tuner failed to initialise: " + ex); }
        }

        // Setting velocity on a kinematic body warns "not supported" every frame and has no
        // effect, so the call is dropped for kinematic bodies.
        static bool SkipForKinematic(Rigidbody __instance)
        {
            // Returns false, skipping the setter, for a non-null kinematic body; every other call
            // runs unchanged.
            return !(__instance != null && __instance.isKinematic);
        }

        static bool SkipWhileOpen()
        {
            // While the window is open CinematicPath's whole Update is skipped, including its own
            // input and menu handling.
            return !Open;
        }

        /// <summary>
        /// With Take Over Movement on, CinematicPath's freecam handler is skipped so DoMovement is
        /// what moves the camera.
        /// </summary>
        static bool SkipTheirMovement() { return !TakeOverMove.Value; }

        static bool InFreeCam()
        {
            // These reflective flag readers return false if the field is missing, Cp is unresolved
            // or the read throws, so a partly matched CinematicPath just disables the features
            // that depend on them.
            try { return IsFreeCamField != null && Cp != null && (bool)IsFreeCamField.GetValue(Cp); }
            catch { return false; }
        }

        static bool IsPlaying()
        {
            try { return IsPlayingField != null && Cp != null && (bool)IsPlayingField.GetValue(Cp); }
            catch { return false; }
        }

        static bool TheirMenuOpen()
        {
            try
            {
                bool menu = ShowAllMenuField != null && Cp != null && (bool)ShowAllMenuField.GetValue(Cp);
                bool edit = IsEditModeField != null && Cp != null && (bool)IsEditModeField.GetValue(Cp);
                // Either CinematicPath's menu or its edit mode counts as its own UI being open.
                return menu || edit;
            }
            catch { return false; }
        }

        /// <summary>Freecam movement this plugin owns. Runs only in freecam while neither our
        /// window nor CinematicPath's menu is open and nothing is playing.</summary>
        void DoMovement()
        {
            // Writes straight to the main camera's transform; without a main camera nothing moves.
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform t = cam.transform;

            // Mouse deltas are doubled and optionally negated; horizontal mouse adds to yaw,
            // vertical mouse is subtracted from pitch.
            float mx = Input.GetAxis("Mouse X") * 2f * (InvMouseX.Value ? -1f : 1f);
            float my = Input.GetAxis("Mouse Y") * 2f * (InvMouseY.Value ? -1f : 1f);
            Vector3 e = t.eulerAngles;
            e.y += mx;
            // Unity reports pitch as 0..360, so it is shifted to a signed range for clamping and
            // back afterwards; e.g. 350 becomes -10, mouse Y of 5 makes it -15, within ±89, then
            // (-15 + 360) % 360 = 345.
            float pitch = e.x > 180f ? e.x - 360f : e.x;
            pitch = Mathf.Clamp(pitch - my, -89f, 89f);
            e.x = (pitch + 360f) % 360f;
            t.eulerAngles = e;

            float fwd = Input.GetAxis("Vertical") * (InvForward.Value ? -1f : 1f);
            float side = Input.GetAxis("Horizontal") * (InvStrafe.Value ? -1f : 1f);
            float vert = 0f;
            if (Input.GetKey(KeyCode.Space)) vert += 1f;
            if (Input.GetKey(KeyCode.LeftControl)) vert -= 1f;
            // Space and Left Control sum to zero when both are held, before the inversion flag
            // applies.
            vert *= (InvUp.Value ? -1f : 1f);

            // Forward and strafe follow the camera's facing, pitch included, while vertical
            // movement is along world up.
            Vector3 dir = t.forward * fwd + t.right * side + Vector3.up * vert;
            // Normalising keeps diagonal input from moving faster than a single axis; the
            // threshold avoids normalising a zero vector when no key is held.
            if (dir.sqrMagnitude > 0.0001f) dir.Normalize();
            float boost = Input.GetKey(KeyCode.LeftShift) ? 2f : 1f;
            // Scaled by deltaTime so speed is frame-rate independent; e.g. Fly Speed 8 with Left
            // Shift held gives 16 m/s, 0.16 m in a 10 ms frame.
            t.position += dir * FlySpeed.Value * boost * Time.deltaTime;
        }

        void Update()
        {
            if (!Ready) return;
            // The hotkey is polled before Cp is known, so the window flag can flip early, though
            // OnGUI draws nothing until Cp is resolved.
            if (Input.GetKeyDown(Hotkey.Value)) Toggle();
            if (Cp == null)
            {
                // CinematicPath may load after us, so resolve its plugin instance lazily.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(CinematicPathGuid, out BepInEx.PluginInfo info) && info.Instance != null)
                    Cp = info.Instance;
                // Returning here leaves movement, preview stop and cursor handling to the frame
                // after Cp is found.
                return;
            }
            // Our own freecam movement while CinematicPath's menu is closed.
            if (TakeOverMove.Value && !Open && InFreeCam() && !IsPlaying() && !TheirMenuOpen()) DoMovement();
            // Stop the preview once the segment's time is up.
            if (_stopAt > 0f && Time.time >= _stopAt) Stop();
            if (!Open) return;
            // Keep the cursor free while this window is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Escape closes through the same Toggle path as the hotkey, which locks and hides the
            // cursor again.
            if (Input.GetKeyDown(KeyCode.Escape)) Toggle();
        }

        void Toggle()
        {
            Open = !Open;
            if (Open)
            {
                // Close CinematicPath's own menu and its edit mode.
                try
                {
                    // Opening the window turns CinematicPath's own menu and edit mode off;
                    // exceptions, such as from an unresolved Cp, are swallowed.
                    ShowAllMenuField?.SetValue(Cp, false);
                    IsEditModeField?.SetValue(Cp, false);
                }
                catch { }
                // Cancels the forced stop of any preview still running, so it no longer ends on
                // the timer.
                _stopAt = -1f;
            }
            else
            {
                // Back to first-person: lock and hide the cursor again.
                try { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; } catch { }
            }
        }

        // ---------- data ----------
        IList Checkpoints()
        {
            if (Cp == null) return null;
            // Returns null when Cp is unresolved or the value is not an IList; callers treat null
            // like an empty list.
            return CheckpointsField.GetValue(Cp) as IList;
        }

        /// <summary>
        /// Asks CinematicPath for the curve length between two checkpoints, passing a fixed 20 as
        /// the third argument; exceptions from the call reach the caller.
        /// </summary>
        float Length(object a, object b) { return (float)LengthMethod.Invoke(Cp, new object[] { a, b, 20 }); }

        float Angle(object a, object b)
        {
            Quaternion ra = (Quaternion)RotField.GetValue(a);
            Quaternion rb = (Quaternion)RotField.GetValue(b);
            Vector3 ea = ra.eulerAngles, eb = rb.eulerAngles;
            // A segment's turn is the larger of its yaw change and pitch change, roll ignored;
            // e.g. yaw 350 to 10 gives DeltaAngle 20, pitch 350 (-10) to 20 gives 30, so 30
            // degrees.
            float yaw = Mathf.Abs(Mathf.DeltaAngle(ea.y, eb.y));
            float ax = ea.x > 180f ? ea.x - 360f : ea.x;
            float bx = eb.x > 180f ? eb.x - 360f : eb.x;
            return Mathf.Max(yaw, Mathf.Abs(bx - ax));
        }

        float Duration(object segStart, float len, float ang)
        {
            float ms = MoveSpeedField != null ? (float)MoveSpeedField.GetValue(segStart) : 0f;
            float rs = RotSpeedField != null ? (float)RotSpeedField.GetValue(segStart) : 0f;
            // The time comes from the start checkpoint's speeds, taking the longer of travel and
            // turn time; e.g. 20 m at 4 m/s is 5 s and 90° at 30°/s is 3 s, giving 5 s. A speed at
            // or below 0.01, or a missing field, contributes 0.
            float tLen = ms > 0.01f ? len / ms : 0f;
            float tRot = rs > 0.01f && ang > 0.01f ? ang / rs : 0f;
            return Mathf.Max(tLen, tRot);
        }

        void SetDuration(int index, float seconds)
        {
            IList list = Checkpoints();
            if (list == null) return;
            // RecalculateSegment receives the list, segment index, wanted seconds and true;
            // failures are logged as warnings instead of thrown.
            try { RecalcMethod.Invoke(Cp, new object[] { list, index, seconds, true }); }
            catch (Exception ex) { Log.LogWarning("set duration failed: " + ex.Message); }
        }

        void Play(int index, float seconds)
        {
            IList list = Checkpoints();
            // Playback needs at least two checkpoints to form a segment.
            if (list == null || list.Count < 2) return;
            try
            {
                // Stopping first ends any earlier preview and clears its timer before the new one
                // starts.
                Stop();
                StartMethod.Invoke(Cp, new object[] { index });
                // The forced stop falls 0.15 s after the duration, with the duration raised to at
                // least 0.3 s; e.g. 2 s stops at now + 2.15 s, 0.1 s at now + 0.45 s.
                _stopAt = Time.time + Mathf.Max(0.3f, seconds) + 0.15f;   // guaranteed stop
            }
            catch (Exception ex) { Log.LogWarning("play failed: " + ex.Message); }
        }

        void Stop()
        {
            // The timer is cleared before stopping so Update's check does not call Stop again;
            // StopPlayback errors are ignored.
            _stopAt = -1f;
            try { StopMethod?.Invoke(Cp, null); } catch { }
        }

        Vector3 PosOf(object cp) { return (Vector3)PosField.GetValue(cp); }

        /// <summary>
        /// Only raises the flag; the rebuild happens in TickVisuals.
        /// </summary>
        void Dirty() { _visualDirty = true; }

        void TickVisuals()
        {
            // Throttled to at most 10x/s.
            if (!_visualDirty || Time.time < _nextVisual) return;
            // Several edits inside 0.1 s collapse into one UpdateVisuals call with a null
            // argument; the flag stays set while throttled, so the last edit still gets drawn on a
            // later pass.
            _visualDirty = false;
            _nextVisual = Time.time + 0.1f;
            try { VisualsMethod?.Invoke(Cp, new object[] { null }); } catch { }
        }

        // ---------- GUI ----------
        void OnGUI()
        {
            if (!Ready || !Open || Cp == null) return;
            IList list = Checkpoints();
            int n = list == null ? 0 : list.Count;
            // A count change, including the first pass because _lastCount starts at -1, clears
            // cached durations since they are keyed by segment index, clamps the selection and
            // re-centres the position sliders on the selected point.
            if (n != _lastCount) { _lastCount = n; _dur.Clear(); _sel = Mathf.Clamp(_sel, 0, Mathf.Max(0, n - 1)); if (n > 0) _posCenter = PosOf(list[_sel]); }
            // The rectangle returned by GUILayout.Window is stored back so the window stays where
            // it was dragged.
            _rect = GUILayout.Window(7311, _rect, DrawWindow, "Cinematic Tuner  (F6 关闭)", GUILayout.Width(500));
        }

        void DrawWindow(int id)
        {
            IList list = Checkpoints();
            int n = list == null ? 0 : list.Count;
            // n checkpoints make n - 1 segments; zero or one checkpoint makes none.
            int segs = Mathf.Max(0, n - 1);

            GUILayout.BeginVertical();

            if (n > 0)
            {
                // The list is read again here, so the selection is re-clamped against this count
                // before indexing.
                _sel = Mathf.Clamp(_sel, 0, n - 1);
                object cp = list[_sel];

                // --- 当前点 ---
                GUILayout.BeginHorizontal();
                GUILayout.Label("点位", GUILayout.Width(34));
                // The arrows wrap; e.g. _sel 0 with n 5 gives (0 - 1 + 5) % 5 = 4. Each move
                // re-centres the sliders.
                if (GUILayout.Button("<", GUILayout.Width(26))) { _sel = (_sel - 1 + n) % n; _posCenter = PosOf(list[_sel]); }
                GUILayout.Label(string.Format("#{0} / {1}", _sel + 1, n), GUILayout.Width(62));
                if (GUILayout.Button(">", GUILayout.Width(26))) { _sel = (_sel + 1) % n; _posCenter = PosOf(list[_sel]); }
                if (GUILayout.Button("⊙ 记成当前相机", GUILayout.Width(116)))
                {
                    Camera cam = Camera.main;
                    // Copies the camera's position and full rotation into the selected checkpoint
                    // and queues a path redraw.
                    if (cam != null) { PosField.SetValue(cp, cam.transform.position); RotField.SetValue(cp, cam.transform.rotation); _posCenter = cam.transform.position; Dirty(); }
                }
                if (GUILayout.Button("← 飞到这个点", GUILayout.Width(100)))
                {
                    Camera cam = Camera.main;
                    // Moves only the camera; the checkpoint is left unchanged.
                    if (cam != null) { cam.transform.position = PosOf(cp); cam.transform.rotation = (Quaternion)RotField.GetValue(cp); }
                }
                GUILayout.EndHorizontal();

                Vector3 p = PosOf(cp);
                // Each position slider only spans ±25 m around _posCenter. Once a point lies more
                // than 25 m away, it may sit past a slider's end, which would clamp it there, so the
                // centre jumps to the point.
                if ((p - _posCenter).sqrMagnitude > 25f * 25f) _posCenter = p;   // point far away: re-center range

                GUILayout.BeginHorizontal();
                GUILayout.Label("X 前/后", GUILayout.Width(56));
                float nx = GUILayout.HorizontalSlider(p.x, _posCenter.x - 25f, _posCenter.x + 25f, GUILayout.Width(300));
                GUILayout.Label(p.x.ToString("0.0"), GUILayout.Width(64));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Y 高/低", GUILayout.Width(56));
                float ny = GUILayout.HorizontalSlider(p.y, _posCenter.y - 25f, _posCenter.y + 25f, GUILayout.Width(300));
                GUILayout.Label(p.y.ToString("0.0"), GUILayout.Width(64));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Z 左/右", GUILayout.Width(56));
                float nz = GUILayout.HorizontalSlider(p.z, _posCenter.z - 25f, _posCenter.z + 25f, GUILayout.Width(300));
                GUILayout.Label(p.z.ToString("0.0"), GUILayout.Width(64));
                GUILayout.EndHorizontal();

                Quaternion r = (Quaternion)RotField.GetValue(cp);
                Vector3 er = r.eulerAngles;
                // Pitch is made signed to fit the -89..89 slider, while yaw keeps Unity's raw
                // 0..360.
                float pitch = er.x > 180f ? er.x - 360f : er.x;
                GUILayout.BeginHorizontal();
                GUILayout.Label("朝向 左右", GUILayout.Width(56));
                float nyaw = GUILayout.HorizontalSlider(er.y, 0f, 360f, GUILayout.Width(300));
                GUILayout.Label(er.y.ToString("0"), GUILayout.Width(64));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("朝向 上下", GUILayout.Width(56));
                float np = GUILayout.HorizontalSlider(pitch, -89f, 89f, GUILayout.Width(300));
                GUILayout.Label(pitch.ToString("0"), GUILayout.Width(64));
                GUILayout.EndHorizontal();

                // Small tolerances mean an untouched slider neither rewrites the checkpoint nor
                // marks the path dirty on each GUI pass; yaw is compared with DeltaAngle so 0 and
                // 360 count as equal.
                bool posChanged = Mathf.Abs(nx - p.x) > 0.001f || Mathf.Abs(ny - p.y) > 0.001f || Mathf.Abs(nz - p.z) > 0.001f;
                bool rotChanged = Mathf.Abs(Mathf.DeltaAngle(nyaw, er.y)) > 0.01f || Mathf.Abs(np - pitch) > 0.01f;
                if (posChanged) { PosField.SetValue(cp, new Vector3(nx, ny, nz)); Dirty(); }
                // The rotation is rebuilt from pitch and yaw with zero roll, so any roll on the
                // checkpoint is dropped once a view slider moves.
                if (rotChanged) { RotField.SetValue(cp, Quaternion.Euler(np, nyaw, 0f)); Dirty(); }

                TickVisuals();
                GUILayout.Label("X/Y/Z 滑条窗口 = 当前值 ±25 米；想让窗口挪到别处，先把点飞过去再拉一下");
            }
            else
            {
                GUILayout.Label("还没有检查点：先按 F10 进自由飞，左键记点");
            }

            // --- 统一速度 ---
            GUILayout.BeginHorizontal();
            GUILayout.Label("统一速度", GUILayout.Width(60));
            _globalSpeed = GUILayout.HorizontalSlider(_globalSpeed, 0.5f, 12f, GUILayout.Width(170));
            GUILayout.Label(string.Format("{0:0.0} 米/秒", _globalSpeed), GUILayout.Width(85));
            if (GUILayout.Button("套到全部", GUILayout.Width(80)))
            {
                // Each segment gets length divided by speed, e.g. 20 m at 4 m/s becomes 5 s;
                // segments of 0.05 m or less keep their duration. Clearing the cache lets the rows
                // re-derive from the new values.
                for (int i = 0; i < segs; i++)
                {
                    float len = Length(list[i], list[i + 1]);
                    if (len > 0.05f) SetDuration(i, len / _globalSpeed);
                }
                _dur.Clear();
            }
            GUILayout.EndHorizontal();

            // --- 段列表 ---
            GUILayout.Label("段：拖动即时生效；关掉本窗口后按右键重开模组窗口，数字会刷新");
            // The scroll area grows by 28 px per segment, with at least 40 px.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(Mathf.Max(40f, segs * 28f)));
            for (int i = 0; i < segs; i++)
            {
                object a = list[i], b = list[i + 1];
                float len = Length(a, b);
                float ang = Angle(a, b);
                float curDur = Duration(a, len, ang);
                // A duration is cached per segment. It starts from the value derived from the
                // checkpoint speeds, or 3 s when that comes out near zero, such as for a
                // zero-length segment with no turn; a near-zero value never replaces it later.
                if (!_dur.ContainsKey(i)) _dur[i] = curDur > 0.05f ? curDur : 3f;
                else if (!GUI.changed && curDur > 0.05f && Mathf.Abs(_dur[i] - curDur) > 0.02f) _dur[i] = curDur;

                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format("#{0}→#{1}", i + 1, i + 2), GUILayout.Width(52));
                GUILayout.Label(string.Format("{0:0.0}m {1:0}°", len, ang), GUILayout.Width(88));
                // The slider range comes from the Min and Max Duration settings; SetDuration is
                // called only when the value actually moves.
                float newDur = GUILayout.HorizontalSlider(_dur[i], MinDuration.Value, MaxDuration.Value, GUILayout.Width(150));
                if (Mathf.Abs(newDur - _dur[i]) > 0.001f) { _dur[i] = newDur; SetDuration(i, newDur); }
                // Shows average speed along the curve, e.g. 20 m over 5 s reads 4.0 m/s; a
                // duration of 0.01 s or less shows 0.
                float spd = newDur > 0.01f ? len / newDur : 0f;
                GUILayout.Label(string.Format("{0:0.00}s {1:0.0}m/s", newDur, spd), GUILayout.Width(104));
                // Previews just this segment, with Play arming the forced stop from the row's
                // duration.
                if (GUILayout.Button("▶", GUILayout.Width(26))) Play(i, newDur);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("全播"))
            {
                IList l2 = Checkpoints();
                if (l2 != null && l2.Count >= 2)
                {
                    // The 1 s passed to Play only sets the timer, which the next line clears.
                    Play(0, 1f);
                    _stopAt = -1f;   // play through the whole path
                }
            }
            if (GUILayout.Button("停止")) { Stop(); }
            // Setting _lastCount to -1 sends the next OnGUI through its count-changed branch,
            // which also re-centres the sliders.
            if (GUILayout.Button("重新算全部时长")) { _lastCount = -1; _dur.Clear(); }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            // Only the top 20 px strip drags the window, so the controls below keep their own
            // mouse input.
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
        }

        Rect _rect = new Rect(20, 80, 430, 300);
        Vector2 _scroll;
        /// <summary>
        /// Segment index to the duration in seconds shown on its slider.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<int, float> _dur = new System.Collections.Generic.Dictionary<int, float>();
        int _lastCount = -1;
        float _stopAt = -1f;      // game-time at which to force-stop preview
        /// <summary>
        /// Lives only in this window and starts at 4 each launch, inside the slider's 0.5..12
        /// range.
        /// </summary>
        float _globalSpeed = 4f;  // 米/秒
        int _sel;                 // 当前检查点下标
        Vector3 _posCenter;       // 滑条中心
        /// <summary>
        /// Earliest Time.time at which TickVisuals may call UpdateVisuals again.
        /// </summary>
        float _nextVisual;        // 轨迹重建节流
        /// <summary>
        /// Set by Dirty after a checkpoint edit and cleared when TickVisuals rebuilds.
        /// </summary>
        bool _visualDirty;
    }
}
