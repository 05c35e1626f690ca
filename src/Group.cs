/*
 * Plain data holder pairing a numeric group Id with its Name.
 */
using UnityEngine;

public class Group
{
    public long Id;
    public string Name;

}
