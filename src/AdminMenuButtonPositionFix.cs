using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using UnityEngine;

namespace AdminMenuButtonPositionFix;

// The Admin Menu button, now a feature inside this mod (previously the separate AdminMenuButton
// mod, which this supersedes).
internal static class AdminButton {
    internal const string RepoAdminMenuGuid = "proferabg.REPO.RepoAdminMenu";
    private const string Label = "Admin Menu";

    // Named apart from the old mod's "Button - Admin Menu" so duplicates can be told from ours.
    private const string ObjectName = "Button - Admin Menu (BrineNo)";

    private static ConfigEntry<bool>? _show;
    private static MethodInfo? _toggle;
    private static bool _toggleLooked;
    private static bool _loggedDuplicate;

    // Moderator access: LateJoinPlus and SharePermissions, when installed, are asked whether this
    // client may open the admin menu.
    private const string SharePermissionsGuid = "RED.SharePermissions";
    private const string LateJoinPlusGuid = "brineno.repo.latejoinplus";
    private static Func<bool>? _lateJoinPlusMay;
    private static Func<bool>? _moderatorMay;
    private static bool _moderatorLooked;

    internal static void Init(ConfigFile config) {
        _show = config.Bind("Admin Menu Button", "ShowButton", true,
            "Add an Admin Menu button to the pause menu (host or single player only) that opens RepoAdminMenu.");
        // Without the menu to open, a button would be a dead end, so only add one when it's there.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(RepoAdminMenuGuid)) {
            Plugin.Log.LogWarning("RepoAdminMenu isn't installed, so there's no Admin Menu button.");
            return;
        }
        MenuAPI.AddElementToEscapeMenu(Build);
    }

    private static void Build(Transform parent) {
        try {
            // A null entry or a false value both mean no button. The setting is read on every
            // build, so a change takes effect the next time the menu opens.
            if (_show is not { Value: true }) return;
            // No button is added on menu levels.
            if (SemiFunc.MenuLevel()) return;

            // The host always gets the button; anyone else only when a moderation mod allows it.
            if (!SemiFunc.IsMasterClientOrSingleplayer() && !ModeratorMayOpen()) return;

            // The position passed here is overwritten by AdminMenuButtonRepositionPatch's prefix,
            // because the label matches.
            var button = MenuAPI.CreateREPOButton(Label, Open, parent, new Vector2(126f, 94f));
            button.gameObject.name = ObjectName;
        } catch (Exception e) {
            Plugin.Log.LogWarning("Couldn't add the Admin Menu button: " + e.Message);
        }
    }

    // True when one of the installed moderation mods (LateJoinPlus, SharePermissions) says this
    // client is a moderator for the admin menu.
    private static bool ModeratorMayOpen() {
        // Resolved once per session by reflection. After the first call, later calls only invoke
        // the cached delegates.
        if (!_moderatorLooked) {
            _moderatorLooked = true;
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(LateJoinPlusGuid)) {
                try {
                    var adminRelay = AccessTools.TypeByName("LateJoinPlus.Moderation.AdminRelay");
                    var may = adminRelay is null ? null : AccessTools.PropertyGetter(adminRelay, "MayOpen");
                    if (may is not null) {
                        _lateJoinPlusMay = () => (bool)may.Invoke(null, null)!;
                        Plugin.Log.LogInfo("LateJoinPlus found: its moderators allowed the Admin Menu get the Admin Menu button too.");
                    }
                } catch (Exception e) {
                    Plugin.Log.LogDebug("LateJoinPlus moderator check not found (" + e.Message + ").");
                }
            }
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(SharePermissionsGuid)) {
                try {
                    var ui = AccessTools.TypeByName("SharePermissions.UI.ModerationActions");
                    var caps = AccessTools.TypeByName("SharePermissions.Players.ModeratorCaps");
                    var hostCaps = AccessTools.TypeByName("SharePermissions.Players.HostCapabilities");
                    var may = ui is not null && caps is not null
                        ? AccessTools.Method(ui, "LocalMay", new[] { caps }) : null;
                    var hostAllows = hostCaps is not null ? AccessTools.PropertyGetter(hostCaps, "AdminMenu") : null;
                    // Look AdminMenu up by name rather than counting on a specific order.
                    object? capability = caps is not null && caps.IsEnum && Enum.IsDefined(caps, "AdminMenu")
                        ? Enum.Parse(caps, "AdminMenu") : null;
                    if (may is not null && hostAllows is not null && capability is not null) {
                        // Both checks must pass: the host's AdminMenu setting, then this client's
                        // AdminMenu capability. The enum value is boxed once and reused for each
                        // call.
                        _moderatorMay = () => (bool)hostAllows.Invoke(null, null)! && (bool)may.Invoke(null, new object[] { capability })!;
                        Plugin.Log.LogInfo("SharePermissions found: moderators allowed the admin menu get the Admin Menu button too.");
                    } else {
                        Plugin.Log.LogWarning("SharePermissions is installed, but its moderator check wasn't found on this version; the Admin Menu button stays host-only.");
                    }
                } catch (Exception e) {
                    Plugin.Log.LogWarning("Couldn't read SharePermissions' moderator check (" + e.Message + "); the Admin Menu button stays host-only.");
                }
            }
        }
        try {
            // Either mod granting access is enough. Any exception from the reflected calls counts
            // as no access.
            return (_lateJoinPlusMay is { } latePlusMay && latePlusMay()) || (_moderatorMay is { } moderatorMay && moderatorMay());
        } catch {
            return false;
        }
    }

    private static void Open() {
        try {
            // The lookup runs only once, even when it fails, so a missing method logs one warning
            // rather than one on every click.
            if (!_toggleLooked) {
                _toggleLooked = true;
                var menu = AccessTools.TypeByName("RepoAdminMenu.Menu");
                _toggle = menu is not null ? AccessTools.Method(menu, "toggleMenu") : null;
                if (_toggle is null) Plugin.Log.LogWarning("Couldn't find RepoAdminMenu's menu; the Admin Menu button can't open it on this RepoAdminMenu version.");
            }
            _toggle?.Invoke(null, null);
        } catch (Exception e) {
            // The base exception is logged, because reflection wraps the target's own exception in
            // a TargetInvocationException.
            Plugin.Log.LogWarning("Couldn't open the admin menu: " + e.GetBaseException().Message);
        }
    }

    // The old AdminMenuButton mod may still be installed; when this mod's button is present,
    // the old one's button is removed so the menu doesn't show two.
    internal static void HideDuplicates(Transform? parent) {
        if (parent == null) return;
        // Only removes the old mod's button when ours exists. If this client isn't allowed the
        // button or ShowButton is off, the old one stays as the only way in.
        if (parent.Find(ObjectName) == null) return; // ours isn't there, nothing to stand in for
        for (int i = 0; i < parent.childCount; i++) {
            Transform child = parent.GetChild(i);
            // Matches the old mod's exact name. Ours is named differently, so it can never match
            // here.
            if (child.name != "Button - Admin Menu") continue;
            if (!child.gameObject.activeSelf) continue;
            // Deactivated right away because Destroy only takes effect at the end of the frame.
            // Until then, activeInHierarchy checks in the same frame would still count it.
            child.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(child.gameObject);
            if (!_loggedDuplicate) {
                _loggedDuplicate = true;
                Plugin.Log.LogInfo("Hid the Admin Menu button from the separate AdminMenuButton mod; this mod has its own now, so that one can be uninstalled.");
            }
        }
    }
}

