/*
 * Drives CinematicPath and the tuner plug-in through the stubbed BepInEx loader and Unity player
 * loop, one frame at a time. Each test calls Load to start from a fresh config file and fresh
 * static state, then feeds key presses, mouse motion, button clicks and slider drags through
 * Engine.Frame. Results are read from the console log, the text rows GUILayout recorded, the
 * camera transform and CinematicPath's private fields by reflection. Clicks and drags find a
 * control's number in the last frame's drawing and replay it in the next frame, so both frames
 * must draw the same controls in the same order. Each frame is 1/60 s, so 60 frames make one
 * second.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using EllaVan.CinematicPathToolkit;
using UnityEngine;
using Xunit;

// The tuner keeps static state and its Harmony patches stay for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TunerTests
{
    static readonly KeyCode[] NoKeys = new KeyCode[0];
    /// <summary>
    /// Receives everything written to the console once Load redirects it, loader and plug-in log
    /// lines and the engine's exception reports included.
    /// </summary>
    readonly StringWriter _log = new StringWriter();
    CinematicPath _cp;

    // Starts the game afresh: the settings file, then CinematicPath and the tuner as BepInEx loads them.
    void Load(string cfg = "")
    {
        // Each load gets its own directory, and making it current lets the relative BepInEx/config
        // path in BaseUnityPlugin find this file.
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", TunerPlugin.Guid + ".cfg"), cfg);
        Directory.SetCurrentDirectory(dir);
        System.Console.SetOut(_log);
        // What a new process would start with.
        TunerPlugin.Cp = null;
        TunerPlugin.Open = false;
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        // CinematicPath goes first: Chainloader registers each plug-in right after its Awake, so
        // it is already in PluginInfos when the tuner is created.
        Chainloader.Load(typeof(CinematicPath), typeof(TunerPlugin));
        // Set after loading because Engine.Reset clears the camera; the frame that follows is the
        // first with one.
        Camera.main = new Camera();
        _cp = (CinematicPath)Chainloader.PluginInfos[TunerPlugin.CinematicPathGuid].Instance;
        Run(1);
    }

    // Records a checkpoint at each place with CinematicPath's own free camera and left click.
    void Record(params (float x, float z, float yaw)[] points)
    {
        Press(KeyCode.F10);
        foreach (var p in points)
        {
            Camera.main.transform.position = new Vector3(p.x, 0f, p.z);
            Camera.main.transform.eulerAngles = new Vector3(0f, p.yaw, 0f);
            Press(KeyCode.Mouse0);
        }
        Press(KeyCode.F10);
    }

    /// <summary>
    /// Reads a private instance field of CinematicPath by name; a renamed field makes GetField
    /// return null and this line throw.
    /// </summary>
    T Field<T>(string name) => (T)typeof(CinematicPath).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_cp);
    List<Checkpoint> Points => Field<List<Checkpoint>>("checkpoints");
    static Vector3 CameraAt => Camera.main.transform.position;

    /// <summary>
    /// The keys are both down and held for this one frame, with no mouse motion.
    /// </summary>
    static void Press(params KeyCode[] keys) => Engine.Frame(keys, keys, default);

    static void Hold(int frames, Vector2 mouse, params KeyCode[] keys)
    {
        // Only the first frame reports the keys as newly down; later ones report them held, as a
        // real key press does.
        for (int i = 0; i < frames; i++) Engine.Frame(i == 0 ? keys : NoKeys, keys, mouse);
    }

    static void Run(int frames) => Hold(frames, default);

    /// <summary>
    /// First throws when no row starts with the text, so a missing control fails the test.
    /// </summary>
    static string Row(string start) => GUILayout.Drawn.First(r => r.StartsWith(start));

    static void Click(string label, int nth = 0)
    {
        // Button numbers count from 1 in draw order of the last frame. The pattern matches the
        // label as a prefix, so nth picks among buttons whose text starts the same way.
        Match m = Regex.Matches(string.Join("\n", GUILayout.Drawn), @"\[(\d+) " + Regex.Escape(label))[nth];
        Engine.Frame(NoKeys, NoKeys, default, click: int.Parse(m.Groups[1].Value));
    }

    static void Slide(string rowStart, float value)
    {
        // The number comes from the row's "<n:" text; in the next frame slider n takes the value,
        // clamped to its ends.
        int n = int.Parse(Regex.Match(Row(rowStart), @"<(\d+):").Groups[1].Value);
        Engine.Frame(NoKeys, NoKeys, default, slider: n, value: value);
    }

    [Fact]
    public void LoadingFindsCinematicPath()
    {
        Load();
        Assert.Contains("CinematicPath Toolkit v1.0.0 loaded", _log.ToString());
        Press(KeyCode.F6);
        Assert.StartsWith("== Cinematic Tuner", GUILayout.Drawn[0]);
    }

    [Fact]
    public void HotkeyOpensWindowOverCinematicPathAndEscapeClosesIt()
    {
        Load();
        Press(KeyCode.F10);
        Press(KeyCode.Mouse1);
        typeof(CinematicPath).GetField("isEditMode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(_cp, true);
        Press(KeyCode.F6);
        Assert.False(Field<bool>("showAllMenu"));
        Assert.False(Field<bool>("isEditMode"));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        Press(KeyCode.F10);
        Assert.True(Field<bool>("isFreeCam"));
        Press(KeyCode.Escape);
        Run(1);
        Assert.Empty(GUILayout.Drawn);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);
    }

    [Fact]
    public void CheckpointIsPickedRecordedFlownToAndEdited()
    {
        Load();
        Record((0f, 0f, 0f), (0f, 10f, 0f), (10f, 10f, 0f));
        Press(KeyCode.F6);
        // Stepping back from the first of three checkpoints wraps round to the last.
        Click("<");
        Assert.Contains("#3 / 3", Row("点位"));
        Click(">");
        Run(1);
        Assert.Contains("#1 / 3", Row("点位"));

        Camera.main.transform.position = new Vector3(1f, 2f, 3f);
        Camera.main.transform.eulerAngles = new Vector3(0f, 90f, 0f);
        Click("⊙");
        Assert.Equal(new Vector3(1f, 2f, 3f), Points[0].pos);
        Assert.Equal(90f, Points[0].rot.eulerAngles.y, 0.01);

        Camera.main.transform.position = new Vector3(50f, 0f, 0f);
        Click("←");
        Assert.Equal(new Vector3(1f, 2f, 3f), CameraAt);

        Slide("X 前/后", 5f);
        Slide("朝向 左右", 45f);
        Slide("朝向 上下", -30f);
        Assert.Equal(5f, Points[0].pos.x);
        Assert.Equal(45f, Points[0].rot.eulerAngles.y, 0.01);
        // Pitch -30 reads back as 330 because eulerAngles wraps angles into [0, 360).
        Assert.Equal(330f, Points[0].rot.eulerAngles.x, 0.01);
    }

    [Fact]
    public void SegmentDurationsAreShownAndSet()
    {
        Load();
        Record((0f, 0f, 0f), (0f, 10f, 0f));
        Press(KeyCode.F6);
        // Ten metres with no turn take 2.5 s at the 4 m/s shown.
        Assert.Contains("10.0m 0°", Row("#1→#2"));
        Assert.Contains("2.50s 4.0m/s", Row("#1→#2"));

        Slide("#1→#2", 5f);
        Click("重新算全部时长");
        Run(1);
        // Set to 5 s, the same 10 m shows 10 / 5 = 2 m/s.
        Assert.Contains("5.00s 2.0m/s", Row("#1→#2"));

        Slide("统一速度", 1f);
        Click("套到全部");
        Assert.Equal(1f, Points[0].moveSpeed, 0.001);
    }

    [Fact]
    public void PreviewsPlayOneSegmentAllOrStop()
    {
        Load();
        Record((0f, 0f, 0f), (0f, 10f, 0f), (0f, 20f, 0f));
        Press(KeyCode.F6);
        Click("▶");
        // One 10 m segment at 4 m/s lasts 2.5 s, which is 150 frames.
        Run(150);
        Assert.True(Field<bool>("isPlaying"));
        Assert.Equal(10f, CameraAt.z, 0.01);
        Run(15);
        Assert.False(Field<bool>("isPlaying"));
        Assert.InRange(CameraAt.z, 10.2f, 11f);

        Click("全播");
        // Both segments together take 5 s, 300 frames, so the path is still playing at 240 and
        // done by 310.
        Run(240);
        Assert.True(Field<bool>("isPlaying"));
        Run(70);
        Assert.False(Field<bool>("isPlaying"));
        Assert.Equal(20f, CameraAt.z, 0.01);

        Click("全播");
        Run(30);
        Click("停止");
        float z = CameraAt.z;
        Run(30);
        Assert.False(Field<bool>("isPlaying"));
        Assert.Equal(z, CameraAt.z);
    }

    [Fact]
    public void TakeOverMovementFliesWithInvertedAxesAndBoost()
    {
        Load("[Movement]\nTake Over Movement = true\nInvert W/S = true\n");
        Press(KeyCode.F10);
        // One second of W with W/S inverted moves 8 m back; half a second more with shift moves
        // another 8, so the boost doubles the speed.
        Hold(60, default, KeyCode.W);
        Assert.Equal(-8f, CameraAt.z, 0.01);
        Hold(30, default, KeyCode.W, KeyCode.LeftShift);
        Assert.Equal(-16f, CameraAt.z, 0.01);

        Load();
        Press(KeyCode.F10);
        Hold(60, default, KeyCode.W);
        // Without the take-over setting, the same second of W moves 5 m forward.
        Assert.Equal(5f, CameraAt.z, 0.01);
    }

    [Fact]
    public void KinematicVelocityIsDroppedSilently()
    {
        Load();
        var still = new Rigidbody { isKinematic = true };
        still.linearVelocity = new Vector3(1f, 0f, 0f);
        still.angularVelocity = new Vector3(1f, 0f, 0f);
        // The stub's setter prints this line for kinematic bodies, so its absence shows the write
        // was dropped without it while the tuner is loaded.
        Assert.DoesNotContain("not supported", _log.ToString());
        Assert.Equal(0f, still.linearVelocity.x);

        var moving = new Rigidbody();
        moving.linearVelocity = new Vector3(1f, 0f, 0f);
        moving.angularVelocity = new Vector3(2f, 0f, 0f);
        Assert.Equal(1f, moving.linearVelocity.x);
        Assert.Equal(2f, moving.angularVelocity.x);
    }

    [Fact]
    public void TurnCountsShortestWayAndStillSegmentsGetThreeSeconds()
    {
        Load();
        Record((0f, 0f, 350f), (0f, 0f, 10f), (0f, 0f, 10f));
        Press(KeyCode.F6);
        // 350° to 10° counts as 20° the short way. The slider numbers 7 and 8 pin the window's
        // layout, so a slider added above them changes these strings.
        Assert.Contains("0.0m 20°  <7: 0.667", Row("#1→#2"));
        Assert.Contains("0.0m 0°  <8: 3 ", Row("#2→#3"));
        // A still segment gets 3 s, and the extra frame checks the value holds from frame to
        // frame.
        Run(1);
        Assert.Contains("0.0m 0°  <8: 3 ", Row("#2→#3"));
    }

    [Fact]
    public void FlightPitchStopsAt89()
    {
        Load("[Movement]\nTake Over Movement = true\nInvert Mouse Y = true\n");
        Press(KeyCode.F10);
        Hold(1, new Vector2(0f, 100f));
        // One large upward mouse move with Y inverted pitches the camera down only as far as 89°.
        Assert.Equal(89f, Camera.main.transform.eulerAngles.x, 0.01);
    }

    [Fact]
    public void FarPointRecentresSliders()
    {
        Load();
        Record((0f, 0f, 0f));
        Press(KeyCode.F6);
        // The X slider spans 25 either side of its centre; once the point sits at 27, outside
        // -25..25, the range re-centres to 2..52 and the value is kept, not clamped.
        Assert.Contains("-25..25", Row("X 前/后"));
        Points[0].pos = new Vector3(27f, 0f, 0f);
        Run(1);
        Assert.Contains("2..52", Row("X 前/后"));
        Assert.Equal(27f, Points[0].pos.x);
    }

    [Fact]
    public void GlobalSpeedLeavesTinySegmentsAlone()
    {
        Load();
        Record((0f, 0f, 0f), (0f, 0.04f, 0f), (0f, 10f, 0f));
        Press(KeyCode.F6);
        Slide("统一速度", 2f);
        Click("套到全部");
        // The 0.04 m segment keeps the 4 m/s default; only the longer one takes the new speed.
        Assert.Equal(4f, Points[0].moveSpeed);
        Assert.Equal(2f, Points[1].moveSpeed, 0.001);
    }

    [Fact]
    public void TrailIsRebuiltAtMostTenTimesASecond()
    {
        Load();
        Record((0f, 0f, 0f), (0f, 10f, 0f));
        Press(KeyCode.F6);
        Slide("X 前/后", 5f);
        Assert.Equal(5f, Field<List<Vector3>>("trail")[0].x);
        Slide("X 前/后", 7f);
        // The second drag comes one frame after the rebuild, within a tenth of a second, so the
        // trail still starts at 5 until seven more frames pass.
        Assert.Equal(5f, Field<List<Vector3>>("trail")[0].x);
        Run(7);
        Assert.Equal(7f, Field<List<Vector3>>("trail")[0].x);
    }

    [Fact]
    public void EmptyPathShowsHintAndWindowStillDraws()
    {
        Load();
        Press(KeyCode.F6);
        // With no checkpoints the hint shows, and clicking 全播 still leaves the window drawn
        // through to its last button.
        Assert.Contains("还没有检查点：先按 F10 进自由飞，左键记点", GUILayout.Drawn);
        Click("全播");
        Assert.Contains("全播", GUILayout.Drawn.Last());
    }
}
