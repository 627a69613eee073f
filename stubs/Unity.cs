// Stand-in for the Unity engine (none is served): objects, components and their messages,
// coroutines, Time, and a frame loop (Engine) that the host drives. It draws nothing.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;

    /// <summary>Copies the object and its components; the copy is named "(Clone)" as in Unity.</summary>
    public static GameObject Instantiate(GameObject original, Transform parent = null)
    {
        var copy = new GameObject(original.name + "(Clone)") { activeSelf = original.activeSelf };
        copy.transform.parent = parent;
        foreach (Component c in original.components) copy.Attach((Component)c.MemberwiseClone());
        return copy;
    }

    /// <summary>Removes the object and its children from the scene, at once.</summary>
    public static void Destroy(GameObject obj)
    {
        if (!GameObject.All.Remove(obj)) return;
        foreach (Component c in obj.components) c.Send("OnDestroy");
        foreach (GameObject child in GameObject.All.Where(g => g.transform.parent == obj.transform).ToList())
            Destroy(child);
    }

    public static T[] FindObjectsOfType<T>() =>
        GameObject.All.SelectMany(g => g.components.OfType<T>()).ToArray();
}

public class Transform
{
    public GameObject gameObject;
    public Transform parent;
}

public class GameObject : Object
{
    /// <summary>Every object in the scene, in creation order.</summary>
    internal static readonly List<GameObject> All = new();
    internal readonly List<Component> components = new();
    public readonly Transform transform;
    public bool activeSelf { get; internal set; } = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        All.Add(this);
    }

    public bool activeInHierarchy =>
        activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(System.Type type) =>
        Attach((Component)System.Activator.CreateInstance(type));

    internal Component Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
        if (activeInHierarchy) c.Send("Awake");
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject;
    internal bool started;
    public T GetComponent<T>() => gameObject.GetComponent<T>();

    /// <summary>Calls a Unity message by name; an exception is logged, as Unity does, and the
    /// frame goes on.</summary>
    internal void Send(string message)
    {
        try
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
        catch (TargetInvocationException e) { System.Console.WriteLine(e.InnerException); }
    }
}

public class MonoBehaviour : Component
{
    /// <summary>Runs the routine to its first yield now, then one step a frame.</summary>
    public void StartCoroutine(IEnumerator routine)
    {
        if (routine.MoveNext()) Engine.Coroutines.Add((this, routine));
    }
}

public static class Time
{
    public static float timeScale = 1f;
    public static float deltaTime, unscaledTime, unscaledDeltaTime;
}

/// <summary>The host's side of the frame loop; Unity itself has no such class.</summary>
public static class Engine
{
    internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> Coroutines =
        new List<(MonoBehaviour, IEnumerator)>();

    /// <summary>One frame: Start (once) and Update, coroutines, then LateUpdate.</summary>
    public static void RunFrame(float seconds)
    {
        Time.unscaledDeltaTime = seconds;
        Time.unscaledTime += seconds;
        Time.deltaTime = seconds * Time.timeScale;
        foreach (MonoBehaviour b in Live())
        {
            if (!b.started) { b.started = true; b.Send("Start"); }
            b.Send("Update");
        }
        foreach (var c in Coroutines.ToList())
            if (!GameObject.All.Contains(c.owner.gameObject) || !c.routine.MoveNext()) Coroutines.Remove(c);
        foreach (MonoBehaviour b in Live()) b.Send("LateUpdate");
    }

    private static List<MonoBehaviour> Live() => GameObject.All.Where(g => g.activeInHierarchy)
        .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

    /// <summary>A restarted game: every object goes but the one kept (BepInEx's).</summary>
    public static void Reload(GameObject keep)
    {
        foreach (GameObject g in GameObject.All.Where(g => g != keep).ToList()) Object.Destroy(g);
    }
}
