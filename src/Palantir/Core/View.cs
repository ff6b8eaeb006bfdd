/*
 * Drives a single Palantir object. On load it records its network id, names itself and finds its
 * interaction sphere. Each frame it mirrors the shared eye flag onto its visuals, handles the
 * pairing keybind and, while the local player is viewing, pins that player and enforces the time
 * limit. StartViewing checks state and pairing, then PrepareAndActivate fades, hides the player
 * 1000m below, loads the remote zones through ZoneLoader and sets the static IsViewing and
 * ActiveView. StopViewing undoes this behind a fade through DeactivateAndRestore, EmergencyStop at
 * once.
 */
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using UnityEngine.UI;

namespace Palantir.Core
{
	/// <summary>
	/// Handles Palantir viewing and pairing interactions.
	/// Must be attached to the Palantir prefab.
	/// </summary>
	public class View : MonoBehaviour
	{
		/// <summary>
		/// Shared by all instances, so each Palantir named in this session takes the next pool
		/// entry. The modulo wraps it: with 64 entries, the 65th named Palantir gets index 0,
		/// "Crimson".
		/// </summary>
		private static int _nameIndex;
		private GameObject _effectsObject;

		private GameObject _eyeObject;

		/// <summary>
		/// Where the viewer is held each frame while viewing: the original spot lowered by 1000m,
		/// with the original facing.
		/// </summary>
		private Vector3 _frozenPlayerPosition;
		/// <summary>
		/// The pre-viewing position that both stop paths put the player back to.
		/// </summary>
		private Vector3 _restorePlayerPosition;
		private Quaternion _frozenPlayerRotation;
		/// <summary>
		/// ZNet reference position captured before the override is applied, restored on either exit
		/// path.
		/// </summary>
		private Vector3 _savedReferencePosition;

		/// <summary>
		/// True during either fade coroutine. It blocks G, the death, target and timeout checks,
		/// and StopViewing, so the two coroutines cannot overlap.
		/// </summary>
		private bool _isTransitioning;
		private ZNetView? _nview;
		private GameObject? _sphereObject;

		/// <summary>
		/// Remote Palantir being viewed, copied from the pairing in StartViewing. It is resolved
		/// through ZDOMan on each use, so a removed remote Palantir shows up as a null ZDO.
		/// </summary>
		private ZDOID _targetPalantirId = ZDOID.None;
		private ZDOID _thisPalantirId = ZDOID.None;
		private Player? _viewer;
		private float _viewStartTime;
		/// <summary>
		/// Last seen eye flag, so the eye sound plays only on the false-to-true change.
		/// </summary>
		private bool _wasEyeActive;

		private string _uniqueName = "";

		// Random name pool for Palantiri
		private static readonly string[] NamePool = {
			"Crimson", "Azure", "Mystic", "Shadow", "Radiant", "Twilight", "Ember", "Frost", "Storm", "Dawn",
			"Dusk", "Lunar", "Solar", "Void", "Ethereal", "Arcane", "Celestial", "Obsidian", "Pearl", "Sapphire",
			"Ruby", "Emerald", "Amber", "Onyx", "Ivory", "Ebony", "Silver", "Golden", "Copper", "Bronze",
			"Iron", "Steel", "Verdant", "Cobalt", "Violet", "Scarlet", "Indigo", "Jade", "Coral", "Opal",
			"Topaz", "Garnet", "Quartz", "Amethyst", "Citrine", "Turquoise", "Malachite", "Jasper", "Agate", "Beryl",
			"Zircon", "Peridot", "Aquamarine", "Moonstone", "Sunstone", "Bloodstone", "Obsidian", "Granite", "Marble", "Slate",
			"Flint", "Basalt", "Pumice", "Shale"
		};

		/// <summary>
		/// Static because only the local player views; they tell other code whether viewing is
		/// active and through which Palantir.
		/// </summary>
		public static bool IsViewing { get; private set; }
		public static View? ActiveView { get; private set; }
		/// <summary>
		/// First Palantir picked with the pairing key. It is static so the selection survives
		/// moving to a second Palantir, whose own View completes the pair.
		/// </summary>
		private static ZDOID _firstPalantirIdForPairing = ZDOID.None;
		public static ZDOID PairingTarget { get; set; } = ZDOID.None;

