// Stand-in for the game's menu and HUD: the expedition result pages (success with its sector icons that
// blink in, failure with its failure sequence), their controls, the coroutine manager that runs the
// blinks, the GUI manager that shows a page when the game state calls for it, and the player HUD's
// gear column with the flashlight icon seen through the HUD camera. Pages are laid out on a
// 1920x1080 reference in screen space; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CellMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Runs the menu's timed routines; SetActiveBlink builds the routine that blinks an object in.</summary>
public class CoroutineManager : MonoBehaviour
{
    public static float BlinkDuration = 0.4f;

    public static CoroutineManager Current { get; internal set; }

    /// <summary>A routine that, after the delay, blinks the object for BlinkDuration and leaves it active (or not).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Il2CppSystem.Collections.IEnumerator SetActiveBlink(GameObject go, bool endActive = true, float delay = 0f, bool destroyOnEnd = false)
    {
        return new _SetActiveBlink_d__35(0) { go = go, endActive = endActive, delay = delay, destroyOnEnd = destroyOnEnd };
    }

    public sealed class _SetActiveBlink_d__35 : Il2CppSystem.Collections.IEnumerator
    {
        public int __1__state;
        public GameObject go;
        public bool endActive;
        public float delay;
        public bool destroyOnEnd;
        public float _t_5__2;

        public _SetActiveBlink_d__35(int state)
            : this(new Stepper())
        {
            __1__state = state;
        }

        private _SetActiveBlink_d__35(Stepper stepper)
            : base(stepper)
        {
            stepper.Step = MoveNext;
        }

        /// <summary>One frame of the blink: waits out the delay, flickers, and at the end settles the object.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public new bool MoveNext()
        {
            if (__1__state < 0) return false;
            if (go == null)
            {
                __1__state = -1;
                return false;
            }
            if (__1__state == 0)
            {
                __1__state = 1;
                _t_5__2 = 0f;
                go.SetActive(false);
                return true;
            }
            _t_5__2 += Time.deltaTime;
            if (_t_5__2 < delay) return true;
            if (_t_5__2 < delay + BlinkDuration)
            {
                go.SetActive(!go.activeSelf);
                return true;
            }
            _t_5__2 -= delay;
            __1__state = -1;
            go.SetActive(endActive);
            if (destroyOnEnd) Destroy(go);
            return false;
        }
    }

    /// <summary>Lets the engine step a routine through its own MoveNext.</summary>
    internal sealed class Stepper : System.Collections.IEnumerator
    {
        internal Func<bool> Step;

        public object Current => null;

        public bool MoveNext() => Step != null && Step();

        public void Reset()
        {
        }
    }
}

namespace CellMenu
{
    /// <summary>Something the menu cursor can move over.</summary>
    public class iCellMenuCursorItem : MonoBehaviour
    {
    }

    /// <summary>A menu control: a button with its label.</summary>
    public class CM_Item : iCellMenuCursorItem
    {
        public TextMeshPro m_text;
    }

    public class CM_PageBase : MonoBehaviour
    {
        /// <summary>The camera the menu is seen through.</summary>
        public static Camera Camera { get; set; }

        /// <summary>The page's controls the cursor moves over.</summary>
        public Il2CppReferenceArray<iCellMenuCursorItem> m_allItems = new(0);

        public void RegisterItems()
        {
            m_allItems = new Il2CppReferenceArray<iCellMenuCursorItem>(GetComponentsInChildren<iCellMenuCursorItem>(true));
        }
    }

    /// <summary>One sector's medallion on the success page: background, skull and title blink in.</summary>
    public class CM_ExpeditionSectorIcon : MonoBehaviour
    {
        public GameObject m_bgHolder;
        public GameObject m_skullHolder;
        public TextMeshPro m_title;
        public bool m_titleVisible = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BlinkIn(float delay = 0f)
        {
            CoroutineManager manager = CoroutineManager.Current;
            if (manager == null) return;
            if (m_bgHolder != null) manager.StartCoroutine(CoroutineManager.SetActiveBlink(m_bgHolder, true, delay));
            if (m_skullHolder != null) manager.StartCoroutine(CoroutineManager.SetActiveBlink(m_skullHolder, true, delay));
            if (m_titleVisible && m_title != null) manager.StartCoroutine(CoroutineManager.SetActiveBlink(m_title.gameObject, true, delay));
        }
    }

