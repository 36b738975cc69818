/*
 * Runs a free-flying chart camera and the hotkey that starts it. While grounded, Update watches
 * the lane-mark hotkey: Shift takes off, Ctrl ends the lane, and the plain key marks at the player
 * or their ship. TakeOff saves the game camera's enabled flag, position and rotation, disables it
 * and acquires the input block; Land puts all three back and releases the block. Each flying
 * frame, Fly moves the camera, finds the aim, hover, pointed lane and open lane, turns clicks and
 * keys into VoyageOrders calls, and redraws the beacons with any pending drag or turn shown. OnGUI
 * draws labels and hints from the state Fly left for that frame.
 */
using System.Collections.Generic;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.Party;
using Jalnolor.Party.Voyages;
using Jalnolor.Ui;
using UnityEngine;

namespace Jalnolor.Gui
{
  // A free-flying camera over the water, for marking a Kolony's sea lanes and moorings.
  // The game camera is parked while flying and put back exactly on landing.
  internal sealed class ChartCamera : MonoBehaviour
  {
    /// <summary>
    /// Speed and FastSpeed are metres per second, scaled by unscaled frame time. TurnSpeed
    /// multiplies the raw mouse axis each frame and is not scaled by time.
    /// </summary>
    private const float Speed = 18f, FastSpeed = 60f, TurnSpeed = 3;

    /// <summary>
    /// Reach is in metres and does three jobs: the horizontal leash from the player, the farthest
    /// point FlyTo accepts, and the eye distance beyond which labels are skipped. Highest is the
    /// ceiling above the water line.
    /// </summary>
    private const float Reach = 250f, Highest = 150;

    /// <summary>
    /// Set by Register. The static FlyTo and Flying reach the component through it, and a second
    /// Register replaces it.
    /// </summary>
    private static ChartCamera _instance;

    // What we put away, put back exactly.
    private GameCamera _camera;
    private bool _cameraWasEnabled;
    private Vector3 _restorePosition;
    private Quaternion _restoreRotation;

    // The flight, between frames.
    private bool _flying;
    /// <summary>
    /// Both angles are in degrees. A positive pitch looks down, and Fly keeps it between -10 and
    /// 89.
    /// </summary>
    private float _yaw, _pitch = 40;

    // Where the camera is; the angle comes from the mouse every frame.
    private Vector3 _at;

    // The aim - where a new mark would go, recomputed every frame from the point under the crosshair.
    private float _heading;   // degrees: the heading a new mooring is placed with
    /// <summary>
    /// Stays false when the view meets nothing within range or the aim is over 300 m from the
    /// player. The aim fields below mean something only while this is true.
    /// </summary>
    private bool _aimed;
    private Vector3 _aim;
    private LaneRules.Footing _footing;
    private float _depth;

    /// <summary>
    /// Found again each frame by Drawing.
    /// </summary>
    private Lane _drawing;       // your open lane whose end the next mark extends, if it would link
    private bool _links;
    /// <summary>
    /// The horizontal distance from _drawing's last mark to the aim. It is 0 when there is no open
    /// lane or no aim.
    /// </summary>
    private float _fromLast;

    /// <summary>
    /// Made on the first take-off and destroyed with the component. Land only hides it.
    /// </summary>
    private LaneBeacons _beacons;

    private GUIStyle _label;
    private GUIStyle _panel;
    private GUIStyle _keys;

    /// <summary>
    /// 0 means the mask has not been looked up yet.
    /// </summary>
    private static int _groundMask;

    // The lane the aim is over, if any - Shift+Delete removes it.
    private Lane _pointed;

    // How close the aim has to be to a leg to point at that lane.
    private const float PointReach = 20;

    // How close the aim has to be to a mooring or mark, and to a leg, to hover it.
    private const float MarkReach = 4;
    private const float LegReach = 6;
    /// <summary>
    /// Hover rewrites these each frame, using -1 and null for nothing. It is skipped while
    /// dragging, so during a drag they keep the values from the frame of the grab.
    /// </summary>
    private Mooring _hoverMooring;
    private Lane _hoverLane;
    private int _hoverMark = -1;
    private int _hoverLeg = -1;