[BepInPlugin(GUID, "Admin Menu Button Position Fix", "1.5.1")]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(AdminButton.RepoAdminMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "brineno.repo.adminmenubuttonfix";
    internal static ManualLogSource Log = null!;

    private void Awake()
    {
        Log = Logger;
        // Patches are applied before Init registers the builder, so the reposition prefix is
        // already in place when the first button is built.
        new Harmony(GUID).PatchAll(Assembly.GetExecutingAssembly());
        AdminButton.Init(Config);
        Log.LogInfo("Admin Menu Button Position Fix loaded.");
    }
}

// Places the "Admin Menu" button midway between the Mods and Main Menu buttons.
[HarmonyPatch(typeof(MenuAPI), nameof(MenuAPI.CreateREPOButton), new[] { typeof(string), typeof(Action), typeof(Transform), typeof(Vector2) })]
internal static class AdminMenuButtonRepositionPatch
{
    private const float ModsButtonY = 65f;
    private const float FallbackY = 94f;
    private const float ButtonX = 126f; // the column the menu's own buttons sit in

    // Prefix + reassigning localPosition, so the button is created where it belongs.
    private static void Prefix(string text, Transform parent, ref Vector2 localPosition)
    {
        // CreateREPOButton is patched for every caller, so only the Admin Menu label is moved.
        // This string has to match AdminButton's Label.
        if (text != "Admin Menu") return;

        float y = FallbackY;
        float? mainY = FindSiblingY(parent, "Menu Button - Main Menu");
        if (mainY is not null) {
            // The first term is a fixed Mods height and the second is the measured Main Menu
            // height. For example, a measured Main Menu y of 123 gives (65 + 123) / 2 = 94, which
            // matches FallbackY.
            y = (ModsButtonY + mainY.Value) / 2f; // midway between Mods and Main Menu
        } else {
            Plugin.Log.LogWarning("Couldn't find Main Menu button to measure against; using fallback position.");
        }

        localPosition = new Vector2(ButtonX, y);
    }

