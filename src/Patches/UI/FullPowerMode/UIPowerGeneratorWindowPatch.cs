/*
 * Adds a full-power switch to the generator window by cloning the window's boost switch once after
 * loading, and keeps it in step with the generator shown. Both window postfixes repeat the
 * window's validity checks and close it on an invalid generator. They then store the planet and
 * generator ids in the shared UIFullPowerMode, refresh it from FullPowerModePatches, and show it
 * only for supported generators. Clicking toggles the state for that planet and generator pair and
 * re-reads it. The state itself lives in FullPowerModePatches; the UI keeps only the ids of the
 * generator shown last.
 */
using HarmonyLib;
using ProjectOrbitalRing.Patches.Logic.FullPowerMode;
using ProjectOrbitalRing.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectOrbitalRing.Patches.UI.FullPowerMode
{
    internal class UIPowerGeneratorWindowPatch
    {
        private static GameObject _obj;
        static UIFullPowerMode _uiFullPowerMode;

        [HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        public static void VFPreload_InvokeOnLoadWorkEnded_Postfix()
        {
            if (_obj == null)
            {
                var groupTransform = GameObject.Find("UI Root/Overlay Canvas/In Game/Windows/Power Generator Window").transform;
                _obj = new GameObject { name = "FullPowerMode" };
                _obj.transform.SetParent(groupTransform, false);
                _obj.transform.localPosition = new Vector3(235F, 0F, 0F);
                var originalCheckbox = GameObject.Find("UI Root/Overlay Canvas/In Game/Windows/Power Generator Window/boost-switch");
                var gameObject = Object.Instantiate(originalCheckbox, _obj.transform);
                gameObject.transform.localScale = Vector3.one;
                // Activates the clone even if the source switch was inactive when copied.
                gameObject.SetActive(true);
                _uiFullPowerMode = new UIFullPowerMode(gameObject);
            }
        }

        [HarmonyPatch(typeof(UIPowerGeneratorWindow), "_OnUpdate")]
        [HarmonyPostfix]
        public static void UIPowerGeneratorWindow_OnUpdate_Postfix(UIPowerGeneratorWindow __instance)
        {
            __instance.needInventory = false;
            if (__instance.generatorId == 0 || __instance.factory == null)
            {
                __instance._Close();
                return;
            }
            var powerGeneratorComponent = __instance.powerSystem.genPool[__instance.generatorId];
            if (powerGeneratorComponent.id != __instance.generatorId)
            {
                __instance._Close();
                return;
            }
            var itemProto = LDB.items.Select(__instance.factory.entityPool[powerGeneratorComponent.entityId].protoId);
            if (itemProto == null)
            {
                __instance._Close();
                return;
            }
            var powerNetwork = __instance.powerSystem.netPool[powerGeneratorComponent.networkId];
            __instance.powerNetworkDesc.powerNetwork = powerNetwork;
            Assert.NotNull(powerNetwork);
            if (powerNetwork == null)
            {
                __instance._Close();
                return;
            }

            // The checks above still close the window before the switch exists. Only the switch
            // update is skipped until it is created.
            if (_obj == null || _uiFullPowerMode == null) return;
            var isSupported = FullPowerModePatches.IsSupported(powerGeneratorComponent);
            _uiFullPowerMode.LocalPowerGeneratorId = __instance.generatorId;
            _uiFullPowerMode.LocalPlanetId = __instance.factory.planetId;
            // An unsupported generator is shown as off, whatever state is stored for it.
            _uiFullPowerMode.Refresh(isSupported && FullPowerModePatches.IsFullPowerMode(__instance.factory.planetId, __instance.generatorId));
            _obj.SetActive(isSupported);
        }

        [HarmonyPatch(typeof(UIPowerGeneratorWindow), "OnGeneratorIdChange")]
        [HarmonyPostfix]
        public static void UIPowerGeneratorWindow_OnGeneratorIdChange_Postfix(UIPowerGeneratorWindow __instance)
        {
            // Runs only while the window is open. Unlike the update postfix, it skips the item
            // proto and power network checks.
            if (__instance.active)
            {
                if (__instance.generatorId == 0 || __instance.factory == null)
                {
                    __instance._Close();
                    return;
                }
                var powerGeneratorComponent = __instance.powerSystem.genPool[__instance.generatorId];
                if (powerGeneratorComponent.id != __instance.generatorId)
                {
                    __instance._Close();
                    return;
                }
                if (_obj == null || _uiFullPowerMode == null) return;
                _uiFullPowerMode.LocalPowerGeneratorId = __instance.generatorId;
                _uiFullPowerMode.LocalPlanetId = __instance.factory.planetId;
                var isSupported = FullPowerModePatches.IsSupported(powerGeneratorComponent);
                _uiFullPowerMode.Refresh(isSupported && FullPowerModePatches.IsFullPowerMode(__instance.factory.planetId, __instance.generatorId));
                _obj.SetActive(isSupported);
            }
        }
    }

    public class UIFullPowerMode
    {
        private UIButton _uiButton;
        private UISwitch _uiSwitch;
        private Text _label;
        public int LocalPowerGeneratorId;
        public int LocalPlanetId;
        /// <summary>
        /// Used as a translation key both at construction and on every Refresh.
        /// </summary>
        private const string LabelText = "全功率发电";

        public UIFullPowerMode(GameObject gameObject)
        {
            _uiButton = gameObject.GetComponent<UIButton>();
            _uiSwitch = gameObject.GetComponent<UISwitch>();
            _label = FindLabel(gameObject.transform);
            if (_label != null)
            {
                var localizer = _label.GetComponent<Localizer>();
                if (localizer != null)
                {
                    // Clears the cloned Localizer's key and translation so it no longer carries
                    // the boost switch's text.
                    localizer.stringKey = "";
                    localizer.translation = "";
                }
                _label.text = TranslateUtils.TranslateFromJson(LabelText);
            }
            else
            {
                ProjectOrbitalRing.LogError("UIFullPowerMode: 未找到 boost-switch 的 label 文本组件");
            }
            _uiButton.onClick += OnFullPowerModeClick;
        }

        /// <summary>
        /// Prefers a Text on the second child, then the first Text anywhere below root (inactive
        /// ones included), else null.
        /// </summary>
        private static Text FindLabel(Transform root)
        {
            if (root.childCount > 1)
            {
                var preferred = root.GetChild(1).GetComponent<Text>();
                if (preferred != null) return preferred;
            }

            var texts = root.GetComponentsInChildren<Text>(true);
            return texts.Length > 0 ? texts[0] : null;
        }

        public void OnFullPowerModeClick(int obj)
        {
            // Re-reads the state after Toggle instead of inverting locally, so the switch shows
            // whatever state FullPowerModePatches ends with.
            FullPowerModePatches.Toggle(LocalPlanetId, LocalPowerGeneratorId);
            Refresh(FullPowerModePatches.IsFullPowerMode(LocalPlanetId, LocalPowerGeneratorId));
        }

        /// <summary>
        /// SetToggleNoEvent moves the switch visual without raising its events. The label is
        /// rewritten only when its text differs from the translated key.
        /// </summary>
        public void Refresh(bool isOn)
        {
            if (_uiButton != null) _uiButton.highlighted = isOn;
            if (_uiSwitch != null) _uiSwitch.SetToggleNoEvent(isOn);
            var labelText = TranslateUtils.TranslateFromJson(LabelText);
            if (_label != null && _label.text != labelText) _label.text = labelText;
        }
    }
}
