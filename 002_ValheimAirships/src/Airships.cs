/*
 * Presents an airship bunker's wood and coal as a 4-column container inventory. Reload rebuilds it
 * from saved counts, and each player edit is written back to the bunker. Harmony prefixes skip the
 * game's own awake, load, save and take-all handling for these containers and pass cargo container
 * RPCs through AirshipCrane.CheckCargoRpc. AirshipDefinition holds the two airship types, binds
 * their fourteen balance settings to config and round-trips them as a comma-separated host string
 * whose parsed FlightSpec replaces the local one through Apply. AirshipDynamics overrides a
 * rigidbody's physics settings, turns target velocity, yaw rate and tilt into per-step
 * acceleration and torque, and restores the saved settings on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Airships.Core;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static ValheimAirships.Plugin;
using Object = UnityEngine.Object;

namespace ValheimAirships;

    /// <summary>
    /// Finding a chest from its Inventory goes through the static instances map, which Setup fills
    /// and OnDestroy clears, so For finds nothing until Setup has run.
    /// </summary>
    internal sealed class AirshipFuelChest:MonoBehaviour {
        internal AirshipBunker Bunker;
        internal Container Container;
        internal Inventory Inventory;
        /// <summary>
        /// While true, Allows accepts any item and Changed skips saving, so Reload can refill the
        /// inventory without each added stack being checked or written back to the bunker.
        /// </summary>
        internal bool Loading;
        internal void Setup(AirshipBunker bunker,ZNetView view,string name,Sprite background){
            Bunker=bunker;Container=gameObject.AddComponent<Container>();Container.m_name=name;
            Container.m_width=4;Container.m_height=2;
            Inventory=new Inventory(name,background,4,2);
            // The container's view and inventory fields are set directly because the Awake and
            // Load prefixes below skip the game's own setup for any container carrying this
            // component.
            GameAccess.Write(Container,"m_nview",view);GameAccess.Write(Container,"m_inventory",Inventory);
            Inventory.m_onChanged+=Changed;
            instances.Add(Inventory,this);
          }
        /// <summary>
        /// Returns null for a null inventory or for one no chest registered.
        /// </summary>
        internal static AirshipFuelChest For(Inventory inventory) { AirshipFuelChest c;return inventory==null||!instances.TryGetValue(inventory,out c)?null:c; }
        internal void Reload(int wood,int coal,bool cheated){
            Loading=true;
            try {
              int woodStack=PrefabManager.Instance.GetPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
              int coalStack=PrefabManager.Instance.GetPrefab("Coal").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
              // Slots for the saved fuel and for a full bunker are both counted, and the taller of
              // the two sets the rows, never below 2. With both stack sizes at 50, 120 wood and 30
              // coal need 3+1=4 slots, capacity 200 gives 200/50+1=5 slots, and the height is
              // max(2, ceil(5/4)) = 2 rows.
              int needed=Mathf.CeilToInt((float)wood/woodStack)+Mathf.CeilToInt((float)coal/coalStack);
              int capacity=Mathf.CeilToInt((float)Bunker.Capacity/Mathf.Min(woodStack,coalStack))+1;
              Container.m_height=Mathf.Max(2,Mathf.CeilToInt(Mathf.Max(needed,capacity)/4f));
              // Clearing after resizing means the saved counts are re-added from nothing rather
              // than on top of what was shown before.
              Inventory.SetHeight(Container.m_height);Inventory.RemoveAll();
              Add("Wood",wood,cheated);Add("Coal",coal,cheated);
            } finally { Loading=false; }
          }
        /// <summary>
        /// Splits the amount into full stacks plus a remainder, so 120 with a stack size of 50
        /// becomes 50, 50 and 20, each a clone of the prefab's item data tagged with world level
        /// and the cheated flag. A stack that does not fit throws, and Reload's finally still
        /// clears Loading.
        /// </summary>
        private void Add(string prefabName,int amount,bool cheated){
            GameObject prefab=PrefabManager.Instance.GetPrefab(prefabName);
            while(amount>0) {
              ItemDrop.ItemData item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();
              item.m_dropPrefab=prefab;item.m_worldLevel=(byte)Game.m_worldLevel;item.m_cheated=cheated;
              item.m_stack=Mathf.Min(amount,item.m_shared.m_maxStackSize);amount-=item.m_stack;
              if(!Inventory.AddItem(item))throw new InvalidOperationException("Fuel chest cannot represent saved fuel");
            }
          }
        /// <summary>
        /// Outside loading, an item is accepted only if the bunker can mutate, its name passes
        /// FuelChestRules.Accepts, and a matching item is already in the chest or CanDeposit allows
        /// the amount given the current item count, bunker capacity and whether fuel is burning.
        /// With notify set, the local player gets a centre message: the first text when the item is
        /// missing or not wood or coal, the second otherwise.
        /// </summary>
        internal bool Allows(ItemDrop.ItemData item,int amount,bool notify){
            if(Loading)return true;
            bool allowed=Bunker.CanMutate()&&item!=null&&FuelChestRules.Accepts(item.m_shared.m_name)
              &&(Inventory.ContainsItem(item)||FuelChestRules.CanDeposit(item.m_shared.m_name,amount,Inventory.NrOfItemsIncludingStacks(),Bunker.Capacity,Bunker.HasBurningFuel));
            if(!allowed&&notify&&Player.m_localPlayer)
              Player.m_localPlayer.Message(MessageHud.MessageType.Center,item==null||!FuelChestRules.Accepts(item.m_shared.m_name)
                ?"В топливный ящик можно класть только дерево и уголь":"Топливный ящик полон или недоступен; разделите стопку",0,null,false);
            return allowed;
          }
        /// <summary>
        /// Saves are skipped during Reload and while the bunker cannot mutate.
        /// </summary>
        private void Changed(){if(!Loading&&Bunker.CanMutate())Bunker.SaveInventory(Inventory);}
        /// <summary>
        /// Unregistering and unsubscribing keeps the static map from holding inventories of
        /// destroyed chests.
        /// </summary>
        private void OnDestroy(){if(Inventory!=null){instances.Remove(Inventory);Inventory.m_onChanged-=Changed;}}
        private static readonly System.Collections.Generic.Dictionary<Inventory,AirshipFuelChest> instances=new System.Collections.Generic.Dictionary<Inventory,AirshipFuelChest>();
    }
    /// <summary>
    /// Each of these three prefixes passes the container, both RPC arguments and the matching
    /// response RPC name to AirshipCrane.CheckCargoRpc, whose result decides whether the game's
    /// handler runs.
    /// </summary>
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
        /// <summary>
        /// Before each GUI container update, a fuel chest is moved onto the local player while its
        /// bunker is the active one and can mutate. In any other case the bunker is closed.
        /// </summary>
        private static void Prefix(InventoryGui __instance,Player __0){
            Container container=GameAccess.Read<Container>(__instance,"m_currentContainer");
            AirshipFuelChest chest=container ? container.GetComponent<AirshipFuelChest>() : null;
            if(!chest||!chest.Bunker)return;
            if(__0==Player.m_localPlayer&&AirshipBunker.Active==chest.Bunker&&chest.Bunker.CanMutate()){chest.transform.position=__0.transform.position;return;}
            chest.Bunker.Close();
        }
    }
    [HarmonyPatch(typeof(Container),"TakeAll")]
    internal static class FuelChestTakeAllPatch {
        /// <summary>
        /// Take-all on a fuel chest succeeds only for the local player while the bunker can mutate,
        /// transferring through Inventory.MoveAll and firing the success callback. Returning false
        /// means the game's own TakeAll never runs for these chests.
        /// </summary>
        private static bool Prefix(Container __instance,Humanoid __0,ref bool __result){
            AirshipFuelChest chest=__instance.GetComponent<AirshipFuelChest>();
            if(!chest)return true;
            __result=__0==Player.m_localPlayer&&chest.Bunker.CanMutate();
            if(__result){__0.GetInventory().MoveAll(chest.Inventory);__instance.m_onTakeAllSuccess?.Invoke();}
            return false;
        }
    }
    [HarmonyPatch(typeof(Container),"Awake")]
    internal static class FuelChestAwakePatch {
        /// <summary>
        /// Fuel chest contents live in the bunker, so Awake, Load and Save do nothing for them,
        /// with Load reporting false.
        /// </summary>
        private static bool Prefix(Container __instance){return !__instance.GetComponent<AirshipFuelChest>();}
    }
    [HarmonyPatch(typeof(Container),"Load")]
    internal static class FuelChestLoadPatch {
        private static bool Prefix(Container __instance,ref bool __result){
            if(!__instance.GetComponent<AirshipFuelChest>())return true;
            __result=false;return false;
        }
    }
    [HarmonyPatch(typeof(Container),"Save")]
    internal static class FuelChestSavePatch {
        private static bool Prefix(Container __instance){return !__instance.GetComponent<AirshipFuelChest>();}
    }

/// <summary>
/// Exactly two instances exist, Strannik and Caravan, created by the private constructor.
/// </summary>
internal sealed class AirshipDefinition {
  internal const string LegacyPrefab="MA_Sokol";
  internal readonly string Prefab;
  internal readonly string Name;
  internal readonly int CargoColumns;
  internal readonly int CargoSlots;
  internal readonly int ForgeLevel;
  internal readonly bool Large;
  private ConfigEntry<int> fuelCapacity;
  private readonly ConfigEntry<double>[] settings=new ConfigEntry<double>[14];

  /// <summary>
  /// Rounds up: 9 slots over 3 columns gives (9+2)/3 = 3 rows, and 27 over 5 gives (27+4)/5 = 6.
  /// </summary>
  internal int CargoRows { get { return (CargoSlots+CargoColumns-1)/CargoColumns; } }
  internal float AnchorCableLength { get { return (float)AnchorRules.MaximumCable(Large); } }
  internal FlightSpec Spec { get; private set; }

  private AirshipDefinition(string prefab,string name,int columns,int slots,int forge,bool large,FlightSpec spec) {
    Prefab=prefab;Name=name;CargoColumns=columns;CargoSlots=slots;ForgeLevel=forge;Spec=spec;Large=large;
  }

  /// <summary>
  /// Names starting with the Caravan or legacy prefab map to Caravan, and every other name,
  /// including unknown ones, maps to Strannik.
  /// </summary>
  internal static AirshipDefinition For(GameObject obj) {
    return obj.name.StartsWith(Caravan.Prefab,StringComparison.Ordinal)||obj.name.StartsWith(LegacyPrefab,StringComparison.Ordinal)?Caravan:Strannik;
  }

  /// <summary>
  /// Key order matches Values and Parse. Index 5 is bound as an int in 1..5000 into fuelCapacity,
  /// leaving settings[5] null. All other settings are doubles in 0.01..100000, except WindDrift at
  /// index 10, which may be 0. With migrateSpeed, a CoalSpeed still at 7 (Caravan) or 5 (Strannik)
  /// becomes the spec's speed. Defaults come from the current Spec.
  /// </summary>
  internal void Bind(ConfigFile config,bool migrateSpeed) {
    string[] keys={"PayloadLimit","CoalSpeed","CoalAscent","Ceiling","EnergyPerMinute","FuelCapacity","AccelerationSeconds","BrakingSeconds","TurnRate","DescentSpeed","WindDrift","HullHealth","EnvelopeHealth","EngineHealth"};
    double[] defaults=Values(Spec);
    string section=Large?"Caravan":"Strannik";
    for(int index=0;index<settings.Length;index++) {
      if(index==5)fuelCapacity=config.Bind(section,keys[index],Spec.FuelCapacity,new ConfigDescription("Whole fuel items; host-authoritative.",new AcceptableValueRange<int>(1,5000)));
      else settings[index]=config.Bind(section,keys[index],defaults[index],new ConfigDescription("Host-authoritative gameplay setting, synchronized to connected clients.",new AcceptableValueRange<double>(index==10?0d:0.01,100000d)));
    }
    if(migrateSpeed&&settings[1].Value==(Large?7d:5d))settings[1].Value=Spec.Speed;
  }

  /// <summary>
  /// Round-trip "R" formatting with invariant culture keeps each double exact and stops a decimal
  /// comma from splitting fields in Parse.
  /// </summary>
  internal string ReadHostSettings() {
    string[] values=new string[settings.Length];
    for(int index=0;index<values.Length;index++)
      values[index]=index==5?fuelCapacity.Value.ToString(CultureInfo.InvariantCulture):settings[index].Value.ToString("R",CultureInfo.InvariantCulture);
    return string.Join(",",values);
  }

  /// <summary>
  /// Needs exactly 14 finite numbers no greater than 100000, with a whole fuel count of at most
  /// 5000, so "5.5" in field 5 throws. Any failure throws ArgumentException instead of returning a
  /// partial spec. The final argument is 2 for large ships and 1 otherwise.
  /// </summary>
  internal FlightSpec Parse(string serialized) {
    string[] fields=serialized.Split(',');
    if(fields.Length!=14)throw new ArgumentException("Incorrect balance field count");
    double[] values=new double[14];
    for(int index=0;index<values.Length;index++)
      if(!double.TryParse(fields[index],NumberStyles.Float,CultureInfo.InvariantCulture,out values[index])||!Rules.Finite(values[index])||values[index]>100000d)
        throw new ArgumentException("Invalid host balance");
    if(values[5]!=Math.Floor(values[5])||values[5]>5000d)throw new ArgumentException("Fuel capacity must be a whole item count");
    return new FlightSpec(values[0],values[1],values[2],values[3],values[4],(int)values[5],values[6],values[7],values[8],values[9],values[10],values[11],values[12],values[13],Large?2:1);
  }

  internal void Apply(FlightSpec spec) { Spec=spec; }

  private static double[] Values(FlightSpec s) {
    return new double[]{s.PayloadLimit,s.Speed,s.Ascent,s.Ceiling,s.EnergyPerMinute,s.FuelCapacity,s.AccelerationSeconds,s.BrakingSeconds,s.TurnRate,s.DescentSpeed,s.WindDrift,s.HullHealth,s.EnvelopeHealth,s.EngineHealth};
  }

  internal static readonly AirshipDefinition Strannik=new AirshipDefinition("MA_Skitalets","Скиталец",3,9,2,false,FlightSpec.Skitalets);
  internal static readonly AirshipDefinition Caravan=new AirshipDefinition("MA_Caravan","Караван",5,27,3,true,FlightSpec.Caravan);
}

internal sealed class AirshipDynamics:IDisposable {
  private readonly Rigidbody body;
  private readonly Transform root;
  private readonly Bounds hull;
  private readonly bool large;
  private readonly bool autoCentre;
  private readonly float originalMass;
  private readonly float originalMaxAngular;
  private readonly Vector3 originalCentre;
  private readonly CollisionDetectionMode originalDetection;
  private readonly int originalSolver;
  private readonly int originalVelocitySolver;
  private readonly RigidbodyConstraints originalConstraints;
  private readonly PhysicsMaterial contactMaterial;
  private WaterVolume centreWater,leftWater,rightWater,frontWater,backWater;
  /// <summary>
  /// Original shared materials of each replaced collider, restored by Dispose.
  /// </summary>
  private readonly Dictionary<Collider,PhysicsMaterial> materials=new Dictionary<Collider,PhysicsMaterial>();
  private readonly List<Vector3> normals=new List<Vector3>(24);
  /// <summary>
  /// Starting at -100 makes the first steps see no recent contact and a long time since any impact.
  /// </summary>
  private float contactTime=-100f;
  private float impactTime=-100f;

  internal int ImpactCount { get; private set; }

  /// <summary>
  /// Saves every rigidbody setting it changes, then lowers the centre of mass 0.25 below the hull
  /// centre and unfreezes X and Z rotation so pitch and roll torque can act. It also raises solver
  /// iterations to at least 12 and 4 and caps spin at 1.5 rad/s. Only colliders enabled and solid
  /// at this point get the contact material.
  /// </summary>
  internal AirshipDynamics(Rigidbody body,Transform root,Bounds hull,bool large) {
    this.body=body;this.root=root;this.hull=hull;this.large=large;
    originalMass=body.mass;originalCentre=body.centerOfMass;autoCentre=body.automaticCenterOfMass;
    originalDetection=body.collisionDetectionMode;originalSolver=body.solverIterations;originalVelocitySolver=body.solverVelocityIterations;
    originalMaxAngular=body.maxAngularVelocity;originalConstraints=body.constraints;
    body.centerOfMass=hull.center+Vector3.down*0.25f;
    body.constraints&=~(RigidbodyConstraints.FreezeRotationX|RigidbodyConstraints.FreezeRotationZ);
    body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
    body.solverIterations=Mathf.Max(12,body.solverIterations);
    body.solverVelocityIterations=Mathf.Max(4,body.solverVelocityIterations);
    body.maxAngularVelocity=1.5f;
    contactMaterial=new PhysicsMaterial("MA_AirshipContact"){staticFriction=0.55f,dynamicFriction=0.4f,bounciness=0.06f,
      frictionCombine=PhysicsMaterialCombine.Average,bounceCombine=PhysicsMaterialCombine.Average};
    foreach(Collider collider in root.GetComponentsInChildren<Collider>(true))
      if(!collider.isTrigger&&collider.enabled){materials[collider]=collider.sharedMaterial;collider.sharedMaterial=contactMaterial;}
  }

  /// <summary>
  /// Character contacts are ignored. Normals collect per fixed step, reset when the step time
  /// changes, up to 24. Every new collision counts as an impact, but only one faster than 0.8 m/s
  /// restarts collision recovery.
  /// </summary>
  internal void Contact(Collision collision,bool entering) {
    if(collision.collider.GetComponentInParent<Character>())return;
    if(Time.fixedTime!=contactTime){normals.Clear();contactTime=Time.fixedTime;}
    for(int index=0;index<collision.contactCount&&normals.Count<24;index++)normals.Add(collision.GetContact(index).normal);
    if(entering) {
      ImpactCount++;
      if(collision.relativeVelocity.magnitude>0.8f)impactTime=Time.fixedTime;
    }
  }

  internal void Step(Vector3 targetVelocity,float accelerationLimit,float yawRate,double load,float payload,bool grounded,bool water,bool moored,float forwardAcceleration,float signedAirSpeed,float maximumSpeed,float maximumTurn,float seaLevel) {
    // Kinematic bodies are left to whatever moves them.
    if(body.isKinematic)return;
    // A Strannik of mass 500 carrying 300 payload gets max(500, 900) + 300 = 1200. Writes below a
    // 0.5 difference are skipped.
    float mass=Mathf.Max(originalMass,large?1800f:900f)+Mathf.Max(0f,payload);
    if(Mathf.Abs(body.mass-mass)>0.5f)body.mass=mass;
    float recovery=(float)AirshipMotion.CollisionRecovery(Time.fixedTime-impactTime);
    Vector3 velocity=body.linearVelocity;
    // Horizontal correction is capped at accelerationLimit, and vertical correction at ±0.8. Both
    // are scaled by recovery after an impact.
    Vector3 change=Vector3.ClampMagnitude(new Vector3(targetVelocity.x-velocity.x,0f,targetVelocity.z-velocity.z),accelerationLimit)*recovery;
    change.y=Mathf.Clamp((targetVelocity.y-velocity.y)*1.5f,-0.8f,0.8f)*recovery;
    Vector3 forward=Vector3.ProjectOnPlane(root.forward,Vector3.up).normalized;
    Vector3 right=Vector3.Cross(Vector3.up,forward);
    Vector3 wind=EnvMan.instance?EnvMan.instance.GetWindDir():Vector3.zero;
    float windIntensity=EnvMan.instance?EnvMan.instance.GetWindIntensity():0f;
    TiltTarget tilt=AirshipMotion.Target(yawRate,signedAirSpeed,maximumSpeed,maximumTurn,forwardAcceleration,Vector3.Dot(wind,right),Vector3.Dot(wind,forward),windIntensity,Time.time,load,large,grounded&&!water,moored);
    // On water, the hull floats at the sampled surface: centre level 30, load 0.5 and keel 29.7
    // give (30 + 0.12 - 0.05 - 29.7) × 3 = 1.11 when still. Pitch and roll follow bow-to-stern and
    // side-to-side water differences.
    if(grounded&&water) {
      Vector3 centre=root.TransformPoint(hull.center);
      Vector3 left=centre-right*hull.extents.x,starboard=centre+right*hull.extents.x;
      Vector3 bow=centre+forward*hull.extents.z,stern=centre-forward*hull.extents.z;
      float centreLevel=WaterLevel(centre,ref centreWater,seaLevel);
      float leftLevel=WaterLevel(left,ref leftWater,seaLevel);
      float rightLevel=WaterLevel(starboard,ref rightWater,seaLevel);
      float frontLevel=WaterLevel(bow,ref frontWater,seaLevel);
      float backLevel=WaterLevel(stern,ref backWater,seaLevel);
      float keel=root.TransformPoint(new Vector3(hull.center.x,hull.min.y,hull.center.z)).y;
      change.y=Mathf.Clamp((centreLevel+0.12f-0.1f*(float)load-keel)*3f-velocity.y*1.8f,-3f,3f);
      tilt.Pitch=Mathf.Clamp(Mathf.Atan2(backLevel-frontLevel,hull.size.z)*Mathf.Rad2Deg,-5f,5f);
      tilt.Roll=Mathf.Clamp(Mathf.Atan2(rightLevel-leftLevel,hull.size.x)*Mathf.Rad2Deg,-8f,8f);
    } else if(grounded) {
      // On land, a gentle downward speed of 0.35 m/s keeps the hull settled.
      change.y=Mathf.Clamp((-0.35f-velocity.y)*1.5f,-0.8f,0.8f);
    } else if(!moored) {
      // Free flight gets a slow wind-scaled bob, damped by load.
      change.y+=Mathf.Sin(Time.time*0.59f)*windIntensity*0.06f/(1f+0.5f*(float)load);
    }
    // For 0.1 s after the last contact, two passes over the normals remove motion pushing into
    // surfaces.
    if(Time.fixedTime-contactTime<0.1f)
      for(int pass=0;pass<2;pass++)
        foreach(Vector3 normal in normals) {
          MotionVector projected=AirshipMotion.AgainstContact(new MotionVector(change.x,change.y,change.z),new MotionVector(normal.x,normal.y,normal.z));
          change=new Vector3((float)projected.X,(float)projected.Y,(float)projected.Z);
        }
    body.AddForce(change,ForceMode.Acceleration);
    // The orientation error runs from the current rotation to heading plus target pitch and roll.
    Quaternion heading=Quaternion.Euler(0f,body.rotation.eulerAngles.y,0f);
    Quaternion error=heading*Quaternion.Euler((float)tilt.Pitch,0f,(float)tilt.Roll)*Quaternion.Inverse(body.rotation);
    error.ToAngleAxis(out float angle,out Vector3 axis);
    // ToAngleAxis returns 0..360, so 350 becomes -10 and the correction takes the short way.
    if(angle>180f)angle-=360f;
    Vector3 offset=angle==0f?Vector3.zero:Quaternion.Inverse(heading)*(axis*angle);
    Vector3 spin=Quaternion.Inverse(heading)*body.angularVelocity*Mathf.Rad2Deg;
    // Pitch and roll use AirshipMotion.Spring on heading-local error and spin. Yaw is a
    // proportional rate controller clamped to ±24 deg/s². The torque is converted to radians and
    // scaled by recovery.
    Vector3 torque=new Vector3((float)AirshipMotion.Spring(offset.x,spin.x,load,large),Mathf.Clamp((yawRate-spin.y)*1.8f,-24f,24f),(float)AirshipMotion.Spring(offset.z,spin.z,load,large));
    body.AddTorque(heading*torque*Mathf.Deg2Rad*recovery,ForceMode.Acceleration);
  }

  /// <summary>
  /// A sample that is not finite or lies 20 m or more from the mean falls back to the mean.
  /// </summary>
  private static float WaterLevel(Vector3 point,ref WaterVolume cached,float mean) {
    float level=Floating.GetWaterLevel(point,ref cached);
    return Rules.Finite(level)&&Mathf.Abs(level-mean)<20f?level:mean;
  }

  /// <summary>
  /// Restores only a body that still exists. Colliders destroyed since construction are skipped,
  /// and the shared contact material is destroyed afterwards.
  /// </summary>
  public void Dispose() {
    if(body) {
      body.mass=originalMass;body.collisionDetectionMode=originalDetection;
      body.solverIterations=originalSolver;body.solverVelocityIterations=originalVelocitySolver;
      body.maxAngularVelocity=originalMaxAngular;body.constraints=originalConstraints;
      if(autoCentre)body.ResetCenterOfMass();else body.centerOfMass=originalCentre;
    }
    foreach(KeyValuePair<Collider,PhysicsMaterial> pair in materials)if(pair.Key)pair.Key.sharedMaterial=pair.Value;
    if(contactMaterial)Object.Destroy(contactMaterial);
  }
}
