/*
 * Stand-ins for the companion mods that the plugin finds by GUID and by type name: RepoAdminMenu,
 * LateJoinPlus and SharePermissions. Each holds its plugin class and the members the plugin looks
 * up, answering from state that the example or a test sets.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using UnityEngine;

namespace RepoAdminMenu
{
    [BepInPlugin("proferabg.REPO.RepoAdminMenu", "RepoAdminMenu", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class Menu
    {
        private static readonly ManualLogSource Log = new ManualLogSource("RepoAdminMenu");
        private static bool _open;

        public static void toggleMenu()
        {
            _open = !_open;
            Log.LogInfo(_open ? "Admin menu opened." : "Admin menu closed.");
        }
    }
}

namespace LateJoinPlus
{
    [BepInPlugin("brineno.repo.latejoinplus", "LateJoinPlus", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace LateJoinPlus.Moderation
{
    public static class AdminRelay
    {
        public static bool MayOpen { get; set; }
    }
}

namespace LateJoinPlus.Menu
{
    public class PauseColumn : MonoBehaviour
    {
        public bool OwnsLayout { get; set; }
    }
}

namespace SharePermissions
{
    [BepInPlugin("RED.SharePermissions", "SharePermissions", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace SharePermissions.Players
{
    [Flags]
    public enum ModeratorCaps
    {
        None = 0,
        AdminMenu = 1
    }

    public static class HostCapabilities
    {
        public static bool AdminMenu { get; set; }
    }
}

namespace SharePermissions.UI
{
    public static class ModerationActions
    {
        public static SharePermissions.Players.ModeratorCaps LocalCaps { get; set; }

        public static bool LocalMay(SharePermissions.Players.ModeratorCaps caps) => (LocalCaps & caps) == caps;
    }
}
