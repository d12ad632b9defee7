// Stand-in for CinematicPath (GUID pathmaker.cinematicpath), the plug-in that the tuner drives, which
// can't be had: a small working replacement written from the tuner's calls. In the free camera it
// records checkpoints and plays them back along Bézier curves, moving the main camera.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

public class Checkpoint
{
    public Vector3 pos;
    public Quaternion rot;
    public float moveSpeed;   // metres per second
    public float rotSpeed;    // degrees per second
}

[BepInPlugin("pathmaker.cinematicpath", "CinematicPath", "1.0.0")]
public class CinematicPath : BaseUnityPlugin
{
    const float FlySpeed = 5f;
    const int Steps = 20;
    static readonly Vector3 Forward = new Vector3(0f, 0f, 1f);

    List<Checkpoint> checkpoints = new List<Checkpoint>();
    bool showAllMenu, isPlaying, isFreeCam, isEditMode;
    List<Vector3> trail = new List<Vector3>();   // points along every segment, as the game draws the path
    int _segment;          // the segment being played
    float _segmentTime;    // seconds into it

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F10)) isFreeCam = !isFreeCam;
        if (!isFreeCam) return;
        Transform t = Camera.main.transform;
        if (Input.GetKeyDown(KeyCode.Mouse0))
        {
            checkpoints.Add(new Checkpoint { pos = t.position, rot = t.rotation, moveSpeed = 4f, rotSpeed = 30f });
            UpdateVisuals(null);
        }
        if (Input.GetKeyDown(KeyCode.Mouse1)) showAllMenu = !showAllMenu;
        if (!isPlaying && !showAllMenu) HandleFreeCamInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HandleFreeCamInput()
    {
        Transform t = Camera.main.transform;
        Vector3 e = t.eulerAngles;
        e.y += Input.GetAxis("Mouse X");
        e.x -= Input.GetAxis("Mouse Y");
        t.eulerAngles = e;
        Vector3 dir = t.forward * Input.GetAxis("Vertical") + t.right * Input.GetAxis("Horizontal");
        if (Input.GetKey(KeyCode.Space)) dir += Vector3.up;
        if (Input.GetKey(KeyCode.LeftControl)) dir -= Vector3.up;
        t.position += dir * FlySpeed * Time.deltaTime;
    }

    // Playback moves in LateUpdate, so it goes on while the tuner's window skips Update.
    void LateUpdate()
    {
        if (!isPlaying) return;
        Checkpoint a = checkpoints[_segment], b = checkpoints[_segment + 1];
        float span = SegmentTime(a, b);
        _segmentTime += Time.deltaTime;
        float f = span > 0f ? Mathf.Min(1f, _segmentTime / span) : 1f;
        Transform t = Camera.main.transform;
        t.position = Point(a, b, f);
        t.rotation = Quaternion.Lerp(a.rot, b.rot, f);
        if (f < 1f) return;
        _segmentTime -= span;
        if (++_segment + 1 >= checkpoints.Count) isPlaying = false;
    }

    void StartPlayback(int from)
    {
        if (from < 0 || from + 1 >= checkpoints.Count) return;
        _segment = from;
        _segmentTime = 0f;
        isPlaying = true;
    }

    void StopPlayback() { isPlaying = false; }

    /// <summary>Sets the speeds of segment index→index+1 so that it takes duration seconds.</summary>
    void RecalculateSegment(List<Checkpoint> list, int index, float duration, bool withRotation)
    {
        if (index < 0 || index + 1 >= list.Count || duration <= 0f) return;
        Checkpoint a = list[index], b = list[index + 1];
        a.moveSpeed = CalculateBezierLength(a, b, Steps) / duration;
        if (withRotation) a.rotSpeed = Turn(a, b) / duration;
    }

    // The slower of moving and turning; a speed at or below 0.01 counts as unset.
    float SegmentTime(Checkpoint a, Checkpoint b)
    {
        float move = a.moveSpeed > 0.01f ? CalculateBezierLength(a, b, Steps) / a.moveSpeed : 0f;
        float turn = a.rotSpeed > 0.01f ? Turn(a, b) / a.rotSpeed : 0f;
        return Mathf.Max(move, turn);
    }

    // The larger of the yaw and the pitch change, each the shortest way round, in degrees.
    static float Turn(Checkpoint a, Checkpoint b)
    {
        Vector3 ea = a.rot.eulerAngles, eb = b.rot.eulerAngles;
        return Mathf.Max(Mathf.Abs(Mathf.DeltaAngle(ea.y, eb.y)), Mathf.Abs(Mathf.DeltaAngle(ea.x, eb.x)));
    }

    float CalculateBezierLength(Checkpoint a, Checkpoint b, int steps)
    {
        float length = 0f;
        Vector3 last = a.pos;
        for (int i = 1; i <= steps; i++)
        {
            Vector3 p = Point(a, b, (float)i / steps);
            length += Vector3.Distance(last, p);
            last = p;
        }
        return length;
    }

    // Cubic Bézier whose handles lie along each checkpoint's view, a third of the distance out.
    static Vector3 Point(Checkpoint a, Checkpoint b, float f)
    {
        float reach = Vector3.Distance(a.pos, b.pos) / 3f, u = 1f - f;
        Vector3 p1 = a.pos + a.rot * Forward * reach, p2 = b.pos - b.rot * Forward * reach;
        return u * u * u * a.pos + 3f * u * u * f * p1 + 3f * u * f * f * p2 + f * f * f * b.pos;
    }

    /// <summary>Rebuilds the trail of the given path, null meaning the whole path.</summary>
    void UpdateVisuals(List<Checkpoint> path)
    {
        path = path ?? checkpoints;
        trail = new List<Vector3>();
        for (int i = 0; i + 1 < path.Count; i++)
            for (int s = 0; s <= Steps; s++) trail.Add(Point(path[i], path[i + 1], (float)s / Steps));
    }
}
