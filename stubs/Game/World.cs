// Stand-in for the game's players, monsters, valuables and grabbable physics objects, with helpers
// that build them (and the stock drone prefab) for the host and the tests. Names and fields are the
// ones the plug-in reads; the behaviour is written from its calls, not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class PhysGrabObject : MonoBehaviour
{
    public List<PlayerAvatar> playerGrabbing = new List<PlayerAvatar>();
    public bool grabbedLocal;
    public float massOriginal = 1f, alterMassValue, timerAlterMass;
    public bool grabForceUngrabbable;
    public float grabForceNeeded = 1f;
    public float timerAlwaysGrabbable, timerDroneTargetDisable;

    public bool Grabbable { get { return !grabForceUngrabbable || timerAlwaysGrabbable > 0f; } }
    public void OverrideAlwaysGrabbable(float time) { timerAlwaysGrabbable = time; }
    public void OverrideMass(float mass, float time) { alterMassValue = mass; timerAlterMass = time; }
    public void OverrideDroneTargetDisable(float time) { timerDroneTargetDisable = time; }

    void FixedUpdate()
    {
        Rigidbody rb = GetComponent<Rigidbody>();
        if (timerAlterMass > 0f)
        {
            timerAlterMass -= Time.deltaTime;
            if (rb != null) rb.mass = timerAlterMass > 0f ? alterMassValue : massOriginal;
        }
        timerAlwaysGrabbable = Math.Max(0f, timerAlwaysGrabbable - Time.deltaTime);
        timerDroneTargetDisable = Math.Max(0f, timerDroneTargetDisable - Time.deltaTime);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public string playerName;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public bool isDisabled, deadSet;
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100, maxHealth = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || playerAvatar.deadSet) return;
        health = Math.Max(0, health - damage);
        if (health == 0) { playerAvatar.deadSet = true; playerAvatar.isDisabled = true; }
    }

    public void Heal(int healAmount, bool effect = true)
    {
        if (playerAvatar.deadSet) return;
        health = Math.Min(maxHealth, health + healAmount);
    }
}

/// <summary>A tumbling player lies down; an override time keeps them down until it runs out.</summary>
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    public float tumbleOverrideTimer;

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (_isTumbling) isTumbling = true;
        else if (tumbleOverrideTimer <= 0f) isTumbling = false;
    }
    public void TumbleOverrideTime(float _time) { tumbleOverrideTimer = _time; }

    void Update()
    {
        if (tumbleOverrideTimer <= 0f) return;
        tumbleOverrideTimer -= Time.deltaTime;
        if (tumbleOverrideTimer <= 0f) isTumbling = false;
    }
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
}

public class Enemy : MonoBehaviour
{
    public bool IsStunned() { return GetComponent<EnemyStateStunned>().stunTimer > 0f; }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float time) { stunTimer = time; }

    void Update() { stunTimer = Math.Max(0f, stunTimer - Time.deltaTime); }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float disableTimer;
    public void Disable(float time) { disableTimer = time; }
    void Update() { disableTimer = Math.Max(0f, disableTimer - Time.deltaTime); }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal, dollarValueCurrent;
    public void DollarValueSetRPC(float value) { dollarValueCurrent = value; }
}

/// <summary>Builds the game's objects: stock items, players, monsters, valuables and the HUD.</summary>
public static class Prefabs
{
    static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static T Body<T>(GameObject go, string shader) where T : Renderer
    {
        T r = go.AddComponent<T>();
        r.sharedMaterial = new Material(Shader.Find(shader));
        return r;
    }