    // A mark or mooring held with the mouse, and where it would be put down.
    private bool _dragging;
    /// <summary>
    /// _dragIndex is the mark's index in _dragLane, or -1 when a mooring is held.
    /// </summary>
    private Lane _dragLane;
    private Mooring _dragMooring;
    private int _dragIndex;
    /// <summary>
    /// Follows the aim only while the aim is on water. Letting go over land puts the mark at the
    /// last water point the aim crossed.
    /// </summary>
    private Vector3 _dragAt;

    // A mooring being turned by scrolling: the angle is held while the scrolling goes on and
    // sent once it stops.
    private Mooring _turning;
    /// <summary>
    /// _turnSendAt is pushed 0.4 s ahead by every notch. Notches at 0.0 s and 0.3 s send once, at
    /// 0.7 s.
    /// </summary>
    private float _turnTo;
    private float _turnSendAt;

    private static int GroundMask =>
      _groundMask == 0 ? _groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece") : _groundMask;

    /// <summary>
    /// False when no component has been registered.
    /// </summary>
    internal static bool Flying => _instance != null && _instance._flying;

    internal static void Register(GameObject host) => _instance = host.AddComponent<ChartCamera>();

    // The Kolony these lanes are for, picked from where the player stands.
    private static Settlement Kolony() =>
      Player.m_localPlayer == null ? default : KolonyPick.Best(Player.m_localPlayer.transform.position);

    /// <summary>
    /// In flight, a missing or dead player or a missing game camera lands the camera. Otherwise it
    /// flies, and nothing below runs.
    /// </summary>
    private void Update()
    {
      var player = Player.m_localPlayer;

      if (_flying)
      {
        if (player == null || player.IsDead() || GameCamera.instance == null) Land();
        else Fly(player);
        return;
      }

      // GetKeyDown acts once per press, not while the key is held.
      if (player == null || !Input.GetKeyDown(ModConfig.LaneMarkHotkey.Value)) return;

      if (Typing.Now() || MapPick.Busy || WatchCamera.Watching) return;

      // Shift takes off; Ctrl ends the lane; the plain key marks where you are.
      bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
      bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
      var kolony = Kolony();
      // The Kolony check comes before the Shift test, so taking off also needs one of your
      // Kolonies nearby.
      if (!kolony.IsValid)
      {
        player.Message(MessageHud.MessageType.Center, "No Kolony of yours near to mark the way for.");
        return;
      }

      // Shift is tested before Ctrl, so Shift+Ctrl takes off.
      if (shift) { TakeOff(player); return; }

      string error;
      if (ctrl) VoyageOrders.EndLane(kolony, out error);
      else
      {
        // Aboard a ship the mark goes where the ship is; otherwise only on the water.
        Vector3 at = player.transform.position;
        // A ship's position wins even when the player stands over land, and swimming skips the
        // water check.
        var ship = PartyMembership.OnShip(player);
        if (ship != null) at = ship.transform.position;
        else if (!player.IsSwimming() && !OnWater(at))
        {
          player.Message(MessageHud.MessageType.Center, "A mark goes on the water - aboard a boat, or swimming.");
          return;
        }
        VoyageOrders.Mark(kolony, at, out error);
      }
      // Shows whatever VoyageOrders left in error, with no check for an empty value.
      player.Message(MessageHud.MessageType.TopLeft, error);
    }

    // ---------------------------------------------------------------
    //  From outside
    // ---------------------------------------------------------------

    // Fly up beside a point within reach, looking toward it.
    internal static void FlyTo(Vector3 at)
    {
      var player = Player.m_localPlayer;
      if (_instance == null || player == null || player.IsDead()) return;

      float horizontal = Utils.DistanceXZ(player.transform.position, at);
      if (horizontal > Reach)
      {
        Report.Say($"That is {horizontal:0} m off - the chart camera flies within {Reach:0} m of you. Go nearer first.");
        return;
      }
      // Closes the Kolony app before flying.
      KolonyApp.Close();

      // Takes off if needed, then checks again, because TakeOff does nothing without a game
      // camera.
      if (!_instance._flying) _instance.TakeOff(player);
      if (!_instance._flying) return;

      // Back from the point on the player's side, above the water.
      Vector3 toward = at - player.transform.position;
      toward.y = 0;
      // If the point is within 1 m of the player horizontally, there is no direction toward it, so
      // the player's facing is used.
      if (toward.sqrMagnitude < 1) toward = player.transform.forward;
      toward.Normalize();
      // Placing the camera 25 m back on the player's side keeps it within the leash whenever the
      // point passed the Reach check.
      _instance._at = new Vector3(at.x, WorldChart.Water + 30, at.z) - toward * 25;
      _instance._yaw = Quaternion.LookRotation(toward).eulerAngles.y;
      _instance._pitch = 50;
    }

