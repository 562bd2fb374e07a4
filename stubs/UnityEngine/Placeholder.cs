// Stand-in for the Unity engine (UnityEngine.dll): placeholder until the engine stand-in lands.
namespace UnityEngine { }
