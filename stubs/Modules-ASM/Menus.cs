// Stand-in for the game's menus and GUI: scroll windows, the settings apply step, GUI passes, warden intel.
using UnityEngine;

namespace CellMenu
{
    public partial class CM_Item : MonoBehaviour
    {
        public CM_Item(IntPtr pointer) : base(pointer) { }
        public CM_Item() { }

        public Il2CppSystem.Action<int> OnStupidButtonPress { get => Get<Il2CppSystem.Action<int>>(); set => Set(value); }
        public Il2CppSystem.Action<int, bool> OnBtnHover { get => Get<Il2CppSystem.Action<int, bool>>(); set => Set(value); }
    }

    /// <summary>A menu list: resetting its headers hides the old header items but keeps them listed.</summary>
    public partial class CM_ScrollWindow : MonoBehaviour
    {
        public CM_ScrollWindow(IntPtr pointer) : base(pointer) { }
        public CM_ScrollWindow() { }

        public Il2CppSystem.Collections.Generic.List<CM_Item> m_itemList { get => Get<Il2CppSystem.Collections.Generic.List<CM_Item>>(); set => Set(value); }

        public void ResetHeaders()
        {
            if (m_itemList == null) return;
            foreach (var item in m_itemList) if (item != null) item.gameObject.SetActive(false);
        }
    }
}

/// <summary>Applies the GUI settings: the mirror and reflection opacities go to every GUI layer.</summary>
public partial class UI_Apply : MonoBehaviour
{
    public UI_Apply(IntPtr pointer) : base(pointer) { }
    public UI_Apply() { }

    public static float s_mirrorOpacity = 0.4f;
    public static float s_reflectionOpacity = 0.05f;
    public float m_mirrorOpacity { get => Get(0f); set => Set(value); }
    public float m_reflectionOpacity { get => Get(0f); set => Set(value); }

    public static void ApplySetttings()
    {
        foreach (var ui in UnityEngine.Object.FindObjectsOfType<UI_Apply>()) ApplySetttings(ui);
    }

    public static void ApplySetttings(UI_Apply ui)
    {
        ui.m_mirrorOpacity = s_mirrorOpacity;
        ui.m_reflectionOpacity = s_reflectionOpacity;
    }
}

public partial class UI_Pass : MonoBehaviour
{
    public UI_Pass(IntPtr pointer) : base(pointer) { }
    public UI_Pass() { }

    public Camera Camera { get => Get<Camera>(); set => Set(value); }
}

public static class UI_Core
{
    public static UI_Pass UIPassHUD;
}

/// <summary>The HUD's warden intel: sub-objective hints queue up and are shown one by one.</summary>
public partial class PUI_WardenIntel : MonoBehaviour
{
    public PUI_WardenIntel(IntPtr pointer) : base(pointer) { }
    public PUI_WardenIntel() { }

    public Il2CppSystem.Collections.Generic.List<Il2CppSystem.String> m_subObjectiveMessageQueue { get => Get<Il2CppSystem.Collections.Generic.List<Il2CppSystem.String>>(); set => Set(value); }

    public void ResetSubObjectiveMesssagQueue() => m_subObjectiveMessageQueue?.Clear();
}

public partial class PlayerGuiLayer : Il2CppSystem.Object
{
    public PlayerGuiLayer(IntPtr pointer) : base(pointer) { }
    public PlayerGuiLayer() { }

    public PUI_WardenIntel m_wardenIntel { get => Get<PUI_WardenIntel>(); set => Set(value); }
}

public static class GuiManager
{
    public static PlayerGuiLayer PlayerLayer;
}