    private static float? FindSiblingY(Transform? parent, string childName)
    {
        if (parent == null) return null;

        for (int i = 0; i < parent.childCount; i++) {
            Transform child = parent.GetChild(i);
            if (child.name == childName) {
                return child.localPosition.y;
            }
        }

        return null;
    }
}

// Re-lays the pause menu's button column out once the Admin Menu button (added by AdminButton
// through MenuLib.MenuAPI.AddElementToEscapeMenu) has joined it, spacing all buttons evenly
// across the span the page's own buttons take up.
[HarmonyPatch(typeof(MenuPageEsc), "Start")]
internal static class EscMenuRelayoutPatch
{
    // Only buttons within this distance of the main menu's x are part of the column.
    private const float ColumnXTolerance = 40f;

    // MenuButton keeps its own copy of its position; kept in sync below so a moved button
    // doesn't snap back to its old place.
    private static AccessTools.FieldRef<MenuButton, Vector2>? _originalPosition;
    private static bool _originalPositionResolved;

    private static bool _loggedDiagnostics;

    private static void Postfix(MenuPageEsc __instance)
    {
        try {
            if (__instance.mainMenuRectTransform == null) return;

            List<MenuButton> buttons = ColumnButtons(__instance);
            // With fewer than two buttons there is no span to spread across.
            if (buttons.Count < 2) {
                Plugin.Log.LogWarning($"Only found {buttons.Count} vanilla pause menu button(s); leaving the layout alone.");
                return;
            }

            // The vanilla column's span, from the extremes of those buttons only.
            float topY = buttons.Max(b => b.transform.localPosition.y);
            float bottomY = buttons.Min(b => b.transform.localPosition.y);

            // Kept as the vanilla set, so its count can tell later whether anything joined the
            // column.
            var vanilla = new HashSet<MenuButton>(buttons);

            // The Admin Menu button isn't there yet at this point, so the relayout waits a frame.
            __instance.StartCoroutine(RelayoutNextFrame(__instance, topY, bottomY, vanilla));
        } catch (Exception e) {
            Plugin.Log.LogError("Couldn't schedule pause menu re-layout: " + e.Message);
        }
    }

    private static IEnumerator RelayoutNextFrame(MenuPageEsc page, float topY, float bottomY, HashSet<MenuButton> vanilla)
    {
        // Waits one frame, because the button added through AddElementToEscapeMenu doesn't exist
        // yet when Start's postfix runs.
        yield return null;
        try {
            // Remove the old mod's duplicate button first, so it isn't laid out with ours.
            AdminButton.HideDuplicates(page.mainMenuRectTransform!.transform.parent);
            Relayout(page, topY, bottomY, vanilla);
        } catch (Exception e) {
            Plugin.Log.LogError($"Pause menu re-layout failed, leaving buttons where they are: {e}");
        }
    }

