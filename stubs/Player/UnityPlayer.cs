// Stand-in for the Unity player executable: ZombieGame.exe's Main hands the command line to the engine stand-in's loop.
using System;

internal static class UnityPlayer
{
    [STAThread]
    static int Main(string[] args) => UnityEngine.Application.RunPlayer(typeof(UnityPlayer).Assembly, args);
}