		private void Awake()
		{
			_nview = GetComponent<ZNetView>();
			// With no valid network view the method stops here, leaving the id as None and no name
			// or sphere; Update and UpdateHoverText test validity again.
			if (_nview == null || !_nview.IsValid())
			{
				return;
			}

			_thisPalantirId = _nview.GetZDO().m_uid;
			Connection.StoreOwnCameraPosition(_nview);

			// Keep the local zone alive
			Vector2i zone = ZoneSystem.GetZone(transform.position);
			ZoneSystem.instance.PokeLocalZone(zone);

			// Assign unique name
			if (_nview.GetZDO().GetString("Palantir_Name", "") == "")
			{
				// The name lives in the ZDO so every client and later load reads the same one;
				// only a ZDO without a name draws from the pool.
				_uniqueName = NamePool[_nameIndex % NamePool.Length];
				_nameIndex++;
				_nview.GetZDO().Set("Palantir_Name", _uniqueName);
			}
			else
			{
				_uniqueName = _nview.GetZDO().GetString("Palantir_Name", "Unknown");
			}

			// Try several common naming conventions for the interaction sphere
			_sphereObject = transform.Find("New/Palantir/Palantir")?.gameObject;
			if (_sphereObject == null)
			{
				_sphereObject = transform.Find("Palantir/Palantir")?.gameObject;
			}
			if (_sphereObject == null)
			{
				_sphereObject = transform.Find("New/Palantir")?.gameObject;
			}
			if (_sphereObject == null)
			{
				// Last fallback: the first child named Palantir whose parent is also named
				// Palantir.
				Transform[] allTransforms = GetComponentsInChildren<Transform>();
				foreach (Transform t in allTransforms)
				{
					if (t.name == "Palantir" && t.parent != null && t.parent.name == "Palantir")
					{
						_sphereObject = t.gameObject;
						break;
					}
				}
			}

			if (_sphereObject != null)
			{
				// Missing components are added, so the sphere shows UpdateHoverText's output and
				// links back to this View.
				HoverText? ht = _sphereObject.GetComponent<HoverText>();
				if (ht == null)
				{
					ht = _sphereObject.AddComponent<HoverText>();
				}

				SphereReference? sr = _sphereObject.GetComponent<SphereReference>();
				if (sr == null)
				{
					sr = _sphereObject.AddComponent<SphereReference>();
				}
				sr.view = this;
			}
			else
			{
				PalantirPlugin.PalantirLogger.LogWarning("Palantir prefab missing 'Palantir' interaction sphere child object!");
			}

			// Effects and eye start hidden; Update turns them on from the ZDO eye flag.
			_effectsObject = transform.Find("Effects")?.gameObject;
			if (_effectsObject != null)
			{
				_effectsObject.SetActive(false);
			}

			_eyeObject = transform.Find("Eye")?.gameObject;
			if (_eyeObject != null)
			{
				_eyeObject.SetActive(false);
			}
		}