    private static List<MenuButton> ColumnButtons(MenuPageEsc page)
    {
        Transform parent = page.mainMenuRectTransform!.transform.parent;
        float mainMenuX = page.mainMenuRectTransform.localPosition.x;
        var buttons = new List<MenuButton>();

        for (int i = 0; i < parent.childCount; i++) {
            Transform child = parent.GetChild(i);
            // Inactive buttons and those far from the main menu's x are left out, so hidden or
            // off-column elements don't skew the span.
            if (child.gameObject.activeInHierarchy
                && child.TryGetComponent<MenuButton>(out MenuButton button)
                && Mathf.Abs(child.localPosition.x - mainMenuX) <= ColumnXTolerance) {
                buttons.Add(button);
            }
        }

        return buttons;
    }

    private static void Relayout(MenuPageEsc page, float topY, float bottomY, HashSet<MenuButton> vanilla)
    {
        if (page == null || page.mainMenuRectTransform == null) return;

        LogDiagnosticsOnce(page, topY, bottomY, vanilla);

        List<MenuButton> column = ColumnButtons(page)
            .Where(b => b.transform.localPosition.y <= topY + 0.5f && b.transform.localPosition.y >= bottomY - 0.5f)
            .OrderByDescending(b => b.transform.localPosition.y)
            .ToList();

        // Counting buttons works because ours is placed inside the vanilla span, so it passes the
        // filter above. If nothing joined the column, the buttons keep their vanilla spacing.
        if (column.Count <= vanilla.Count) return; // nothing added to the column

        AccessTools.FieldRef<MenuButton, Vector2>? originalPosition = OriginalPosition();
        // Spreads the buttons evenly from topY down to bottomY, so the top and bottom buttons stay
        // where they were. For example, a span of 150 down to -30 with five buttons gives (150 -
        // -30) / 4 = 45, which puts them at 150, 105, 60, 15 and -30. column.Count is at least
        // vanilla.Count + 1, which is at least 3, so the divisor is never zero.
        float spacing = (topY - bottomY) / (column.Count - 1);
        for (int i = 0; i < column.Count; i++) {
            Transform t = column[i].transform;
            Vector3 pos = t.localPosition;
            pos.y = topY - spacing * i;
            t.localPosition = pos;
            if (originalPosition != null) {
                // Keeps the button's stored position in step with the move. If the accessor wasn't
                // found, only localPosition moves.
                originalPosition(column[i]) = new Vector2(pos.x, pos.y);
            }
        }
    }

    private static void LogDiagnosticsOnce(MenuPageEsc page, float topY, float bottomY, HashSet<MenuButton> vanilla)
    {
        // Logs the whole layout only on the first relayout of the session, to avoid log spam on
        // every pause.
        if (_loggedDiagnostics) return;
        _loggedDiagnostics = true;

        Transform parent = page.mainMenuRectTransform!.transform.parent;
        var lines = new List<string>();
        for (int i = 0; i < parent.childCount; i++) {
            Transform child = parent.GetChild(i);
            if (child.TryGetComponent<MenuButton>(out MenuButton button)) {
                Vector3 p = child.localPosition;
                lines.Add($"'{child.name}' ({p.x:0.#}, {p.y:0.#})"
                    + (vanilla.Contains(button) ? " vanilla" : "")
                    + (child.gameObject.activeInHierarchy ? "" : " inactive"));
            }
        }

        Plugin.Log.LogInfo($"Pause menu column {topY:0.#} to {bottomY:0.#}, main menu x={page.mainMenuRectTransform!.transform.localPosition.x:0.#}. Buttons: " + string.Join("; ", lines));
    }

    private static AccessTools.FieldRef<MenuButton, Vector2>? OriginalPosition()
    {
        // Resolved a single time, so a missing field warns once and after that returns null.
        if (!_originalPositionResolved) {
            _originalPositionResolved = true;
            try {
                _originalPosition = AccessTools.FieldRefAccess<MenuButton, Vector2>("originalButtonPosition");
            } catch (Exception e) {
                Plugin.Log.LogWarning("MenuButton.originalButtonPosition not found; positions may reset if a button re-sizes. (" + e.Message + ")");
            }
        }
        return _originalPosition;
    }
}
