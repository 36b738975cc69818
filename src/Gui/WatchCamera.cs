using System.Collections.Generic;
using System.Globalization;
using Jalnolor.Colonies;
using Jalnolor.Core;
using Jalnolor.KeepAlive;
using Jalnolor.Net;
using Jalnolor.Party;
using Jalnolor.Ui;
using Jalnolor.Villagers.Navigation;
using UnityEngine;

namespace Jalnolor.Gui
{
  // A camera that follows one villager about their day, wherever they are: the panel beside it
  // says what they are doing. The game camera is parked while watching and put back exactly on
  // leaving, as the chart camera does. Tab steps to the next of the party or the Kolony.
  internal sealed class WatchCamera : MonoBehaviour
  {
    private const float Behind = 6f, Above = 3f, TurnSpeed = 3f, Follow = 6f;

    private static WatchCamera _instance;

    // What we put away, put back exactly.
    private GameCamera _camera;
    private bool _cameraWasEnabled;
    private Vector3 _restorePosition;
    private Quaternion _restoreRotation;

    // The watch, between frames.
    private bool _watching;
    private ZDOID _who = ZDOID.None;
    private readonly List<ZDOID> _round = new List<ZDOID>();
    private float _yaw, _pitch = 20f;
    private Vector3 _eye;
    private float _renewAt;
    private float _paintAt;

    internal static bool Watching => _instance != null && _instance._watching;

    internal static void Register(GameObject host) => _instance = host.AddComponent<WatchCamera>();

    /// <summary>Whether the camera can be handed to this villager: there is a camera to take, and
    /// somewhere known to follow them to.</summary>
    internal static bool CanWatch(ZDOID villager)
    {
      if (_instance == null || villager.IsNone() || Player.m_localPlayer == null || GameCamera.instance == null) return false;
      if (ChartCamera.Flying || MapPick.Busy) return false;
      return Where(villager, out _);
    }

    /// <summary>Follows one villager; Tab steps on to others of their Kolony. False when the camera cannot be handed over.</summary>
    internal static bool Watch(ZDOID villager, string name)
    {
      if (!CanWatch(villager)) return false;
      List<ZDOID> round = new List<ZDOID>();
      ZDO zdo = Records.Zdo(villager);
      Colony colony = zdo != null ? Colony.FindFor(zdo) : null;
      if (colony != null) round.AddRange(colony.State.GetMembers(ColonyMemberKind.Villager));
      return _instance.Begin(villager, name, round);
    }

    /// <summary>Follows one of a party; Tab steps through the party's members, given as their tokens.</summary>
    internal static bool WatchParty(ZDOID villager, string name, List<string> members)
    {
      if (!CanWatch(villager)) return false;
      List<ZDOID> round = new List<ZDOID>();
      if (members != null)
      {
        foreach (string token in members)
        {
          ZDOID member = BandRoster.Resolve(token);
          if (!member.IsNone() && !round.Contains(member)) round.Add(member);
        }
      }
      return _instance.Begin(villager, name, round);
    }

    private bool Begin(ZDOID villager, string name, List<ZDOID> round)
    {
      if (!_watching)
      {
        _camera = GameCamera.instance;
        if (_camera == null) return false;
        // Saved before disabling so leaving restores the camera's own enabled state.
        _cameraWasEnabled = _camera.enabled;
        _restorePosition = _camera.transform.position;
        _restoreRotation = _camera.transform.rotation;
        _camera.enabled = false;
        // Paired with the release in Leave; Leave runs only while watching, so they balance.
        InputBlock.Acquire(this);
        _watching = true;
        _eye = _restorePosition;
      }

      _round.Clear();
      _round.AddRange(round);
      if (!_round.Contains(villager)) _round.Insert(0, villager);
      Settle(villager);
      Report.Say("Watching " + (string.IsNullOrEmpty(name) ? VillagerRoster.Name(villager) : name)
        + ": " + WatchPanel.Keys.Replace("   ", ", ") + ".");
      return true;
    }

    // Turns the camera on to a villager, from behind where they face.
    private void Settle(ZDOID villager)
    {
      _who = villager;
      GameObject body = Records.Instance(villager);
      _yaw = body != null ? body.transform.eulerAngles.y : _yaw;
      _renewAt = 0f;
      _paintAt = 0f;
      WatchPanel.Show(villager);
    }

