using System;
using UnityEngine;

// The start: runs the code Unity runs before the scene loads, builds the scene and hands over to
// the frame loop, which reads the player console on standard input.
public static class Program
{
    public static void Main(string[] args)
    {
        PlayerLoop.RunInitializeOnLoadMethods(typeof(Program).Assembly);
        Scene.Build();
        PlayerLoop.Run(Console.In, Console.Out);
        Environment.Exit(0);
    }
}
