namespace UnityEngine { } namespace UnityEngine.UI { } namespace UnityEngine.EventSystems { } namespace UnityEngine.SceneManagement { }
namespace BepInEx { } namespace BepInEx.Configuration { } namespace BepInEx.Bootstrap { } namespace BepInEx.Logging { }
namespace Splatform { } namespace GUIFramework { }
