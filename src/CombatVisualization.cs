/*
 * Spawns combat effects and sounds for the galaxy map and for planet battles. Galaxy events come
 * in as MessageOnGalaxyEvent through the game's message sink, which this component listens to only
 * while enabled. Each event type spawns its own prefab at a node, planet or fleet icon and plays a
 * matching sound. Planet battles are driven from outside: SetCombat fills the attacker and
 * defender ship lists, DestroyShip, KillMarine and DropBomb add effects during the fight, and
 * EndCombat tears the ships down and resets combatType so the next SetCombat is accepted. Bomb
 * explosions are tracked until their AutoDestroy callback fires or ClearRemainingExplotions
 * removes them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;

public class CombatVisualization : MonoBehaviour, IMessageReceiver {

    // GALAXY
    public Vector3              galaxyEventPlanetDir;
    /// <summary>
    /// This prefab and the biological one below are used by galaxy bombardment events in OnMessage
    /// and by DropBomb when isForGalaxyEvent is set.
    /// </summary>
    public AutoDestroy          galaxyEventNuclearPrefab;
    public AutoDestroy          galaxyEventBiologicalPrefab;
    public AutoDestroy          galaxyEventFleetCombatAPrefab;
    public AutoDestroy          galaxyEventFleetCombatBPrefab;
    public AutoDestroy          galaxyEventPlanetDestroyedPrefab;
    public AutoDestroy          galaxyEventColonization;
    public AutoDestroy          galaxyEventInvasion;

    // SHIPS
    public bool                 disableFlies = true;
    /// <summary>
    /// Offset added to the current planet visual's position when CreateShip runs while the planet
    /// UI state exists.
    /// </summary>
    public Vector3              shipPlanetBattlePosition;
    public int                  galaxyEventDropBombCount = 6;
    public float                galaxyEventDropBombRate = 0.3f;
    /// <summary>
    /// CreateShip multiplies each ship prefab's local scale by a random factor between x and y.
    /// </summary>
    public Vector2              shipBattleScaleMinMax = Vector2.one;
    public float                shipNonAgressiveMultiplier = 0.2f;

    /// <summary>
    /// These lists hold the AutoRotate of each spawned ship in creation order, and DestroyShip
    /// always removes index 0 first.
    /// </summary>
    private List<AutoRotate>         attackerShips = new List<AutoRotate>();
    private List<AutoRotate>         defenderShips = new List<AutoRotate>();
    /// <summary>
    /// DestroyShip picks one of these at random for every non-silent loss, so the array must not be
    /// empty then.
    /// </summary>
    public AutoDestroy[]        shipDestroyed;
    
    // PLANET BATTLE
    // BOMB
    public AutoDestroy[]        bombardNuclearHit;
    public AutoDestroy[]        bombardNuclearMiss;
    public AutoDestroy[]        bombardBiologicalMiss;
    public AutoDestroy[]        bombardBiologicalHit;
    public AutoDestroy[]        bombardShieldHit;
    /// <summary>
    /// Each component is the full width of a random jitter centred on zero. For example, x = 2
    /// gives an x offset in [-1, 1).
    /// </summary>
    public Vector3              bombardRandomVector;
    public Vector3              bombardDirVector;
    /// <summary>
    /// DropBomb multiplies this by the planet body's lossyScale.x to get the spawn distance from
    /// the planet centre.
    /// </summary>
    public float                bombardSurfaceRadius;
    public float                shieldHitOffset = 1.0f;
   
    // INVADE
    public AutoDestroy[]        invadePlayerLoss;
    public AutoDestroy[]        invadeEnemyLoss;
    public Vector3              invadeRandomVector;
    public Vector3              invadeDirVector;
    public float                invadeSurfaceRadius;

    /// <summary>
    /// Explosions spawned by DropBomb that have not yet reported their end through the AutoDestroy
    /// callback.
    /// </summary>
    private List<GameObject>    instancedExplotions = new List<GameObject>();

    /// <summary>
    /// None means no battle is set up, and SetCombat only acts while it is None.
    /// </summary>
    private MessageCombatType   combatType;
    //---------------------------------------------------------//

    // || INIT AND UPDATE FUNCTION ||
    void OnEnable() {
        // Registering here and unregistering in OnDisable means a disabled component receives no
        // galaxy events.
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnGalaxyEvent>(this);
    }
    void OnDisable() {
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnGalaxyEvent>(this);
    }
    // Use this for initialization
    void Start () {
    }    
    // Update is called once per frame
    void Update () {
    }
    //---------------------------------------------------------//

    // || MESSAGE OBSERVER ||
    public void OnMessage(Message msg) {        
        if (msg.IsType<MessageOnGalaxyEvent>()) {
            MessageOnGalaxyEvent aMsg = (MessageOnGalaxyEvent)msg;
            StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
           
            // When the zoom shows the whole galaxy, events are dropped and no effects or sounds
            // are produced.
            if (galaxyView.galaxyCameraController.IsZoomShowingGalaxy()) {
                return;
            }

            // For bombardment, contextA is looked up in nodes. Planet destruction, colonization
            // and invasion look it up in planets instead.
            if (aMsg.eventType == MessageOnGalaxyEvent.EventType.NuclearBombardment || 
                aMsg.eventType == MessageOnGalaxyEvent.EventType.BiologicalBombardment) {

                UnityEngine.Object.Instantiate(
                    aMsg.eventType == MessageOnGalaxyEvent.EventType.BiologicalBombardment ?
                                            galaxyEventBiologicalPrefab.gameObject : 
                                            galaxyEventNuclearPrefab.gameObject, 
                    galaxyView.nodes[aMsg.contextA].transform.position, 
                    Quaternion.identity);
                AudioManager.Ref.Play("SFX_IA_BOMBARD", galaxyView.nodes[aMsg.contextA].transform);
            }
            else if (aMsg.eventType == MessageOnGalaxyEvent.EventType.PlanetDestroy) {
                UnityEngine.Object.Instantiate(galaxyEventPlanetDestroyedPrefab.gameObject,
                    galaxyView.planets[aMsg.contextA].transform.position, Quaternion.identity);
                AudioManager.Ref.Play("SFX_IA_DESTROY", galaxyView.planets[aMsg.contextA].transform);
            }
            else if (aMsg.eventType == MessageOnGalaxyEvent.EventType.Colonization) {
                UnityEngine.Object.Instantiate(galaxyEventColonization.gameObject,
                    galaxyView.planets[aMsg.contextA].transform.position, Quaternion.identity);
                AudioManager.Ref.Play("SFX_IA_COLONIZE", galaxyView.planets[aMsg.contextA].transform);
            }
            else if (aMsg.eventType == MessageOnGalaxyEvent.EventType.Invasion) {
                UnityEngine.Object.Instantiate(galaxyEventInvasion.gameObject,
                    galaxyView.planets[aMsg.contextA].transform.position, Quaternion.identity);
                AudioManager.Ref.Play("SFX_IA_INVADE", galaxyView.planets[aMsg.contextA].transform);
            }
            else if (aMsg.eventType == MessageOnGalaxyEvent.EventType.Fleet) {
                // In a fleet event, contextA may be a planet, a node or a fleet, tried in that
                // order, while contextB is always resolved as a fleet icon.
                Vector3 posFleetOne;

                // Determine wether who is attacking: a planet or other fleet
                if (galaxyView.planets.ContainsKey(aMsg.contextA))
                    posFleetOne = galaxyView.planets[aMsg.contextA].transform.position;
                else if (galaxyView.nodes.ContainsKey(aMsg.contextA))
                    posFleetOne = galaxyView.nodes[aMsg.contextA].transform.position;
                else
                    posFleetOne = galaxyView.fleetIcons3D.GetFleetIcon(galaxyView.fleetsManager.GetVisualFleet(aMsg.contextA)).transform.position;

                Vector3 posFleetTwo = galaxyView.fleetIcons3D.GetFleetIcon(galaxyView.fleetsManager.GetVisualFleet(aMsg.contextB)).transform.position;
                // Travel time is distance divided by the A prefab's particle start speed. For
                // example, fleets 12 units apart with speed 4 give 3 seconds, so particles live
                // just long enough to cross the gap.
                float particleSpeed = galaxyEventFleetCombatAPrefab.GetComponent<ParticleSystem>().startSpeed;
                float travelTime = (posFleetTwo - posFleetOne).magnitude / particleSpeed;

                // Each effect is rotated to face the other end, so A fires from one toward two and
                // B fires back.
                UnityEngine.GameObject instanceA = (UnityEngine.GameObject)UnityEngine.Object.Instantiate(
                    galaxyEventFleetCombatAPrefab.gameObject, posFleetOne, Quaternion.LookRotation(posFleetTwo - posFleetOne));
                UnityEngine.GameObject instanceB = (UnityEngine.GameObject)UnityEngine.Object.Instantiate(
                    galaxyEventFleetCombatBPrefab.gameObject, posFleetTwo, Quaternion.LookRotation(posFleetOne - posFleetTwo));

                ParticleSystem[] emitters = instanceA.GetComponentsInChildren<ParticleSystem>();

                // Every particle system under both instances gets the same lifetime, taken from
                // the A prefab's speed.
                foreach (ParticleSystem system in emitters)
                {
                    system.startLifetime = travelTime;
                }

                emitters = instanceB.GetComponentsInChildren<ParticleSystem>();

                foreach (ParticleSystem system in emitters)
                {
                    system.startLifetime = travelTime;
                }

                // The attack sound is attached to the contextB fleet icon.
                AudioManager.Ref.Play("SFX_IA_ATTACK", galaxyView.fleetIcons3D.GetFleetIcon(galaxyView.fleetsManager.GetVisualFleet(aMsg.contextB)).transform);                  
            }
        }
    }       
    //---------------------------------------------------------//

    public void SetCombat(MessageOnCombat msgCombat, Civilization attacker, Civilization defender) {

        // Calls made while a combat is already set are ignored until EndCombat resets combatType
        // to None.
        if (combatType == MessageCombatType.None) {

            // The type is stored before the disableFlies check, so even a battle without ships
            // needs EndCombat to clear it.
            combatType = msgCombat.combatType;

            if (disableFlies) {
                return;
            }

            for (int i = 0; i < msgCombat.attacker.items.Count; ++i) {
                int id = 0;
                // Entries whose identifier is not an integer are skipped. Otherwise the
                // blueprint's hull name, lowercased, selects the ship prefab, and quantity ships
                // are created.
                if (Int32.TryParse(msgCombat.attacker.items[i].identifier, out id)) {
                    ShipBlueprint sb = Client.GetUniverse().GetObject(id) as ShipBlueprint;
                    for (int j = 0; j < msgCombat.attacker.items[i].quantity; ++j) {
                        CreateShip(true, attacker, sb.hull.GetName().ToLower());
                    }
                }
            }
            for (int i = 0; i < msgCombat.defender.items.Count; ++i) {
                int id = 0;
                if (Int32.TryParse(msgCombat.defender.items[i].identifier, out id)) {
                    ShipBlueprint sb = Client.GetUniverse().GetObject(id) as ShipBlueprint;

                    for (int j = 0; j < msgCombat.defender.items[i].quantity; ++j) {
                        CreateShip(false, defender, sb.hull.GetName().ToLower());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Divides or multiplies the rotation speed of every ship currently listed by 1.3. Calls
    /// compound: two false calls leave speed / 1.69, and a true call after a false one restores the
    /// original speed.
    /// </summary>
    public void SetCombatAggressiveness(bool isAgressive) {
        if (isAgressive == false) {
            for (int i = 0; i < attackerShips.Count; ++i) {
                attackerShips[i].rotationSpeed /= 1.3f;
            }
            for (int i = 0; i < defenderShips.Count; ++i) {
                defenderShips[i].rotationSpeed /= 1.3f;
            }
        } else {
            for (int i = 0; i < attackerShips.Count; ++i) {
                attackerShips[i].rotationSpeed *= 1.3f;
            }
            for (int i = 0; i < defenderShips.Count; ++i) {
                defenderShips[i].rotationSpeed *= 1.3f;
            }
        }
    }

    // || SHIP BATTLE FUNCTIONS ||
    public void CreateShip(bool isAttacker, Civilization civ, string hullType) {
        AutoRotate autoRotate = null;

        Vector3 planetPos = Vector3.zero;

        // Ships gather at the planet visual plus shipPlanetBattlePosition when the planet UI state
        // exists. Otherwise they use the galaxy camera's locked object, or its child named
        // "ShipsPosition" if it has one.
        if(UIManager.Get().GetState<UIStatePlanet>() != null) {
            var planetTform = UIManager.Get().GetState<UIStatePlanet>().currentPlanetVisual.transform.position;
            planetPos = planetTform + shipPlanetBattlePosition;
        } else {
            var planetTform = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.GetCurrentLockedGameObject().transform;
            foreach (Transform child in planetTform) {
                if (child.gameObject.name == "ShipsPosition") {
                    planetTform = child;
                    break;
                }
            }
            planetPos = planetTform.position;
        }

        // A random rotation on all three axes spreads the ships' orbit orientations.
        Quaternion rndRot = Quaternion.Euler(UnityEngine.Random.value * 360.0f, UnityEngine.Random.value * 360.0f, UnityEngine.Random.value * 360.0f);
        // The hull name is appended directly, so it must match the lowercase suffix of a prefab in
        // that folder.
        string path = "ContentPrefabs/PlanetaryCombat/PlanetaryShips_" + hullType + ".prefab";
        GameObject shipObj = AssetManager.Get().Resource<GameObject>(path, true);       
        GameObject instance = null;

        // A missing prefab only logs a warning, and no ship is added to either list.
        if (shipObj != null) {
            instance = Instantiate(shipObj, planetPos, rndRot) as GameObject;
        } else {
            Debug.LogWarning("Resource does not exist: " + path);
        }

        if(instance != null) {
            // Parenting to this object keeps ships and destruction effects under one transform.
            instance.transform.parent = this.transform;
                        
            // Race colour bytes from 0 to 255 become 0 to 1, so 255 maps to 1.0. The trail gets
            // the same colour multiplied by 0.5, which halves its alpha as well.
            instance.GetComponentInChildren<ParticleSystemRenderer>().material.SetColor("_TintColor", new Vector4(civ.race.colorR / 255f, civ.race.colorG / 255f, civ.race.colorB / 255f, 1f));
            instance.GetComponentInChildren<TrailRenderer>().material.SetColor("_TintColor", new Vector4(civ.race.colorR / 255f, civ.race.colorG / 255f, civ.race.colorB / 255f, 1f) * 0.5f);

            instance.transform.localScale = instance.transform.localScale * UnityEngine.Random.Range(shipBattleScaleMinMax.x, shipBattleScaleMinMax.y);
            autoRotate = instance.GetComponent<AutoRotate>();

            if (isAttacker) {
                attackerShips.Add(autoRotate);
            }
            else {
                defenderShips.Add(autoRotate);
            }            
         }              
    }

    /// <summary>
    /// Destroys every spawned ship on both sides, empties both lists and resets combatType so a new
    /// SetCombat takes effect.
    /// </summary>
    public void EndCombat() {
        foreach(AutoRotate ship in attackerShips) {
            Destroy(ship.gameObject);
        }
        foreach (AutoRotate ship in defenderShips) {
            Destroy(ship.gameObject);
        }

        attackerShips.Clear();
        defenderShips.Clear();

        combatType = MessageCombatType.None;
    }

    /// <summary>
    /// Removes the oldest ship on the chosen side, doing nothing when that side's list is empty.
    /// Unless silent, a random destruction effect spawns at the ship's trail position.
    /// </summary>
    public void DestroyShip(bool isAttacker, bool isPlayerLoss, bool silent = false) {

        if (isAttacker && attackerShips.Count == 0) {
            return;
        }
        if (!isAttacker && defenderShips.Count == 0) {
            return;
        }

        AutoRotate ship = isAttacker ? attackerShips[0] : defenderShips[0];
        TrailRenderer trail = ship.GetComponentInChildren<TrailRenderer>();

        if (!silent) {
            AutoDestroy shipDestroyedInst = shipDestroyed[ UnityEngine.Random.Range(0, shipDestroyed.Length) ];
            GameObject maDestroyed = Instantiate(shipDestroyedInst.gameObject, trail.transform.position,
             Quaternion.identity) as GameObject;
            maDestroyed.transform.parent = this.transform;
        }

        Destroy(ship.gameObject);

        if (isAttacker) {
            attackerShips.RemoveAt(0);
        }
        else {
            defenderShips.RemoveAt(0);
        }
    }
    //---------------------------------------------------------//

    // || PLANET BATTLE FUNCTIONS ||
    // Garrison that represents population.
    public void KillMarine(PlanetInfo pi, bool isAttacker, bool isPlayerLoss) {
        // Planets with no object and asteroid fields get no invasion effect.
        if (pi.planetObj.obj == null || pi.planetObj.obj.IsAsteroidField()) {
            return;
        }

        // Get array for random effect.
        AutoDestroy[] explotionTypes = isPlayerLoss ? invadePlayerLoss : invadeEnemyLoss;
        // An empty effect array for the chosen side logs an error, and nothing is spawned.
        if (explotionTypes.Length == 0) {
            UnityEngine.Debug.LogError("No prefabs assigned for invasion " + (isPlayerLoss ? "player loss" : " enemy loss"));
            return;
        }

        // Random pick one of the effects inside array.
        AutoDestroy dmgType = explotionTypes[UnityEngine.Random.Range(0, explotionTypes.Length)];
        
        // Get sum of all values in rndVector: (+ - x, + - y, + - x).
        Vector3 rndVector = new Vector3((UnityEngine.Random.value * invadeRandomVector.x), (UnityEngine.Random.value * invadeRandomVector.y), (UnityEngine.Random.value * invadeRandomVector.z));
        // Subtracting half the range centres the jitter. For example, invadeRandomVector = (2, 2,
        // 2) gives each component a value in [-1, 1).
        rndVector -= invadeRandomVector / 2;

        // Normalize sum to get randomized direction vector and 
        // scale by bomb surface radius and occupyAttach collider of planet.
        Vector3 _spawnPos = (invadeDirVector + rndVector).normalized * (invadeSurfaceRadius * pi.bodyReference.transform.lossyScale.x);
        GameObject instance = Instantiate(dmgType.gameObject, pi.transform.position + _spawnPos, Quaternion.LookRotation(_spawnPos)) as GameObject;
        // Parenting to the planet's AutoRotate makes the effect turn with the planet's spin.
        instance.transform.parent = pi.autoRotate.transform;
    }

    // Missile hitting the planet.
    public void DropBomb(PlanetInfo pi, ColonyAttackType type, bool isHit, bool isShieldHit, bool isForGalaxyEvent = false) {
        
        // Antaran relics are skipped here too, in addition to empty objects and asteroid fields.
        if (pi.planetObj.obj == null || pi.planetObj.obj.IsAsteroidField() || pi.planetObj.obj.IsAntaranRelic()) {
            return;
        }

        AutoDestroy[] damageEffect = null;
        AutoDestroy dmgType = null;
        // Get explotion array to randomize between array values for each tpye of attack
        if (isShieldHit) {
            damageEffect = bombardShieldHit;
        }
        else if (type == ColonyAttackType.BiologicalBomb) {
            damageEffect = isHit ? bombardBiologicalHit : bombardBiologicalMiss;
        }
        else if (type == ColonyAttackType.NuclearBomb) {
            damageEffect = isHit ? bombardNuclearHit : bombardNuclearMiss;
        }

        Vector3 dirVector = bombardDirVector;
        // Galaxy events replace both the direction and the effect array, using a single prefab
        // chosen by bomb type.
        if(isForGalaxyEvent) {
            dirVector = galaxyEventPlanetDir;
            damageEffect = new AutoDestroy[] { 
                type == ColonyAttackType.BiologicalBomb ? galaxyEventBiologicalPrefab : galaxyEventNuclearPrefab   };
        }


        // Check if array is set, if not then something is not ok. 
        if (damageEffect.Length == 0) {
            UnityEngine.Debug.LogError("No prefabs assigned for " + (isHit ? "Hit" : "Miss") + type  + " bomb.");
            return;
        }

        // Pick one random effect from explotion array.
        dmgType = damageEffect[UnityEngine.Random.Range(0, damageEffect.Length)];

        // Get sum of all values in rndVector: (+ - x, + - y, + - x).
        Vector3 rndVector = new Vector3((UnityEngine.Random.value * bombardRandomVector.x), (UnityEngine.Random.value * bombardRandomVector.y), (UnityEngine.Random.value * bombardRandomVector.z));
        rndVector -= bombardRandomVector / 2;

        // Normalize sum to get randomized direction vector and 
        // scale by bomb surface radius and nocupy attachCollider of planet.
        Vector3 _spawnPos = (dirVector + rndVector).normalized * 
            ((bombardSurfaceRadius + (isShieldHit ? shieldHitOffset : 0)) * pi.bodyReference.transform.lossyScale.x);
        GameObject go = Instantiate(dmgType.gameObject, pi.transform.position + _spawnPos,
            Quaternion.LookRotation(_spawnPos)) as GameObject; // attach to planets transform to rotate planet, looking at impact position - final effect.

        // Attaching the explosion to the rotating planet transform keeps the impact on the same
        // spot of the surface.
        go.transform.parent = pi.autoRotate.transform;
        // The explosion is tracked so that ClearRemainingExplotions can remove it early. The
        // callback below drops it from tracking when its AutoDestroy ends.
        instancedExplotions.Add(go);
        AutoDestroy ad = go.GetComponent<AutoDestroy>();
        ad.SetCallback(() => OnExplotionEnded(go));
    }
    /// <summary>
    /// Called through the AutoDestroy callback. Objects that are not tracked, including ones
    /// already cleared, are ignored.
    /// </summary>
    public void OnExplotionEnded(object explotionInstance) {
        if (instancedExplotions.Contains(explotionInstance as UnityEngine.GameObject)) {
            instancedExplotions.Remove(explotionInstance as UnityEngine.GameObject);
        }
    }
    /// <summary>
    /// Destroys every tracked explosion at once rather than at the end of the frame, then empties
    /// the list so late callbacks find nothing to remove.
    /// </summary>
    public void ClearRemainingExplotions() {
        foreach (var item in instancedExplotions) {
            DestroyImmediate(item);
        }
        instancedExplotions.Clear();
    }
    //---------------------------------------------------------//
}
