// Stand-in for the game's UI (Assembly-CSharp): windows open, close and update as state only, and the UI root
// holds the objects and prefabs the plug-in looks up by path or borrows (boost switch, facilities checkbox,
// station storage slot, cargo-flow input). Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>A window the game drives by hand: created once, then opened, updated while open, closed.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool active;

    public void _Create() => _OnCreate();

    public void _Open()
    {
        if (active) return;
        active = true;
        gameObject.SetActive(true);
        _OnOpen();
    }

    public void _Close()
    {
        if (!active) return;
        active = false;
        _OnClose();
        gameObject.SetActive(false);
    }

    public void _Update()
    {
        if (active) _OnUpdate();
    }

    public virtual void _OnCreate() { }
    public virtual void _OnOpen() { }
    public virtual void _OnClose() { }
    public virtual void _OnUpdate() { }
}

public static class Assert
{
    public static void NotNull(object value) { }
}

public class Localizer : MonoBehaviour
{
    public string stringKey = "";
    public string translation = "";
}

/// <summary>A button of the game's UI: clicks and presses reach its handlers, and it carries an item tip.</summary>
public class UIButton : MonoBehaviour
{
    public enum ItemTipType { Other, Item, Popup }

    [Serializable]
    public class Tips
    {
        public int itemId, itemCount, itemInc, corner, width;
        public ItemTipType type;
        public string tipTitle, tipText;
        public Vector2 offset;
        public float delay;
        public bool topLevel;
    }

    public Button button;
    public bool highlighted;
    public Tips tips = new();
    public bool tipShowing;
    public int data;
    public event Action<int> onClick;
    public event Action<int, PointerEventData.InputButton> onMouseDown;

    /// <summary>
    /// UpdateTip is empty and nothing here sets tipShowing, so the tips data is only held and never
    /// shown. The game's button shows its tip.
    /// </summary>
    public void UpdateTip() { }
    public void Click() => onClick?.Invoke(data);
    public void Press(PointerEventData.InputButton mouseButton) => onMouseDown?.Invoke(data, mouseButton);
}

public class UISwitch : MonoBehaviour
{
    public bool isOn;
    public void SetToggleNoEvent(bool on) => isOn = on;
}

public static class UIRealtimeTip
{
    public static string lastTip;
    /// <summary>
    /// Popup only keeps the text in lastTip. The sound and delay arguments are ignored and nothing
    /// appears on screen, unlike the game's realtime tip.
    /// </summary>
    public static void Popup(string tip, bool sound = true, int delay = 0) => lastTip = tip;
}

/// <summary>The pickup popup that names the items put into the package.</summary>
public static class UIItemup
{
    /// <summary>
    /// Up shows no popup here; it only reports whether count is positive.
    /// </summary>
    public static bool Up(int itemId, int count) => count > 0;
}

public class UIGenericMenuButton : MonoBehaviour
{
}

public class UIWindowDrag : MonoBehaviour
{
    public EventTrigger dragTrigger;
    public RectTransform dragTrans, refTrans, screenRect;
    public bool hasPopupAudio;
}

public class UIInventoryWindow : ManualBehaviour
{
    public RectTransform windowTrans => (RectTransform)transform;
}

/// <summary>The split dialog: it holds a stack's count, and closing it gives the count chosen (all of it here).</summary>
public class UIGridSplit : ManualBehaviour
{
    public int itemId, count;
}

/// <summary>The item picker: Popup remembers the callback; Pick answers it as the player's choice.</summary>
public class UIItemPicker : ManualBehaviour
{
    private static Action<ItemProto> onReturn;
    public RectTransform pickerTrans => (RectTransform)transform;

    public static void Popup(Vector2 pos, Action<ItemProto> onReturnItem)
    {
        onReturn = onReturnItem;
        UIRoot.instance.uiGame.itemPicker._Open();
    }

    public static void Close()
    {
        UIRoot.instance.uiGame.itemPicker._Close();
        var callback = onReturn;
        onReturn = null;
        callback?.Invoke(null);
    }

    public static void Pick(ItemProto item)
    {
        var callback = onReturn;
        onReturn = null;
        UIRoot.instance.uiGame.itemPicker._Close();
        callback?.Invoke(item);
    }
}

public class UIControlPanelStorageItem : MonoBehaviour
{
    public RectTransform rectTransform => (RectTransform)transform;
    public Image inTransitImage, itemIconImage, currentStorageImage;
    public Text logiStateText, itemAmountText;
    public UIButton itemButton;
    public bool visible;
    public void SetVisible(bool on) => visible = on;
}

public class UIControlPanelStationStorage : MonoBehaviour
{
    public Image[] itemIncs;
    public Text orderLabelText;
}