    public static Item Item(string itemName, string assetName, float min, float max, GameObject prefab)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = assetName; item.itemName = itemName; item.itemAssetName = assetName; item.prefab = prefab;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = min; item.value.valueMax = max;
        return item;
    }

    /// <summary>A stock drone: the scripts on its root, the "Drone", "Drone Triangle", "Drone Icon" and "Line" parts below.</summary>
    public static GameObject Drone(string assetName, bool torque, Transform holder)
    {
        GameObject root = Child(assetName, holder, Vector3.zero);
        root.AddComponent<ItemAttributes>().itemName = assetName;
        ItemDrone drone = root.AddComponent<ItemDrone>();
        drone.targetPlayers = !torque; drone.targetEnemies = true; drone.targetValuables = torque;
        root.AddComponent<ItemBattery>();
        root.AddComponent<ItemToggle>();
        root.AddComponent<PhysGrabObject>().massOriginal = 0.5f;
        root.AddComponent<PhotonView>();
        root.AddComponent<Rigidbody>().mass = 0.5f;
        if (torque) root.AddComponent<ItemDroneTorque>();
        Body<MeshRenderer>(Child("Drone", root.transform, Vector3.zero), "Standard");
        GameObject tri = Child("Drone Triangle", root.transform, new Vector3(0f, 0.2f, 0f));
        Body<MeshRenderer>(tri, "Standard");
        tri.AddComponent<Light>();
        Body<MeshRenderer>(Child("Drone Icon", root.transform, new Vector3(0f, 0.1f, 0.2f)), "Standard");
        GameObject line = Child("Line", root.transform, Vector3.zero);
        Body<LineRenderer>(line, "Sprites/Default");
        line.SetActive(false);
        return root;
    }

    public static PlayerAvatar Player(string name, int hp, Vector3 position, bool mine)
    {
        var root = new GameObject("Player " + name);
        root.transform.position = position;
        PhotonView view = root.AddComponent<PhotonView>();
        view.IsMine = mine;
        PlayerAvatar avatar = root.AddComponent<PlayerAvatar>();
        PlayerHealth health = root.AddComponent<PlayerHealth>();
        Body<MeshRenderer>(Child("Body", root.transform, new Vector3(0f, 0.9f, 0f)), "Standard").transform.localScale = new Vector3(0.6f, 1.8f, 0.6f);
        GameObject t = Child("Tumble", root.transform, new Vector3(0f, 1f, 0f));
        PlayerTumble tumble = t.AddComponent<PlayerTumble>();
        t.AddComponent<Rigidbody>().mass = 2f;
        t.AddComponent<PhysGrabObject>().massOriginal = 2f;
        avatar.playerName = name; avatar.photonView = view; avatar.playerHealth = health; avatar.tumble = tumble;
        health.playerAvatar = avatar; health.health = health.maxHealth = hp;
        tumble.playerAvatar = avatar;
        return avatar;
    }

    /// <summary>"Enemy - NAME" (EnemyParent) with its controller and a grabbable body, two rigidbodies.</summary>
    public static EnemyParent Enemy(string name, Vector3 position)
    {
        var root = new GameObject("Enemy - " + name);
        root.transform.position = position;
        root.AddComponent<PhotonView>();
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = name;
        GameObject enable = Child("Enable", root.transform, Vector3.zero);
        GameObject controller = Child("Controller", enable.transform, Vector3.zero);
        controller.AddComponent<Rigidbody>().mass = 5f;
        controller.AddComponent<Enemy>();
        controller.AddComponent<EnemyStateStunned>();
        controller.AddComponent<EnemyNavMeshAgent>();
        GameObject body = Child("Rigidbody", enable.transform, new Vector3(0f, 1f, 0f));
        body.AddComponent<Rigidbody>().mass = 10f;
        PhysGrabObject grab = body.AddComponent<PhysGrabObject>();
        grab.massOriginal = 10f; grab.grabForceNeeded = 2f;
        Body<MeshRenderer>(body, "Standard");
        return parent;
    }

    public static ValuableObject Valuable(string name, float value, Vector3 position)
    {
        var root = new GameObject("Valuable " + name);
        root.transform.position = position + new Vector3(0f, 0.5f, 0f);
        root.AddComponent<PhotonView>();
        root.AddComponent<Rigidbody>().mass = 1f;
        root.AddComponent<PhysGrabObject>();
        Body<MeshRenderer>(root, "Standard");
        ValuableObject v = root.AddComponent<ValuableObject>();
        v.dollarValueOriginal = v.dollarValueCurrent = value;
        return v;
    }

    /// <summary>"Game Hud" > "Health" > the HP graphics, the max HP one under "HealthMax".</summary>
    public static RectTransform Hud()
    {
        var hud = new GameObject("Game Hud", typeof(RectTransform));
        var health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(hud.transform, false);
        var current = new GameObject("HealthCurrent", typeof(RectTransform));
        current.transform.SetParent(health.transform, false);
        current.AddComponent<RawImage>().color = new Color(0.2f, 1f, 0.2f, 1f);
        ((RectTransform)current.transform).sizeDelta = new Vector2(60f, 40f);
        var max = new GameObject("HealthMax", typeof(RectTransform));
        max.transform.SetParent(health.transform, false);
        max.transform.localPosition = new Vector3(60f, 0f, 0f);
        max.AddComponent<RawImage>().color = new Color(0.6f, 0.6f, 0.6f, 1f);
        ((RectTransform)max.transform).sizeDelta = new Vector2(50f, 30f);
        return (RectTransform)health.transform;
    }
}