		private void Update()
		{
			// Keep the local zone alive every frame
			if (_nview != null && _nview.IsValid())
			{
				Vector2i zone = ZoneSystem.GetZone(transform.position);
				ZoneSystem.instance.PokeLocalZone(zone);

				// The flag is written by whichever client views through this Palantir, so every
				// client's copy shows the eye.
				bool currentEye = _nview.GetZDO().GetBool("Palantir_EyeActive", false);
				if (currentEye && !_wasEyeActive)
				{
					if (Palantir.Registration.Effect.EyeSFX != null)
					{
						GameObject eyeSfx = UnityEngine.Object.Instantiate(Palantir.Registration.Effect.EyeSFX, transform.position, Quaternion.identity);
						// If this Palantir is the one the local player looks through, the sound
						// goes on the viewblock layer, as PrepareAndActivate does with the remote
						// object itself.
						if (ActiveView != null && ActiveView.GetTargetZDO() == _nview.GetZDO())
							SetLayerRecursively(eyeSfx, LayerMask.NameToLayer("viewblock"));
					}
				}
				_wasEyeActive = currentEye;

				// Toggled only on change, so SetActive is not called every frame.
				if (_eyeObject != null && _eyeObject.activeSelf != currentEye)
				{
					_eyeObject.SetActive(currentEye);
				}

				if (_effectsObject != null && _effectsObject.activeSelf != currentEye)
				{
					_effectsObject.SetActive(currentEye);
				}
			}

			// Runs on every View each frame. CheckPairingInput returns unless the hovered object
			// belongs to this View, so one key press is handled by one instance.
			CheckPairingInput();

			// _viewer is set only on the View the local player started, so pinning and limits run
			// there alone.
			if (_viewer == null || !IsViewing) return;

			// Pin the player to the frozen position.
			_viewer.transform.position = _frozenPlayerPosition;
			_viewer.transform.rotation = _frozenPlayerRotation;

			// During fades the player stays pinned but cannot exit and is not timed out.
			if (_isTransitioning) return;

			if (Input.GetKeyDown(KeyCode.G))
			{
				StopViewing();
				return;
			}

			if (_viewer.IsDead())
			{
				StopViewing();
				return;
			}

			if (GetTargetZDO() == null)
			{
				_viewer.Message(MessageHud.MessageType.Center, "The remote Palantir is gone");
				StopViewing();
				return;
			}

			// t is the share of allowed time used: 30s into a 60s limit gives 0.5 for corruption
			// and overlay. The timer starts only once zones have loaded. A limit of 0 stops
			// viewing on the first frame after the transition.
			float elapsed = Time.time - _viewStartTime;
			float max = Palantir.Registration.Config.MaxUsageTime.Value;
			float t = elapsed / max;

			Corruption.Scale(_viewer, t);
			Overlay.SetIntensity(t);

			if (elapsed >= max)
			{
				_viewer.Message(MessageHud.MessageType.Center, "The Palantir's power overwhelms you!");
				StopViewing();
			}
		}

		private void OnDestroy()
		{
			// Only the active View tears down, and it does so without fades because the object is
			// being destroyed.
			if (ActiveView == this)
			{
				EmergencyStop();
			}
		}

		/// <summary>
		/// Fresh lookup per call; null once the remote Palantir's ZDO no longer exists.
		/// </summary>
		public ZDO? GetTargetZDO() => ZDOMan.instance.GetZDO(_targetPalantirId);

		/// <summary>
		/// Null when the remote object is not instantiated on this client.
		/// </summary>
		public ZNetView? GetTargetNView() => ZNetScene.instance.FindInstance(GetTargetZDO());

		/// <summary>
		/// Connection keys the stored camera position by the viewing Palantir's own id, not the
		/// target's. Returns zero when nothing is being viewed.
		/// </summary>
		public static Vector3 GetTargetCameraPosition()
        {
            if (ActiveView == null) return Vector3.zero;
            return Connection.GetTargetCameraPosition(ActiveView._thisPalantirId);
        }

