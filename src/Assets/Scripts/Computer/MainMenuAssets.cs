using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection;
using UnityEngine; using UnityEngine.SceneManagement; using UnityEngine.UIElements; using UnityEngine.InputSystem;
using MoonThemedGame.Audio; using MoonThemedGame.Interactions;
namespace MoonThemedGame.Computer { [CreateAssetMenu(menuName = "Moon Game/Main Menu Assets")] public sealed class MainMenuAssets : ScriptableObject { public StyleSheet screenStyle; public GameObject applePrefab; public Material previewMaterial, titleMaterial; public GameObject titleModel; [Min(.1f)] public float appleDiameter = .46f; public string gameplayScene = "Operator"; } }
