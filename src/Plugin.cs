/*
 * Adds an admin-menu button to the pause menu and re-spaces the pause column so added buttons fit.
 * At load, Awake installs the Harmony patches, then Init registers Build with MenuLib, which
 * creates the button only for the host, single player, or a moderator that a companion mod allows.
 * The CreateREPOButton prefix then moves any button labelled "Admin Menu" to a y derived from the
 * Main Menu button. When a pause page starts, the Postfix measures the vanilla buttons; one frame
 * later a coroutine removes a duplicate admin button and spreads every button within that vertical
 * span evenly. Reflection lookups run once and are cached in static fields for the session.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AdminMenuButtonPositionFix
{
    // Adds the Admin Menu button here directly, so the separate AdminMenuButton mod
    // can be uninstalled. The button opens RepoAdminMenu through its public toggle.
    internal static class AdminButton
    {
        /// <summary>
        /// Init checks that this GUID is loaded before registering anything. Plugin also declares
        /// it as a soft dependency, so when present it is ordered to load first.
        /// </summary>
        internal const string RepoAdminMenuGuid = "proferabg.REPO.RepoAdminMenu";
        private const string Label = "Admin Menu";
        /// <summary>
        /// Name given to the created GameObject. HideDuplicates looks for it to tell whether this
        /// mod's button is on a page. It differs from the other mod's button name, so only the
        /// other button is ever removed.
        /// </summary>
        private const string ObjectName = "Button - Admin Menu (BrineNo)";
        private const string SharePermissionsGuid = "RED.SharePermissions";
        private const string LateJoinPlusGuid = "brineno.repo.latejoinplus";

        private static ConfigEntry<bool> _show;
        /// <summary>
        /// _toggleLooked stays true after a failed lookup, so the reflection search runs at most
        /// once and a null _toggle leaves the button doing nothing.
        /// </summary>
        private static MethodInfo _toggle;
        private static bool _toggleLooked;
        private static bool _loggedDuplicate;
        /// <summary>
        /// Built by reflection in ModeratorMayOpen. Null means that mod is absent or its members
        /// weren't found; either delegate returning true is enough.
        /// </summary>
        private static Func<bool> _lateJoinPlusMay;
        private static Func<bool> _moderatorMay;
        private static bool _moderatorLooked;

        internal static void Init(ConfigFile config)
        {
            // Bound even when the admin mod is missing, so the setting still appears in the config
            // file. Build reads the value on every call, so a change applies to the next pause
            // menu built.
            _show = config.Bind("Admin Menu Button", "ShowButton", true,
                "Add an Admin Menu button to the pause menu (host or single player only) " +
                "that opens RepoAdminMenu.");
            // Without the admin mod, nothing is registered, so Build never runs and the button
            // never appears.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RepoAdminMenuGuid))
            {
                Plugin.Log.LogWarning("RepoAdminMenu isn't installed, so there's no Admin Menu button.");
                return;
            }
            // Build runs as an escape-menu callback and receives the parent the button goes into.
            MenuAPI.AddElementToEscapeMenu(Build);
        }

        private static void Build(Transform parent)
        {
            try
            {
                if (_show == null || !_show.Value) return;
                if (SemiFunc.MenuLevel()) return; // main menu, not pause: no stray button there
                if (!SemiFunc.IsMasterClientOrSingleplayer() && !ModeratorMayOpen()) return; // host/SP, or an allowed moderator
                // The position passed here is replaced by AdminMenuButtonRepositionPatch.Prefix,
                // which matches on the same label text. The name is set afterwards so
                // HideDuplicates can find this button.
                MenuAPI.CreateREPOButton(Label, Open, parent, new Vector2(126f, 94f))
                    .gameObject.name = ObjectName;
            }
            catch (Exception e)
            {
                // Failures are logged and kept inside Build, so they cost only this button.
                Plugin.Log.LogWarning("Couldn't add the Admin Menu button: " + e.Message);
            }
        }

        // Moderators get the button too when LateJoinPlus or SharePermissions allows them
        // the admin menu; both are looked up by name so neither is a dependency.
        private static bool ModeratorMayOpen()
        {
            // Lookups run on the first call only. The flag is set before them, so a lookup that
            // throws is not retried on later pause menus.
            if (!_moderatorLooked)
            {
                _moderatorLooked = true;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(LateJoinPlusGuid))
                {
                    try
                    {
                        Type relay = AccessTools.TypeByName("LateJoinPlus.Moderation.AdminRelay");
                        MethodInfo may = relay != null ? AccessTools.PropertyGetter(relay, "MayOpen") : null;
                        if (may != null)
                        {
                            // The getter is static, so it is invoked with no target; its result is
                            // unboxed to bool each time the delegate runs.
                            _lateJoinPlusMay = () => (bool)may.Invoke(null, null);
                            Plugin.Log.LogInfo("LateJoinPlus found: its moderators allowed the Admin Menu get the Admin Menu button too.");
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogDebug("LateJoinPlus moderator check not found (" + e.Message + ").");
                    }
                }
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(SharePermissionsGuid))
                {
                    try
                    {
                        Type actions = AccessTools.TypeByName("SharePermissions.UI.ModerationActions");
                        Type caps = AccessTools.TypeByName("SharePermissions.Players.ModeratorCaps");
                        Type hostCaps = AccessTools.TypeByName("SharePermissions.Players.HostCapabilities");
                        // LocalMay is looked up with the caps enum as its single parameter type,
                        // so an overload with another signature is not picked.
                        MethodInfo may = actions != null && caps != null ? AccessTools.Method(actions, "LocalMay", new Type[] { caps }) : null;
                        MethodInfo hostAllows = hostCaps != null ? AccessTools.PropertyGetter(hostCaps, "AdminMenu") : null;
                        // The enum value is built by name rather than by number, so it matches
                        // whatever value the other assembly gives AdminMenu.
                        object adminMenuCap = caps != null && caps.IsEnum && Enum.IsDefined(caps, "AdminMenu") ? Enum.Parse(caps, "AdminMenu") : null;
                        if (may != null && hostAllows != null && adminMenuCap != null)
                        {
                            // The argument array is allocated once and reused by every call of the
                            // delegate.
                            object[] args = new object[] { adminMenuCap };
                            // Both must hold: the host must allow the admin menu at all, and the
                            // local player must have that capability. The && skips the second call
                            // when the first is false.
                            _moderatorMay = () => (bool)hostAllows.Invoke(null, null) && (bool)may.Invoke(null, args);
                            Plugin.Log.LogInfo("SharePermissions found: moderators allowed the admin menu get the Admin Menu button too.");
                        }
                        else
                        {
                            Plugin.Log.LogWarning("SharePermissions is installed, but its moderator check wasn't found on this version; the Admin Menu button stays host-only.");
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Couldn't read SharePermissions' moderator check (" + e.Message + "); the Admin Menu button stays host-only.");
                    }
                }
            }
            try
            {
                // Either source allowing is enough. With neither found, this is false and the
                // button stays host-only.
                return (_lateJoinPlusMay != null && _lateJoinPlusMay()) || (_moderatorMay != null && _moderatorMay());
            }
            catch
            {
                // A delegate that throws when called, for example on an invalid cast of its
                // result, counts as not allowed.
                return false;
            }
        }

        private static void Open()
        {
            try
            {
                // Resolved on the first click rather than at load, so the admin mod's types only
                // need to exist by then.
                if (!_toggleLooked)
                {
                    _toggleLooked = true;
                    Type t = AccessTools.TypeByName("RepoAdminMenu.Menu");
                    _toggle = t != null ? AccessTools.Method(t, "toggleMenu") : null;
                    if (_toggle == null)
                        Plugin.Log.LogWarning("Couldn't find RepoAdminMenu's menu; the Admin Menu button can't open it on this RepoAdminMenu version.");
                }
                // Static call with no arguments; when _toggle is null, the click does nothing.
                _toggle?.Invoke(null, null);
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the TargetInvocationException that Invoke wraps around
                // errors thrown inside the toggle.
                Plugin.Log.LogWarning("Couldn't open the admin menu: " + e.GetBaseException().Message);
            }
        }

        // Safety net: if the separate AdminMenuButton mod is still installed it adds
        // its own admin button, which would double up with this one. Hide any such
        // button in the menu this page lives in.
        internal static void HideDuplicates(Transform parent)
        {
            // Requiring this mod's button first means the other mod's button is never removed from
            // a page where this one wasn't created, so the page never loses both.
            if (parent == null || parent.Find(ObjectName) == null) return; // we didn't add one here
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                // Matches only that exact name, so this mod's longer-named button is never
                // touched. The activeSelf check skips buttons already hidden on an earlier pass.
                if (child.name == "Button - Admin Menu" && child.gameObject.activeSelf)
                {
                    // Destroy takes effect only at the end of the frame, so deactivating first
                    // hides the button at once. ColumnButtons skips inactive objects, so it also
                    // leaves this button out of the re-layout that follows. The deferred destroy
                    // keeps childCount stable during this loop.
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                    // Logged once per session, however many pages have a duplicate.
                    if (!_loggedDuplicate)
                    {
                        _loggedDuplicate = true;
                        Plugin.Log.LogInfo("Hid the Admin Menu button from the separate AdminMenuButton mod; this mod has its own now, so that one can be uninstalled.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// MenuLib is required by both patches and the button, while the admin mod is optional and only
    /// gates the button.
    /// </summary>
    [BepInPlugin(GUID, "Admin Menu Button Position Fix", "1.5.4")]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(AdminButton.RepoAdminMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "brineno.repo.adminmenubuttonfix";
        internal static ManualLogSource Log;

        private void Awake()
        {
            // Set first because the patches and AdminButton all log through this static.
            Log = Logger;
            // Patches go in before Init registers Build, so the position prefix is active for the
            // first admin button created.
            new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
            AdminButton.Init(Config);
            Log.LogInfo("Admin Menu Button Position Fix loaded.");
        }
    }

    /// <summary>
    /// Runs before every MenuLib button created through this exact overload, but acts only on
    /// buttons labelled "Admin Menu", whichever mod creates them.
    /// </summary>
    [HarmonyPatch(typeof(MenuLib.MenuAPI), nameof(MenuLib.MenuAPI.CreateREPOButton),
        new Type[] { typeof(string), typeof(Action), typeof(Transform), typeof(Vector2) })]
    internal static class AdminMenuButtonRepositionPatch
    {
        // The Mods button's y; the admin button goes halfway between it and Main Menu.
        private const float ModsButtonY = 65f;
        // Used when the parent has no Main Menu button; it equals the position Build requests.
        private const float FallbackY = 94f;

        private static void Prefix(string text, Transform parent, ref Vector2 localPosition)
        {
            // This text must equal AdminButton.Label for this mod's own button to be moved.
            if (text != "Admin Menu") return;
            float adminY = FallbackY;
            float? mainY = FindSiblingY(parent, "Menu Button - Main Menu");
            // Example: with Main Menu at y 125, adminY is (65 + 125) / 2 = 95, halfway between
            // that button and ModsButtonY.
            if (mainY.HasValue) adminY = (ModsButtonY + mainY.Value) / 2f;
            else Plugin.Log.LogWarning("Couldn't find Main Menu button to measure against; using fallback position.");
            // Replacing the ref argument changes where MenuLib places the button; x is fixed
            // whatever was passed in.
            localPosition = new Vector2(126f, adminY);
        }

        // Returns the local y of the first direct child with exactly this name, or null when
        // parent is null or no child matches. Inactive children count too.
        private static float? FindSiblingY(Transform parent, string childName)
        {
            if (parent == null) return null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform t = parent.GetChild(i);
                if (t.name == childName) return t.localPosition.y;
            }
            return null;
        }
    }

    /// <summary>
    /// Runs after Start on each pause page as it is created.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageEsc), "Start")]
    internal static class EscMenuRelayoutPatch
    {
        /// <summary>
        /// Largest horizontal distance from the main menu x at which a button still counts as part
        /// of the column.
        /// </summary>
        private const float ColumnXTolerance = 40f;

        /// <summary>
        /// Resolved lazily by OriginalPosition; it may stay null for the whole session.
        /// </summary>
        private static AccessTools.FieldRef<MenuButton, Vector2> _originalPosition;
        private static bool _originalPositionResolved;
        /// <summary>
        /// Limits the column dump to the first re-layout of the session.
        /// </summary>
        private static bool _loggedDiagnostics;

        private static void Postfix(MenuPageEsc __instance)
        {
            try
            {
                // Without the main menu transform, there is no column x or parent to measure.
                if (__instance.mainMenuRectTransform == null) return;
                // Measure the vanilla buttons now; the re-layout itself runs a frame
                // later, once other buttons may have been added, and skips if
                // LateJoinPlus owns the menu.
                List<MenuButton> vanilla = ColumnButtons(__instance).Where(IsVanilla).ToList();
                // Two vanilla buttons are needed to give the span a top and a bottom; with fewer,
                // the range would be empty or zero.
                if (vanilla.Count < 2)
                {
                    Plugin.Log.LogWarning($"Only found {vanilla.Count} vanilla pause menu button(s); leaving the layout alone.");
                    return;
                }
                // Taken from vanilla buttons only, before the wait, so the span the re-layout
                // fills stays the vanilla one however many buttons join.
                float topY = vanilla.Max(b => b.transform.localPosition.y);
                float bottomY = vanilla.Min(b => b.transform.localPosition.y);
                // Its count is the baseline that Relayout compares against to decide whether any
                // button joined.
                HashSet<MenuButton> vanillaSet = new HashSet<MenuButton>(vanilla);
                // The coroutine runs on the page itself, so Unity stops it if the page's object is
                // destroyed.
                __instance.StartCoroutine(RelayoutNextFrame(__instance, topY, bottomY, vanillaSet));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Couldn't schedule pause menu re-layout: " + e.Message);
            }
        }

        private static System.Collections.IEnumerator RelayoutNextFrame(
            MenuPageEsc page, float topY, float bottomY, HashSet<MenuButton> vanilla)
        {
            // Waits one frame so buttons created later in the page's setup exist before the column
            // is measured again.
            yield return null;
            try
            {
                // The page may have been destroyed during the wait (level change,
                // menu closed).
                if (page == null || page.mainMenuRectTransform == null) yield break;
                // Duplicates are removed first so the hidden button isn't counted among the column
                // buttons.
                AdminButton.HideDuplicates(page.mainMenuRectTransform.parent);
                // LateJoinPlus lays the column out itself while it owns it.
                if (LateJoinPlusOwnsColumn(page))
                {
                    Plugin.Log.LogDebug("LateJoinPlus owns this pause column; skipping re-layout.");
                    yield break;
                }
                Relayout(page, topY, bottomY, vanilla);
            }
            catch (Exception e)
            {
                // Logs the full exception, stack included, unlike the other handlers.
                Plugin.Log.LogError($"Pause menu re-layout failed, leaving buttons where they are: {e}");
            }
        }

        private static bool IsVanilla(MenuButton button)
        {
            // The name alone decides what is vanilla, so any button with another name is treated
            // as an added one and only re-spaced.
            switch (button.name)
            {
                case "Menu Button - Continue":
                case "Menu Button - Settings":
                case "Menu Button - Customize":
                case "Menu Button - Main Menu":
                case "Menu Button - Quit game":
                case "Menu Button - Self Destruct":
                case "Menu Button - Active moons":
                    return true;
                default: return false;
            }
        }

        // LateJoinPlus's own claim on this page, checked by type name so we don't
        // depend on its assembly.
        private static bool LateJoinPlusOwnsColumn(MenuPageEsc page)
        {
            // Returns false when the mod isn't loaded or has no instance, so the re-layout runs.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("brineno.repo.latejoinplus", out var info)
                || info.Instance == null) return false;
            // The type comes from that plugin's own assembly, found through its instance, so no
            // reference to it is needed.
            Type type = info.Instance.GetType().Assembly.GetType("LateJoinPlus.Menu.PauseColumn");
            if (type == null) return false;
            Component column = page.GetComponent(type);
            var prop = type.GetProperty("OwnsLayout");
            // The column counts as owned only if the page carries that component and its
            // OwnsLayout reads true. A non-bool value makes the cast throw, which the caller's
            // catch logs, and no re-layout runs.
            return column != null && prop != null && (bool)prop.GetValue(column, null);
        }

        // Buttons currently sharing the main menu column's x position, in hierarchy
        // order (hierarchy order is for enumeration only; callers re-sort by y).
        private static List<MenuButton> ColumnButtons(MenuPageEsc page)
        {
            Transform parent = page.mainMenuRectTransform.parent;
            // The main menu button's parent and x position define the column.
            float columnX = page.mainMenuRectTransform.localPosition.x;
            List<MenuButton> result = new List<MenuButton>();
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                // Inactive buttons, including duplicates just hidden, are left out.
                if (!child.gameObject.activeInHierarchy) continue;
                // Example: with the main menu at x 126, a button at x 160 is included (34 ≤ 40),
                // and one at x 170 is not.
                if (child.TryGetComponent(out MenuButton button)
                    && Mathf.Abs(child.localPosition.x - columnX) <= ColumnXTolerance)
                    result.Add(button);
            }
            return result;
        }

        private static void Relayout(MenuPageEsc page, float topY, float bottomY, HashSet<MenuButton> vanilla)
        {
            // This runs on a coroutine a frame later (RelayoutNextFrame), so these may
            // have been destroyed during the wait.
            if (page == null || page.mainMenuRectTransform == null) return;
            LogDiagnosticsOnce(page, topY, bottomY, vanilla);

            // Only buttons within the vanilla column's span are spaced; buttons above
            // topY or below bottomY stay put.
            List<MenuButton> candidates = ColumnButtons(page)
                .Where(b => b.transform.localPosition.y <= topY + 0.5f && b.transform.localPosition.y >= bottomY - 0.5f)
                .OrderByDescending(b => b.transform.localPosition.y).ToList();

            // Nothing joined (so far): leave the page exactly as vanilla set it.
            if (candidates.Count <= vanilla.Count) return;

            // Writing the stored field too keeps MenuButton's own copy in step with the moved
            // transform. When the field wasn't found, only the transform moves.
            AccessTools.FieldRef<MenuButton, Vector2> originalPosition = OriginalPosition();
            // Count exceeds vanilla's count of at least 2, so it is at least 3 and the divisor is
            // never zero. Example: top 200, bottom 0 and six buttons give rowStep 40, with rows at
            // 200, 160, 120, 80, 40 and 0.
            float rowStep = (topY - bottomY) / (candidates.Count - 1);
            for (int i = 0; i < candidates.Count; i++)
            {
                Transform t = candidates[i].transform;
                Vector3 local = t.localPosition;
                // The first and last rows keep the vanilla extremes, so extra buttons tighten the
                // spacing instead of extending the column.
                local.y = topY - rowStep * i;
                t.localPosition = local;
                if (originalPosition != null)
                    originalPosition(candidates[i]) = new Vector2(local.x, local.y);
            }
        }

        // One-off visibility into what the column actually looks like when this fires.
        private static void LogDiagnosticsOnce(MenuPageEsc page, float topY, float bottomY, HashSet<MenuButton> vanilla)
        {
            if (_loggedDiagnostics) return;
            _loggedDiagnostics = true;
            Transform parent = page.mainMenuRectTransform.parent;
            var lines = new List<string>();
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                // Lists every button under the parent, including inactive and off-column ones, so
                // buttons the re-layout skipped are visible too.
                if (!child.TryGetComponent(out MenuButton button)) continue;
                Vector3 p = child.localPosition;
                lines.Add($"'{child.name}' ({p.x:0.#}, {p.y:0.#})"
                    + (vanilla.Contains(button) ? " vanilla" : "")
                    + (child.gameObject.activeInHierarchy ? "" : " inactive"));
            }
            Plugin.Log.LogInfo($"Pause menu column {topY:0.#} to {bottomY:0.#}, "
                + $"main menu x={page.mainMenuRectTransform.localPosition.x:0.#}. Buttons: " + string.Join("; ", lines));
        }

        // Resolved once, on first use.
        private static AccessTools.FieldRef<MenuButton, Vector2> OriginalPosition()
        {
            if (!_originalPositionResolved)
            {
                _originalPositionResolved = true;
                // Throws when MenuButton has no such field. The flag is already set, so the
                // warning appears only once and null is returned from then on.
                try { _originalPosition = AccessTools.FieldRefAccess<MenuButton, Vector2>("originalButtonPosition"); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("MenuButton.originalButtonPosition not found; positions may reset if a button "
                        + "re-sizes. (" + e.Message + ")");
                }
            }
            return _originalPosition;
        }
    }
}
