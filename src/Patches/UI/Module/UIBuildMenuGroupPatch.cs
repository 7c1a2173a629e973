/*
 * Adds a checkbox to the build menu by cloning the existing facilities checkbox once the game
 * finishes loading. Its state is exposed as IsModuleChecked for the module tool patches. Because
 * of the _obj null check, a repeat of the load hook creates no second clone. The box starts
 * checked, and each click flips both the flag and the tick image.
 */
using HarmonyLib;
using ProjectOrbitalRing.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectOrbitalRing.Patches.UI.Module
{
    internal class UIBuildMenuGroupPatch
    {
        private static GameObject _obj;
        private static UIMoudleCheckbox _uiMoudleCheckbox;

        /// <summary>
        /// Reads false until the checkbox exists, so module handling stays off before loading
        /// completes.
        /// </summary>
        public static bool IsModuleChecked => _uiMoudleCheckbox != null && _uiMoudleCheckbox.IsChecked;

        [HarmonyPatch(typeof(VFPreload), nameof(VFPreload.InvokeOnLoadWorkEnded))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        public static void VFPreload_InvokeOnLoadWorkEnded_Postfix()
        {
            if (_obj == null)
            {
                var groupTransform = GameObject.Find("UI Root/Overlay Canvas/In Game/Function Panel/Build Menu/ux-group").transform;
                _obj = new GameObject { name = "MoudleCheckbox" };
                _obj.transform.SetParent(groupTransform, false);
                _obj.transform.localPosition = new Vector3(1000F, 90F, 0F);
                var originalCheckbox = GameObject.Find("UI Root/Overlay Canvas/In Game/Function Panel/Build Menu/ux-group/checkbox-facilities");
                var gameObject = Object.Instantiate(originalCheckbox, _obj.transform);
                gameObject.transform.localScale = Vector3.one;
                _uiMoudleCheckbox = new UIMoudleCheckbox(gameObject);
            }
        }
    }

    public class UIMoudleCheckbox
    {
        private Image _image;
        private UIButton _button;
        public bool IsChecked = true;

        public UIMoudleCheckbox(GameObject gameObject)
        {
            // Expects the cloned layout: the tick image on child 0 and the label text on child 1.
            _image = gameObject.transform.GetChild(0).GetComponent<Image>();
            _image.enabled = IsChecked;
            _button = gameObject.GetComponent<UIButton>();
            _button.onClick += OnMoudleCheckboxClick;
            var text = gameObject.transform.GetChild(1).GetComponent<Text>();
            // The label comes from a translation key.
            text.text = TranslateUtils.TranslateFromJson("插件");
        }

        public void OnMoudleCheckboxClick(int obj)
        {
            IsChecked = !IsChecked;
            _image.enabled = IsChecked;
        }
    }
}
