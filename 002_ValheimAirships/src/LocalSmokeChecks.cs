/*
 * Holds the state for a Unity MonoBehaviour of smoke checks: a baseline of the player's pose,
 * health, god and ghost flags, ground attachment, debug day, time and wind; a separate set for a
 * recovery start, including inventory items and stacks; and counters of checks and failures.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace ValheimAirships
{
    internal sealed partial class LocalSmokeChecks : MonoBehaviour
    {
        private bool qaBaselineCaptured;
        private QaFoodSnapshot qaFoodSnapshot;

        /// <summary>
        /// Kept as a constant so every use shares one spelling of the flag.
        /// </summary>
        private const string RecoverStartFlag =
            "-airships-qa-recover-start";

        private bool recoveryArgumentsChecked;
        private bool recoveryRequested;
        private bool recoveryStopped;
        private Player recoveryPlayer;
        private Vector3 recoveryOriginal;
        private Vector3 recoveryIcon;
        private Vector3 recoveryTarget;
        private Quaternion recoveryRotation;
        private bool recoveryGod;
        private bool recoveryGhost;
        private bool recoveryTeleportAccepted;
        private float recoveryBegan;
        private float recoveryTeleportAt;
        private string recoveryLocationName;
        private Inventory recoveryInventory;
        private ItemDrop.ItemData[] recoveryItems;
        private int[] recoveryStacks;
        private Player player;
        private Vector3 originalPosition;
        private Quaternion originalRotation;
        private Collider originalGroundCollider;
        private Rigidbody originalGroundBody;
        private Vector3 originalGroundLocalPosition;
        private Quaternion originalGroundLocalRotation;
        private bool originalHadGroundBody;
        private bool baselineWoken;
        private float originalHealth;
        private bool originalGod;
        private bool originalGhost;
        private bool started;
        private bool originalDebugDay;
        /// <summary>
        /// Each captured flag marks whether the fields beside it hold a real baseline; until then
        /// those fields keep their defaults, false and zero.
        /// </summary>
        private bool dayCaptured;
        private float originalDebugTime;
        private bool windCaptured;
        private bool originalDebugWind;
        private float originalWindAngle;
        private float originalWindIntensity;
        /// <summary>
        /// Both counters start at zero, the default for int fields.
        /// </summary>
        private int checks;
        private int failures;
    }
}
