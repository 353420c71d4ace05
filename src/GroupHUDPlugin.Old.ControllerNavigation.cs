/*
 * Gives the plugin's own inventory-side menu exclusive controller focus inside the game's
 * inventory screen. SetNavFocus snapshots each grid's private selection for HoldInventorySelection
 * to restore, turns off EventSystem navigation, and lets BlockPadInput tell the input prefixes to
 * swallow "Joy" buttons; releasing focus undoes this and reactivates the vanilla group. Reflection
 * handles to private InventoryGui and InventoryGrid members are looked up lazily and cached behind
 * "Looked" flags. StopOrder and FieldStops build the LB/RB cycle mixing plugin windows (-2, -3)
 * with vanilla group indices, while the drawing helpers frame extra player slots and fade the
 * vanilla crafting frame.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#pragma warning disable IDE0007

namespace GroupHUD
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private void SetNavFocus(bool on)
        {
            // Returning on an unchanged value keeps a second call from re-taking the selection
            // snapshot or overwriting the saved navigation setting.
            if (on == navFocus)
                return;

            navFocus = on;

            // Leaving focus also clears navQuiet, so the next focus period starts without it.
            if (!on)
                navQuiet = false;

            // Cleared on both transitions: on entry it is refilled below, on exit it stays empty
            // so HoldInventorySelection returns at once.
            heldSelections.Clear();

            if (!gridSelectedLooked)
            {
                // Looked up once; if the field is not found it stays null and no selection
                // snapshot is ever taken.
                gridSelectedField = AccessTools.Field(typeof(InventoryGrid), "m_selected");
                gridSelectedLooked = true;
            }

            EventSystem es = EventSystem.current;
            if (on)
            {
                if (gridSelectedField != null && InventoryGui.instance != null)
                {
                    // The true argument includes inactive grids, so grids that become visible
                    // later are held as well.
                    InventoryGrid[] grids = InventoryGui.instance.GetComponentsInChildren<InventoryGrid>(true);
                    foreach (InventoryGrid g in grids)
                        if (g != null)
                            heldSelections[g] = gridSelectedField.GetValue(g);
                }

                // The navigationSuspended guard saves the original value only once; without it a
                // repeated entry would record false as the value to restore.
                if (es != null && !navigationSuspended)
                {
                    savedSendNavigation = es.sendNavigationEvents;
                    es.sendNavigationEvents = false;
                    navigationSuspended = true;
                }
            }
            else if (navigationSuspended)
            {
                // The suspended flag is cleared even without an EventSystem, so a later entry
                // saves a fresh value.
                if (es != null)
                    es.sendNavigationEvents = savedSendNavigation;
                navigationSuspended = false;
            }

            // Only has an effect if DeactivateVanillaGroups ran during this focus period.
            if (!on)
                RestoreVanillaGroup();
        }

        /// <summary>
        /// Puts back any grid's m_selected that differs from the value captured when focus was
        /// taken, undoing cursor moves made by the game's own input handling.
        /// </summary>
        private void HoldInventorySelection()
        {
            if (!navFocus || gridSelectedField == null || heldSelections.Count == 0)
                return;

            foreach (KeyValuePair<InventoryGrid, object> kv in heldSelections)
            {
                if (kv.Key == null)
                    continue;

                // Failures are swallowed per grid, so one bad grid does not stop the others being
                // reset.
                try
                {
                    if (!object.Equals(gridSelectedField.GetValue(kv.Key), kv.Value))
                    {
                        gridSelectedField.SetValue(kv.Key, kv.Value);
                        LogBlocked("inventory selection change (reset)");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Logs one line naming every pad button pressed this call, plus inventory and menu state,
        /// when the logging option is on and a gamepad is in use.
        /// </summary>
        private void LogGamepadButtonsPressed()
        {
            if (!logGamepadButtons.Value || !GamepadInUse())
                return;

            // The list is only allocated once a button is found down, so calls with nothing
            // pressed allocate nothing and log nothing.
            List<string> pressed = null;
            foreach (string n in padButtonNames)
            {
                if (PadDown(n))
                    (pressed ?? (pressed = new List<string>())).Add(n);
            }

            if (pressed == null)
                return;

            Logger.LogInfo("Controller: " + string.Join(" + ", pressed.ToArray())
                + " | inventory " + (InventoryGui.IsVisible() ? "open" : "closed")
                + " | GroupHUD menu " + (navFocus ? "ACTIVE (game and other mods see nothing)" : "inactive"));
        }

        /// <summary>
        /// Reports whether this plugin owns a Harmony prefix on each string overload of
        /// ZInput.GetButtonDown, GetButton and GetButtonUp.
        /// </summary>
        private void LogGamepadBlockState()
        {
            List<string> active = new List<string>();
            List<string> missing = new List<string>();

            string[] targets = { "GetButtonDown", "GetButton", "GetButtonUp" };
            foreach (string t in targets)
            {
                bool ours = false;
                try
                {
                    MethodBase m = AccessTools.Method(typeof(ZInput), t, new System.Type[] { typeof(string) });
                    // A method that cannot be found, or whose lookup throws, is reported as
                    // missing rather than active.
                    Patches info = m != null ? Harmony.GetPatchInfo(m) : null;
                    if (info != null)
                        foreach (Patch p in info.Prefixes)
                            if (p.owner == PluginGuid)
                                ours = true;
                }
                catch { }

                (ours ? active : missing).Add("ZInput." + t);
            }

            if (missing.Count == 0)
                Logger.LogInfo("Controller lock ready: " + string.Join(", ", active.ToArray()));
            else
                Logger.LogWarning("Controller lock NOT active for: " + string.Join(", ", missing.ToArray())
                    + (active.Count > 0 ? " (active: " + string.Join(", ", active.ToArray()) + ")" : ""));
        }

        /// <summary>
        /// Logs the first call site outside the input-blocking code that had a button swallowed;
        /// each name and caller pair is logged only once.
        /// </summary>
        private static void LogBlocked(string name)
        {
            if (instance == null || !instance.logGamepadButtons.Value)
                return;

            string caller = "?";
            try
            {
                // Skipping one frame leaves out LogBlocked itself; the loop then skips ZInput, the
                // block patch and any GetButton frame.
                StackFrame[] frames = new StackTrace(1, false).GetFrames();
                if (frames != null)
                    foreach (StackFrame sf in frames)
                    {
                        MethodBase mb = sf.GetMethod();
                        if (mb == null) continue;

                        string dt = mb.DeclaringType != null ? mb.DeclaringType.FullName : "";
                        if (dt.Contains("ZInput") || dt.Contains("GamepadInputBlockPatch") || mb.Name.Contains("GetButton"))
                            continue;

                        // Produces text such as "Type.Method [AssemblyName]", or "?" if no frame
                        // qualifies.
                        caller = (mb.DeclaringType != null ? mb.DeclaringType.Name + "." : "")
                            + mb.Name
                            + (mb.DeclaringType != null ? " [" + mb.DeclaringType.Assembly.GetName().Name + "]" : "");
                        break;
                    }
            }
            catch { }

            if (loggedBlocks.Add(name + "|" + caller))
                instance.Logger.LogInfo("Controller lock: blocked " + name + " for " + caller);
        }

        /// <summary>
        /// Returns true when a button read must be swallowed.
        /// </summary>
        private static bool BlockPadInput(string name)
        {
            // "Use" and "Inventory" are blocked whenever InviteKeyHeldInInventory is true, even
            // without menu focus.
            if (name == "Use" || name == "Inventory")
            {
                if (instance != null && instance.InviteKeyHeldInInventory())
                    return true;
            }

            // Otherwise only names starting with "Joy" are blocked, only during focus, and never
            // while navOwnRead marks the plugin's own reads; for example "JoyButtonA" with focus
            // outside tab mode is blocked.
            if (instance == null || !instance.navFocus || navOwnRead || name == null || !name.StartsWith("Joy", System.StringComparison.Ordinal))
                return false;

            if (instance.TabMode)
            {
                // In tab mode these three pass through to the game.
                if (name == "JoyButtonB" || name == "JoyButtonY" || name == "JoyInventory")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the private m_uiGroups array, or null without an InventoryGui instance or the
        /// field; the first call also caches SetActiveGroup(int, bool), which RestoreVanillaGroup
        /// depends on.
        /// </summary>
        private static Array VanillaUiGroups()
        {
            if (!uiGroupsLooked)
            {
                uiGroupsField = AccessTools.Field(typeof(InventoryGui), "m_uiGroups");
                setActiveGroupMethod = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new Type[] { typeof(int), typeof(bool) });
                uiGroupsLooked = true;
            }

            return InventoryGui.instance != null && uiGroupsField != null
                ? uiGroupsField.GetValue(InventoryGui.instance) as Array
                : null;
        }

        private bool GroupHudTabAvailable()
        {
            // Every condition must hold, including menuProgress having reached 1 and no text field
            // being typed into.
            return TabMode && modEnabled.Value && showMenu.Value && GamepadInUse()
                && InventoryGui.IsVisible() && menuTarget && menuProgress >= 1f && !TypingInText();
        }

        /// <summary>
        /// Calls SetActive(false) on every non-null vanilla group through reflection, resolving the
        /// method per group type on each call.
        /// </summary>
        private static void DeactivateVanillaGroups()
        {
            Array groups = VanillaUiGroups();
            if (groups == null)
                return;

            foreach (object g in groups)
            {
                if (g == null)
                    continue;

                try
                {
                    MethodInfo setActive = AccessTools.Method(g.GetType(), "SetActive", new Type[] { typeof(bool) });
                    if (setActive != null)
                        setActive.Invoke(g, new object[] { false });
                }
                catch { }
            }

            // Set only when the groups array was found, so RestoreVanillaGroup does nothing if
            // this had nothing to switch off.
            groupsDeactivated = true;
        }

        private static void RestoreVanillaGroup()
        {
            if (!groupsDeactivated)
                return;

            // Cleared before the reflective call, so a failure below is not retried on the next
            // call.
            groupsDeactivated = false;

            // Called only for its side effect of filling setActiveGroupMethod.
            VanillaUiGroups();
            if (InventoryGui.instance == null || setActiveGroupMethod == null)
                return;

            try
            {
                // Re-applies the group the game already considers active, which brings back the
                // frames switched off above.
                setActiveGroupMethod.Invoke(InventoryGui.instance, new object[] { InventoryGui.instance.ActiveGroup, false });
            }
            catch { }
        }

        /// <summary>
        /// For up to 1.5 seconds of unscaled time after closing starts, keeps only the frame of
        /// group closingStop enabled and drops any selection outside that group.
        /// </summary>
        private void FreezeFramesWhileClosing()
        {
            if (!invClosing || Time.unscaledTime - closingTime > 1.5f || !TabMode || !GamepadInUse())
                return;

            Array groups = VanillaUiGroups();
            if (groups == null)
                return;

            try
            {
                Transform vanillaTransform = null;

                for (int i = 0; i < groups.Length; i++)
                {
                    Component comp = groups.GetValue(i) as Component;
                    if (comp == null)
                        continue;

                    // Resolved from the first non-null group's type and shared with CutCraftFrame.
                    if (groupFrameField == null)
                        groupFrameField = AccessTools.Field(comp.GetType(), "m_enableWhenActiveAndGamepad");

                    GameObject frame = groupFrameField != null ? groupFrameField.GetValue(comp) as GameObject : null;
                    bool keep = i == closingStop;

                    if (keep)
                        vanillaTransform = comp.transform;

                    if (frame != null && frame.activeSelf != keep)
                        frame.SetActive(keep);
                }

                EventSystem es = EventSystem.current;
                GameObject current = es != null ? es.currentSelectedGameObject : null;
                // With no kept group every selection is cleared; otherwise only one outside its
                // transform is cleared.
                if (current != null && (vanillaTransform == null || !current.transform.IsChildOf(vanillaTransform)))
                    es.SetSelectedGameObject(null);
            }
            catch { }
        }

        /// <summary>
        /// With focus, 'M' is lit outside tab mode or when navStop is 'M', and any other window
        /// only in tab mode when navStop is 'P'; without focus only 'M' is lit, while closing with
        /// closingFrameWin 'M' and the menu on screen. Example: focus, tab mode, navStop 'P' lights
        /// 'P' but not 'M'.
        /// </summary>
        private bool YellowFrameOn(char win)
        {
            if (navFocus)
            {
                if (win == 'M')
                    return !TabMode || navStop == 'M';
                return TabMode && navStop == 'P';
            }

            return win == 'M' && invClosing && closingFrameWin == win && MenuOnScreen;
        }

        private static bool ContainerOpen()
        {
            if (!isContainerOpenLooked)
            {
                isContainerOpenMethod = AccessTools.Method(typeof(InventoryGui), "IsContainerOpen");
                isContainerOpenLooked = true;
            }

            try
            {
                // A missing method or any exception from the call reads as no container open.
                return InventoryGui.instance != null && isContainerOpenMethod != null
                    && (bool)isContainerOpenMethod.Invoke(InventoryGui.instance, null);
            }
            catch { return false; }
        }

        private bool HasItems(char win)
        {
            foreach (NavItem it in navItems)
                if (it.Win == win)
                    return true;

            return false;
        }

        /// <summary>
        /// Returns the first item of a window, or -1 if it has none.
        /// </summary>
        private int FirstItemOf(char win)
        {
            // For 'M', the item at navHeaderCount is used when it belongs to 'M', so the header
            // items are passed over; e.g. navHeaderCount 2 with items[2] in 'M' returns 2.
            if (win == 'M' && navHeaderCount < navItems.Count && navItems[navHeaderCount].Win == 'M')
                return navHeaderCount;

            for (int i = 0; i < navItems.Count; i++)
                if (navItems[i].Win == win)
                    return i;

            return -1;
        }

        /// <summary>
        /// Tells whether a vanilla group holds a text input; the set is rebuilt, and its window
        /// list logged, whenever the group count changes.
        /// </summary>
        private static bool IsFieldGroup(int index)
        {
            Array groups = VanillaUiGroups();
            if (groups == null)
                return false;

            if (fieldGroups == null || fieldGroupsCount != groups.Length)
            {
                fieldGroups = new HashSet<int>();
                fieldGroupsCount = groups.Length;
                List<string> groupLog = new List<string>();

                for (int g = 0; g < groups.Length; g++)
                {
                    Component gc = groups.GetValue(g) as Component;
                    bool hasField = false;
                    // Groups 0 to 3 are never treated as text-field groups.
                    if (gc != null && g > 3)
                        foreach (Component sub in gc.GetComponentsInChildren<Component>(true))
                            if (sub != null && sub.GetType().Name.Contains("InputField"))
                            {
                                hasField = true;
                                break;
                            }

                    if (hasField)
                        fieldGroups.Add(g);

                    groupLog.Add(g + "=" + (gc != null ? gc.gameObject.name : "?") + (hasField ? " (field)" : ""));
                }

                if (instance != null)
                    instance.Logger.LogInfo("Inventory windows (LB/RB): " + string.Join(", ", groupLog.ToArray()));
            }

            return fieldGroups.Contains(index);
        }

        /// <summary>
        /// Builds the LB/RB stop cycle: player window (-2), container group 0 only when a container
        /// is open, group 1, menu window (-3), then groups 2 and up without text fields. Example:
        /// five groups, no container, both windows shown and no text fields gives [-2, 1, -3, 2, 3,
        /// 4].
        /// </summary>
        private List<int> StopOrder()
        {
            List<int> stops = new List<int>();
            Array groups = VanillaUiGroups();
            int ui = groups != null ? groups.Length : 0;
            bool hasPlayer = HasItems('P');
            bool hasMenu = HasItems('M');

            if (hasPlayer)
                stops.Add(-2);

            if (ui > 0 && ContainerOpen())
                stops.Add(0);

            if (ui > 1)
                stops.Add(1);

            if (hasMenu)
                stops.Add(-3);

            for (int i = 2; i < ui; i++)
                if (!IsFieldGroup(i))
                    stops.Add(i);

            return stops;
        }

        /// <summary>
        /// Returns the groups from index 2 up that do hold text fields, the ones StopOrder leaves
        /// out.
        /// </summary>
        private List<int> FieldStops()
        {
            List<int> stops = new List<int>();
            Array groups = VanillaUiGroups();
            int n = groups != null ? groups.Length : 0;

            for (int i = 2; i < n; i++)
                if (IsFieldGroup(i))
                    stops.Add(i);

            return stops;
        }

        /// <summary>
        /// Converts a visible RectTransform to a screen rectangle with y flipped so it measures
        /// from the top. Corners 0 and 2 are bottom-left and top-right; with Screen.height 1080 and
        /// corner y values 100 and 300 the rect spans y 780 to 980.
        /// </summary>
        private static bool ScreenRectOf(RectTransform rt, out Rect r)
        {
            r = new Rect();
            if (rt == null || !rt.gameObject.activeInHierarchy)
                return false;

            Canvas canvas = rt.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the conversion.
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;

            rt.GetWorldCorners(slotCorners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[2]);

            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Screen.height - Mathf.Max(a.y, b.y),
                Mathf.Max(a.x, b.x), Screen.height - Mathf.Min(a.y, b.y));
            // Rects of one pixel or less in either direction count as not found.
            return r.width > 1f && r.height > 1f;
        }

        /// <summary>
        /// Same conversion, but activity is checked on activeParent instead of rt, so a rect whose
        /// own object is switched off can still be measured; slotCorners is a shared buffer.
        /// </summary>
        private static bool ScreenRectOfHidden(RectTransform rt, Component activeParent, out Rect r)
        {
            r = new Rect();
            if (rt == null || activeParent == null || !activeParent.gameObject.activeInHierarchy)
                return false;

            Canvas canvas = activeParent.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;

            rt.GetWorldCorners(slotCorners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[2]);

            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Screen.height - Mathf.Max(a.y, b.y),
                Mathf.Max(a.x, b.x), Screen.height - Mathf.Min(a.y, b.y));
            return r.width > 1f && r.height > 1f;
        }

        // Undo the transient vanilla craft-frame fade.
        private void RestoreCraftFrame()
        {
            // The alpha is written back only if this code faded it, and the flag is cleared in
            // every case.
            if (craftFrameHidden && craftFrameHider != null)
                craftFrameHider.alpha = craftFrameOrigAlpha;

            craftFrameHidden = false;
        }

        /// <summary>
        /// Fades the frame of vanilla group 3 and draws a replacement that starts just right of the
        /// slots, used only when the slots' right edge lies strictly inside the frame horizontally;
        /// any other case restores the frame.
        /// </summary>
        private void CutCraftFrame(Rect slots, float t)
        {
            Array groups = VanillaUiGroups();
            if (groups == null || groups.Length < 4)
            {
                RestoreCraftFrame();
                return;
            }

            Component group = groups.GetValue(3) as Component;
            if (group == null)
            {
                RestoreCraftFrame();
                return;
            }

            if (groupFrameField == null)
                groupFrameField = AccessTools.Field(group.GetType(), "m_enableWhenActiveAndGamepad");

            GameObject frameGo = groupFrameField != null ? groupFrameField.GetValue(group) as GameObject : null;
            RectTransform frame = frameGo != null ? frameGo.transform as RectTransform : null;
            Rect f;
            if (frame == null || !ScreenRectOfHidden(frame, group, out f) || slots.xMax <= f.xMin || slots.xMax >= f.xMax)
            {
                RestoreCraftFrame();
                return;
            }

            // Switching to a different frame object restores the previous one first; a CanvasGroup
            // added here is taken to start at alpha 1.
            if (craftFrameHider == null || craftFrameHider.gameObject != frameGo)
            {
                RestoreCraftFrame();
                craftFrameHider = frameGo.GetComponent<CanvasGroup>();
                if (craftFrameHider == null)
                {
                    craftFrameHider = frameGo.AddComponent<CanvasGroup>();
                    craftFrameOrigAlpha = 1f;
                }
                else
                    craftFrameOrigAlpha = craftFrameHider.alpha;
            }

            // The original alpha is captured only on the first fade, so repeated calls do not
            // record 0 as the value to restore.
            if (!craftFrameHidden)
            {
                craftFrameOrigAlpha = craftFrameHider.alpha;
                craftFrameHider.alpha = 0f;
                craftFrameHidden = true;
            }

            // The fade stays applied, but nothing is drawn while the frame is inactive.
            if (!frameGo.activeInHierarchy)
                return;

            // The gap scales with screen height: 6 pixels at 1080, 8 at 1440.
            float gap = Mathf.Round(6f * Screen.height / 1080f);
            DrawFrame(Rect.MinMaxRect(slots.xMax + gap, f.yMin, f.xMax, f.yMax), HoverYellow, t);
        }

        private void DrawExtraSlotsFrame()
        {
            // Drawing is done only during the IMGUI repaint pass.
            if (Event.current.type != EventType.Repaint)
                return;

            // Keeps drawing for 1.5 seconds after closing starts.
            bool closing = invClosing && Time.unscaledTime - closingTime <= 1.5f;
            if (!TabMode || !GamepadInUse() || (!InventoryGui.IsVisible() && !closing) || InventoryGui.instance == null)
            {
                RestoreCraftFrame();
                return;
            }

            InventoryGui gui = InventoryGui.instance;

            if (!extraSlotsLooked)
            {
                playerGridField = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
                playerPanelField = AccessTools.Field(typeof(InventoryGui), "m_player");
                gridElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
                extraSlotsLooked = true;
            }

            try
            {
                InventoryGrid grid = playerGridField != null ? playerGridField.GetValue(gui) as InventoryGrid : null;
                RectTransform panel = playerPanelField != null ? playerPanelField.GetValue(gui) as RectTransform : null;
                System.Collections.IList elements = grid != null && gridElementsField != null
                    ? gridElementsField.GetValue(grid) as System.Collections.IList : null;
                Rect pr;

                if (elements == null || !ScreenRectOf(panel, out pr))
                    return;

                bool any = false;
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

                foreach (object e in elements)
                {
                    Component ec = e as Component;
                    GameObject go = ec != null ? ec.gameObject : null;
                    Rect er;

                    // Only grid elements whose screen rect lies outside the player panel are
                    // collected; their bounds form the extra-slots area.
                    if (go == null || !ScreenRectOf(go.transform as RectTransform, out er) || pr.Overlaps(er))
                        continue;

                    any = true;
                    minX = Mathf.Min(minX, er.xMin);
                    minY = Mathf.Min(minY, er.yMin);
                    maxX = Mathf.Max(maxX, er.xMax);
                    maxY = Mathf.Max(maxY, er.yMax);
                }

                if (!any)
                {
                    RestoreCraftFrame();
                    return;
                }

                float pad = Mathf.Round(6f * Screen.height / 1080f);
                // Thickness is never under 2 pixels: 2 at 720, 3 at 1080, 6 at 2160.
                float thick = Mathf.Max(2f, Mathf.Round(3f * Screen.height / 1080f));
                Rect slots = Rect.MinMaxRect(minX - pad, minY - pad, maxX + pad, maxY + pad);
                CutCraftFrame(slots, thick);

                // While closing, the frame follows closingStop; otherwise it is lit when the
                // vanilla active group is 1 and the plugin does not have focus.
                bool focus = invClosing ? closingStop == 1 : (!navFocus && gui.ActiveGroup == 1);
                if (focus)
                    DrawFrame(slots, HoverYellow, thick);
            }
            catch { }
        }

        /// <summary>
        /// Plays the game's group-switch effects by calling their first public Create method taking
        /// a Vector3 then a Quaternion, at the GUI position with no rotation.
        /// </summary>
        private static void PlayTabSound()
        {
            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null)
                    return;

                if (!tabEffectsLooked)
                {
                    tabEffectsField = AccessTools.Field(typeof(InventoryGui), "m_setActiveGroupEffects");
                    tabEffectsLooked = true;
                }

                object effects = tabEffectsField != null ? tabEffectsField.GetValue(gui) : null;
                if (effects == null)
                    return;

                MethodInfo createMethod = null;
                foreach (MethodInfo m in effects.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name == "Create" && m.GetParameters().Length >= 2
                        && m.GetParameters()[0].ParameterType == typeof(Vector3)
                        && m.GetParameters()[1].ParameterType == typeof(Quaternion))
                    {
                        createMethod = m;
                        break;
                    }
                }

                if (createMethod == null)
                    return;

                ParameterInfo[] ps = createMethod.GetParameters();
                object[] args = new object[ps.Length];
                args[0] = ((Component)gui).transform.position;
                args[1] = Quaternion.identity;

                // Any further parameters get their declared default, or a zero value or null when
                // none is declared.
                for (int i = 2; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                        : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);

                createMethod.Invoke(effects, args);
            }
            catch { }
        }

        /// <summary>
        /// When the active vanilla group holds a text field, switches to group 1 and then
        /// deactivates every input field under the inventory GUI.
        /// </summary>
        private void LeaveTextFieldGroup()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || setActiveGroupMethod == null || !IsFieldGroup(gui.ActiveGroup))
                return;

            // tabRouting is true only for the duration of the switch; finally resets it even if
            // the call throws.
            tabRouting = true;
            try { setActiveGroupMethod.Invoke(gui, new object[] { 1, false }); } catch { }
            finally { tabRouting = false; }

            try
            {
                foreach (Component comp in gui.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null || !comp.GetType().Name.Contains("InputField"))
                        continue;

                    // The bool overload is preferred and called with false; the parameterless one
                    // is the fallback.
                    MethodInfo deact = AccessTools.Method(comp.GetType(), "DeactivateInputField", new Type[] { typeof(bool) })
                        ?? AccessTools.Method(comp.GetType(), "DeactivateInputField", Type.EmptyTypes);

                    if (deact != null)
                        deact.Invoke(comp, deact.GetParameters().Length == 0 ? null : new object[] { false });
                }
            }
            catch { }
        }

        /// <summary>
        /// Deactivates input fields on the currently selected object only, preferring the
        /// parameterless overload, then clears the selection whether or not one was found.
        /// </summary>
        private static void CloseTextInput()
        {
            try
            {
                EventSystem es = EventSystem.current;
                GameObject cur = es != null ? es.currentSelectedGameObject : null;

                if (cur != null)
                    foreach (Component c in cur.GetComponents<Component>())
                    {
                        if (c == null || !c.GetType().Name.Contains("InputField"))
                            continue;

                        MethodInfo deact = AccessTools.Method(c.GetType(), "DeactivateInputField", Type.EmptyTypes)
                            ?? AccessTools.Method(c.GetType(), "DeactivateInputField", new Type[] { typeof(bool) });

                        if (deact != null)
                            deact.Invoke(c, deact.GetParameters().Length == 0 ? null : new object[] { false });
                    }

                if (es != null)
                    es.SetSelectedGameObject(null);
            }
            catch { }
        }

        /// <summary>
        /// Unlike FirstItemOf, this does not skip the header items.
        /// </summary>
        private int RawFirstOf(char win)
        {
            for (int i = 0; i < navItems.Count; i++)
                if (navItems[i].Win == win)
                    return i;
            return -1;
        }

        private int RawLastOf(char win)
        {
            for (int i = navItems.Count - 1; i >= 0; i--)
                if (navItems[i].Win == win)
                    return i;
            return -1;
        }

        /// <summary>
        /// Stores the cursor as an offset within its window, so it can be restored after the list
        /// changes length; 'M' starting at 3 with navIndex 5 stores 2.
        /// </summary>
        private void RememberNavPosition()
        {
            if (!navFocus || navIdle || navIndex < 0 || navIndex >= navItems.Count)
                return;

            char win = navItems[navIndex].Win;
            int first = RawFirstOf(win);
            if (first >= 0)
                navMemory[win] = navIndex - first;
        }

        private bool RestoreNavPosition(char win)
        {
            int offset;
            if (!navMemory.TryGetValue(win, out offset))
                return false;

            int first = RawFirstOf(win);
            int last = RawLastOf(win);
            if (first < 0)
                return false;

            // Clamping keeps the offset inside the window's current range; offset 4 with first 3
            // and last 5 gives 5.
            navIndex = Mathf.Clamp(first + offset, first, last);
            navIdle = false;
            return true;
        }

        /// <summary>
        /// Caches per index whether selection memory applies: groups 0 and 1, text-field groups and
        /// names containing "craft" or "recipe" are excluded. The entry is never recomputed here.
        /// </summary>
        private bool VanillaMemoryAllowed(int index, Component g)
        {
            bool allowed;
            if (!vanillaMemoryAllowed.TryGetValue(index, out allowed))
            {
                string low = g != null ? g.gameObject.name.ToLowerInvariant() : "";
                allowed = index >= 2 && !IsFieldGroup(index)
                    && !low.Contains("craft") && !low.Contains("recipe");
                vanillaMemoryAllowed[index] = allowed;
            }
            return allowed;
        }

        /// <summary>
        /// Remembers the last selection in each vanilla group while the plugin lacks focus, and on
        /// entering a group puts it back for a few frames.
        /// </summary>
        private void UpdateVanillaSelectionMemory()
        {
            bool open = InventoryGui.IsVisible() && InventoryGui.instance != null;
            if (!open || !TabMode || !GamepadInUse() || navFocus)
            {
                // Closing the inventory resets the seen state, so reopening counts as entering the
                // group again.
                if (!open)
                {
                    vanillaSeenGroup = -1;
                    vanillaSeenVisible = false;
                }
                return;
            }

            Array groups = VanillaUiGroups();
            if (groups == null)
                return;

            try
            {
                int active = InventoryGui.instance.ActiveGroup;
                if (active < 0 || active >= groups.Length)
                    return;

                Component cur = groups.GetValue(active) as Component;
                if (cur == null || !VanillaMemoryAllowed(active, cur))
                {
                    vanillaSeenGroup = active;
                    vanillaSeenVisible = true;
                    return;
                }

                if (active != vanillaSeenGroup || !vanillaSeenVisible)
                {
                    vanillaSelectGroup = active;
                    // Reselection applies from this frame through four more; entering on frame 100
                    // allows frames 100 to 104.
                    vanillaSelectUntil = Time.frameCount + 4;
                }

                vanillaSeenGroup = active;
                vanillaSeenVisible = true;

                EventSystem es = EventSystem.current;
                if (es == null)
                    return;

                GameObject current = es.currentSelectedGameObject;

                if (vanillaSelectGroup == active && Time.frameCount <= vanillaSelectUntil)
                {
                    GameObject mem;
                    if (vanillaRemembered.TryGetValue(active, out mem) && mem != null && mem.activeInHierarchy)
                    {
                        Selectable ms = mem.GetComponent<Selectable>();
                        // Only reselects when the remembered object is still active and
                        // interactable and is not already selected.
                        if (ms != null && ms.IsInteractable() && current != mem)
                            es.SetSelectedGameObject(mem);
                    }
                    return;
                }

                // Outside that window, the current selection is stored only if it is a Selectable
                // inside the active group.
                if (current != null && current.activeInHierarchy && current.transform.IsChildOf(cur.transform)
                    && current.GetComponent<Selectable>() != null)
                    vanillaRemembered[active] = current;
            }
            catch { }
        }

        /// <summary>
        /// Returns the item whose center lies farthest along the given direction, in window win or
        /// in all windows when win is 0; -1 when none match.
        /// </summary>
        private int FarthestItem(char win, float dx, float dy)
        {
            int best = -1;
            float bestGap = 0f, bestSecond = 0f;

            for (int i = 0; i < navItems.Count; i++)
            {
                if (win != 0 && navItems[i].Win != win)
                    continue;

                Vector2 c = navItems[i].Screen.center;
                // dx takes precedence when nonzero; a negative value picks the smallest
                // coordinate, e.g. dx -1 chooses the leftmost item.
                float gap = dx != 0f ? c.x * dx : c.y * dy;
                float second = dx != 0f ? -c.y : -c.x;

                // Items within 4 pixels of the best are tie-broken by the other axis, favouring
                // smaller y for horizontal moves and smaller x for vertical ones.
                if (best < 0 || gap > bestGap + 4f || (Mathf.Abs(gap - bestGap) <= 4f && second > bestSecond))
                {
                    best = i;
                    bestGap = gap;
                    bestSecond = second;
                }
            }

            return best;
        }
    }
}
