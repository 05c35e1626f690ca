using UnityEngine;

/// <summary>
/// A key that reports true on the frame it is pressed and then repeats while it is held.
/// </summary>
public class KeyboardKey
{
    const float RepeatDelay = 0.4f;
    const float RepeatInterval = 0.05f;

    readonly KeyCode key;
    float nextRepeatTime;

    public KeyboardKey(KeyCode key)
    {
        this.key = key;
    }

    public bool CheckKey()
    {
        if (Input.GetKeyDown(key))
        {
            nextRepeatTime = Time.time + RepeatDelay;
            return true;
        }
        if (Input.GetKey(key) && Time.time >= nextRepeatTime)
        {
            nextRepeatTime = Time.time + RepeatInterval;
            return true;
        }
        return false;
    }
}
