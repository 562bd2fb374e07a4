// Stand-in for the Unity engine (UnityEngine.dll): AssetBundle (no bundle can be read: loads answer null, as the engine does for a file it cannot open) and TextAsset.
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        AssetBundle() { }
        public static AssetBundle LoadFromFile(string path)
        {
            Debug.LogError((File.Exists(path) ? "Unable to read archive file (the stand-in engine reads no asset bundles): " : "Unable to open archive file: ") + path);
            return null;
        }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest(LoadFromFile(path));
        public Object[] LoadAllAssets() => new Object[0];
        public AssetBundleRequest LoadAllAssetsAsync() => new AssetBundleRequest(new Object[0]);
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle b) { assetBundle = b; Complete(); }
        public AssetBundle assetBundle { get; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object[] all) { allAssets = all; Complete(); }
        public Object[] allAssets { get; }
    }

    public class TextAsset : Object
    {
        byte[] _bytes = new byte[0];
        public byte[] bytes => (byte[])_bytes.Clone();
    }
}