    private static bool OnWater(Vector3 at)
    {
      (int cx, int cz) = WorldChart.CellOf(at);
      // The point counts as water when the chart depth of its cell is above zero.
      return WorldChart.Depth(cx, cz) > 0;
    }

    // ---------------------------------------------------------------
    //  Flight
    // ---------------------------------------------------------------

    private void TakeOff(Player player)
    {
      // The camera state is recorded before it is disabled so Land can restore it exactly. Without
      // a game camera nothing changes and _flying stays false.
      _camera = GameCamera.instance;
      if (_camera == null) return;

      _cameraWasEnabled = _camera.enabled;
      _restorePosition = _camera.transform.position;
      _restoreRotation = _camera.transform.rotation;
      _camera.enabled = false;

      // Paired with Release in Land. Every take-off must end in Land, or the block stays held.
      InputBlock.Acquire(this);

      _flying = true;
      // Starts 30 m above the player, facing where the player faces. FlyTo may move it straight
      // after.
      _at = player.transform.position + Vector3.up * 30;
      _yaw = player.transform.eulerAngles.y;
      _pitch = 45;

      if (_beacons == null) _beacons = new LaneBeacons();

      Report.Say("Chart camera: fly with WASD, Q and E; click marks the way; M places a mooring (scroll turns it); Backspace undoes; Delete removes the lane under the ring; Escape comes back.");
    }

    // Puts the game camera back where it was.
    private void Land()
    {
      // The guard makes a second Land harmless.
      if (!_flying) return;
      _flying = false;

      if (_camera != null)
      {
        _camera.enabled = _cameraWasEnabled;
        _camera.transform.position = _restorePosition;
        _camera.transform.rotation = _restoreRotation;
      }

      // A held drag and a pending scroll turn are dropped here without being sent.
      _beacons?.Show(false);
      _dragging = false;
      _dragLane = null;
      _dragMooring = null;
      _turning = null;
      InputBlock.Release(this);
    }

    /// <summary>
    /// The beacons are destroyed with the component.
    /// </summary>
    private void OnDestroy() => _beacons?.Destroy();

    private void Fly(Player player)
    {
      // The hotkey that takes off also lands, as does Escape.
      if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(ModConfig.LaneMarkHotkey.Value))
      {
        Land();
        return;
      }

      // Unscaled time keeps flight speed independent of Time.timeScale.
      float dt = Time.unscaledDeltaTime;

      _yaw += Input.GetAxis("Mouse X") * TurnSpeed;
      _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * TurnSpeed, -10, 89);

      var rotation = Quaternion.Euler(_pitch, _yaw, 0);
      var flat = Quaternion.Euler(0, _yaw, 0);
      var forward = flat * Vector3.forward;
      var right = flat * Vector3.right;

      Vector3 move = Vector3.zero;
      if (Input.GetKey(KeyCode.W)) move += forward;
      if (Input.GetKey(KeyCode.S)) move -= forward;
      if (Input.GetKey(KeyCode.D)) move += right;
      if (Input.GetKey(KeyCode.A)) move -= right;
      if (Input.GetKey(KeyCode.E)) move += Vector3.up;
      if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;

      bool fast = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
      // Normalising keeps diagonal flight from being faster; no key gives a zero vector. Shift
      // here also means sailing below, for the lane highlight and Shift+Delete.
      _at += move.normalized * (fast ? FastSpeed : Speed) * dt;

      // Stay within reach of the player horizontally; the height is clamped above the water.
      Vector3 home = player.transform.position;
      Vector3 beyond = _at - home;
      beyond.y = 0;
      // Example: the player is at the origin and the camera drifts to 300 m east. It is pulled
      // back to 250 m east, keeping its height.
      if (beyond.magnitude > Reach) _at = new Vector3(home.x, _at.y, home.z) + beyond.normalized * Reach;