    public class CM_PageExpeditionSuccess : CM_PageBase
    {
        public const float SectorBlinkSpacing = 0.25f;

        public GameObject m_sectorsWhiteBox;
        public TextMeshPro m_sectorHeader;
        public CM_ExpeditionSectorIcon m_sectorIconMain;
        public CM_ExpeditionSectorIcon m_sectorIconSecond;
        public CM_ExpeditionSectorIcon m_sectorIconThird;
        public CM_ExpeditionSectorIcon m_sectorIconAllCompleted;
        public CM_Item m_btnLeaveExpedition;
        public bool m_lobbyButtonVisible;
        public RectTransform m_ArtifactInventoryDisplay;
        public TextMeshPro m_artifactInfo_text;
        public RectTransform m_checkpointUsage;
        public Il2CppReferenceArray<RectTransform> m_playerReports = new(0);
        public Il2CppReferenceArray<RectTransform> m_playerReportAligns = new(0);

        /// <summary>How many sectors were cleared (1..4: main, second, third, all): their icons are shown.</summary>
        public int m_sectorsCleared = 1;

        /// <summary>The page shows: the cleared sectors' icons blink in one after another; only the master gets the leave button.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            m_lobbyButtonVisible = SNet.IsMaster;
            if (m_btnLeaveExpedition != null) m_btnLeaveExpedition.gameObject.SetActive(m_lobbyButtonVisible);
            CM_ExpeditionSectorIcon[] icons = { m_sectorIconMain, m_sectorIconSecond, m_sectorIconThird, m_sectorIconAllCompleted };
            float delay = 0f;
            for (int i = 0; i < icons.Length; i++)
            {
                if (icons[i] == null) continue;
                bool cleared = i < Math.Max(1, m_sectorsCleared);
                icons[i].gameObject.SetActive(cleared);
                if (!cleared) continue;
                icons[i].BlinkIn(delay);
                delay += SectorBlinkSpacing;
            }
        }
    }

    public class CM_PageExpeditionFail : CM_PageBase
    {
        public const float StepSeconds = 0.5f;

        public TextMeshPro m_missionFailed_text;
        public TextMeshPro m_returnToLobby_text;
        public CM_Item m_btnRestartCheckpoint;
        public CM_Item m_btnGoToLobby;
        public bool m_lobbyButtonVisible;
        public RectTransform m_ArtifactInventoryDisplay;
        public TextMeshPro m_artifactInfo_text;

        /// <summary>The page shows: everything waits hidden while the failure sequence plays.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            m_lobbyButtonVisible = false;
            SetShown(m_missionFailed_text, false);
            SetShown(m_returnToLobby_text, false);
            SetShown(m_btnRestartCheckpoint, false);
            SetShown(m_btnGoToLobby, false);
            StartCoroutine(ExpeditionFailedSequence());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.IEnumerator ExpeditionFailedSequence()
        {
            return new _ExpeditionFailedSequence_d__18(0) { __4__this = this };
        }

        private static void SetShown(Component part, bool shown)
        {
            if (part != null) part.gameObject.SetActive(shown);
        }

        /// <summary>The failure sequence: the title, then the lobby line, then (for the master) the buttons.</summary>
        public sealed class _ExpeditionFailedSequence_d__18 : Il2CppSystem.Collections.IEnumerator
        {
            public int __1__state;
            public CM_PageExpeditionFail __4__this;
            private float _waited;

            public _ExpeditionFailedSequence_d__18(int state)
                : this(new CoroutineManager.Stepper())
            {
                __1__state = state;
            }

            private _ExpeditionFailedSequence_d__18(CoroutineManager.Stepper stepper)
                : base(stepper)
            {
                stepper.Step = MoveNext;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public new bool MoveNext()
            {
                CM_PageExpeditionFail page = __4__this;
                if (page == null || __1__state < 0) return false;
                if (__1__state > 0)
                {
                    _waited += Time.deltaTime;
                    if (_waited < StepSeconds) return true;
                }
                _waited = 0f;
                switch (__1__state)
                {
                    case 0:
                        __1__state = 1;
                        return true;
                    case 1:
                        SetShown(page.m_missionFailed_text, true);
                        __1__state = 2;
                        return true;
                    case 2:
                        SetShown(page.m_returnToLobby_text, true);
                        __1__state = 3;
                        return true;
                    default:
                        page.m_lobbyButtonVisible = SNet.IsMaster;
                        SetShown(page.m_btnGoToLobby, page.m_lobbyButtonVisible);
                        SetShown(page.m_btnRestartCheckpoint, page.m_lobbyButtonVisible);
                        __1__state = -1;
                        return false;
                }
            }
        }
    }
}

