// Stand-in for the iTween asset: a tween ends at once (its end value is applied), then its
// onupdate and oncomplete messages are sent by name to their target, as iTween sends them.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour
{
    public static Hashtable Hash(params object[] args)
    {
        var table = new Hashtable();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            table[args[i]] = args[i + 1];
        }
        return table;
    }

    public static void MoveTo(GameObject target, Hashtable args)
    {
        target.transform.position = (Vector3)args["position"];
        Finish(target, args, null);
    }

    public static void RotateTo(GameObject target, Hashtable args)
    {
        target.transform.eulerAngles = (Vector3)args["rotation"];
        Finish(target, args, null);
    }

    public static void LookTo(GameObject target, Hashtable args)
    {
        target.transform.LookAt((Vector3)args["looktarget"]);
        Finish(target, args, null);
    }

    // Sends the end value ("to", as the type of "from") with onupdate.
    public static void ValueTo(GameObject target, Hashtable args)
    {
        object to = args["to"];
        Finish(target, args, args["from"] is float ? Convert.ToSingle(to) : to);
    }

    public static void FadeTo(GameObject target, float alpha, float time)
    {
        FadeTo(target, Hash("alpha", alpha, "time", time));
    }

    public static void FadeTo(GameObject target, Hashtable args)
    {
        float alpha = Convert.ToSingle(args["alpha"]);
        foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
        {
            Color color = renderer.material.color;
            color.a = alpha;
            renderer.material.color = color;
        }
        Finish(target, args, null);
    }

    private static void Finish(GameObject target, Hashtable args, object value)
    {
        Send(target, args, "onupdate", value ?? args["onupdateparams"]);
        Send(target, args, "oncomplete", args["oncompleteparams"]);
    }

    private static void Send(GameObject target, Hashtable args, string callback, object value)
    {
        if (args[callback] is string method)
        {
            ((args[callback + "target"] as GameObject) ?? target).SendMessage(method, value, SendMessageOptions.DontRequireReceiver);
        }
    }
}