      // Held between 2 m and 150 m above the water line.
      _at.y = Mathf.Clamp(_at.y, WorldChart.Water + 2, WorldChart.Water + Highest);

      _camera.transform.position = _at;
      _camera.transform.rotation = rotation;

      // The full pitched view direction is aimed, not the flat movement direction.
      Aim(rotation * Vector3.forward, home);

      var settlement = Kolony();
      var lanes = settlement.IsValid ? Lanes.Of(settlement.State) : new List<Lane>();
      var moorings = settlement.IsValid ? Moorings.Of(settlement.State) : new List<Mooring>();
      // Skipping Hover during a drag keeps the grab target fixed.
      if (!_dragging) Hover(lanes, moorings);
      Point(lanes);
      Drawing(lanes, player.GetPlayerID());

      // Shallow water can be marked; only land cannot.
      bool markable = _aimed && _footing != LaneRules.Footing.Land;
      bool sailing = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
      bool insert = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

      string error = null;

      // Scroll turns the hovered mooring, or else the heading for a new one.
      float scroll = Input.GetAxis("Mouse ScrollWheel");
      // The scroll axis is turned into degrees at 90 per unit: a value of 0.1 turns 9°, and Repeat
      // wraps 355° + 9° to 4°.
      if (Mathf.Abs(scroll) > 0.001f)
      {
        if (_hoverMooring != null)
        {
          // Starts from the stored heading of the mooring under the aim, or keeps the angle
          // already held for it.
          if (_turning == null || _turning.Id != _hoverMooring.Id) { _turning = _hoverMooring; _turnTo = _hoverMooring.Heading; }
          _turnTo = Mathf.Repeat(_turnTo + scroll * 90, 360);
          _turnSendAt = Time.unscaledTime + 0.4f;   // one send after the burst, not one per notch
        }
        else _heading = Mathf.Repeat(_heading + scroll * 90, 360);
      }
      if (_turning != null && Time.unscaledTime >= _turnSendAt)
      {
        // Sends only the heading change; the mooring keeps its stored point.
        VoyageOrders.MoveMooring(settlement, _turning.Id, _turning.Point, _turnTo, out error);
        _turning = null;
      }