		public void UpdateHoverText(Piece? piece)
		{
			if (_nview == null || !_nview.IsValid()) return;

			bool isPaired = Connection.IsPaired(_thisPalantirId);
			bool isActive = _nview.GetZDO().GetBool("Palantir_Active", false);
			bool isDebug = Player.m_debugMode;

			string status = isPaired ? "<color=green>Paired</color>" : "<color=yellow>Unpaired</color>";
			// "Active - In Use" replaces the paired status, but the paired name and prompts are
			// still appended.
			if (isActive) {
				status = "<color=#00FFFF>Active - In Use</color>";
			}

			string text = "Palantir (" + _uniqueName + ")\nStatus: " + status;

			if (isPaired)
			{
				var pairedId = Connection.GetPairedPalantir(_thisPalantirId);
				if (pairedId != ZDOID.None)
				{
					var pairedZdo = ZDOMan.instance.GetZDO(pairedId);
					if (pairedZdo != null)
					{
						string pairedName = pairedZdo.GetString("Palantir_Name", "Unknown");
						text += "\nPaired with: <color=#00FFFF>" + pairedName + "</color>";
					}
				}
			}

			if (IsViewing)
			{
				text += "\n[<color=yellow><b>G</b></color>] Exit viewing";
			}
			else if (isPaired)
			{
				text += "\n[<color=yellow><b>$KEY_Use</b></color>] Start viewing";
			}

			// Show pairing prompts when pairing is allowed
			bool canPair = !(Palantir.Registration.Config.RequireDebugModeForPairing?.Value ?? false) || isDebug;
			if (canPair)
			{
				// One of three prompts, chosen from the shared selection: none selected, this one
				// selected, or another waiting to pair with this one.
				if (_firstPalantirIdForPairing == ZDOID.None)
				{
					text += "\n[<color=yellow><b>Alt+F</b></color>] Select for pairing";
				}
				else if (_firstPalantirIdForPairing == _thisPalantirId)
				{
					text += "\n<color=#00FFFF>First Palantir selected</color>";
				}
				else
				{
					text += "\n[<color=yellow><b>Alt+F</b></color>] Pair with selected";
				}
			}

			if (_sphereObject != null)
			{
				HoverText? ht = _sphereObject.GetComponent<HoverText>();
				if (ht != null)
				{
					ht.m_text = text;
				}
			}
		}

		public void StartViewing(Player player)
		{
			// Checks run in order. An existing viewer returns silently. An in-use flag or a
			// missing global key triggers ApplyRejection. A missing pairing or zero camera
			// position only shows a message. _viewer is set before the coroutine, so repeat calls
			// return here.
			if (_viewer != null) return;

			// Block while already in use
			if (_nview != null && _nview.IsValid() && _nview.GetZDO().GetBool("Palantir_Active", false))
			{
				ApplyRejection(player, "This Palantir is already in use!");
				return;
			}

			// Only players holding the required key may use it
			string? requiredKey = Palantir.Registration.Config.RequiredGlobalKey?.Value;
			if (!string.IsNullOrEmpty(requiredKey) && !player.HaveUniqueKey(requiredKey))
			{
				string rejectMsg = Palantir.Registration.Config.RejectionMessage?.Value ?? "The Palantir rejects you! Defeat the required boss first.";
				ApplyRejection(player, rejectMsg);
				return;
			}

			ZDOID paired = Connection.GetPairedPalantir(_thisPalantirId);
			if (paired == ZDOID.None)
			{
				player.Message(MessageHud.MessageType.Center, "This Palantir is not connected to another");
				return;
			}

			_targetPalantirId = paired;
			Vector3 cameraPos = Connection.GetTargetCameraPosition(_thisPalantirId);

			// A zero stored camera position is treated as a broken pairing.
			if (cameraPos == Vector3.zero)
			{
				player.Message(MessageHud.MessageType.Center, "Palantir not properly paired - re-pair them");
				return;
			}

			_viewer = player;

			StartCoroutine(PrepareAndActivate(player, cameraPos));
		}

		private void ApplyRejection(Player player, string message)
		{
			// Each later part is config-driven and skipped when off: damage above zero, a named
			// status effect, a push force and a named effect prefab.
			player.Message(MessageHud.MessageType.Center, message);

			// Knockback damage
			float damage = Palantir.Registration.Config.KnockbackDamage?.Value ?? 20f;
			if (damage > 0f) {
				var hit = new HitData();
				hit.m_damage.m_damage = damage;
				hit.m_point = player.transform.position;
				// Points from this Palantir to the player, so the hit drives the player away.
				hit.m_dir = (player.transform.position - transform.position).normalized;
				hit.SetAttacker(null);
				player.Damage(hit);
			}

			// Knockback status effect
			string effectName = Palantir.Registration.Config.KnockbackStatusEffect?.Value ?? "";
			if (!string.IsNullOrEmpty(effectName)) {
				// Status effects are looked up by the stable hash of the configured name.
				StatusEffect? se = ObjectDB.instance?.GetStatusEffect(effectName.GetStableHashCode());
				if (se != null) {
					player.GetSEMan().AddStatusEffect(se, true);
				} else {
					PalantirPlugin.PalantirLogger.LogWarning("Status effect '" + effectName + "' not found in ObjectDB!");
				}
			}

			// Knockback physical force
			Vector3 dirPhysical = (player.transform.position - transform.position).normalized;
			// y is overwritten after normalising, adding lift. A player due east gives (1, 0.5,
			// 0); with force 10 that is a velocity change of (10, 5, 0) regardless of mass.
			dirPhysical.y = 0.5f;
			float forcePhysical = Palantir.Registration.Config.KnockbackForce?.Value ?? 10f;
			Rigidbody rb = player.GetComponent<Rigidbody>();
			if (rb != null) {
				rb.AddForce(dirPhysical * forcePhysical, ForceMode.VelocityChange);
			}

			// Knockback VFX / SFX
			string fxName = Palantir.Registration.Config.KnockbackEffectName?.Value ?? "";
			if (!string.IsNullOrEmpty(fxName)) {
				GameObject? fxPrefab = ZNetScene.instance.GetPrefab(fxName);
				if (fxPrefab != null) {
					UnityEngine.Object.Instantiate(fxPrefab, transform.position, Quaternion.identity);
				} else {
					PalantirPlugin.PalantirLogger.LogWarning("Knockback effect '" + fxName + "' not found in ZNetScene!");
				}
			}
		}