/// <summary>A GUI layer: the camera its elements are seen through.</summary>
public class GuiLayer : MonoBehaviour
{
    public Camera m_camera;

    public Camera GetWorldCamera() => m_camera;
}

/// <summary>The gear column's icons; the flashlight's shows its on and off sprites in one place.</summary>
public class PUI_InventoryIconDisplay : MonoBehaviour
{
    public class SpriteStatusIcon : Il2CppSystem.Object
    {
        public SpriteRenderer Enabled;
        public SpriteRenderer Disabled;
    }

    public SpriteStatusIcon FlashLightIcon;
}

public class PUI_Inventory : MonoBehaviour
{
    public PUI_InventoryIconDisplay m_iconDisplay;
}

/// <summary>The in-level HUD: visible while a level is played.</summary>
public class PlayerGuiLayer : MonoBehaviour
{
    public GuiLayer GuiLayerBase;
    public PUI_Inventory Inventory;

    public bool IsVisible() => gameObject.activeInHierarchy;

    public void SetVisible(bool visible) => gameObject.SetActive(visible);
}

/// <summary>Owns the HUD and the menu pages and shows what the game state calls for.</summary>
public class GuiManager : MonoBehaviour
{
    /// <summary>The HUD's reference height: its camera sees 1080 units, so it scales with the screen.</summary>
    public const float ReferenceHeight = 1080f;
    public const float ReferenceWidth = 1920f;

    public static GuiManager Current { get; private set; }

    public PlayerGuiLayer m_playerLayer;
    public CM_PageExpeditionSuccess m_pageExpeditionSuccess;
    public CM_PageExpeditionFail m_pageExpeditionFail;

    public void OnGameStateChanged(eGameStateName state)
    {
        if (m_playerLayer != null) m_playerLayer.SetVisible(state == eGameStateName.InLevel);
        if (m_pageExpeditionSuccess != null) m_pageExpeditionSuccess.gameObject.SetActive(state == eGameStateName.ExpeditionSuccess);
        if (m_pageExpeditionFail != null) m_pageExpeditionFail.gameObject.SetActive(state == eGameStateName.ExpeditionFail);
    }

    /// <summary>Builds the coroutine manager, the HUD and the two result pages (hidden) once.</summary>
    public static GuiManager Setup()
    {
        if (Current != null) return Current;
        var managerHost = new GameObject("CoroutineManager");
        CoroutineManager.Current = managerHost.AddComponent<CoroutineManager>();

        var root = new GameObject("GuiManager");
        Current = root.AddComponent<GuiManager>();
        Current.m_playerLayer = BuildPlayerLayer(root.transform);
        var menuCamera = new GameObject("CM Camera");
        menuCamera.transform.SetParent(root.transform, false);
        CM_PageBase.Camera = menuCamera.AddComponent<Camera>();
        CM_PageBase.Camera.orthographic = true;
        CM_PageBase.Camera.orthographicSize = ReferenceHeight / 2f;
        Current.m_pageExpeditionSuccess = BuildSuccessPage(root.transform);
        Current.m_pageExpeditionFail = BuildFailPage(root.transform);
        Current.OnGameStateChanged(GameStateManager.CurrentStateName);
        return Current;
    }