public class UIControlPanelObjectEntry : MonoBehaviour
{
}

public class UIControlPanelStationEntry : UIControlPanelObjectEntry
{
    public UIControlPanelStorageItem storageItem0;
}

public class UIControlPanelStationInspector : MonoBehaviour
{
    public UIControlPanelStationStorage storageUIPrefab;
}

public class UIControlPanelWindow : ManualBehaviour
{
    public UIControlPanelStationInspector stationInspector;
    public UIControlPanelObjectEntry[] objectEntryPrefabs;
}

public class UIMonitorWindow : ManualBehaviour
{
    public InputField cargoFlowInputField;
}

public struct PowerGeneratorComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public int fuelMask;
    public bool photovoltaic;
    public bool wind;
}

public class PowerNetwork
{
    public int id;
}

public class UIPowerNetworkDesc
{
    public PowerNetwork powerNetwork;
}

/// <summary>The generator window: it closes itself when its generator, item or network is gone.</summary>
public class UIPowerGeneratorWindow : ManualBehaviour
{
    public int generatorId;
    public PlanetFactory factory;
    public PowerSystem powerSystem;
    public bool needInventory;
    public UIPowerNetworkDesc powerNetworkDesc = new();

    public override void _OnUpdate()
    {
        if (generatorId == 0 || factory == null || powerSystem.genPool[generatorId].id != generatorId) _Close();
    }

    public void OnGeneratorIdChange()
    {
        if (active && (generatorId == 0 || factory == null)) _Close();
    }
}

/// <summary>The power node window: its title names the node's item.</summary>
public class UIPowerNodeWindow : ManualBehaviour
{
    public int nodeId;
    public PlanetFactory factory;
    public PowerSystem powerSystem;
    public string titleText = "";

    public void OnNodeIdChange()
    {
        if (nodeId == 0 || powerSystem == null) return;
        var item = LDB.items.Select(factory.entityPool[powerSystem.nodePool[nodeId].entityId].protoId);
        titleText = item?.name ?? "";
    }
}

public class UIBeltWindow
{
    public CargoTraffic traffic;
    public int _beltId;
    public bool active;

    public int beltId => _beltId;

    public void _Open()
    {
        active = true;
        _OnOpen();
    }

    /// <summary>
    /// _OnOpen is empty, so opening the belt window only sets active; nothing is read from traffic
    /// or the belt id.
    /// </summary>
    public void _OnOpen() { }

    public void _Close() => active = false;
}

public class UIGame : ManualBehaviour
{
    public int inspectBeltId;
    public int inspectNodeId;
    public UIBeltWindow beltWindow = new();
    public UIPowerNodeWindow nodeWindow;
    public UIPowerGeneratorWindow generatorWindow;
    public UIInventoryWindow inventoryWindow;
    public UIGridSplit gridSplit;
    public UIItemPicker itemPicker;
    public UIControlPanelWindow controlPanelWindow;
    public UIMonitorWindow monitorWindow;

    /// <summary>Inspecting a belt entity opens the belt window on it.</summary>
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        var factory = GameMain.localPlanet?.factory;
        inspectBeltId = objType == EObjectType.Entity && objId > 0 && factory != null ? factory.entityPool[objId].beltId : 0;
        if (inspectBeltId <= 0) return;
        beltWindow.traffic = factory.cargoTraffic;
        beltWindow._beltId = inspectBeltId;
        beltWindow._Open();
    }

    /// <summary>Each frame the open windows update.</summary>
    public override void _OnUpdate()
    {
        generatorWindow._Update();
        nodeWindow._Update();
        gridSplit._Update();
    }

    public void ShutAllFunctionWindow()
    {
        beltWindow._Close();
        generatorWindow._Close();
        nodeWindow._Close();
    }

    public void OpenPlayerInventory() => inventoryWindow._Open();
    public void ShutPlayerInventory() => inventoryWindow._Close();

    public void OpenNodeWindow()
    {
        var factory = GameMain.mainPlayer?.factory;
        nodeWindow.factory = factory;
        nodeWindow.powerSystem = factory?.powerSystem;
        nodeWindow._Open();
        nodeWindow.OnNodeIdChange();
    }

    public void OpenGridSplit(int itemId, int count, Vector2 pos)
    {
        gridSplit.itemId = itemId;
        gridSplit.count = count;
        gridSplit._Open();
    }

    public int CloseGridSplit()
    {
        gridSplit._Close();
        return gridSplit.count;
    }
}

/// <summary>The game's UI root: "UI Root/Overlay Canvas/In Game" holds the windows and the build menu.</summary>
public class UIRoot : MonoBehaviour
{
    public static UIRoot instance = Build();
    public UIGame uiGame;