		private IEnumerator PrepareAndActivate(Player player, Vector3 cameraPos)
		{
			// Set first so Update and StopViewing leave the player alone until the final fade-out.
			_isTransitioning = true;

			// The minimum transition time counts from right now, so the
			// fade-in occurs within it rather than adding on top.
			float overlayStart = Time.unscaledTime;
			yield return Media.FadeIn(0.6f);

			// Remember where to put the player back, then freeze them
			// 1000m below their current position.
			_frozenPlayerPosition = player.transform.position;
			_restorePlayerPosition = _frozenPlayerPosition;
			_frozenPlayerPosition.y -= 1000f;
			_frozenPlayerRotation = player.transform.rotation;

			// Save original reference position so StopViewing can restore it.
			_savedReferencePosition = ZNet.instance.GetReferencePosition();

			// Both the remote area and the spot under the hidden player go into ForcedZones. The
			// reference position then moves to the camera, and a peer sync is forced.
			ZoneLoader.AddTargetArea(cameraPos);
			ZoneLoader.AddPreserveZone(_frozenPlayerPosition);
			ZoneLoader.RequestPrepare(cameraPos);
			ZoneLoader.SetRefPosOverride(cameraPos);
			ZoneLoader.ForcePeerSync();

			// Wait (up to 15 seconds) for the remote zones to be prepared
			// and loaded on this client.
			float waited = 0f;
			// Ready needs three things: the server's ack, the centre zone in the client's zone
			// table, and the active area loaded. On the server, RequestPrepare sets the ack at
			// once.
			Vector2i centerZone = ZoneSystem.GetZone(cameraPos);
			while (waited < 15f)
			{
				bool centerLoaded = ZoneSystem.instance.m_zones.ContainsKey(centerZone);
				if (ZoneLoader.IsZoneReady() && centerLoaded
					&& ZoneSystem.instance.IsActiveAreaLoaded())
				{
					break;
				}
				waited += Time.unscaledDeltaTime;
				yield return null;
			}
			// After 15 seconds viewing starts anyway, with only this warning.
			if (waited >= 15f)
				PalantirPlugin.PalantirLogger.LogWarning(
					$"Remote zone load timed out ({ZoneLoader.LoadedZoneCount()}/{ZoneLoader.ForcedZones.Count} zones, ready={ZoneLoader.IsZoneReady()})");

			// Start timer AFTER zones are loaded so the usage window
			// reflects actual viewing time.
			_viewStartTime = Time.time;
			IsViewing = true;
			ActiveView = this;
			ActivateEffect(true);

			Corruption.ApplyTo(player);

			Overlay.Show();

			// Show the eye on the remote Palantir so others can see
			// that someone is looking through it.
			ZDO? targetZdo = GetTargetZDO();
			if (targetZdo != null)
			{
				targetZdo.Set("Palantir_EyeActive", true);
				ZNetView targetView = GetTargetNView();
				if (targetView != null)
				{
					SetLayerRecursively(targetView.gameObject, LayerMask.NameToLayer("viewblock"));
				}
			}

			// Marks this Palantir in use, which makes StartViewing reject anyone else.
			if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set("Palantir_Active", true);

			// Hold for the remainder of the configured minimum duration.
			// A value of 0 disables the hold.
			float minDuration = Palantir.Registration.Config.TransitionMinDuration?.Value ?? 0f;
			float fadeOutDuration = 0.6f;
			// Time already spent and the coming fade-out are subtracted. A 3s minimum with 1.4s
			// elapsed leaves 3 − 1.4 − 0.6 = 1.0s of hold; a negative result skips the wait.
			float remaining = minDuration - (Time.unscaledTime - overlayStart) - fadeOutDuration;
			if (remaining > 0f) yield return new WaitForSecondsRealtime(remaining);

			yield return Media.FadeOut(fadeOutDuration);

			// Cleared only after the fade-out; from here G and the limits apply.
			_isTransitioning = false;
			player.Message(MessageHud.MessageType.Center, "Viewing through Palantir...");
		}

