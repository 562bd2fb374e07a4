// Stand-in for the Unity engine (UnityEngine.dll): AssetBundle (no bundle can be read: loads answer null, as the engine does for a file it cannot open) and TextAsset.
using System.IO;
using System.Text;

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
        public void Unload(bool unloadAllLoadedObjects) { }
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
        readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => (byte[])_bytes.Clone();
    }
}
