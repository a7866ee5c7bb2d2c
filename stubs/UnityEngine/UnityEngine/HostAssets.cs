// Stand-in for Unity (not Unity's API): the assets' part of the host: Boot forgets loaded resources and PlayerPrefs.
namespace UnityEngine
{
    public static partial class Host
    {
        static partial void ResetAssets()
        {
            Resources.ClearCache();
            PlayerPrefs.DeleteAll();
        }
    }
}