      if (_dragging)
      {
        if (markable) _dragAt = _aim;
        if (!Input.GetMouseButton(0))
        {
          _dragging = false;
          // A press that never moved sends nothing.
          var was = _dragMooring != null ? _dragMooring.Point : MarkAt(_dragLane, _dragIndex);
          // Below 0.5 m of horizontal movement, both targets are cleared so neither order below is
          // sent.
          if (Utils.DistanceXZ(was, _dragAt) < 0.5f) { _dragMooring = null; _dragLane = null; }
          if (_dragMooring != null) VoyageOrders.MoveMooring(settlement, _dragMooring.Id, _dragAt, _dragMooring.Heading, out error);
          else if (_dragLane != null) VoyageOrders.MoveMark(settlement, _dragLane.Id, _dragIndex, _dragAt, out error);
          _dragMooring = null;
          _dragLane = null;
        }
      }
      else if (Input.GetMouseButtonDown(0) && (_hoverMooring != null || _hoverMark >= 0))
      {
        _dragging = true;
        _dragMooring = _hoverMooring;
        _dragLane = _hoverMooring == null ? _hoverLane : null;
        // For a mooring, _hoverMark is -1 here.
        _dragIndex = _hoverMark;
        _dragAt = _hoverMooring != null ? _hoverMooring.Point : MarkAt(_hoverLane, _hoverMark);
      }
      else if (Input.GetMouseButtonDown(0) && insert && _hoverLane != null && _hoverLeg >= 0)
      {
        if (markable) VoyageOrders.InsertMark(settlement, _hoverLane.Id, _hoverLeg, _aim, out error);
        else error = "That is land - a mark goes on the water.";
      }
      else if (_aimed && !markable && (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.M)))
        error = "That is land - a mark goes on the water.";
      else if (markable && Input.GetMouseButtonDown(0)) VoyageOrders.Mark(settlement, _aim, out error);
      else if (markable && Input.GetKeyDown(KeyCode.M)) VoyageOrders.MoorAt(settlement, _aim, _heading, out error);
      else if (Input.GetKeyDown(KeyCode.Backspace)) VoyageOrders.Unmark(settlement, out error);
      else if (Input.GetKeyDown(KeyCode.Return)) VoyageOrders.EndLane(settlement, out error);
      else if (Input.GetKeyDown(KeyCode.Delete) && sailing && _pointed != null)
        VoyageOrders.RemoveLane(settlement, _pointed.Id, out error);
      else if (Input.GetKeyDown(KeyCode.Delete) && _hoverMooring != null)
        VoyageOrders.RemoveMooring(settlement, _hoverMooring.Id, out error);
      else if (Input.GetKeyDown(KeyCode.Delete) && _hoverMark >= 0)
        VoyageOrders.DeleteMark(settlement, _hoverLane.Id, _hoverMark, out error);
      // X at an end of a lane lengthens it from there.
      else if (Input.GetKeyDown(KeyCode.X) && _hoverMark >= 0 && IsEnd(_hoverLane, _hoverMark))
      {
        // The flag is true when the hovered end is the lane's first mark.
        VoyageOrders.ExtendLane(settlement, _hoverLane.Id, _hoverMark == 0, out error);
      }

      // Only non-empty errors reach the player.
      if (!string.IsNullOrEmpty(error)) player.Message(MessageHud.MessageType.TopLeft, error);

      _beacons.Show(true);

      // A lane or mooring being moved is drawn where it would be put down; a mooring being
      // turned is drawn at its new heading.
      float water = WorldChart.Water;
      // The stored lists are copied only while a preview needs them, and Moved copies the lane, so
      // the settlement's lanes are never changed here.
      var shown = lanes;
      if (_dragging && _dragLane != null)
      {
        shown = new List<Lane>(lanes);
        int index = shown.FindIndex(l => l.Id == _dragLane.Id);
        if (index >= 0) shown[index] = Moved(shown[index], _dragIndex, _dragAt);
      }
      var moored = moorings;
      // && binds tighter than ||, so the copy is made while dragging a mooring or while a turn is
      // pending.
      if (_dragging && _dragMooring != null || _turning != null)
      {
        moored = new List<Mooring>();
        foreach (var one in moorings)
        {
          if (_dragging && _dragMooring != null && one.Id == _dragMooring.Id)
            moored.Add(new Mooring { Id = one.Id, Name = one.Name, X = _dragAt.x, Z = _dragAt.z, Heading = one.Heading, Radius = one.Radius, Boat = one.Boat });
          else if (_turning != null && one.Id == _turning.Id)
            moored.Add(new Mooring { Id = one.Id, Name = one.Name, X = one.X, Z = one.Z, Heading = _turnTo, Radius = one.Radius, Boat = one.Boat });
          else moored.Add(one);
        }
      }

      // The pointed lane is marked only while Shift is held, matching Shift+Delete.
      _beacons.Lanes(shown, sailing ? _pointed : null, home, 350f, water);
      _beacons.Moorings(moored, _hoverMooring, home, 350f, water);

      // The ring takes its colour from the footing: deep, shallow, or land for anything else.
      Color aimed = _footing == LaneRules.Footing.Deep ? LaneBeacons.DeepColor
        : _footing == LaneRules.Footing.Shallow ? LaneBeacons.ShallowColor : LaneBeacons.LandColor;

      bool grabbed = _hoverMooring != null || _hoverMark >= 0 || _dragging;
      // The ring is hidden while something is hovered or held. Its radius is half a Karve's beam
      // and it shows the new-mooring heading.
      _beacons.Aim(_aimed && !grabbed, _aim, HullRules.Karve.Beam * 0.5f, aimed, _heading);

      // The highlight goes to the drag spot, else the hovered mark, else the aim over a leg while
      // Ctrl is held.
      if (_dragging) _beacons.Highlight(true, _dragAt, 2.5f, LaneBeacons.HoverColor);
      else if (_hoverMark >= 0) _beacons.Highlight(true, MarkAt(_hoverLane, _hoverMark), 2.5f, LaneBeacons.HoverColor);
      else if (_hoverLeg >= 0 && insert) _beacons.Highlight(true, _aim, 1.5f, LaneBeacons.HoverColor);
      else _beacons.Highlight(false, default, 0, default);

      // The leg a new mark would add, in its lane's colour.
      if (_drawing != null && markable && _links && !grabbed)
        _beacons.Next(true, DrawingEnd(), _aim, LaneBeacons.ColorOf(lanes.IndexOf(_drawing)));
      else _beacons.Next(false, default, default, default);
    }

    // ---------------------------------------------------------------
    //  What the aim is on
    // ---------------------------------------------------------------

    // Moorings first, then marks, then legs; the nearest within reach wins.
    private void Hover(List<Lane> lanes, List<Mooring> moorings)
    {
      _hoverMooring = null;
      _hoverLane = null;
      _hoverMark = -1;
      _hoverLeg = -1;
      if (!_aimed) return;

      float nearestMooring = MarkReach;
      foreach (var mooring in moorings)
      {
        float distance = Utils.DistanceXZ(mooring.Point, _aim);
        if (distance > nearestMooring) continue;
        nearestMooring = distance;
        _hoverMooring = mooring;
      }
      if (_hoverMooring != null) return;

      float nearestMark = MarkReach;
      foreach (var lane in lanes)
      {
        // Each lane is searched with the best distance so far as its limit, and that distance is
        // then worked out again from the returned mark.
        int mark = LaneRules.NearestMark(lane.Points, _aim.x, _aim.z, nearestMark);
        if (mark < 0) continue;
        var point = lane.Points[mark];
        float dx = point.Item1 - _aim.x, dz = point.Item2 - _aim.z;
        nearestMark = Mathf.Sqrt(dx * dx + dz * dz);
        _hoverLane = lane;
        _hoverMark = mark;
      }
      if (_hoverMark >= 0) return;

      float nearestLeg = LegReach;
      foreach (var lane in lanes)
      {
        // The returned index is the leg's first mark, so leg + 1 always exists on that lane.
        int leg = LaneRules.NearestLeg(lane.Points, _aim.x, _aim.z, nearestLeg);
        if (leg < 0) continue;
        var from = lane.Points[leg];
        var to = lane.Points[leg + 1];
        nearestLeg = LaneRules.DistanceToLeg(_aim.x, _aim.z, from.Item1, from.Item2, to.Item1, to.Item2);
        _hoverLane = lane;
        _hoverLeg = leg;
      }
    }

    /// <summary>
    /// Puts a mark at water height. A missing lane or an out-of-range index gives Vector3.zero.
    /// </summary>
    private static Vector3 MarkAt(Lane lane, int index) =>
      lane == null || index < 0 || index >= lane.Points.Count
        ? Vector3.zero
        : new Vector3(lane.Points[index].Item1, WorldChart.Water, lane.Points[index].Item2);

    /// <summary>
    /// For a lane of one mark, index 0 is both ends.
    /// </summary>
    private static bool IsEnd(Lane lane, int index) =>
      lane != null && (index == 0 || index == lane.Points.Count - 1);

    // A copy of the lane with one mark moved.
    private static Lane Moved(Lane lane, int index, Vector3 to)
    {
      var moved = new Lane { Id = lane.Id, Name = lane.Name, Author = lane.Author, LastAt = lane.LastAt, Open = lane.Open };
      moved.Points.AddRange(lane.Points);
      if (index >= 0 && index < moved.Points.Count) moved.Points[index] = (to.x, to.z);
      return moved;
    }

    // Where the view meets land or the water surface, and how deep the water is there.
    private void Aim(Vector3 forward, Vector3 home)
    {
      _aimed = false;
      float water = WorldChart.Water;
      float toWater = forward.y < -0.01f ? (water - _at.y) / forward.y : float.MaxValue;
      float range = Mathf.Min(toWater, 500f);

      if (Physics.Raycast(_at, forward, out RaycastHit hit, range, GroundMask, QueryTriggerInteraction.Ignore))
      {
        _aim = hit.point;
        _footing = LaneRules.Footing.Land;
        // For a land hit this depth is zero or negative.
        _depth = water - hit.point.y;
        _aimed = true;
      }
      else if (toWater < float.MaxValue)
      {
        _aim = _at + forward * toWater;
        _aim.y = water;
        // The local chart's ground height is used first; the coarse world chart cell depth is the
        // fallback.
        if (LocalChart.Ground(_aim, out float ground)) _depth = water - ground;
        else
        {
          (int cx, int cz) = WorldChart.CellOf(_aim);
          _depth = WorldChart.Depth(cx, cz);
        }
        _footing = LaneRules.FootingOf(_depth, SeaDepth.KeelLine(0.6f));
        _aimed = true;
      }

      // The camera is leashed at 250 m, but its aim is cut off at 300 m from the player.
      if (_aimed && Utils.DistanceXZ(_aim, home) > 300f) _aimed = false;
    }

    // The lane whose nearest leg is within PointReach of the aim.
    private void Point(List<Lane> lanes)
    {
      _pointed = null;
      if (!_aimed) return;

      float nearest = PointReach;
      foreach (var lane in lanes)
      {
        for (int i = 0; i < lane.Points.Count; i++)
        {
          var from = lane.Points[i];
          var to = lane.Points[i + 1 < lane.Points.Count ? i + 1 : i];
          float distance = LaneRules.DistanceToLeg(_aim.x, _aim.z, from.Item1, from.Item2, to.Item1, to.Item2);
          if (distance >= nearest) continue;
          nearest = distance;
          _pointed = lane;
        }
      }
    }

    // Your most recently marked open lane, and whether a mark at the aim would extend it.
    private void Drawing(List<Lane> lanes, long me)
    {
      _drawing = null;
      foreach (var lane in lanes)
      {
        if (lane.Author == me && lane.Open && lane.Points.Count > 0 && (_drawing == null || lane.LastAt > _drawing.LastAt))
          _drawing = lane;
      }

      _links = false;
      _fromLast = 0;
      if (_drawing == null || !_aimed) return;

      _fromLast = Utils.DistanceXZ(DrawingEnd(), _aim);
      _links = LaneRules.Links(true, _fromLast, WorldClock.Now - _drawing.LastAt);
    }

    /// <summary>
    /// Needs _drawing set, which Drawing only does for a lane with at least one mark.
    /// </summary>
    private Vector3 DrawingEnd()
    {
      var last = _drawing.Points[_drawing.Points.Count - 1];
      return new Vector3(last.Item1, WorldChart.Water, last.Item2);
    }

    // ---------------------------------------------------------------
    //  The hints
    // ---------------------------------------------------------------

    private void OnGUI()
    {
      // Draws only in flight, from the state the latest Fly frame left.
      if (!_flying || _camera == null) return;
      var view = _camera.GetComponent<Camera>() ?? Camera.main;
      if (view == null) return;

      // Styles are built here on first use because GUI.skin can only be read inside OnGUI.
      if (_label == null)
      {
        _label = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerCenter, richText = true };
        _panel = new GUIStyle(GUI.skin.box) { fontSize = 17, alignment = TextAnchor.MiddleCenter, richText = true };
        _keys = new GUIStyle(GUI.skin.box) { fontSize = 14, alignment = TextAnchor.MiddleCenter, richText = true };
      }

      var settlement = Kolony();

      // Lane names at their first mark, and mark numbers after it, where they can be seen.
      if (settlement.IsValid)
      {
        var lanes = Lanes.Of(settlement.State);
        Vector3 eye = view.transform.position;
        for (int i = 0; i < lanes.Count; i++)
        {
          var lane = lanes[i];
          string color = ColorUtility.ToHtmlStringRGB(lane == _pointed ? LaneBeacons.DoomedColor : LaneBeacons.ColorOf(i));
          for (int mark = 0; mark < lane.Points.Count; mark++)
          {
            // Labels sit 6.5 m above the water. They are skipped beyond Reach from the eye, behind
            // the camera, or when ground lies between.
            var at = new Vector3(lane.Points[mark].Item1, WorldChart.Water + 6f + 0.5f, lane.Points[mark].Item2);
            if (Vector3.Distance(eye, at) > Reach) continue;
            Vector3 screen = view.WorldToScreenPoint(at);
            if (screen.z <= 0 || Physics.Linecast(eye, at, GroundMask, QueryTriggerInteraction.Ignore)) continue;
            // The first mark shows the lane name; later marks show their 1-based number.
            string text = mark != 0 ? (mark + 1).ToString() : lane.Name ?? "";
            // The y coordinate is flipped because screen points count from the bottom and GUI
            // rects from the top. The label is 200 px wide, centred, just above the point.
            GUI.Label(new Rect(screen.x - 100, Screen.height - screen.y - 26, 200, 24), "<color=#" + color + ">" + text + "</color>", _label);
          }
        }
      }

      // Mooring names.
      if (settlement.IsValid)
      {
        Vector3 eye = view.transform.position;
        foreach (var mooring in Moorings.Of(settlement.State))
        {
          var at = new Vector3(mooring.X, WorldChart.Water + 3f, mooring.Z);
          if (Vector3.Distance(eye, at) > Reach) continue;
          Vector3 screen = view.WorldToScreenPoint(at);
          if (screen.z <= 0 || Physics.Linecast(eye, at, GroundMask, QueryTriggerInteraction.Ignore)) continue;
          // The hovered mooring's name is drawn in the highlight yellow.
          string color = mooring == _hoverMooring ? "ffe64d" : "e6f2ff";
          GUI.Label(new Rect(screen.x - 100, Screen.height - screen.y - 26, 200, 24), "<color=#" + color + ">⚓ " + mooring.Name + "</color>", _label);
        }
      }

      string footing = !_aimed ? "<color=#aaaaaa>Point down at the water</color>"
        : _footing == LaneRules.Footing.Land ? "<color=#ff5c5c>Land - no mark here</color>"
        : _footing == LaneRules.Footing.Shallow ? $"<color=#ffc04d>Shallow, {_depth:0.0} m - boats creep here; mark it if you sailed it</color>"
        : $"<color=#70e08a>Water {_depth:0.0} m deep</color>";

      bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
      bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

      string hint;
      // The hint follows the same order as Fly's actions: drag, then Shift over a lane, mooring,
      // mark, leg, then the state of the open lane.
      if (_dragging) hint = "<color=#ffe64d>Let go to move it here</color>";
      else if (shift && _pointed != null)
        hint = $"<color=#ff5c5c>Shift+Delete removes {_pointed.Name} ({_pointed.Points.Count} marks, {_pointed.Length:0} m)</color>";
      else if (_hoverMooring != null)
        hint = $"<color=#ffe64d>{_hoverMooring.Name}</color>: drag to move - scroll to turn ({(_turning != null ? _turnTo : _hoverMooring.Heading):0}°) - Delete removes it";
      else if (_hoverMark >= 0)
        hint = $"<color=#ffe64d>{_hoverLane.Name}, mark {_hoverMark + 1}</color>: drag to move - Delete takes it out"
          + (IsEnd(_hoverLane, _hoverMark) ? " - X marks on from here" : string.Empty);
      else if (_hoverLeg >= 0)
        hint = ctrl ? "<color=#ffe64d>Click adds a mark to " + _hoverLane.Name + " here</color>"
          : "On " + _hoverLane.Name + ": Ctrl+click adds a mark here, Shift+Delete removes the lane";
      else if (_drawing == null) hint = "Click starts a new lane";
      else if (_links) hint = $"Click adds mark {_drawing.Points.Count + 1} to {_drawing.Name} ({_fromLast:0} m on)";
      else hint = $"Click starts a new lane ({_drawing.Name}'s last mark is {_fromLast:0} m off; up to 120 m)";

      // A panel at the top centre holds the footing and hint lines, and a key strip along the
      // bottom shows the current mooring heading.
      GUI.Box(new Rect(Screen.width * 0.5f - 330, 24, 660, 58), footing + "\n" + hint, _panel);
      GUI.Box(new Rect(Screen.width * 0.5f - 640, Screen.height - 54, 1280, 32),
        $"<b>Click</b> mark   <b>M</b> mooring ({_heading:0}°, scroll turns)   <b>Backspace</b> undo   <b>Enter</b> end lane   "
        + "<b>Drag</b> move   <b>Delete</b> take out   <b>Shift+Del</b> whole lane   <b>Ctrl+Click</b> insert   <b>X</b> extend   <b>WASD Q/E</b> fly   <b>Esc</b> back",
        _keys);
    }
  }
}
