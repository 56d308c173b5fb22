/*
 * Runs a file-driven development harness inside the game as a Unity component. Awake prepares the
 * wc3dev folder and starts a fresh out.log. Each Update first walks the start menus, with steps
 * spaced in time, through AutoStart. Once a player is in the world it runs a fixed set of setup
 * commands one time, and every half second it reads, deletes and executes the lines of cmd.txt
 * through Run. Run handles the wc3* inspection, spawning and testing commands itself and passes
 * any other line to the game console; all results and caught errors go through Out. PhotoCamera,
 * hooked to every camera's pre-cull while the component is enabled, moves the game camera whenever
 * the wc3cam command has switched it on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WC3Creatures;

// Development helper that tails a file so the game can be driven headless: write
// 'wc3spawn WC3_SkeletalMage' to wc3dev/cmd.txt while the game runs and it executes, with
// any output appended to wc3dev/out.log. Character/world auto-selected so no main-menu
// clicking is needed.
public class DevMode : MonoBehaviour
{
    /// <summary>
    /// Default for Requested's character output, and the profile name AutoStart looks up or
    /// creates; AutoStart reads this field directly, not Requested's out value.
    /// </summary>
    public static string CharName = "Lanridor";
    /// <summary>
    /// World that AutoStart's step 2 passes to FindWorld; also the default for Requested's world
    /// output.
    /// </summary>
    public static string WorldName = "clabworld";

    /// <summary>
    /// Finds "-wc3dev" in the process arguments and returns whether it is present; the outputs are
    /// filled with the defaults even when it is absent. Each of the next two arguments is used only
    /// if it exists and does not begin with "-", so "-wc3dev -batchmode" keeps both defaults while
    /// "-wc3dev X -batchmode" overrides only the character.
    /// </summary>
    public static bool Requested(out string character, out string world)
    {
        var a = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, "-wc3dev");
        // Example: arguments {exe, "-wc3dev", "X", "W"} give i = 1; the length of 4 exceeds 2 so
        // the character is "X", and it exceeds 3 so the world is "W".
        character = i >= 0 && a.Length > i + 1 && !a[i + 1].StartsWith("-") ? a[i + 1] : CharName;
        world = i >= 0 && a.Length > i + 2 && !a[i + 2].StartsWith("-") ? a[i + 2] : WorldName;
        return i >= 0;
    }

    /// <summary>
    /// Set in Awake: the wc3dev folder under the BepInEx root, the polled command file and the
    /// output log.
    /// </summary>
    private string _dir, _cmd, _out;
    /// <summary>
    /// Values of 4 or more end the walk, including the 99 that AutoStart sets when the world is
    /// missing.
    /// </summary>
    private int _menuStep;   // 0 start screen, 1 character, 2 world, 3 start
    /// <summary>
    /// Counted in unscaled seconds, so pauses or a changed time scale do not hold back the
    /// start-menu and setup delays.
    /// </summary>
    private float _t;        // since first scene, to let loading settle
    /// <summary>
    /// Unscaled time after which cmd.txt may be checked again.
    /// </summary>
    private float _nextPoll;
    /// <summary>
    /// Never cleared, so devcommands, god and nocost run at most once for the life of this
    /// component.
    /// </summary>
    private bool _inGameSetup;

    /// <summary>
    /// Camera.onPreCull is global and fires for every camera; PhotoCamera filters for the game
    /// camera, and OnDisable removes the handler so a disabled component is not called.
    /// </summary>
    private void OnEnable() => Camera.onPreCull += PhotoCamera;
    private void OnDisable() => Camera.onPreCull -= PhotoCamera;

    // 'wc3cam' photo camera for close-ups: takes over the game camera and frames the
    // nearest WC3 creature, or the nearest WC3 piece or destructible, the player or the
    // test effect.
    // piece | player | fx | off, then [dist] [yawdeg]
    private bool _cam, _camPiece, _camPlayer, _camFx;
    /// <summary>
    /// A _camDist of 0 selects the automatic distance; _camYaw is in degrees around the up axis,
    /// turning the target's forward direction, and Run resets it to 25 on every wc3cam.
    /// </summary>
    private float _camDist, _camYaw = 25f;

    /// <summary>
    /// Runs just before cam is culled, so the position set here is the one rendered that frame and
    /// overrides where the game placed the camera. The target is the nearest WC3_ character, unless
    /// player, fx or piece mode picks another; if nothing is found, the nearest WC3Corpse is used
    /// instead.
    /// </summary>
    private void PhotoCamera(Camera cam)
    {
        // Every other camera, and every frame while the photo camera is off or no local player
        // exists, passes through unchanged.
        if (!_cam || !GameCamera.instance || cam.gameObject != GameCamera.instance.gameObject
            || !Player.m_localPlayer) return;
        var pp = Player.m_localPlayer.transform.position;
        // The nearest-creature candidate is computed first so that piece mode can fall back to it
        // through the ?? below.
        Transform target = Character.GetAllCharacters().Where(c => c && c.name.StartsWith("WC3_"))
            .OrderBy(c => Vector3.Distance(c.transform.position, pp)).Select(c => c.transform)
            .FirstOrDefault();
        // Player and fx modes replace the candidate outright; in fx mode, a missing WC3FX_TEST
        // object leaves null, which drops through to the corpse search.
        if (_camPlayer) target = Player.m_localPlayer.transform;
        else if (_camFx)
            target = FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .FirstOrDefault(t => t && t.name == "WC3FX_TEST");
        else if (_camPiece) target = FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Where(pc => pc.name.StartsWith("WC3_")
                && (pc.GetComponent<Piece>() || pc.GetComponent<Destructible>()))
            .OrderBy(pc => Vector3.Distance(pc.transform.position, pp)).Select(pc => pc.transform)
            .FirstOrDefault() ?? target;
        // Reached when no WC3 creature, piece or test effect matched, or when the player has been
        // chosen but is invalid.
        if (!target)
            target = FindObjectsByType<WC3Corpse>(FindObjectsSortMode.None)
                .OrderBy(c => Vector3.Distance(c.transform.position, pp))
                .Select(c => c.transform).FirstOrDefault();
        // With no target at all the camera keeps the game's own placement.
        if (!target) return;
        // Bounds from the target's own renderers.
        var b = new Bounds(target.position, Vector3.zero);
        // Player and fx targets use fixed boxes instead of renderers: 1 x 2.2 x 1 centred 1.1 m up
        // for the player, and a 3 m cube centred 1.2 m up for an effect. Any other target grows a
        // zero-size box at its position to cover every child renderer.
        if (_camPlayer)
            b = new Bounds(target.position + Vector3.up * 1.1f, new Vector3(1f, 2.2f, 1f));
        else if (_camFx)
            b = new Bounds(target.position + Vector3.up * 1.2f, new Vector3(3f, 3f, 3f));
        else foreach (var r in target.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
        // The largest extent sets the automatic distance, which is never below 3 m: a size of 2
        // gives max(3, 2.8) = 3, and a size of 5 gives 7.
        float size = Mathf.Max(b.size.x, b.size.y, b.size.z);
        float dist = _camDist > 0 ? _camDist : Mathf.Max(3f, size * 1.4f);
        // The camera sits along the target's forward direction turned by _camYaw, so it stands in
        // front of the target and looks back at it, 25 degrees off-axis by default, and is raised
        // by a quarter of the size.
        var dir = Quaternion.Euler(0, _camYaw, 0) * target.forward;
        // Pull in if terrain or other geometry would put the camera inside it.
        var pos = b.center + dir * dist + Vector3.up * size * 0.25f;
        // Rays are cast from the bounds centre towards the desired position, and the first
        // blocking hit decides how far the camera is pulled in.
        var to = pos - b.center;
        // RaycastAll does not return hits in order, so they are sorted nearest first before the
        // first blocker is taken.
        foreach (var hit in Physics.RaycastAll(b.center, to.normalized, to.magnitude)
                     .OrderBy(h => h.distance))
        {
            // The target's own colliders, and any character, do not count as blockers, so
            // creatures or the player standing in the way do not push the camera in.
            if (hit.collider.transform.IsChildOf(target) || hit.collider.GetComponentInParent<Character>())
                continue;
            // The camera stops 0.3 m short of the hit but never closer than 1.5 m: a hit at 4 m
            // gives 3.7 m, and a hit at 1 m still gives 1.5 m.
            pos = b.center + to.normalized * Mathf.Max(1.5f, hit.distance - 0.3f);
            break;
        }
        cam.transform.position = pos;
        cam.transform.LookAt(b.center);
    }

    /// <summary>
    /// Creates the folder if it is missing and overwrites out.log with a header, so each session's
    /// log starts empty.
    /// </summary>
    private void Awake()
    {
        _dir = Path.Combine(Paths.BepInExRootPath, "wc3dev");
        Directory.CreateDirectory(_dir);
        _cmd = Path.Combine(_dir, "cmd.txt");
        _out = Path.Combine(_dir, "out.log");
        File.WriteAllText(_out, $"[{DateTime.Now:HH:mm:ss}] dev mode on: {CharName} / {WorldName}\n");
    }

    /// <summary>
    /// Every command result, state dump and caught error passes through here: it is appended to
    /// out.log with a timestamp and mirrored to the plugin log with a "[dev]" prefix.
    /// </summary>
    private void Out(string s)
    {
        File.AppendAllText(_out, $"[{DateTime.Now:HH:mm:ss}] {s}\n");
        Plugin.Log.LogInfo("[dev] " + s);
    }

    private void Update()
    {
        // Accumulated before anything else, so AutoStart's delays count from the first Update.
        _t += Time.unscaledDeltaTime;
        // An exception from a menu step or a command is written as "error:" instead of escaping
        // Update; the rest of that frame is skipped, including later lines of the same cmd.txt
        // batch, which are not run because the file was already deleted.
        try
        {
            AutoStart();
            // Waits for a local player that has finished its intro and for more than 3 s on the
            // clock. devcommands must run before god and nocost, because those need the commands
            // it unlocks.
            if (Player.m_localPlayer && !Player.m_localPlayer.InIntro() && !_inGameSetup && _t > 3f)
            {
                _inGameSetup = true;
                Run("devcommands");      // unlocks every command for this session
                Run("god");
                Run("nocost");
                Out("in game: " + Player.m_localPlayer.transform.position);
            }
            if (Time.unscaledTime > _nextPoll)
            {
                // Polls twice a second at most, so the file system is not touched every frame.
                _nextPoll = Time.unscaledTime + 0.5f;
                if (File.Exists(_cmd))
                {
                    // The file is read whole and deleted before any line runs, so a batch is never
                    // run twice, even when a command throws.
                    var lines = File.ReadAllLines(_cmd);
                    File.Delete(_cmd);
                    // Lines are trimmed and blank ones are skipped; the rest run in file order
                    // within the same frame.
                    foreach (var l in lines.Select(x => x.Trim()).Where(x => x.Length > 0))
                        Run(l);
                }
            }
        }
        catch (Exception e) { Out("error: " + e); }
    }

    // Walks the start screen: Start Game, then Character Selection with the test
    // character picked, then its world picked and started.
    private void AutoStart()
    {
        // Handles the menus one step per call. Step n waits until _t reaches 2 + 1.5n seconds,
        // that is 2, 3.5, 5 and 6.5 s. It returns at once when the start screen is gone or the
        // walk has ended.
        var fs = FejdStartup.instance;
        if (!fs || _menuStep >= 4 || _t < 2f + _menuStep * 1.5f) return;
        // Traverse gives access to the start screen's non-public fields and methods that the steps
        // below read and call.
        var tv = Traverse.Create(fs);
        switch (_menuStep)
        {
            case 0:
                // The early return skips the increment, so step 0 retries each frame until the
                // main menu is active.
                if (!tv.Field<GameObject>("m_mainMenu").Value.activeInHierarchy) return;
                fs.OnStartGame();
                break;
            case 1:
                var profiles = tv.Field<System.Collections.Generic.List<PlayerProfile>>("m_profiles").Value;
                // Matches the profile name case-insensitively against CharName.
                int i = profiles.FindIndex(p => string.Equals(p.GetName(), CharName, StringComparison.OrdinalIgnoreCase));
                // With no match, a local profile is created, saved and appended, and its index is
                // the last one; the log lists the names of the profiles that already existed.
                if (i < 0)
                {
                    var p = new PlayerProfile(CharName, FileHelpers.FileSource.Local);
                    p.SetName(CharName);
                    p.Save();
                    profiles.Add(p);
                    i = profiles.Count - 1;
                    Out("created test character '" + CharName + "' (others: "
                        + string.Join(", ", profiles.Take(profiles.Count - 1).Select(p => p.GetName())) + ")");
                }
                // The selected profile is marked as not on its first spawn before the character is
                // started.
                profiles[i].m_firstSpawn = false;
                // The index is written and the selection screen is shown first, so that
                // OnCharacterStart acts on this profile.
                tv.Field("m_profileIndex").SetValue(i);
                tv.Method("ShowCharacterSelection").GetValue();
                fs.OnCharacterStart();
                break;
            case 2:
                // A missing world is logged and sets step 99, which ends the walk because
                // AutoStart returns once the step is 4 or more.
                var w = tv.Method("FindWorld", WorldName).GetValue<World>();
                if (w == null) { Out("world '" + WorldName + "' not found"); _menuStep = 99; return; }
                // Only stores the world; OnWorldStart in step 3 uses it at least 1.5 s later.
                tv.Field("m_world").SetValue(w);
                break;
            case 3:
                Out("starting world " + WorldName);
                fs.OnWorldStart();
                break;
        }
        // Reached only by steps that completed; steps 0 and 2 return early when they must wait or
        // stop.
        _menuStep++;
    }

    /// <summary>
    /// Splits on spaces, merging runs of them. Only the first token is lowercased, so prefab names
    /// and other arguments keep their case and are matched exactly. Missing or malformed arguments
    /// throw, and Update logs the exception.
    /// </summary>
    private void Run(string line)
    {
        Out("> " + line);
        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts[0].ToLowerInvariant();
        switch (cmd)
        {
            // 'wc3state [radius]' reports whatever WC3 NPCs, corpses and drops are near the player.
            // For checking that revives and spawns actually worked.
            case "wc3state":
                // Numbers are parsed with the invariant culture, so "12.5" works whatever the
                // system locale; the default radius is 40.
                State(parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 40f);
                return;
            case "wc3cam":
                // Any first argument other than "off", including none, turns the camera on, and an
                // unknown word gives creature mode. Distance and yaw reset on every call: "wc3cam
                // piece 5 90" frames a piece from 5 m at 90 degrees, while a bare "wc3cam" frames
                // a creature at automatic distance and 25 degrees.
                _cam = !(parts.Length > 1 && parts[1] == "off");
                _camPiece = parts.Length > 1 && parts[1] == "piece";
                _camPlayer = parts.Length > 1 && parts[1] == "player";
                _camFx = parts.Length > 1 && parts[1] == "fx";
                _camDist = parts.Length > 2 ? float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : 0f;
                _camYaw = parts.Length > 3 ? float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture) : 25f;
                Out("photo camera " + (_cam ? "on" : "off"));
                return;
            case "wc3reload":
                // Logs whatever text Plugin.Reload returns.
                Out(Plugin.Reload());
                return;
            // "wc3spawn WC3_SkeletalMage [dist] [level] [passive]" - spawns a prefab in front of the player.
            case "wc3spawn":
            {
                var pl = Player.m_localPlayer;
                var prefab = ZNetScene.instance.GetPrefab(parts[1]);
                if (!pl || !prefab) { Out("wc3spawn: no player or prefab " + parts[1]); return; }
                float dist = parts.Length > 2 ? float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : 6f;
                // The look direction is flattened, so the spawn point lies level ahead even when
                // the player looks up or down; by default it is 6 m away.
                var look = Vector3.ProjectOnPlane(pl.GetLookDir(), Vector3.up).normalized;
                var pos = pl.transform.position + look * dist;
                // Placed 0.2 m above the ground height at that spot, and turned by
                // LookRotation(-look) to face the player.
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.2f;
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-look));
                var ch = go.GetComponent<Character>();
                // The level applies only when the fourth token parses as an integer. In "wc3spawn
                // X 6 passive" the token "passive" fails the parse, so no level is set, yet
                // passive still applies, because Contains checks every token.
                if (parts.Length > 3 && ch && int.TryParse(parts[3], out int lvl)) ch.SetLevel(lvl);
                if (parts.Contains("passive") && ch) // for visual/death checks without being bitten
                {
                    var ai = go.GetComponent<BaseAI>();
                    if (ai) ai.enabled = false;
                }
                Out($"spawned {parts[1]} at {pos}");
                return;
            }
            // "wc3face" - turns the player to face the nearest WC3 creature, to test ranged casts.
            case "wc3face":
            {
                var pl = Player.m_localPlayer;
                // Picks the nearest WC3_ character other than the player.
                var t = Character.GetAllCharacters().Where(c => c != pl && c.name.StartsWith("WC3_"))
                    .OrderBy(c => Vector3.Distance(c.transform.position, pl.transform.position)).FirstOrDefault();
                if (!t) { Out("wc3face: nothing"); return; }
                // The direction runs from the player's eye to the target's centre; the body turns
                // only by its flattened part, while the look direction keeps the pitch so that
                // ranged casts can aim up or down.
                var d = (t.GetCenterPoint() - pl.GetEyePoint()).normalized;
                pl.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(d, Vector3.up));
                pl.SetMouseLookForward(true);
                pl.SetLookDir(d, 0f);
                Out("facing " + t.name);
                return;
            }
            case "wc3aggro":
            {
                var pl = Player.m_localPlayer;
                int n = 0;
                // Each living WC3 creature with a MonsterAI and a valid ZNetView has its AI
                // re-enabled (undoing wc3spawn passive), is set to hunt, is alerted and is aimed
                // at the player; the logged count covers only these.
                foreach (var c in Character.GetAllCharacters().Where(c => c.name.StartsWith("WC3_")))
                {
                    var mai = c.GetComponent<MonsterAI>();
                    var zv = c.GetComponent<ZNetView>();
                    if (!mai || !zv || !zv.IsValid() || c.IsDead()) continue;
                    mai.enabled = true;
                    mai.SetHuntPlayer(true);
                    // Called by reflection; any exception from it is swallowed, so the target
                    // assignment below still happens.
                    try { Traverse.Create(mai).Method("SetAlerted", true).GetValue(); } catch { }
                    Traverse.Create(mai).Field("m_targetCreature").SetValue(pl);
                    n++;
                }
                Out($"aggro {n}");
                return;
            }
            case "wc3equip":
            {
                var pl = Player.m_localPlayer;
                var prefab = ZNetScene.instance.GetPrefab(parts[1]);
                if (!prefab) { Out("wc3equip: no prefab " + parts[1]); return; }
                var inv = pl.GetInventory();
                inv.AddItem(prefab, 1);
                // Takes the last stack of that prefab, so the copy just added is equipped rather
                // than an older one.
                var item = inv.GetAllItems().LastOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == parts[1])!;
                pl.EquipItem(item);
                var d = item.GetDamage();
                Out($"equipped {parts[1]}: blunt {d.m_blunt:0} slash {d.m_slash:0} pierce {d.m_pierce:0} "
                    + $"fire {d.m_fire:0} frost {d.m_frost:0} lightning {d.m_lightning:0} spirit {d.m_spirit:0} poison {d.m_poison:0}");
                return;
            }
            case "wc3swing":
            {
                var pl = Player.m_localPlayer;
                // Starts a primary attack, or a secondary one when the argument is "secondary",
                // with no target. The log pairs the result with the state flags that show why an
                // attack did not start.
                bool r = pl.StartAttack(null, parts.Length > 1 && parts[1] == "secondary");
                var w = pl.GetCurrentWeapon();
                Out($"swing {r}: canMove={pl.CanMove()} inAttack={pl.InAttack()} minor={pl.InMinorAction()} "
                    + $"stamina={pl.GetStamina():0} weapon={w?.m_shared.m_name} cost={w?.m_shared.m_attack.m_attackStamina} "
                    + $"onGround={pl.IsOnGround()} teleporting={pl.IsTeleporting()}");
                return;
            }
            case "wc3tree":
            {
                // dump prefab hierarchy: child renderers, meshes and local transforms
                var go = ZNetScene.instance.GetPrefab(parts[1]);
                // Dumps the prefab depth-first, with children in transform order; each level is
                // indented two spaces and shows its renderer type and enabled state, its mesh name
                // and bounds size, and its local position and rotation.
                if (!go) { Out("wc3tree: no prefab"); return; }
                var sb = new StringBuilder();
                void Walk(Transform t, int depth)
                {
                    var r = t.GetComponent<Renderer>(); var mf = t.GetComponent<MeshFilter>();
                    sb.Append(new string(' ', depth * 2) + t.name + (r ? " [" + r.GetType().Name + " " + (r.enabled ? "on" : "off") + "]" : "")
                        + (mf && mf.sharedMesh ? $" mesh={mf.sharedMesh.name} {mf.sharedMesh.bounds.size}" : "")
                        + $" pos={t.localPosition} rot={t.localEulerAngles}\n");
                    foreach (Transform c in t) Walk(c, depth + 1);
                }
                Walk(go.transform, 0);
                Out("tree\n" + sb);
                return;
            }
            // 'wc3sfx' lists sounds currently playing.
            case "wc3sfx":
            {
                // Only sources that are playing and have a clip are listed, with "(Clone)"
                // stripped from the object name.
                var live = FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.isPlaying && a.clip)
                    .Select(a => a.gameObject.name.Replace("(Clone)", "") + ":" + a.clip.name);
                Out("playing: " + string.Join(", ", live));
                return;
            }
            // 'wc3offer' puts the item the nearest altar asks for in the player's inventory
            // and offers it.
            case "wc3offer":
            {
                var pl = Player.m_localPlayer;
                // Takes the nearest OfferingBowl, adds m_bossItems copies of its boss item, then
                // offers the first stack of that prefab. The result is false when no stack is
                // found.
                var bowl = FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None)
                    .OrderBy(b => Vector3.Distance(b.transform.position, pl.transform.position)).FirstOrDefault();
                if (!bowl) { Out("wc3offer: no altar"); return; }
                var inv = pl.GetInventory();
                // The name comes from the item's GameObject so that it matches the m_dropPrefab
                // names in the inventory.
                string itemName = bowl.m_bossItem.gameObject.name;
                inv.AddItem(bowl.m_bossItem.gameObject, bowl.m_bossItems);
                var held = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == itemName);
                bool used = held != null && bowl.UseItem(pl, held);
                Out($"offered {bowl.m_bossItems} x {itemName} at {bowl.name}: {used}");
                return;
            }
            // 'wc3open' searches rings around the player for a dry, flat, uncluttered spot and
            // teleports there, for trees and large scatter spawns.
            case "wc3open":
            {
                // Searches rings of radius 20, 35 and so on up to 200 m (13 rings), each with 12
                // points 30 degrees apart. The first point that passes wins, so nearer rings are
                // preferred.
                int ring = 20;
                var pl = Player.m_localPlayer; var origin = pl.transform.position;
                while (ring <= 200)
                {
                    for (int a = 0; a < 360; a += 30)
                    {
                        var p = origin + Quaternion.Euler(0, a, 0) * Vector3.forward * ring;
                        // Points where GetSolidHeight returns false are skipped.
                        if (!ZoneSystem.instance.GetSolidHeight(p, out var h, 1000)) continue;
                        p.y = h;
                        // A spot passes when it is at least 1 m above the water level, when a 7 m
                        // sphere centred 2 m up holds at most one non-trigger collider that is
                        // neither terrain nor a character, and when the ground 6 m forward and 6 m
                        // to the right differs from h by 1.5 m or less in total: +0.5 and -0.7
                        // give 1.2 and pass.
                        if (h >= ZoneSystem.instance.m_waterLevel + 1f
                            && Physics.OverlapSphere(p + Vector3.up * 2f, 7f).Count(c => !c.isTrigger
                                && !c.GetComponentInParent<Heightmap>() && !c.GetComponentInParent<Character>()) <= 1
                            && Mathf.Abs(ZoneSystem.instance.GetGroundHeight(p + Vector3.forward * 6f) - h)
                             + Mathf.Abs(ZoneSystem.instance.GetGroundHeight(p + Vector3.right * 6f) - h) <= 1.5f)
                        {
                            // Teleports to a point 0.3 m above the spot and keeps the current
                            // rotation.
                            pl.TeleportTo(p + Vector3.up * 0.3f, pl.transform.rotation, false);
                            Out("open spot " + p);
                            return;
                        }
                    }
                    ring += 15;
                }
                Out("wc3open: nothing found");
                return;
            }
            // 'wc3pos x y z' shifts the characters position, for reaching otherwise slippery terrain.
            case "wc3pos":
            {
                var pl = Player.m_localPlayer;
                // The three values are added to the current position, so "wc3pos 0 5 0" lifts the
                // player 5 m.
                pl.transform.position += new Vector3(float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                    float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture));
                Out("moved to " + pl.transform.position);
                return;
            }
            // 'wc3clear' removes leftover WC3 creatures and artifacts between test runs.
            case "wc3clear":
            {
                // Each query is copied with ToList before anything is destroyed. The three passes
                // remove WC3_ characters, then WC3_ pieces, then any network object whose name
                // starts with WC3_Lair, each through its ZNetView.
                foreach (var character in Character.GetAllCharacters().Where(c => c.name.StartsWith("WC3_")).ToList())
                    character.GetComponent<ZNetView>()?.Destroy();
                foreach (var pc in FindObjectsByType<Piece>(FindObjectsSortMode.None)
                             .Where(pc => pc.name.StartsWith("WC3_")).ToList())
                    pc.GetComponent<ZNetView>()?.Destroy();
                foreach (var v in FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                             .Where(v => v.name.StartsWith("WC3_Lair")).ToList())
                    v.Destroy();
                Out("cleared WC3 creatures");
                return;
            }
            // 'wc3give' a prefab, or a prefix: 'wc3give WC3_Item_Mushroom_*' gives every match.
            case "wc3give":
            {
                var inv = Player.m_localPlayer.GetInventory();
                // The optional third token is the count per item type, default 1; given counts
                // matching prefab types, not items.
                int n = parts.Length > 2 ? int.Parse(parts[2]) : 1; int given = 0;
                // With a trailing '*', the star is trimmed and any ItemDrop prefab whose name
                // starts with the rest matches; without it, only the exact name matches.
                var prefix = parts[1].TrimEnd('*');
                foreach (var p in ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<ItemDrop>()
                             && (parts[1].EndsWith("*") ? p.name.StartsWith(prefix) : p.name == parts[1])))
                { inv.AddItem(p, n); given++; }
                Out($"gave {given} item types");
                return;
            }
            // 'wc3inv' opens or closes the vanilla inventory/crafting screen.
            case "wc3inv":
                // "off" hides the screen; anything else, including no argument, shows it.
                if (parts.Length > 1 && parts[1] == "off") InventoryGui.instance.Hide();
                else InventoryGui.instance.Show(null, 1);
                Out("inventory " + (parts.Length > 1 && parts[1] == "off" ? "closed" : "open"));
                return;
            // 'wc3buildmenu' shows the hammer with the WC3 tab selected, for spotting build pieces.
            case "wc3buildmenu":
            {
                var pl = Player.m_localPlayer;
                var inv = pl.GetInventory();
                // Reuses a hammer already in the inventory; otherwise one is added and its last
                // stack is taken.
                var hammer = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == "Hammer");
                if (hammer == null)
                {
                    inv.AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
                    hammer = inv.GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == "Hammer");
                }
                if (!pl.IsItemEquiped(hammer)) pl.EquipItem(hammer);
                // The piece table is read from a player field by reflection; when it is still null
                // right after equipping, the command asks to be run again.
                var table = Traverse.Create(pl).Field("m_buildPieces").GetValue<PieceTable>();
                if (!table) { Out("no piece table yet, run again"); return; }
                if (!Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection();
                var lists = Traverse.Create(table).Field("m_availablePieces")
                    .GetValue<System.Collections.Generic.List<System.Collections.Generic.List<Piece>>>();
                // Steps through the categories at most 40 times and stops at the first whose
                // available pieces include a WC3_ piece; the guard ends the loop when no category
                // has one.
                for (int guard = 0; guard < 40; guard++)
                {
                    int idx = (int)table.GetSelectedCategory();
                    if (lists != null && idx < lists.Count && lists[idx].Any(x => x.name.StartsWith("WC3_")))
                    {
                        Out($"build menu on tab {idx}: {lists[idx].Count} pieces");
                        return;
                    }
                    table.NextCategory();
                }
                Out("build menu: WC3 tab not found");
                return;
            }
            // 'wc3icons' lists the icon sprite each WC3 prefab points at, plus attack ranges
            // and equip status effects.
            case "wc3icons":
            {
                var sb = new StringBuilder();
                // Scene prefabs and ObjectDB items are merged and Distinct drops repeats. Each
                // prefab is written by the first branch that fits: a piece shows its icon and
                // station, an item named ..._attack its two ranges, an item with an equip effect
                // its first icon and the effect, and any other item with icons its first icon.
                // Prefabs that fit no branch are left out.
                foreach (var p in ZNetScene.instance.m_prefabs.Concat(ObjectDB.instance.m_items)
                             .Where(p => p && p.name.StartsWith("WC3_")).Distinct())
                {
                    var pc = p.GetComponent<Piece>();
                    var ic = p.GetComponent<ItemDrop>();
                    if (pc) sb.Append(p.name + ": " + (pc.m_icon ? pc.m_icon.name : "none")
                        + " station=" + (pc.m_craftingStation ? pc.m_craftingStation.name : "none") + "\n");
                    else if (ic && p.name.EndsWith("_attack"))
                        sb.Append($"{p.name}: aiRange={ic.m_itemData.m_shared.m_aiAttackRange:0.00} hitRange={ic.m_itemData.m_shared.m_attack.m_attackRange:0.00}\n");
                    else if (ic && ic.m_itemData.m_shared.m_equipStatusEffect)
                        sb.Append(p.name + ": " + ic.m_itemData.m_shared.m_icons[0]?.name + " se=" + ic.m_itemData.m_shared.m_equipStatusEffect.name + "\n");
                    else if (ic && ic.m_itemData.m_shared.m_icons.Length > 0 && !p.name.Contains("_attack"))
                        sb.Append(p.name + ": " + ic.m_itemData.m_shared.m_icons[0]?.name + "\n");
                }
                Out("icons\n" + sb);
                return;
            }
            // 'wc3use' uses (consumes) an item from the local player's inventory, adding it first if missing.
            case "wc3use":
            {
                var pl = Player.m_localPlayer;
                var inv = pl.GetInventory();
                // Uses the first existing stack of that prefab, adding one item first when none is
                // held.
                var it = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == parts[1]);
                if (it == null) { inv.AddItem(ZNetScene.instance.GetPrefab(parts[1]), 1); it = inv.GetAllItems().First(i => i.m_dropPrefab && i.m_dropPrefab.name == parts[1]); }
                pl.UseItem(inv, it, true);
                Out("used " + parts[1]);
                return;
            }
            // 'wc3shaders' lists the shaders used by particle, trail and line renderers of all
            // prefabs, to find the right replacement shaders.
            case "wc3shaders":
            {
                // The key is the shader name plus its blend factors when the material has them, so
                // one shader used with different blending gets separate lines. Only the first
                // prefab, renderer and material seen for each key is kept as an example.
                var shaders = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var pr in ZNetScene.instance.m_prefabs.Where(p => p))
                    foreach (var r in pr.GetComponentsInChildren<Renderer>(true)
                                 .Where(r => r is ParticleSystemRenderer or TrailRenderer or LineRenderer))
                        foreach (var m in r.sharedMaterials.Where(m => m && m.shader))
                        {
                            var key = m.shader.name + (m.HasProperty("_SrcBlend")
                                ? $" src={m.GetFloat("_SrcBlend")} dst={m.GetFloat("_DstBlend")}" : "");
                            if (!shaders.ContainsKey(key)) shaders[key] = pr.name + "/" + r.name + "/" + m.name;
                        }
                // Reports which candidate shaders Shader.Find can resolve at runtime.
                var avail = string.Join(", ", new[]
                {
                    "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended",
                    "Particles/Standard Unlit", "Sprites/Default", "Unlit/Transparent"
                }.Select(n => n + "=" + (Shader.Find(n) ? "yes" : "no")));
                Out("shaders\n" + string.Join("\n", shaders.Select(kv => kv.Key + "  <- " + kv.Value))
                    + "\nfind: " + avail);
                return;
            }
            // 'wc3item' dumps attack and projectile settings of items whose name contains the word.
            case "wc3item":
            {
                var sb = new StringBuilder();
                // Matches item names containing the word, case-insensitively, and stops after 12.
                // Each line shows attack and AI range settings, followed by the components,
                // children and Projectile settings of its projectile and spawnOnTrigger prefabs.
                foreach (var p in ObjectDB.instance.m_items
                             .Where(p => p && p.name.IndexOf(parts[1], StringComparison.OrdinalIgnoreCase) >= 0).Take(12))
                {
                    var sh = p.GetComponent<ItemDrop>().m_itemData.m_shared;
                    var at = sh.m_attack;
                    sb.Append($"{p.name}: type={sh.m_itemType} skill={sh.m_skillType} atk={at.m_attackType} anim={at.m_attackAnimation} proj={(at.m_attackProjectile ? at.m_attackProjectile.name : "-")} "
                        + $"n={at.m_projectiles} vel={at.m_projectileVel} acc={at.m_projectileAccuracy} spawnOnTrigger={(at.m_spawnOnTrigger ? at.m_spawnOnTrigger.name : "-")} "
                        + $"eitr={at.m_attackEitr} hp%={at.m_attackHealthPercentage} st={at.m_attackStamina} aiRange={sh.m_aiAttackRange} aiMin={sh.m_aiAttackRangeMin} dmg={sh.m_damages.GetTotalDamage()}\n");
                    foreach (var proj in new[] { at.m_attackProjectile, at.m_spawnOnTrigger }.Where(g => g))
                    {
                        sb.Append("   " + proj.name + ": " + string.Join(",", proj.GetComponents<Component>().Select(c => c.GetType().Name))
                            + " children=" + string.Join(",", proj.transform.Cast<Transform>().Select(t => t.name)) + "\n");
                        var pr = proj.GetComponent<Projectile>();
                        if (pr) sb.Append($"   projectile spawnOnHit={(pr.m_spawnOnHit ? pr.m_spawnOnHit.name : "-")} ttl={pr.m_ttl} grav={pr.m_gravity} aoe={pr.m_aoe} hitFx={pr.m_hitEffects.m_effectPrefabs.Length}\n");
                        if (pr && pr.m_spawnOnHit)
                            sb.Append("   spawnOnHit comps: " + string.Join(",", pr.m_spawnOnHit.GetComponents<Component>().Select(c => c.GetType().Name)) + "\n");
                    }
                }
                Out("items\n" + sb);
                return;
            }
            // 'wc3comp <prefab> <component>' dumps a component's public field values.
            case "wc3comp":
            {
                // The name is looked up first as a scene prefab, then as an ObjectDB item, then as
                // the attack projectile of any item. The component is then found by its type name.
                var go = ZNetScene.instance.GetPrefab(parts[1]) ?? ObjectDB.instance.GetItemPrefab(parts[1])
                    ?? ObjectDB.instance.m_items.Select(i => i ? i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile : null).FirstOrDefault(p => p && p.name == parts[1]);
                var c = go ? go.GetComponent(parts[2]) : null;
                if (!c) { Out("wc3comp: not found"); return; }
                var sb = new StringBuilder();
                foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    var v = f.GetValue(c);
                    // Unity objects are tested first and shown by name, or as "null" when
                    // destroyed. Strings are excluded from the enumerable branch so they print
                    // whole, and other collections show their first 6 elements.
                    string s = v is UnityEngine.Object uo ? (uo ? uo.name : "null")
                        : v is System.Collections.IEnumerable en && !(v is string) ? "[" + string.Join(",", en.Cast<object>().Take(6).Select(x => x is UnityEngine.Object o ? (o ? o.name : "null") : x?.ToString())) + "]"
                        : v?.ToString();
                    sb.Append(f.FieldType.Name + " " + f.Name + " = " + s + "\n");
                }
                Out(parts[1] + "." + parts[2] + "\n" + sb);
                return;
            }
            // 'wc3fx' WC3_FX_<name> [radius] [distance] [loop]
            // Spawns an effect in front of the player and reports its emitter and renderer counts.
            case "wc3fx":
            {
                var pl = Player.m_localPlayer;
                // The second token goes to Fx.Prefab as its scale, default 2; the third is the
                // distance, default 6; "loop" anywhere in the line makes the effect loop.
                float scale = parts.Length > 2 ? float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : 2f;
                float dist = parts.Length > 3 ? float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture) : 6f;
                bool loop = parts.Contains("loop");
                var flat = Vector3.ProjectOnPlane(pl.GetLookDir(), Vector3.up).normalized;
                var spot = pl.transform.position + flat * dist;
                spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                var pref = Fx.Prefab(parts[1], scale, loop, true);
                // An unknown name is logged along with every name listed in Fx.Names.
                if (!pref) { Out("wc3fx: unknown " + parts[1] + "; have: " + string.Join(" ", Fx.Names)); return; }
                var f = Instantiate(pref, spot, Quaternion.LookRotation(-flat));
                // The fixed name is how wc3cam fx, wc3fxinfo and wc3fxclear find the effect; with
                // several present, the first two take whichever is found first, and wc3fxclear
                // removes all of them.
                f.name = "WC3FX_TEST";
                Out($"fx {parts[1]} at {spot}: {f.GetComponentsInChildren<ParticleSystem>().Length} emitters, {f.GetComponentsInChildren<Renderer>().Length} renderers");
                return;
            }
            // 'wc3fxinfo' dumps the live look of the test effect so colours and textures can be seen without screencaps.
            case "wc3fxinfo":
            {
                // Inspects the first object found with the test effect's name.
                var fxo = FindObjectsByType<Transform>(FindObjectsSortMode.None)
                    .FirstOrDefault(t => t && t.name == "WC3FX_TEST");
                if (!fxo) { Out("no fx"); return; }
                var fi = new StringBuilder();
                foreach (var r in fxo.GetComponentsInChildren<Renderer>())
                {
                    fi.Append($"{r.GetType().Name} {r.name} on={r.enabled && r.gameObject.activeInHierarchy} size={r.bounds.size} mats=");
                    // The "Legacy Shaders/Particles/" prefix is stripped to shorten the line; "-"
                    // means the material has no _TintColor.
                    foreach (var m in r.materials) fi.Append("[" + m.shader.name.Replace("Legacy Shaders/Particles/", "")
                        + " tex=" + (m.mainTexture ? m.mainTexture.name : "NONE")
                        + " tint=" + (m.HasProperty("_TintColor") ? m.GetColor("_TintColor").ToString() : "-") + "]");
                    // Renderers that also carry a ParticleSystem add their live particle count,
                    // playing state and world rotation; skinned meshes add vertex and bone counts.
                    var ps = r.GetComponent<ParticleSystem>();
                    if (ps) fi.Append($" particles={ps.particleCount} playing={ps.isPlaying} rot={r.transform.rotation.eulerAngles}");
                    if (r is SkinnedMeshRenderer smr)
                        fi.Append($" mesh={smr.sharedMesh?.vertexCount} bones={smr.bones.Length}");
                    fi.Append("\n");
                }
                Out("fxinfo\n" + fi);
                return;
            }
            case "wc3eitr":
            {
                var pl = Player.m_localPlayer;
                // The (float, bool) signature picks the SetMaxEitr overload for reflection;
                // AddEitr then fills the new maximum.
                Traverse.Create(pl).Method("SetMaxEitr", new[] { typeof(float), typeof(bool) }).GetValue(200f, false);
                pl.AddEitr(200);
                Out($"eitr {pl.GetEitr():0}/{pl.GetMaxEitr():0}");
                return;
            }
            case "wc3hp":
                // Lists every WC3_ character with its health, maximum and distance from the
                // player, rounded to whole numbers.
                Out("hp: " + string.Join(", ", Character.GetAllCharacters().Where(c => c.name.StartsWith("WC3_"))
                    .Select(c => $"{c.name.Replace("(Clone)", "")} {c.GetHealth():0}/{c.GetMaxHealth():0} d={Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position):0}")));
                return;
            case "wc3spells":
            {
                // Spell objects are short-lived, so this is a snapshot of whatever is alive.
                var spells = FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(v => v && (v.name.StartsWith("SB_") || v.name.StartsWith("PS_")))
                    .GroupBy(v => v.name.Replace("(Clone)", "")).Select(g => $"{g.Key} x{g.Count()}");
                // Groups live WC3 creatures by their cleaned name, so two skeletal mages appear as
                // "WC3_SkeletalMage x2".
                var created = Character.GetAllCharacters().Where(c => c.name.StartsWith("WC3_"))
                    .GroupBy(c => c.name.Replace("(Clone)", "")).Select(g => $"{g.Key} x{g.Count()}");
                Out("spells: " + string.Join(", ", spells) + " | creatures: " + string.Join(", ", created));
                return;
            }
            case "wc3dmg":
                // Enable runs on every wc3dmg call before the subcommand. "clear" empties the
                // entries, "detail [n]" shows n entries (default 30), and anything else prints the
                // summary.
                DamageLog.Enable();
                if (parts.Length > 1 && parts[1] == "clear")
                {
                    DamageLog.Entries.Clear();
                    Out("dmg log cleared");
                    return;
                }
                if (parts.Length > 1 && parts[1] == "detail")
                {
                    Out("dmg detail\n" + DamageLog.Detail(parts.Length > 2 ? int.Parse(parts[2]) : 30));
                    return;
                }
                Out("dmg\n" + DamageLog.Summary());
                return;
            case "wc3recipe":
            {
                // Uses the first recipe whose item prefab name matches exactly; "hand" is shown
                // when it needs no station.
                var rec = ObjectDB.instance.m_recipes.FirstOrDefault(x => x && x.m_item && x.m_item.name == parts[1]);
                if (!rec) { Out("no recipe for " + parts[1]); return; }
                Out($"{parts[1]} @ {(rec.m_craftingStation ? rec.m_craftingStation.name : "hand")} lvl {rec.m_minStationLevel}, "
                    + $"max quality {rec.m_item.m_itemData.m_shared.m_maxQuality}: "
                    + string.Join(", ", rec.m_resources.Select(q => $"{q.m_resItem?.name} {q.m_amount} (+{q.m_amountPerLevel}/lvl)")));
                return;
            }
            case "wc3fxclear":
                // Every test effect is collected first and then destroyed as a whole GameObject.
                foreach (var t in FindObjectsByType<Transform>(FindObjectsSortMode.None)
                             .Where(t => t && t.name == "WC3FX_TEST").Select(t => t.gameObject).ToList())
                    Destroy(t);
                Out("fx cleared");
                return;
            case "wc3se":
                // Lists the player's active status effect names and each equipped item as
                // prefab/type.
                Out("status: " + string.Join(", ", Player.m_localPlayer.GetSEMan().GetStatusEffects().Select(e => e.name))
                    + " | equipped: " + string.Join(", ", Player.m_localPlayer.GetInventory().GetEquippedItems()
                        .Select(i => i.m_dropPrefab?.name + "/" + i.m_shared.m_itemType)));
                return;
            case "wc3lairs":
            {
                var pl = Player.m_localPlayer;
                var b = new StringBuilder();
                int total = 0;
                // For each lair definition, the ZDOs with its prefab id are gathered from ZDOMan
                // and counted, and the nearest one is reported with its distance.
                foreach (var def in Defs.Lairs)
                {
                    var zdos = new System.Collections.Generic.List<ZDO>();
                    // Calls repeat, each continuing from cursor, until the iterative query returns
                    // true.
                    int cursor = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(def.Id, zdos, ref cursor)) { }
                    total += zdos.Count;
                    var near = zdos.OrderBy(z => Vector3.Distance(z.GetPosition(), pl.transform.position)).FirstOrDefault();
                    b.Append($"{def.Id}: {zdos.Count}" + (near != null
                        ? $" nearest {near.GetPosition()} ({Vector3.Distance(near.GetPosition(), pl.transform.position):0} m)" : "") + "\n");
                }
                Out($"lairs {total}\n{b}");
                return;
            }
            case "wc3hit":
            {
                var pl = Player.m_localPlayer;
                var lair = FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                    .Where(x => x.name.StartsWith("WC3_Lair"))
                    .OrderBy(x => Vector3.Distance(x.transform.position, pl.transform.position)).FirstOrDefault();
                if (!lair) { Out("wc3hit: no lair"); return; }
                // Builds a hit 1 m above the nearest lair with tool tier 10 and blunt damage taken
                // from the argument (default 100), credited to the player.
                var hit = new HitData { m_point = lair.transform.position + Vector3.up, m_dir = Vector3.forward, m_toolTier = 10 };
                hit.m_damage.m_blunt = parts.Length > 1 ? float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 100f;
                hit.SetAttacker(pl);
                lair.Damage(hit);
                // Health is read back from the lair's ZDO, with m_health as the fallback; it
                // prints -1 when there is no ZDO.
                float hp = lair.GetComponent<ZNetView>().GetZDO()?.GetFloat(ZDOVars.s_health, lair.m_health) ?? -1;
                Out($"hit {lair.name} for {hit.m_damage.m_blunt}: hp {hp:0}/{lair.m_health:0}");
                return;
            }
            default:
                // Plain commands run as console commands, so real vanilla commands (spawn, tp, xp, goto...) work too.
                if (Console.instance) Console.instance.TryRunCommand(line, false, true);
                else Out("console not ready");
                return;
        }
    }

    /// <summary>
    /// Reports the player's position and health, then every other character within the radius:
    /// distance, health, level, the clips on animator layer 0 with their weights, the AI target and
    /// speed. It then lists every WC3Corpse and the item drops within the radius.
    /// </summary>
    private void State(float radius)
    {
        Player player = Player.m_localPlayer;
        if (!player) { Out("state: no local player"); return; }
        var b = new StringBuilder();
        b.Append($"player {player.transform.position} hp {player.GetHealth():0}/{player.GetMaxHealth():0}\n");
        foreach (var ch in Character.GetAllCharacters().Where(c => c != player))
        {
            float d = Vector3.Distance(ch.transform.position, player.transform.position);
            if (d > radius) continue;
            var anim = ch.GetComponentInChildren<Animator>();
            string clip = "-";
            if (anim && anim.runtimeAnimatorController)
            {
                // "?" means the animator has a controller but no clip playing; "-" means it has no
                // controller.
                var ci = anim.GetCurrentAnimatorClipInfo(0);
                clip = ci.Length > 0 ? string.Join("+", ci.Select(x => $"{x.clip.name}:{x.weight:0.0}")) : "?";
            }
            var ai = ch.GetComponent<MonsterAI>();
            b.Append($"  {ch.name.Replace("(Clone)", "")} d={d:0.0} hp={ch.GetHealth():0}/{ch.GetMaxHealth():0} "
                + $"lvl={ch.GetLevel()} anim=[{clip}] target={(ai && ai.GetTargetCreature() ? ai.GetTargetCreature().name : "-")} "
                + $"vel={ch.GetVelocity().magnitude:0.0}\n");
        }
        // Corpses are listed at any distance; the radius is not applied to them.
        foreach (var c in FindObjectsByType<WC3Corpse>(FindObjectsSortMode.None))
            b.Append($"  corpse {c.name.Replace("(Clone)", "")} d={Vector3.Distance(c.transform.position, player.transform.position):0.0}\n");
        // Drops are grouped by shared item name and their stacks summed, so two drops of 3 and 2
        // show "x5".
        var drops = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(i => Vector3.Distance(i.transform.position, player.transform.position) < radius)
            .GroupBy(i => i.m_itemData.m_shared.m_name)
            .Select(g => $"{g.Key} x{g.Sum(i => i.m_itemData.m_stack)}");
        b.Append("  drops: " + string.Join(", ", drops) + "\n");
        Out("state\n" + b);
    }
}
