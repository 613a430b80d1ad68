using System;
using System.Collections.Generic;
using System.Linq;
using Airships.Core;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static ValheimAirships.Plugin;
using Object = UnityEngine.Object;

namespace ValheimAirships;

    /// <summary>
    /// Container whose contents live in the bunker. The Awake, Load and Save patches skip the
    /// game's own handling for it, and changes are written back through Bunker.SaveInventory.
    /// </summary>
    internal sealed class AirshipFuelChest:MonoBehaviour {
        internal AirshipBunker Bunker;
        internal Container Container;
        internal Inventory Inventory;
        internal bool Loading;
        internal void Setup(AirshipBunker bunker,ZNetView view,string name,Sprite background){
            // When the object is active, AddComponent runs Container.Awake at once. This component
            // is already present, so that Awake is skipped and the view and inventory are set by
            // hand below.
            Bunker=bunker;Container=gameObject.AddComponent<Container>();Container.m_name=name;
            Container.m_width=4;Container.m_height=2;
            Inventory=new Inventory(name,background,4,2);
            GameAccess.Write(Container,"m_nview",view);GameAccess.Write(Container,"m_inventory",Inventory);
            Inventory.m_onChanged+=Changed;
            instances.Add(Inventory,this);
          }
        internal static AirshipFuelChest For(Inventory inventory) { AirshipFuelChest c;return inventory==null||!instances.TryGetValue(inventory,out c)?null:c; }
        internal void Reload(int wood,int coal,bool cheated){
            // While Loading, Allows accepts anything and Changed saves nothing. The finally block
            // clears the flag even if Add throws.
            Loading=true;
            try {
              int woodStack=PrefabManager.Instance.GetPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
              int coalStack=PrefabManager.Instance.GetPrefab("Coal").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
              int needed=Mathf.CeilToInt((float)wood/woodStack)+Mathf.CeilToInt((float)coal/coalStack);
              // Rows fit either the saved stacks or the bunker capacity in the smaller stack size
              // plus one slot, four per row, at least two. Example: capacity 500 with stacks of 50
              // gives 11 slots, so 3 rows.
              int capacity=Mathf.CeilToInt((float)Bunker.Capacity/Mathf.Min(woodStack,coalStack))+1;
              Container.m_height=Mathf.Max(2,Mathf.CeilToInt(Mathf.Max(needed,capacity)/4f));
              Inventory.SetHeight(Container.m_height);Inventory.RemoveAll();
              Add("Wood",wood,cheated);Add("Coal",coal,cheated);
            } finally { Loading=false; }
          }
        private void Add(string prefabName,int amount,bool cheated){
            GameObject prefab=PrefabManager.Instance.GetPrefab(prefabName);
            while(amount>0) {
              ItemDrop.ItemData item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();
              item.m_dropPrefab=prefab;item.m_worldLevel=(byte)Game.m_worldLevel;item.m_cheated=cheated;
              item.m_stack=Mathf.Min(amount,item.m_shared.m_maxStackSize);amount-=item.m_stack;
              // Height was sized above, so a failed add means the saved fuel cannot be shown and
              // loading aborts.
              if(!Inventory.AddItem(item))throw new InvalidOperationException("Fuel chest cannot represent saved fuel");
            }
          }
        internal bool Allows(ItemDrop.ItemData item,int amount,bool notify){
            if(Loading)return true;
            // Items already in the chest pass so they can be moved within it; new deposits must
            // pass CanDeposit.
            bool allowed=Bunker.CanMutate()&&item!=null&&FuelChestRules.Accepts(item.m_shared.m_name)
              &&(Inventory.ContainsItem(item)||FuelChestRules.CanDeposit(item.m_shared.m_name,amount,Inventory.NrOfItemsIncludingStacks(),Bunker.Capacity,Bunker.HasBurningFuel));
            if(!allowed&&notify&&Player.m_localPlayer)
              Player.m_localPlayer.Message(MessageHud.MessageType.Center,item==null||!FuelChestRules.Accepts(item.m_shared.m_name)
                ?"В топливный ящик можно класть только дерево и уголь":"Топливный ящик полон или недоступен; разделите стопку",0,null,false);
            return allowed;
          }
        private void Changed(){if(!Loading&&Bunker.CanMutate())Bunker.SaveInventory(Inventory);}
        /// <summary>
        /// Unregisters so the static map keeps no destroyed chests.
        /// </summary>
        private void OnDestroy(){if(Inventory!=null){instances.Remove(Inventory);Inventory.m_onChanged-=Changed;}}
        private static readonly System.Collections.Generic.Dictionary<Inventory,AirshipFuelChest> instances=new System.Collections.Generic.Dictionary<Inventory,AirshipFuelChest>();
    }
    [HarmonyPatch(typeof(Container),"RPC_RequestOpen")]
    internal static class AirshipCraneCargoOpenRangePatch {
        private static bool Prefix(Container __instance,long __0,long __1){return AirshipCrane.CheckCargoRpc(__instance,__0,__1,"RPC_OpenResponse");}
    }
    [HarmonyPatch(typeof(Container),"RPC_RequestStack")]
    internal static class AirshipCraneCargoStackRangePatch {
        private static bool Prefix(Container __instance,long __0,long __1){return AirshipCrane.CheckCargoRpc(__instance,__0,__1,"RPC_StackResponse");}
    }
    [HarmonyPatch(typeof(Container),"RPC_RequestTakeAll")]
    internal static class AirshipCraneCargoTakeAllRangePatch {
        private static bool Prefix(Container __instance,long __0,long __1){return AirshipCrane.CheckCargoRpc(__instance,__0,__1,"RPC_TakeAllResponse");}
    }
    [HarmonyPatch(typeof(InventoryGui),"UpdateContainer",typeof(Player))]
    internal static class FuelChestDistancePatch {
        private static void Prefix(InventoryGui __instance,Player __0){
            Container container=GameAccess.Read<Container>(__instance,"m_currentContainer");
            AirshipFuelChest chest=container ? container.GetComponent<AirshipFuelChest>() : null;
            if(!chest||!chest.Bunker)return;
            // Moving the chest onto the player keeps it within the open-container range. In any
            // other case the bunker is closed.
            if(__0==Player.m_localPlayer&&AirshipBunker.Active==chest.Bunker&&chest.Bunker.CanMutate()){chest.transform.position=__0.transform.position;return;}
            chest.Bunker.Close();
        }
    }
    [HarmonyPatch(typeof(Container),"TakeAll")]
    internal static class FuelChestTakeAllPatch {
        private static bool Prefix(Container __instance,Humanoid __0,ref bool __result){
            AirshipFuelChest chest=__instance.GetComponent<AirshipFuelChest>();
            if(!chest)return true;
            // Only the local player with a mutable bunker can take all. The original method never
            // runs for a fuel chest.
            __result=__0==Player.m_localPlayer&&chest.Bunker.CanMutate();
            if(__result){__0.GetInventory().MoveAll(chest.Inventory);__instance.m_onTakeAllSuccess?.Invoke();}
            return false;
        }
    }
    [HarmonyPatch(typeof(Container),"Awake")]
    internal static class FuelChestAwakePatch {
        private static bool Prefix(Container __instance){return !__instance.GetComponent<AirshipFuelChest>();}
    }
    [HarmonyPatch(typeof(Container),"Load")]
    internal static class FuelChestLoadPatch {
        private static bool Prefix(Container __instance,ref bool __result){
            if(!__instance.GetComponent<AirshipFuelChest>())return true;
            // Reports nothing loaded; the bunker supplies the contents through Reload.
            __result=false;return false;
        }
    }
    [HarmonyPatch(typeof(Container),"Save")]
    internal static class FuelChestSavePatch {
        private static bool Prefix(Container __instance){return !__instance.GetComponent<AirshipFuelChest>();}
    }