		public void StopViewing()
		{
			if (_viewer == null) return;
			// Ignored while a fade runs, so a second coroutine cannot start.
			if (_isTransitioning) return;

			StartCoroutine(DeactivateAndRestore());
		}

		public void EmergencyStop()
		{
			// Runs only once IsViewing is set. It does the same teardown as DeactivateAndRestore,
			// but synchronously and without the fade-in.
			if (!IsViewing) return;

			IsViewing = false;
			ActiveView = null;
			_isTransitioning = false;

			Player? player = _viewer;
			// Cleared before restoring, so this View stops counting as in use at once.
			_viewer = null;

			if (player != null)
			{
				player.transform.position = _restorePlayerPosition;
				player.transform.rotation = _frozenPlayerRotation;
				Corruption.RemoveFrom(player);
			}

			Overlay.Hide();
			Media.Reset();
			ActivateEffect(false);

			ZDO? targetZdo = GetTargetZDO();
			if (targetZdo != null) targetZdo.Set("Palantir_EyeActive", false);
			if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set("Palantir_Active", false);

			if (ZNet.instance != null) ZNet.instance.SetReferencePosition(_savedReferencePosition);
			// Reset clears both the forced zones and the reference-position override.
			ZoneLoader.Reset();
			ZoneLoader.ForcePeerSync();
		}

		private IEnumerator DeactivateAndRestore()
		{
			// Only StopViewing starts this, after checking that _viewer is not null.
			Player viewer = _viewer!;
			_isTransitioning = true;

			// The remote eye is cleared and the remote object returned to the piece layer before
			// the fade, so other clients see the eye close at once.
			ZDO? targetZdo = GetTargetZDO();
			if (targetZdo != null)
			{
				targetZdo.Set("Palantir_EyeActive", false);
				ZNetView targetView = GetTargetNView();
				if (targetView != null)
				{
					SetLayerRecursively(targetView.gameObject, LayerMask.NameToLayer("piece"));
				}
			}

			yield return Media.FadeIn(0.5f);

			// Global state, overlay and player position change while the screen is dark.
			IsViewing = false;
			ActiveView = null;
			ActivateEffect(false);

			Overlay.Hide();

			if (viewer != null)
			{
				Corruption.RemoveFrom(viewer);
			}

			if (viewer != null)
			{
				viewer.transform.position = _restorePlayerPosition; // Put player back
				viewer.transform.rotation = _frozenPlayerRotation;
				viewer.Message(MessageHud.MessageType.Center, "Palantir connection severed");
			}

			// Restores the saved reference position, drops the override and forced zones, then
			// pushes a sync.
			ZNet.instance.SetReferencePosition(_savedReferencePosition);
			ZoneLoader.ClearRefPosOverride();
			ZoneLoader.Clear();
			ZoneLoader.ForcePeerSync();

			if (_nview != null && _nview.IsValid()) _nview.GetZDO().Set("Palantir_Active", false);
			_viewer = null;
			// The View is usable again before the final fade-out finishes.
			_isTransitioning = false;

			// A short real-time pause with the screen dark before fading back in.
			yield return new WaitForSecondsRealtime(0.2f);

			yield return Media.FadeOut(0.5f);
		}