    // Puts the game camera back where it was, and lets go of the ground that was kept.
    private void Leave()
    {
      // Guards against releasing the input block twice.
      if (!_watching) return;
      _watching = false;
      _who = ZDOID.None;
      _round.Clear();

      if (_camera != null)
      {
        _camera.enabled = _cameraWasEnabled;
        _camera.transform.position = _restorePosition;
        _camera.transform.rotation = _restoreRotation;
      }

      WatchPanel.Hide();
      if (ColonyCommands.MustAsk) ColonyCommands.Send(Command.Watching);
      else WatchedGround.Release(WatchedGround.Me);
      InputBlock.Release(this);
    }

    private void OnDestroy() => Leave();

    private void Update()
    {
      if (!_watching) return;
      var player = Player.m_localPlayer;
      // Losing the player or the camera, or the one watched, comes back at once so the camera and
      // input are never left parked.
      if (player == null || player.IsDead() || GameCamera.instance == null || !Where(_who, out Vector3 at))
      {
        Leave();
        return;
      }

      if (Input.GetKeyDown(KeyCode.Escape))
      {
        Leave();
        return;
      }
      if (Input.GetKeyDown(KeyCode.E))
      {
        ZDOID who = _who;
        Leave();
        KolonyApp.OpenVillager(who);
        return;
      }
      if (Input.GetKeyDown(KeyCode.Tab) && _round.Count > 1)
      {
        bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        Step(back ? -1 : 1);
        return;
      }

      Look(at);
      Keep(at);
      if (Time.unscaledTime >= _paintAt)
      {
        _paintAt = Time.unscaledTime + WatchPanel.RefreshSeconds;
        WatchPanel.Refresh();
      }
    }

    // The next one of the round that can be followed, forward or back.
    private void Step(int way)
    {
      int from = Mathf.Max(0, _round.IndexOf(_who));
      for (int n = 1; n < _round.Count; n++)
      {
        ZDOID next = _round[((from + way * n) % _round.Count + _round.Count) % _round.Count];
        if (!Where(next, out _)) continue;
        Settle(next);
        return;
      }
    }

    // Behind and above the watched, turned with the mouse, eased after them as they move.
    private void Look(Vector3 at)
    {
      Camera camera = Utils.GetMainCamera();
      if (camera == null) return;
      // Unscaled time so the camera keeps up when the game is slowed or paused.
      float dt = Time.unscaledDeltaTime;
      _yaw += Input.GetAxis("Mouse X") * TurnSpeed;
      // Pitch stays between a little under the horizon and steeply down, short of 90 to avoid
      // flipping.
      _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * TurnSpeed, -10f, 80f);
      Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
      Vector3 head = at + Vector3.up * VillagerNav.Height;
      Vector3 wanted = head - rotation * Vector3.forward * Behind + Vector3.up * Above;
      _eye = Vector3.Lerp(_eye, wanted, Mathf.Clamp01(Follow * dt));
      camera.transform.position = _eye;
      camera.transform.rotation = Quaternion.LookRotation(head - _eye);
    }

    // The ground around the watched is kept loaded: by the host itself, or asked of it.
    private void Keep(Vector3 at)
    {
      if (Time.unscaledTime < _renewAt) return;
      _renewAt = Time.unscaledTime + WatchedGround.RenewSeconds;
      if (ColonyCommands.MustAsk)
      {
        ColonyCommands.Send(Command.Watching, at.x.ToString(CultureInfo.InvariantCulture),
          at.y.ToString(CultureInfo.InvariantCulture), at.z.ToString(CultureInfo.InvariantCulture));
      }
      else
      {
        WatchedGround.Hold(WatchedGround.Me, at);
      }
    }

    // Where the villager is: their body where it is loaded, their record, else what the server
    // last said of them.
    private static bool Where(ZDOID villager, out Vector3 at)
    {
      at = Vector3.zero;
      if (villager.IsNone()) return false;
      GameObject body = Records.Instance(villager);
      if (body != null)
      {
        at = body.transform.position;
        return true;
      }
      ZDO zdo = Records.Zdo(villager);
      if (zdo != null)
      {
        at = zdo.GetPosition();
        return true;
      }
      VillagerGlimpse seen = ColonyMirror.Villager(villager.ToString());
      if (seen == null || seen.Where == Vector3.zero) return false;
      at = seen.Where;
      return true;
    }
  }
}