    static T Child<T>(Transform parent, string name) where T : Component, new()
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);
        return gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }

    static Transform Node(Transform parent, string name) => Child<RectTransform>(parent, name);

    static T Window<T>(Transform parent, string name) where T : ManualBehaviour, new()
    {
        var window = Child<T>(parent, name);
        window.gameObject.SetActive(false);
        return window;
    }

    /// <summary>A button with a label: an image at child 0, a text at child 1.</summary>
    static UIButton LabeledButton(Transform parent, string name)
    {
        var button = Child<UIButton>(parent, name);
        button.button = button.gameObject.AddComponent<Button>();
        Child<Image>(button.transform, "image");
        Child<Text>(button.transform, "text").gameObject.AddComponent<Localizer>();
        return button;
    }

    static UIRoot Build()
    {
        var root = new GameObject("UI Root").AddComponent<UIRoot>();
        var inGame = Node(Node(root.transform, "Overlay Canvas"), "In Game");
        var canvas = (RectTransform)inGame;
        canvas.sizeDelta = new Vector2(1920, 1080);
        var windows = Node(inGame, "Windows");
        ((RectTransform)windows).anchorMin = Vector2.zero;
        ((RectTransform)windows).anchorMax = Vector2.one;
        ((RectTransform)windows).sizeDelta = Vector2.zero;
        var game = root.uiGame = Child<UIGame>(inGame, "UIGame");
        game.active = true;
        game.generatorWindow = Window<UIPowerGeneratorWindow>(windows, "Power Generator Window");
        LabeledButton(game.generatorWindow.transform, "boost-switch").gameObject.AddComponent<UISwitch>();
        game.nodeWindow = Window<UIPowerNodeWindow>(windows, "Power Node Window");
        game.inventoryWindow = Window<UIInventoryWindow>(windows, "Player Inventory");
        game.gridSplit = Window<UIGridSplit>(windows, "Grid Split");
        game.itemPicker = Window<UIItemPicker>(windows, "Item Picker");
        LabeledButton(Node(Node(Node(inGame, "Function Panel"), "Build Menu"), "ux-group"), "checkbox-facilities");

        var prefabs = Node(inGame, "Prefabs");
        prefabs.gameObject.SetActive(false);
        var slot = Child<UIControlPanelStorageItem>(prefabs, "storage-item");
        slot.inTransitImage = Child<Image>(slot.transform, "in-transit");
        slot.itemIconImage = Child<Image>(slot.transform, "icon");
        slot.currentStorageImage = Child<Image>(slot.transform, "fill");
        slot.logiStateText = Child<Text>(slot.transform, "logistic-state");
        slot.itemAmountText = Child<Text>(slot.transform, "amount");
        slot.itemButton = Child<UIButton>(slot.transform, "button");
        slot.itemButton.button = slot.itemButton.gameObject.AddComponent<Button>();
        var entry = Child<UIControlPanelStationEntry>(prefabs, "station-entry");
        entry.storageItem0 = slot;
        var storage = Child<UIControlPanelStationStorage>(prefabs, "station-storage");
        storage.itemIncs = new[] { Child<Image>(storage.transform, "inc-1"), Child<Image>(storage.transform, "inc-2"), Child<Image>(storage.transform, "inc-3") };
        storage.orderLabelText = Child<Text>(storage.transform, "order-label");
        storage.orderLabelText.font = new Font { name = "body" };
        game.controlPanelWindow = Window<UIControlPanelWindow>(windows, "Control Panel Window");
        game.controlPanelWindow.objectEntryPrefabs = new UIControlPanelObjectEntry[] { entry };
        game.controlPanelWindow.stationInspector = Child<UIControlPanelStationInspector>(game.controlPanelWindow.transform, "station-inspector");
        game.controlPanelWindow.stationInspector.storageUIPrefab = storage;
        game.monitorWindow = Window<UIMonitorWindow>(windows, "Monitor Window");
        var input = Child<InputField>(game.monitorWindow.transform, "cargo-flow-input");
        input.targetGraphic = input.gameObject.AddComponent<Image>();
        input.textComponent = Child<Text>(Node(input.transform, "text-area"), "text");
        input.placeholder = Child<Text>(input.transform, "placeholder");
        game.monitorWindow.cargoFlowInputField = input;
        return root;
    }
}

public static class VFInput
{
    public struct InputValue
    {
        public bool onDown;
        public bool pressing;
    }

    public static bool onGUI;
    public static bool inScreen = true;
    public static bool escape;
    public static InputValue _buildConfirm;

    public static void UseEscape() => escape = false;
}