		private void CheckPairingInput()
		{
			if (Player.m_localPlayer == null)
			{
				return;
			}

			bool isDebug = Player.m_debugMode;
			bool canPair = !(Palantir.Registration.Config.RequireDebugModeForPairing?.Value ?? false) || isDebug;
			if (!canPair)
			{
				return;
			}

			// Falls back to Alt+F when no config entry exists. Every modifier must be held and the
			// main key pressed this frame.
			var pairingKeybind = Palantir.Registration.Config.PairingKeybind?.Value ?? new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt);
			bool modifiersPressed = true;
			foreach (KeyCode modifier in pairingKeybind.Modifiers)
			{
				if (!Input.GetKey(modifier))
				{
					modifiersPressed = false;
					break;
				}
			}

			if (!modifiersPressed || !Input.GetKeyDown(pairingKeybind.MainKey))
			{
				return;
			}

			GameObject? hoverObject = Player.m_localPlayer.GetHoverObject();
			if (hoverObject == null)
			{
				return;
			}

			// GetComponentInParent lets any child, such as the sphere, count as hovering this
			// View.
			var hoveredView = hoverObject.GetComponentInParent<View>();
			if (hoveredView != this)
			{
				return;
			}

			if (_nview == null || !_nview.IsValid())
			{
				return;
			}

			ZDOID thisZDO = _nview.GetZDO().m_uid;

			// A first press stores this id in the static selection. A press on a different
			// Palantir pairs the two, and a second press on the same one cancels the selection.
			if (_firstPalantirIdForPairing == ZDOID.None)
			{
				_firstPalantirIdForPairing = thisZDO;
				PairingTarget = thisZDO;
				Player.m_localPlayer.Message(MessageHud.MessageType.Center, "First Palantir selected (" + _uniqueName + ") - select another to pair");
			}
			else
			{
				if (_firstPalantirIdForPairing == thisZDO)
				{
					Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Cannot pair a Palantir with itself");
					_firstPalantirIdForPairing = ZDOID.None;
				}
				else
				{
					string firstPalantirName = "Unknown";
					var firstZDO = ZDOMan.instance.GetZDO(_firstPalantirIdForPairing);
					if (firstZDO != null)
					{
						firstPalantirName = firstZDO.GetString("Palantir_Name", "Unknown");
					}

					// After pairing, both hover texts are rebuilt at once; the first Palantir's
					// only if it is instantiated on this client.
					Connection.ManualPair(_firstPalantirIdForPairing, thisZDO);

					// Update hover text on both paired palantiri
					this.UpdateHoverText(null);
					var firstNView = ZNetScene.instance.FindInstance(_firstPalantirIdForPairing);
					if (firstNView != null)
					{
						var firstView = firstNView.GetComponent<View>();
						if (firstView != null)
						{
							firstView.UpdateHoverText(null);
						}
					}

					Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Palantiri paired: " + firstPalantirName + " <-> " + _uniqueName);

					// Both statics are cleared, so the next press starts a new pairing.
					_firstPalantirIdForPairing = ZDOID.None;
					PairingTarget = ZDOID.None;
				}
			}
		}

		private void ActivateEffect(bool active)
		{
			// Play or stop all child particle systems
			ParticleSystem[] particles = GetComponentsInChildren<ParticleSystem>();
			foreach (ParticleSystem ps in particles) {
				if (active) ps.Play();
				else ps.Stop();
			}
		}

		/// <summary>
		/// Depth-first: sets the layer of the object and every descendant.
		/// </summary>
		private void SetLayerRecursively(GameObject obj, int layer)
		{
			obj.layer = layer;
			foreach (Transform child in obj.transform) {
				SetLayerRecursively(child.gameObject, layer);
			}
		}

		/// <summary>
		/// Put on the sphere child so code that reaches the sphere can find its View.
		/// </summary>
		public class SphereReference : MonoBehaviour
		{
			public View? view;
		}
	}
}
