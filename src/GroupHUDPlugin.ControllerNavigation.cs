/*
 * Runs controller navigation for the inventory screen in tab mode, where a tab cycle covers the
 * vanilla inventory groups plus the plugin's own panel ('P') and group menu ('M'). NextStop picks
 * the next stop and GoToStop enters it. Entering either gives the plugin navFocus and restores the
 * remembered item offset; entering a vanilla group calls the game's SetActiveGroup by reflection
 * with tabRouting raised. lastStop, liveStop and the frame counters are shared with
 * RestoreLastStopAfterOpen, which returns to the same stop after the inventory reopens. Other
 * parts draw yellow frames around the extra slots, remember selections per window, move between
 * navItems by direction, hold back other mods' controller handlers via Harmony, and fit button and
 * title text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using HarmonyLib;


namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        // ---- Controller navigation ----
        // ---- Tab mode: TAB bundles the vanilla inventory and the panel into one tab cycle ----

        /// <summary>Where rotation continues and where L1/R1 folds. Cold start: inventory (1).</summary>
        private int NextStop(int current, int dir)
        {
            List<int> order = StopOrder();
            if (order.Count == 0)
            {
                return current;
            }
            List<int> field = FieldStops();
            int fi = field.IndexOf(current);
            if (fi >= 0)
            {
                if (dir > 0)
                {
                    // Example: field [5, 6], current 6, dir +1: fi is 1 and 1 + 1 is not below 2,
                    // so the result is order[0].
                    return (fi + 1 < field.Count) ? field[fi + 1] : order[0];
                }
                return (fi > 0) ? field[fi - 1] : order[order.Count - 1];
            }
            int idx = order.IndexOf(current);
            if (idx < 0)
            {
                // IndexOf returns -1 when 1 is missing, and Max turns that into index 0.
                idx = Mathf.Max(0, order.IndexOf(1));
            }
            // Forward from the last stop continues into the field stops.
            if (dir > 0 && idx == order.Count - 1 && field.Count > 0)
            {
                return field[0];
            }
            // C# % keeps the sign of the dividend, so Count is added back before the second %.
            // Example: order [1, -2, -3], idx 0, dir -1: (-1 % 3 + 3) % 3 = 2, giving -3.
            return order[((idx + dir) % order.Count + order.Count) % order.Count];
        }

        /// <summary>
        /// Goes to stop: -2 = panel (navFocus), -3 = group menu (navFocus), else vanilla group index.
        /// </summary>
        private void GoToStop(int stop, bool restoreSlot = false)
        {
            // Panel and menu stops are entered by giving the plugin navFocus. Every other value is
            // passed to vanilla as a group index.
            if (stop == StopPanel || stop == StopMenu)
            {
                char win = stop == StopPanel ? 'P' : 'M';
                // With no navigable items in the target window, nothing changes, including
                // lastStop, so the caller stays where it was.
                if (!HasItems(win))
                {
                    return;
                }
                SetNavFocus(true);
                navStop = win;
                // On success RestoreNavPosition has already set navIndex and cleared navIdle.
                // Otherwise the cursor starts idle on the window's first item.
                if (RestoreNavPosition(win))
                {
                    navQuiet = true;        // Esc restores the exact position – no yellow cursor
                }
                else
                {
                    navIndex = FirstItemOf(win);
                    navIdle = true;
                    navQuiet = false;
                }
                if (win == 'M')
                {
                    BringToTop("menu");
                }
                else
                {
                    // The matching keys are copied with ToList before BringToTop is called on each
                    // of them, so the loop does not enumerate zOrder itself.
                    foreach (string k in zOrder.Where(z => z == "panel" || z.StartsWith("card:")).ToList())
                    {
                        BringToTop(k);
                    }
                }
                LeaveTextFieldGroup();       // lock out keys while in the panel
                CloseTextInput();
                DeactivateVanillaGroups();   // no yellow field frame and no typing cursor while in the panel
                PlayTabSound();              // click sound reliably on every entry
                // Both branches record the same stop and frame bookkeeping.
                // RestoreLastStopAfterOpen reads lastStop later to decide where to return.
                lastStop = stop;
                liveStop = stop;             // the panel appears immediately, do not wait for animations
                lastRouteFrame = Time.frameCount;
                focusStartFrame = Time.frameCount;
                return;
            }
            try
            {
                // tabRouting stays raised only for the reflective calls, and finally lowers it
                // even when Invoke throws. The empty catch lets the bookkeeping below run
                // regardless.
                tabRouting = true;
                SetNavFocus(false);
                VanillaUiGroups();           // workaround: prime ActiveGroup before the field search
                if (InventoryGui.instance != null && setActiveGroupMethod != null)
                {
                    // The stop is used directly as the vanilla group index. The null checks skip
                    // the call when the GUI or the reflected method is missing.
                    setActiveGroupMethod.Invoke(InventoryGui.instance, new object[] { stop, true });
                }
            }
            catch
            {
            }
            finally
            {
                tabRouting = false;
            }
            lastStop = stop;
            liveStop = stop;
            lastRouteFrame = Time.frameCount;
            focusStartFrame = Time.frameCount;
        }

        /// <summary>Places the player in the place shown on reopen: chest, panel or crafting.</summary>
        private void RestoreLastStopAfterOpen()
        {
            if (!restorePending)
            {
                return;
            }
            // Wait until the targets exist; during this time inputs keep passing through.
            if (lastStop == StopPanel && !HasItems('P'))
            {
                return;
            }
            if (lastStop == StopMenu && !HasItems('M'))
            {
                return;
            }
            restorePending = false;
            // A vanilla stop is entered only if it is inside the group array, is not group 0
            // without an open container, and is not already the active group.
            if (lastStop >= 0)
            {
                Array? groups = VanillaUiGroups();
                if (groups == null || lastStop >= groups.Length)
                {
                    return;
                }
                if (lastStop == 0 && !ContainerOpen())
                {
                    return;                                 // no chest/workbench: vanilla routes craft to inventory
                }
                if (InventoryGui.instance != null && InventoryGui.instance.ActiveGroup == lastStop)
                {
                    return;                                 // vanilla routing already got there
                }
            }
            GoToStop(lastStop, restoreSlot: true);
            Logger.LogInfo($"Controller: inventory reopened – back in {StopName(lastStop)}");
        }

        /// <summary>
        /// Builds a log label. Vanilla stops read as "index=GameObject name", with "?" for an index
        /// outside the group array. int.MinValue, which stands for no stop here, prints as "-".
        /// </summary>
        private string StopName(int stop)
        {
            if (stop == StopPanel)
            {
                return "GroupHUD panel";
            }
            if (stop == StopMenu)
            {
                return "group menu";
            }
            if (stop == int.MinValue)
            {
                return "-";
            }
            Array? groups = VanillaUiGroups();
            Component? content = groups != null && stop >= 0 && stop < groups.Length ? groups.GetValue(stop) as Component : null;
            return $"{stop}={(content != null ? content.gameObject.name : "?")}";
        }

        /// <summary>
        /// With navFocus, navStop 'P' maps to the panel and any other value to the menu. Without it
        /// the vanilla ActiveGroup is used, or 1 when no InventoryGui exists.
        /// </summary>
        private int CurrentStop() => navFocus ? (navStop == 'P' ? StopPanel : StopMenu)
            : (InventoryGui.instance != null ? InventoryGui.instance.ActiveGroup : 1);

        // ---- Border indication of the controller selection ----
        // Slightly thicker yellow border while navigating: shows which inventory surface is active.
        private void DrawExtraSlotsFrame()
        {
            // Drawing happens only during IMGUI Repaint events, so layout and input passes do not
            // draw the frames again.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            // After closing starts, the frame is kept for up to 1.5 s of unscaled time, measured
            // from closingTime.
            bool closing = invClosing && Time.unscaledTime - closingTime <= 1.5f;
            if (!(TabMode && ControllerInUse() && (InventoryGui.IsVisible() || closing)
                && InventoryGui.instance != null))
            {
                // Whenever the frame is not shown, the craft frame's alpha is put back, so a
                // hidden craft frame does not stay invisible.
                RestoreCraftFrame();
                return;
            }
            InventoryGui inv = InventoryGui.instance!;
            // The three reflected fields are looked up once and cached. Any of them may be null,
            // and the null-conditional reads below then simply give nothing.
            if (!extraSlotsLooked)
            {
                playerGridField = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
                playerPanelField = AccessTools.Field(typeof(InventoryGui), "m_player");
                gridElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
                extraSlotsLooked = true;
            }
            try
            {
                InventoryGrid? grid = playerGridField?.GetValue(inv) as InventoryGrid;
                RectTransform? playerPanel = playerPanelField?.GetValue(inv) as RectTransform;
                IList? elements = grid != null ? gridElementsField?.GetValue(grid) as IList : null;
                if (elements == null || !ScreenRectOf(playerPanel, out Rect panel))
                {
                    return;
                }
                bool any = false;
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                // Collects the bounding box of grid elements whose screen rect does not overlap
                // the player panel rect, meaning the slots drawn outside the main panel.
                foreach (object? element in elements)
                {
                    Component? elementComponent = element as Component;
                    GameObject? go = elementComponent != null ? elementComponent.gameObject : null;
                    if (go != null && ScreenRectOf(go.transform as RectTransform, out Rect r) && !panel.Overlaps(r))
                    {
                        any = true;
                        minX = Mathf.Min(minX, r.xMin);
                        minY = Mathf.Min(minY, r.yMin);
                        maxX = Mathf.Max(maxX, r.xMax);
                        maxY = Mathf.Max(maxY, r.yMax);
                    }
                }
                if (!any)
                {
                    RestoreCraftFrame();
                    return;
                }
                // Sizes scale with screen height against 1080. At 1440 px, pad = round(8) = 8 and
                // thick = 4. At 720 px, thick = max(2, 2) = 2.
                float pad = Mathf.Round(6f * Screen.height / 1080f);
                float thick = Mathf.Max(2f, Mathf.Round(3f * Screen.height / 1080f));
                Rect slots = Rect.MinMaxRect(minX - pad, minY - pad, maxX + pad, maxY + pad);
                // The craft frame is cut whenever extra slots exist. The yellow slot frame itself
                // appears only when the inventory group has focus.
                CutCraftFrame(slots, thick);
                // While closing, focus is taken from closingStop. Otherwise it requires vanilla
                // group 1 to be active and the plugin to lack navFocus.
                bool closeFocus = invClosing
                    ? closingStop == 1
                    : !navFocus && inv.ActiveGroup == 1;
                if (closeFocus)
                {
                    DrawFrame(slots, HoverYellow, thick);
                }
            }
            catch
            {
            }
        }

        // ---- Craft frame, cut apart at the craft-slot wall ----
        // Vanilla crafting lives in ONE source rect: the left ingredient window and the
        // craft place are the same frame asset. The source frame is hidden and redrawn
        // only right of the slots; the slots get their own inventory frame.
        // Restored as soon as the slots no longer reach into the source frame.
        private static bool ScreenRectOfHidden(RectTransform rt, Component activeParent, out Rect r)
        {
            r = default(Rect);
            if (rt == null || activeParent == null || !activeParent.gameObject.activeInHierarchy)
            {
                return false;
            }
            Canvas? canvas = activeParent.GetComponentInParent<Canvas>();
            Camera? cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;
            rt.GetWorldCorners(slotCorners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, slotCorners[2]);
            r = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Screen.height - Mathf.Max(a.y, b.y),
                Mathf.Max(a.x, b.x), Screen.height - Mathf.Min(a.y, b.y));
            return r.width > 1f && r.height > 1f;
        }

        /// <summary>
        /// The saved alpha is written back only when this code hid the frame, and the flag is
        /// always cleared, so repeated calls are harmless.
        /// </summary>
        private void RestoreCraftFrame()
        {
            if (craftFrameHidden && craftFrameHider != null)
            {
                craftFrameHider.alpha = craftFrameOrigAlpha;
            }
            craftFrameHidden = false;
        }

        /// <summary>
        /// Vanilla group 3 is taken as the crafting window. Its gamepad frame field is looked up
        /// once, from the type of the first craft component seen.
        /// </summary>
        private void CutCraftFrame(Rect slots, float thick)
        {
            Array? groups = VanillaUiGroups();
            if (groups == null || groups.Length < 4)
            {
                RestoreCraftFrame();
                return;
            }
            Component? craft = groups.GetValue(3) as Component;
            if (craft == null)
            {
                RestoreCraftFrame();
                return;
            }
            if (groupFrameField == null)
            {
                groupFrameField = AccessTools.Field(craft.GetType(), "m_enableWhenActiveAndGamepad");
            }
            GameObject? frame = groupFrameField != null ? groupFrameField.GetValue(craft) as GameObject : null;
            RectTransform? frameRect = frame != null ? frame.transform as RectTransform : null;
            // The cut happens only when the slots' right edge lies strictly inside the source
            // frame horizontally. Example: source x 100..900, slots.xMax 300 cuts; slots.xMax 950
            // restores.
            if (frameRect == null || !ScreenRectOfHidden(frameRect, craft, out Rect source)
                || slots.xMax <= source.xMin || slots.xMax >= source.xMax)
            {
                RestoreCraftFrame();
                return;
            }
            // When the frame object changes, the old one is restored first. A CanvasGroup is then
            // reused or added, and an added one records alpha 1 as its original.
            if (craftFrameHider == null || craftFrameHider.gameObject != frame)
            {
                RestoreCraftFrame();
                craftFrameHider = frame!.GetComponent<CanvasGroup>();
                if (craftFrameHider == null)
                {
                    craftFrameHider = frame.AddComponent<CanvasGroup>();
                    craftFrameOrigAlpha = 1f;
                }
                else
                {
                    craftFrameOrigAlpha = craftFrameHider.alpha;
                }
            }
            // Hiding uses alpha 0 rather than deactivation. The original alpha is captured once
            // per hide, so RestoreCraftFrame returns exactly that value.
            if (!craftFrameHidden)
            {
                craftFrameOrigAlpha = craftFrameHider.alpha;
                craftFrameHider.alpha = 0f;
                craftFrameHidden = true;
            }
            // An inactive frame stays alpha-hidden but gets no replacement frame drawn.
            if (!frame!.activeInHierarchy)
            {
                return;
            }
            float pad = Mathf.Round(6f * Screen.height / 1080f);
            // The replacement runs from the slots' right edge plus pad to the source frame's right
            // edge, at full source height.
            DrawFrame(Rect.MinMaxRect(slots.xMax + pad, source.yMin, source.xMax, source.yMax), HoverYellow, thick);
        }

        /// <summary>
        /// Closes an active text input (rename/new group) so no yellow caret stays behind while
        /// navigating away with the controller.
        /// </summary>
        private static void CloseTextInput()
        {
            try
            {
                EventSystem? es = EventSystem.current;
                GameObject? sel = es != null ? es.currentSelectedGameObject : null;
                if (sel != null)
                {
                    foreach (Component component in sel.GetComponents<Component>())
                    {
                        if (component != null && component.GetType().Name.Contains("InputField"))
                        {
                            MethodInfo? deactivate = AccessTools.Method(component.GetType(), "DeactivateInputField", Type.EmptyTypes)
                                ?? AccessTools.Method(component.GetType(), "DeactivateInputField", new Type[] { typeof(bool) });
                            deactivate?.Invoke(component, deactivate.GetParameters().Length == 0 ? null : new object[] { false });
                        }
                    }
                }
                if (es != null)
                {
                    es.SetSelectedGameObject(null);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// While a vanilla text-field group is active, rotation and key handling are blocked.
        /// Here focus is moved back to group 1.
        /// </summary>
        private void LeaveTextFieldGroup()
        {
            InventoryGui? inv = InventoryGui.instance;
            if (inv == null || setActiveGroupMethod == null || !IsFieldGroup(inv.ActiveGroup))
            {
                return;
            }
            try
            {
                tabRouting = true;
                setActiveGroupMethod.Invoke(inv, new object[] { 1, false });
            }
            catch
            {
            }
            finally
            {
                tabRouting = false;
            }
            // Text field in a visible inventory (e.g. a sign built next to the chest): close it so no
            // yellow caret stays behind.
            try
            {
                foreach (Component tc in inv.GetComponentsInChildren<Component>(true))
                {
                    if (tc != null && tc.GetType().Name.Contains("InputField"))
                    {
                        MethodInfo? m = AccessTools.Method(tc.GetType(), "DeactivateInputField", new Type[] { typeof(bool) })
                            ?? AccessTools.Method(tc.GetType(), "DeactivateInputField", Type.EmptyTypes);
                        m?.Invoke(tc, m.GetParameters().Length == 0 ? null : new object[] { false });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Plays the vanilla clicking sound, e.g. when switching to the panel via TAB.</summary>
        private static void PlayTabSound()
        {
            try
            {
                InventoryGui? inv = InventoryGui.instance;
                if (inv == null)
                {
                    return;
                }
                if (!tabEffectsLooked)
                {
                    tabEffectsField = AccessTools.Field(typeof(InventoryGui), "m_setActiveGroupEffects");
                    tabEffectsLooked = true;
                }
                object? effects = tabEffectsField != null ? tabEffectsField.GetValue(inv) : null;
                if (effects == null)
                {
                    return;
                }
                MethodInfo? create = null;
                foreach (MethodInfo m in effects.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (m.Name == "Create" && m.GetParameters().Length >= 2
                        && m.GetParameters()[0].ParameterType == typeof(Vector3)
                        && m.GetParameters()[1].ParameterType == typeof(Quaternion))
                    {
                        create = m;
                        break;
                    }
                }
                if (create == null)
                {
                    return;
                }
                ParameterInfo[] ps = create.GetParameters();
                object?[] args = new object?[ps.Length];
                args[0] = ((Component)inv).transform.position;
                args[1] = Quaternion.identity;
                for (int i = 2; i < ps.Length; i++)
                {
                    // Remaining parameters receive their declared default, or else default(T) for
                    // value types and null for reference types. An int without a default gets 0,
                    // for example.
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                }
                create.Invoke(effects, args);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the index of the first navItems entry whose Win equals win, or -1 if there is
        /// none. RawLastOf below does the same from the end.
        /// </summary>
        private int RawFirstOf(char win)
        {
            for (int i = 0; i < navItems.Count; i++)
            {
                if (navItems[i].Win == win)
                {
                    return i;
                }
            }
            return -1;
        }

        private int RawLastOf(char win)
        {
            for (int i = navItems.Count - 1; i >= 0; i--)
            {
                if (navItems[i].Win == win)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Stores the cursor as an offset from its window's first item, so it stays valid if the
        /// list is rebuilt. Example: panel items start at index 4 and navIndex is 7, so 3 is stored
        /// for 'P'. Idle or out-of-range cursors are not stored.
        /// </summary>
        private void RememberNavPosition()
        {
            if (!navFocus || navIdle || navIndex < 0 || navIndex >= navItems.Count)
            {
                return;
            }
            char win = navItems[navIndex].Win;
            int first = RawFirstOf(win);
            if (first >= 0)
            {
                navMemory[win] = navIndex - first;
            }
        }

        private bool RestoreNavPosition(char win)
        {
            int rel;
            if (!navMemory.TryGetValue(win, out rel))
            {
                return false;
            }
            int first = RawFirstOf(win);
            int last = RawLastOf(win);
            if (first < 0)
            {
                return false;
            }
            // The offset is clamped into the window's current range. Example: first 4, last 5,
            // stored 3 gives 7, clamped to 5. last is never below first here, because first ≥ 0
            // implies a match exists.
            navIndex = Mathf.Clamp(first + rel, first, last);
            navIdle = false;
            return true;
        }

        // ---- Vanilla selection memory across the inventory's own windows ----
        // Remembers the last selected entry per vanilla window and restores it when
        // TAB returns to that window.
        /// <summary>
        /// Memory of own vanilla windows with controller entries: restores the entry before
        /// leaving a window in TAB mode.
        /// </summary>
        private void UpdateVanillaSelectionMemory()
        {
            bool visible = InventoryGui.IsVisible() && InventoryGui.instance != null;
            if (!visible || !TabMode || !ControllerInUse() || navFocus)
            {
                if (!visible)
                {
                    vanillaSeenGroup = -1;
                    vanillaSeenVisible = false;
                }
                return;
            }
            Array? groups = VanillaUiGroups();
            if (groups == null)
            {
                return;
            }
            try
            {
                int active = InventoryGui.instance.ActiveGroup;
                if (active < 0 || active >= groups.Length)
                {
                    return;
                }
                object? windowObject = groups.GetValue(active);
                Component? window = windowObject as Component;
                if (window == null || !VanillaMemoryAllowed(active, window))
                {
                    vanillaSeenGroup = active;
                    vanillaSeenVisible = true;
                    return;
                }
                // A change of the active group restores the remembered selection
                // of the target window for a couple of frames.
                if (active != vanillaSeenGroup || !vanillaSeenVisible)
                {
                    vanillaSelectGroup = active;
                    vanillaSelectUntil = Time.frameCount + 4;
                }
                vanillaSeenGroup = active;
                vanillaSeenVisible = true;
                EventSystem? es = EventSystem.current;
                if (es == null)
                {
                    return;
                }
                GameObject? sel = es.currentSelectedGameObject;
                // Nothing is recorded during the restore window, so vanilla's selection in those
                // frames cannot overwrite the memory.
                if (vanillaSelectGroup == active && Time.frameCount <= vanillaSelectUntil)
                {
                    GameObject? remembered;
                    if (vanillaRemembered.TryGetValue(active, out remembered) && remembered != null
                        && remembered.activeInHierarchy)
                    {
                        Selectable? rememberedSel = remembered.GetComponent<Selectable>();
                        if (rememberedSel != null && rememberedSel.IsInteractable() && sel != remembered)
                        {
                            // The remembered object is reselected only if it is still active,
                            // interactable and not already selected.
                            es.SetSelectedGameObject(remembered);
                        }
                    }
                    return;
                }
                if (sel != null && sel.activeInHierarchy && sel.transform.IsChildOf(window.transform)
                    && sel.GetComponent<Selectable>() != null)
                {
                    vanillaRemembered[active] = sel;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// The answer is cached per index on first use and not recomputed. Allowed windows are
        /// index 2 or higher, are not field groups, and have names without "craft" or "recipe" in
        /// any case.
        /// </summary>
        private bool VanillaMemoryAllowed(int index, Component window)
        {
            bool allowed;
            if (vanillaMemoryAllowed.TryGetValue(index, out allowed))
            {
                return allowed;
            }
            string name = window != null ? window.gameObject.name.ToLowerInvariant() : "";
            allowed = index >= 2 && !IsFieldGroup(index)
                && !name.Contains("craft") && !name.Contains("recipe");
            vanillaMemoryAllowed[index] = allowed;
            return allowed;
        }

        // ---- Navigation ----
        private int FarthestItem(char win, float dx, float dy)
        {
            int best = -1;
            float bestProj = 0f, bestPerp = 0f;
            for (int i = 0; i < navItems.Count; i++)
            {
                if (win != 0 && navItems[i].Win != win)
                {
                    continue;
                }
                Vector2 c = navItems[i].Screen.center;
                float proj = dx != 0f ? c.x * dx : c.y * dy;
                float perp = dx != 0f ? -c.y : -c.x;
                if (best < 0 || proj > bestProj + 4f || (Mathf.Abs(proj - bestProj) <= 4f && perp > bestPerp))
                {
                    best = i;
                    bestProj = proj;
                    bestPerp = perp;
                }
            }
            return best;
        }

        /// <summary>
        /// Each entry holds a type name, a method name and a display name. The first loaded
        /// assembly that yields the type is used. Lookup failures skip the entry. The enumeration
        /// is lazy, so the search runs again each time it is enumerated.
        /// </summary>
        private static IEnumerable<KeyValuePair<MethodBase, string>> OtherModControllerHandlers()
        {
            foreach (string[] handler in otherModControllerHandlers)
            {
                MethodBase? method = null;
                try
                {
                    Type? type = null;
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try
                        {
                            type = assembly.GetType(handler[0], false);
                        }
                        catch
                        {
                        }
                        if (type != null)
                        {
                            break;
                        }
                    }
                    if (type != null)
                    {
                        method = FindControllerMethod(type, handler[1]);
                    }
                }
                catch
                {
                }
                if (method != null)
                {
                    yield return new KeyValuePair<MethodBase, string>(method, handler[2]);
                }
            }
        }

        /// <summary>
        /// Another mod's controller handler is held back while GroupHUD has the controller, and with
        /// QuickStackOnlyInInventory while a window other than the inventory or the chest is active.
        /// A handler that is not found is logged and skipped.
        /// </summary>
        [HarmonyPatch]
        private static class OtherModControllerPatch
        {
            // Runs first without a target; false (nothing found) skips the class.
            private static bool Prepare(MethodBase original)
            {
                if (original != null)
                {
                    return true;
                }
                // Matching is by display name, so each configured handler gets exactly one log
                // line saying whether it was found.
                List<KeyValuePair<MethodBase, string>> found = OtherModControllerHandlers().ToList();
                foreach (string[] handler in otherModControllerHandlers)
                {
                    bool ok = found.Any(f => f.Value == handler[2]);
                    instance!.Logger.LogInfo("Controller: " + handler[2] + (ok ? " is held back while GroupHUD has the controller."
                        : " not found (" + handler[0] + "." + handler[1] + "), skipped."));
                }
                // Returning false makes Harmony skip the whole patch class when no handler was
                // found.
                return found.Count > 0;
            }

            private static IEnumerable<MethodBase> TargetMethods()
            {
                return OtherModControllerHandlers().Select(f => f.Key);
            }

            /// <summary>
            /// Returning false skips the handler. It runs normally unless the inventory is visible
            /// and either the plugin holds navFocus, or the option is on and the active group is
            /// above 1, since groups 0 and 1 are the chest and the inventory.
            /// </summary>
            private static bool Prefix()
            {
                return instance == null || !InventoryGui.IsVisible() || !(instance.navFocus
                    || (instance.quickStackOnlyInInventory.Value && InventoryGui.instance.ActiveGroup > 1));
            }
        }

        /// <summary>
        /// navIndex must be a valid index. Candidates need at least 2 px of forward distance and
        /// are scored forward + 2.5 × lateral, lowest first. Example: dx = 1, A at (100, 0) scores
        /// 100 and B at (40, 30) scores 115, so A wins. In tab mode only items of navStop count.
        /// With no candidate, navIndex is unchanged.
        /// </summary>
        private void NavMove(float dx, float dy)
        {
            Vector2 c = navItems[navIndex].Screen.center;
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < navItems.Count; i++)
            {
                if (i == navIndex || (TabMode && navItems[i].Win != navStop))
                {
                    continue;
                }
                Vector2 d = navItems[i].Screen.center - c;
                float forward = d.x * dx + d.y * dy;
                if (forward < 2f)
                {
                    continue;
                }
                float lateral = Mathf.Abs(d.x * dy - d.y * dx);
                float score = forward + 2.5f * lateral;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            if (best >= 0)
            {
                navIndex = best;
            }
        }

        /// <summary>
        /// Any exception from the lookup becomes null, so callers only have to check for null.
        /// </summary>
        private static MethodBase? FindControllerMethod(Type type, string name)
        {
            try
            {
                return AccessTools.Method(type, name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// When the text plus 8 px is wider than the rect, the font is lowered one point at a time,
        /// down to at least 8, until it fits. The shared style is reset afterwards, and a copy is
        /// cached per size. Example: font 14 that fits at 12 creates or reuses
        /// fittedButtonStyles[12].
        /// </summary>
        private bool SmallButton(Rect r, string text)
        {
            GUIStyle style = menuButtonStyle!;
            if (style.CalcSize(new GUIContent(text)).x + 8f > r.width && style.fontSize > 8)
            {
                int original = style.fontSize;
                int size = original;
                while (size > 8)
                {
                    size--;
                    style.fontSize = size;
                    if (style.CalcSize(new GUIContent(text)).x + 8f <= r.width)
                    {
                        break;
                    }
                }
                style.fontSize = original;
                GUIStyle fitted;
                if (!fittedButtonStyles.TryGetValue(size, out fitted))
                {
                    fitted = new GUIStyle(menuButtonStyle!) { fontSize = size };
                    fittedButtonStyles[size] = fitted;
                }
                style = fitted;
            }
            return GUI.Button(r, text, style);
        }

        /// <summary>
        /// Example: a text width of 30.2 becomes 31 + 16 = 47. A width of 20 gives 36, which is
        /// raised to 40.
        /// </summary>
        private float SmallButtonWidth(string text)
        {
            // The width is never less than 40 px and otherwise is the text width rounded
            // up plus 16 px.
            return Mathf.Max(40f, Mathf.Ceil(menuButtonStyle!.CalcSize(new GUIContent(text)).x) + 16f);
        }

        /// <summary>
        /// T picks the German or English text. With a group the result reads like "Members
        /// (3/MaxSize)", with the member count first.
        /// </summary>
        private string MembersSummary()
        {
            return group == null
                ? T("Keine Gruppe", "No group")
                : T("Mitglieder", "Members") + $" ({group.Members.Count}/{MaxSize})";
        }

        /// <summary>
        /// Title with balanced break: only if the text is wider than the panel does it
        /// split into exactly two lines whose longer half is as short as possible
        /// (height 2×18).
        /// </summary>
        private float BalancedLabel(float x, float y, float w, string text, GUIStyle style)
        {
            // A single word is never split, even when it is too wide.
            string[] words = text.Split(' ');
            if (style.CalcSize(new GUIContent(text)).x <= w || words.Length < 2)
            {
                MenuLabel(new Rect(x, y, w, 22f), text, style);
                return 22f;
            }
            int best = 1;
            float bestWidth = float.MaxValue;
            // Tries every split point k between words and keeps the one whose wider line is
            // narrowest; ties keep the earlier split. Example: "Create new group" compares
            // "Create" | "new group" with "Create new" | "group". The return value is the height
            // used: 22 for one line, 36 for two.
            for (int k = 1; k < words.Length; k++)
            {
                float wl = Mathf.Max(style.CalcSize(new GUIContent(string.Join(" ", words, 0, k))).x,
                    style.CalcSize(new GUIContent(string.Join(" ", words, k, words.Length - k))).x);
                if (wl < bestWidth)
                {
                    bestWidth = wl;
                    best = k;
                }
            }
            float lh = 18f;
            MenuLabel(new Rect(x, y, w, lh), string.Join(" ", words, 0, best), style);
            MenuLabel(new Rect(x, y + lh, w, lh), string.Join(" ", words, best, words.Length - best), style);
            return 2f * lh;
        }
    }
}