    private static PlayerGuiLayer BuildPlayerLayer(Transform parent)
    {
        var host = new GameObject("PlayerGuiLayer");
        host.SetActive(false);
        host.transform.SetParent(parent, false);
        PlayerGuiLayer layer = host.AddComponent<PlayerGuiLayer>();

        var cameraHost = new GameObject("GUI Camera");
        cameraHost.transform.SetParent(host.transform, false);
        Camera camera = cameraHost.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = ReferenceHeight / 2f;
        layer.GuiLayerBase = host.AddComponent<GuiLayer>();
        layer.GuiLayerBase.m_camera = camera;

        var inventoryHost = new GameObject("PUI_Inventory");
        inventoryHost.transform.SetParent(host.transform, false);
        layer.Inventory = inventoryHost.AddComponent<PUI_Inventory>();
        layer.Inventory.m_iconDisplay = inventoryHost.AddComponent<PUI_InventoryIconDisplay>();

        // The flashlight icon sits in the gear column at the right, above the bottom of the screen.
        var texture = new Texture2D(32, 32) { name = "flashlight" };
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 1f);
        SpriteRenderer on = Icon(inventoryHost.transform, "FlashLight_On", sprite, true);
        SpriteRenderer off = Icon(inventoryHost.transform, "FlashLight_Off", sprite, false);
        layer.Inventory.m_iconDisplay.FlashLightIcon = new PUI_InventoryIconDisplay.SpriteStatusIcon { Enabled = on, Disabled = off };
        return layer;
    }

    private static SpriteRenderer Icon(Transform parent, string name, Sprite sprite, bool enabled)
    {
        var host = new GameObject(name);
        host.transform.SetParent(parent, false);
        host.transform.localPosition = new Vector3(810f, -160f, 10f);
        SpriteRenderer renderer = host.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.enabled = enabled;
        return renderer;
    }

    private static CM_PageExpeditionSuccess BuildSuccessPage(Transform parent)
    {
        GameObject root = PageRoot(parent, "CM_PageExpeditionSuccess");
        CM_PageExpeditionSuccess page = root.AddComponent<CM_PageExpeditionSuccess>();
        page.m_sectorsWhiteBox = Block(root.transform, "SectorsWhiteBox", 960f, 230f, 900f, 260f).gameObject;
        page.m_sectorHeader = Text(root.transform, "SectorHeader", "EXPEDITION COMPLETED", 960f, 400f, 800f, 60f, 40f);
        page.m_sectorIconMain = SectorIcon(root.transform, "SectorIconMain", "MAIN", 600f);
        page.m_sectorIconSecond = SectorIcon(root.transform, "SectorIconSecond", "SECONDARY", 840f);
        page.m_sectorIconThird = SectorIcon(root.transform, "SectorIconThird", "OVERLOAD", 1080f);
        page.m_sectorIconAllCompleted = SectorIcon(root.transform, "SectorIconAllCompleted", "ALL CLEARED", 1320f);
        page.m_ArtifactInventoryDisplay = Block(root.transform, "ArtifactInventoryDisplay", 960f, 640f, 600f, 80f);
        page.m_artifactInfo_text = Text(root.transform, "ArtifactInfo", "Artifacts found: 0", 960f, 700f, 600f, 40f, 24f);
        page.m_checkpointUsage = Block(root.transform, "CheckpointUsage", 960f, 740f, 600f, 30f);
        var reports = new RectTransform[SNet_PlayerSlotManager.SlotCount];
        var aligns = new RectTransform[SNet_PlayerSlotManager.SlotCount];
        for (int i = 0; i < reports.Length; i++)
        {
            float x = 600f + i * 240f;
            aligns[i] = Block(root.transform, "PlayerReportAlign" + i, x, 840f, 220f, 120f);
            reports[i] = Block(aligns[i], "PlayerReport" + i, 0f, 0f, 220f, 120f, true);
        }
        page.m_playerReports = new Il2CppReferenceArray<RectTransform>(reports);
        page.m_playerReportAligns = new Il2CppReferenceArray<RectTransform>(aligns);
        page.m_btnLeaveExpedition = Button(root.transform, "ButtonLeaveExpedition", "LEAVE EXPEDITION", 960f, 1000f);
        page.RegisterItems();
        return page;
    }

    private static CM_PageExpeditionFail BuildFailPage(Transform parent)
    {
        GameObject root = PageRoot(parent, "CM_PageExpeditionFail");
        CM_PageExpeditionFail page = root.AddComponent<CM_PageExpeditionFail>();
        page.m_missionFailed_text = Text(root.transform, "MissionFailed", "EXPEDITION FAILED", 960f, 300f, 900f, 100f, 64f);
        page.m_returnToLobby_text = Text(root.transform, "ReturnToLobby", "The squad returns to the lobby.", 960f, 930f, 900f, 40f, 24f);
        page.m_ArtifactInventoryDisplay = Block(root.transform, "ArtifactInventoryDisplay", 960f, 600f, 600f, 80f);
        page.m_artifactInfo_text = Text(root.transform, "ArtifactInfo", "Artifacts found: 0", 960f, 660f, 600f, 40f, 24f);
        page.m_btnRestartCheckpoint = Button(root.transform, "ButtonRestartCheckpoint", "RESTART FROM CHECKPOINT", 760f, 1000f);
        page.m_btnGoToLobby = Button(root.transform, "ButtonGoToLobby", "RETURN TO LOBBY", 1160f, 1000f);
        page.RegisterItems();
        return page;
    }

    /// <summary>A hidden page: a screen-space canvas that the state change will show.</summary>
    private static GameObject PageRoot(Transform parent, string name)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        root.AddComponent<RectTransform>();
        root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return root;
    }

    /// <summary>
    /// A rect centred at (x, y) of the 1920x1080 reference, y measured down from the top; under a
    /// page it is anchored to that share of the screen, under another rect offset from its centre.
    /// </summary>
    private static RectTransform Place(GameObject host, Transform parent, float x, float y, float width, float height, bool nested)
    {
        host.transform.SetParent(parent, false);
        RectTransform rect = host.AddComponent<RectTransform>();
        Vector2 anchor = nested ? new Vector2(0.5f, 0.5f) : new Vector2(x / ReferenceWidth, 1f - y / ReferenceHeight);
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = nested ? new Vector2(x, -y) : Vector2.zero;
        return rect;
    }

    private static RectTransform Block(Transform parent, string name, float x, float y, float width, float height, bool nested = false)
    {
        var host = new GameObject(name);
        RectTransform rect = Place(host, parent, x, y, width, height, nested);
        host.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.9f);
        return rect;
    }

    private static TextMeshPro Text(Transform parent, string name, string text, float x, float y, float width, float height, float fontSize, bool nested = false)
    {
        var host = new GameObject(name);
        Place(host, parent, x, y, width, height, nested);
        TextMeshPro label = host.AddComponent<TextMeshPro>();
        label.text = text;
        label.fontSize = fontSize;
        label.alignment = TextAlignmentOptions.Center;
        return label;
    }

    private static CM_Item Button(Transform parent, string name, string label, float x, float y)
    {
        var host = new GameObject(name);
        Place(host, parent, x, y, 340f, 50f, false);
        host.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 0.9f);
        CM_Item item = host.AddComponent<CM_Item>();
        item.m_text = Text(host.transform, "Label", label, 0f, 0f, 320f, 40f, 22f, true);
        return item;
    }

    private static CM_ExpeditionSectorIcon SectorIcon(Transform parent, string name, string title, float x)
    {
        var host = new GameObject(name);
        Place(host, parent, x, 500f, 160f, 120f, false);
        CM_ExpeditionSectorIcon icon = host.AddComponent<CM_ExpeditionSectorIcon>();
        icon.m_bgHolder = Block(host.transform, "BG", 0f, 0f, 160f, 120f, true).gameObject;
        icon.m_skullHolder = Block(host.transform, "Skull", 0f, -10f, 64f, 64f, true).gameObject;
        icon.m_title = Text(host.transform, "Title", title, 0f, 45f, 160f, 30f, 18f, true);
        return icon;
    }
}

namespace ChainedPuzzles
{
    /// <summary>
    /// The level's security scans. None run in this stand-in; the namespace is one the plug-in
    /// imports, and this is what stands in it.
    /// </summary>
    public static class ChainedPuzzleManager
    {
    }
}
