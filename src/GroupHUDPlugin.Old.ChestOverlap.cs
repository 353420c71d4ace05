/*
 * Decides per frame how each group member card pops up, fades and collapses, and keeps the mod's
 * windows from fighting with the game's own UI. WatchCard turns fresh vitals into pop-up triggers
 * through PopUp and eases each card's alpha. The level helpers pick a card's display level from
 * the panel-wide setting or per-name lists. The rest reads private fields of the game's inventory,
 * tooltip and HUD by reflection to get screen rectangles, cached once per frame. Those rectangles
 * then drive canvas raising (KeepChestOnTop with RaiseCanvas) and window moves (AvoidHud,
 * AvoidRect, SnapToOthers).
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        // Pop-up state of one card, updated once per frame.
        private CardWatch WatchCard(string name, long peerId, bool isSelf)
        {
            // State is keyed by card name, not peer id, so it lives across frames and is created
            // lazily on first use.
            if (!cardWatch.TryGetValue(name, out CardWatch cw))
                cardWatch[name] = cw = new CardWatch();
            // A second call in the same frame returns the state untouched, so several draw passes
            // cannot apply the fade step or the triggers twice.
            if (cw.Frame == Time.frameCount)
                return cw;
            // A negative Frame takes a full one-second step, which moves alpha by 6 or 1.5 and so
            // reaches the target at once. Otherwise the unscaled delta is capped at 0.2 s, so a
            // hitch cannot jump the fade.
            float dt = cw.Frame < 0 ? 1f : Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.2f);
            cw.Frame = Time.frameCount;
            // With auto-show off the card has no pop-up timer and is drawn fully opaque.
            if (!AutoShowOn)
            {
                cw.Until = -1f;
                cw.Alpha = 1f;
                return cw;
            }
            // Only vitals newer than 5 s drive triggers. Missing or stale vitals skip them, but
            // the fade below still runs.
            if (Received.TryGetValue(peerId, out Vitals vv) && Time.time - vv.LastUpdate < 5f)
            {
                bool dead = vv.Health <= 0f;
                // A threshold of 0 disables this. For example, 30/100 = 0.3 against a threshold of
                // 0.3 counts as low. A dead member never counts as low.
                bool low = !dead && lowHealthThreshold.Value > 0f && vv.MaxHealth > 0f && vv.Health / vv.MaxHealth <= lowHealthThreshold.Value;
                bool combat = !dead && (vv.State == 11 || vv.State == 4);
                // Triggers on any food with time left between 0 and the setting. For example, 45 s
                // left against a setting of 60 pops the card.
                bool quick = !dead && vv.Foods.Any(f => f.Time > 0f && f.Time < popUpFoodSeconds.Value);
                bool bad = !dead && vv.Effects.Any(e => e.Debuff);
                // Only for other members whose position is known while a local player exists. The
                // distance is straight-line in metres.
                bool far = !isSelf && vv.HasPosition && (UnityEngine.Object)Player.m_localPlayer != (UnityEngine.Object)null && Vector3.Distance(Player.m_localPlayer.transform.position, vv.Position) > popUpFarMeters.Value;
                if (!cw.Active) { cw.Food = false; cw.Effects = false; } // expand into the pop-up, not into the full card
                // For these state values, unless in combat, low or dead, the timer and expanded
                // views are cleared first. The food, effect and distance triggers below can still
                // set them again this frame.
                if ((vv.State == 6 || vv.State == 2 || vv.State == 1) && !combat && !low && !dead)
                {
                    cw.Until = -1f; cw.Food = false; cw.Effects = false;
                }
                // PopUp only restarts the timer and adds views, never removes them, so a later
                // trigger cannot undo what an earlier one set.
                PopUp(cw, combat, popUpCombat.Value);
                PopUp(cw, low, popUpLowHealth.Value);
                PopUp(cw, dead, popUpDeath.Value);
                PopUp(cw, quick, popUpFood.Value);
                PopUp(cw, bad, popUpBadEffect.Value);
                PopUp(cw, far, popUpFarAway.Value);
            }
            // Full opacity while the inventory is open, while the card is popped, or in "PopUp"
            // mode. "Fade" uses the clamped fade opacity, and any other mode fades to 0.
            float target = (InventoryGui.IsVisible() || cw.Active || autoShow.Value == "PopUp") ? 1f : autoShow.Value == "Fade" ? Mathf.Clamp01(fadeOpacity.Value) : 0f;
            // Rises at 6 per second and falls at 1.5. At dt 0.016 that is +0.096 per frame, about
            // 0.17 s from 0 to 1, against about 0.67 s to fade out.
            cw.Alpha = Mathf.MoveTowards(cw.Alpha, target, dt * (target > cw.Alpha ? 6f : 1.5f));
            return cw;
        }

        /// <summary>
        /// Does nothing when the event isn't happening or the view is "Off". Otherwise the calm
        /// timer restarts for at least 1 s, so calmSeconds 0 still gives 1 s. "Full" sets both
        /// views, and an unknown view string only sets the timer.
        /// </summary>
        private void PopUp(CardWatch cw, bool happening, string view)
        {
            if (!happening || view == "Off")
                return;
            cw.Until = Time.time + Mathf.Max(1f, calmSeconds.Value);
            if (view == "Food" || view == "Full")
                cw.Food = true;
            if (view == "Effects" || view == "Full")
                cw.Effects = true;
        }

        /// <summary>
        /// Scales a colour's alpha by the shared uiFade. For example, alpha 0.8 with uiFade 0.5
        /// gives 0.4.
        /// </summary>
        private static Color Fd(Color c) { c.a *= uiFade; return c; }

        /// <summary>
        /// Per-card picks apply only while the panel is not linked. When the panel level is 0, a
        /// name in several lists resolves collapsed before food before effects. At any other panel
        /// level, only the collapsed list overrides it to 2.
        /// </summary>
        private int StoredCardLevel(string name) // 0 full, 1 food, 2 status, 3 effects
        {
            int cl = StoredLevel;
            if (!panelLinked.Value && cl == 0)
            {
                if (NameListHas(collapsedCards, name))
                    cl = 2;
                else if (NameListHas(foodCards, name))
                    cl = 1;
                else if (NameListHas(effectCards, name))
                    cl = 3;
            }
            else if (!panelLinked.Value && NameListHas(collapsedCards, name))
                cl = 2;
            return cl;
        }

        /// <summary>
        /// Only your own card with showEffects on and the inventory open is remapped: food (1)
        /// becomes full (0), and status (2) becomes effects (3).
        /// </summary>
        private int DisplayLevel(string name) // Self on status also shows effects while the inventory is open
        {
            int cl = CardLevel(name);
            if ((cl == 1 || cl == 2) && showEffects.Value && InventoryGui.IsVisible() && name == OwnName())
                cl = cl == 2 ? 3 : 0;
            return cl;
        }

        /// <summary>
        /// When linked, or when the panel level is not full, the whole panel toggles instead.
        /// Otherwise this card advances one level and is written into the lists, with the three
        /// flags mutually exclusive, then saved.
        /// </summary>
        private void ToggleCardCompact(string name) // Whole panel in sync, or each remembers its own pick
        {
            // Called before either branch so the layout is recomputed whichever path runs.
            MarkResize();
            if (panelLinked.Value || StoredLevel != 0)
            {
                ToggleCompact();
                return;
            }
            int cl = NextLevel(StoredCardLevel(name));
            NameListSet(collapsedCards, name, cl == 2);
            NameListSet(foodCards, name, cl == 1);
            NameListSet(effectCards, name, cl == 3);
            Config.Save();
        }

        /// <summary>
        /// Returns -1 with no group, with the panel hidden, or when your own card isn't listed, for
        /// example with showSelf off or your card hidden.
        /// </summary>
        private int OwnCardLevel() // The level you'd write onto your own icon, or off
        {
            if (group == null || !showPanel.Value)
                return -1;
            long own = Own;
            foreach (KeyValuePair<long, string> p in Members(own))
                if (p.Key == own)
                    return DisplayLevel(p.Value);
            return -1;
        }

        /// <summary>
        /// Keeps OrderedMembers' order, dropping yourself unless showSelf is on and dropping hidden
        /// cards. Returns an empty list without a group.
        /// </summary>
        private List<KeyValuePair<long, string>> Members(long own)
        {
            List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();
            if (group != null)
                foreach (GroupMember m in OrderedMembers())
                    if ((m.Peer != own || showSelf.Value) && !IsCardHidden(m.Name))
                        list.Add(new KeyValuePair<long, string>(m.Peer, m.Name));
            return list;
        }

        /// <summary>
        /// With leaderFirst, the leader goes to index 0 and the rest keep group order. The
        /// reference compare skips only the leader. If the leader isn't found, the list is just the
        /// members in group order.
        /// </summary>
        private List<GroupMember> OrderedMembers()
        {
            List<GroupMember> list = new List<GroupMember>();
            if (group == null)
                return list;
            if (leaderFirst.Value)
            {
                GroupMember leader = group.Find(group.Leader);
                if (leader != null)
                    list.Add(leader);
                foreach (GroupMember m in group.Members)
                    if ((object)m != leader)
                        list.Add(m);
            }
            else
                list.AddRange(group.Members);
            return list;
        }

        /// <summary>
        /// False without a root, when the HUD is hidden, or while the loading screen is active with
        /// alpha above 0.01.
        /// </summary>
        private bool VanillaHudVisible()
        {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_rootObject == null || !hud.IsVisible())
                return false;
            if (hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeSelf && hud.m_loadingScreen.alpha > 0.01f)
                return false; // loading/world screen fades over the hud
            return true;
        }

        /// <summary>
        /// Scales position and size together. For example, (100, 50, 200, 80) at 1.5 gives (150,
        /// 75, 300, 120).
        /// </summary>
        private static Rect ScaledRect(Rect r, float sc) => new Rect(r.x * sc, r.y * sc, r.width * sc, r.height * sc);

        /// <summary>
        /// Loads the stored rect, scale and z for this window into the current-window fields.
        /// Unknown ids get an empty rect, scale 1 and z 0.
        /// </summary>
        private void BeginWin(int id)
        {
            curWinId = id;
            curWinRect = winRects.TryGetValue(id, out Rect r) ? r : new Rect();
            curWinScale = winScales.TryGetValue(id, out float sc) ? sc : 1f;
            curWinZ = winZ.TryGetValue(id, out int z) ? z : 0;
        }

        /// <summary>
        /// The static field is looked up only once. If it isn't found, every later call returns
        /// null without retrying. An inactive tooltip also returns null.
        /// </summary>
        private static GameObject VanillaTooltip()
        {
            if (!vanillaTooltipLooked)
            {
                vanillaTooltipField = typeof(UITooltip).GetField("m_tooltip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                vanillaTooltipLooked = true;
            }
            GameObject t = vanillaTooltipField != null ? vanillaTooltipField.GetValue(null) as GameObject : null;
            return t != null && t.activeInHierarchy ? t : null;
        }

        /// <summary>
        /// Gives the tooltip its own canvas sorted 200 above the backing root, or 200 if there is
        /// none. It writes only when the values differ, and any exception is swallowed.
        /// </summary>
        private void KeepVanillaTooltipOnTop() // Its own canvas, it draws over every other mod window
        {
            GameObject t = VanillaTooltip();
            if (t == null)
                return;
            try
            {
                Canvas tc = t.GetComponent<Canvas>();
                if (tc == null)
                    tc = t.AddComponent<Canvas>();
                int so = (backingRootCanvas != null ? backingRootCanvas.sortingOrder : 0) + 200;
                if (!tc.overrideSorting || tc.sortingOrder != so)
                {
                    tc.overrideSorting = true;
                    tc.sortingOrder = so;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Measures the tooltip's first child. The camera stays null for overlay canvases, as
        /// WorldToScreenPoint expects. The rect counts only if larger than 4 px each way.
        /// </summary>
        private bool VanillaTooltipRect(out Rect rect) // Its panel as one GUI rect
        {
            rect = default;
            GameObject t = VanillaTooltip();
            if (t == null || t.transform.childCount == 0)
                return false;
            RectTransform rt = t.transform.GetChild(0) as RectTransform;
            if (rt == null)
                return false;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            rt.GetWorldCorners(cornerBuffer);
            Vector2 p1 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[0]);
            Vector2 p2 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[2]);
            // Screen y runs up and GUI y runs down, hence the flip. At height 1080, corners (100,
            // 700) and (400, 900) give x 100–400 and y 180–380.
            rect = Rect.MinMaxRect(Mathf.Min(p1.x, p2.x), Screen.height - Mathf.Max(p1.y, p2.y), Mathf.Max(p1.x, p2.x), Screen.height - Mathf.Min(p1.y, p2.y));
            return rect.width > 4f && rect.height > 4f;
        }

        /// <summary>
        /// Returns null unless the inventory is visible and the container is active. The container
        /// field and the extra fields are resolved once, on the first call that gets this far.
        /// </summary>
        private RectTransform ContainerTransform()
        {
            InventoryGui inv = InventoryGui.instance;
            if (inv == null || !InventoryGui.IsVisible())
                return null;
            if (!containerFieldLooked)
            {
                containerField = typeof(InventoryGui).GetField("m_container", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                containerExtras = containerExtraFields.Select(n => AccessTools.Field(typeof(InventoryGui), n)).Where(f => f != null).ToArray();
                containerFieldLooked = true;
            }
            RectTransform rt = containerField != null ? containerField.GetValue(inv) as RectTransform : null;
            return rt != null && rt.gameObject.activeInHierarchy ? rt : null;
        }

        /// <summary>
        /// Reuses the shared containerParts list, so each call overwrites the previous result.
        /// Fields that throw, are null, are inactive, or repeat a rect are skipped.
        /// </summary>
        private List<RectTransform> ContainerParts(RectTransform main) // Main frame first, then the loadout/info panels when known
        {
            containerParts.Clear();
            containerParts.Add(main);
            InventoryGui inv = InventoryGui.instance;
            if (inv == null || containerExtras == null)
                return containerParts;
            foreach (System.Reflection.FieldInfo f in containerExtras)
            {
                object o = null;
                try { o = f.GetValue(inv); } catch { }
                // Accepts a field holding either a Component or a GameObject.
                GameObject go = o as Component != null ? ((Component)o).gameObject : o as GameObject;
                RectTransform rec = go != null ? go.transform as RectTransform : null;
                if (rec != null && go.activeInHierarchy && !containerParts.Contains(rec))
                    containerParts.Add(rec);
            }
            return containerParts;
        }

        /// <summary>
        /// The first call in a frame computes the rect, and later calls in that frame return the
        /// cached rect and result.
        /// </summary>
        private bool ContainerScreenRect(out Rect rect) // GUI rect of the whole container window, all of its rects when known. Cached per frame.
        {
            if (chestRectFrame == Time.frameCount)
            {
                rect = chestRectCached;
                return chestRectOk;
            }
            chestRectFrame = Time.frameCount;
            chestRectOk = false;
            rect = default;
            RectTransform ct = ContainerTransform();
            if (ct == null)
            {
                chestRectCached = rect;
                return false;
            }
            Canvas canvas = ct.GetComponentInParent<Canvas>();
            Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            bool any = false;
            float minX = 0f, minY = 0f, maxX = 0f, maxY = 0f;
            foreach (RectTransform rt in ContainerParts(ct))
            {
                rt.GetWorldCorners(cornerBuffer);
                Vector2 p1 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[0]);
                Vector2 p2 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[2]);
                Rect r = Rect.MinMaxRect(Mathf.Min(p1.x, p2.x), Screen.height - Mathf.Max(p1.y, p2.y), Mathf.Max(p1.x, p2.x), Screen.height - Mathf.Min(p1.y, p2.y));
                // Parts under 1 px wide or tall are skipped so they don't drag the union to a
                // stray point.
                if (r.width < 1f || r.height < 1f)
                    continue;
                if (!any)
                {
                    minX = r.xMin; minY = r.yMin; maxX = r.xMax; maxY = r.yMax;
                    any = true;
                }
                else
                {
                    minX = Mathf.Min(minX, r.xMin);
                    minY = Mathf.Min(minY, r.yMin);
                    maxX = Mathf.Max(maxX, r.xMax);
                    maxY = Mathf.Max(maxY, r.yMax);
                }
            }
            if (any)
                rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            // Both sides must exceed LookInviteRange, otherwise the container counts as not found.
            chestRectOk = any && rect.width > LookInviteRange && rect.height > LookInviteRange;
            if (chestRectOk)
            {
                Rect now = rect;
                // With history length N, this slot holds the rect stored last frame, if one was
                // stored.
                int nowIdx = (Time.frameCount - 1) % chestHistory.Length;
                // Union with the rects of the last few frames
                for (int i = 0; i < chestHistory.Length; i++)
                {
                    // Adds every stored rect from the last N frames. With N = 4 at frame 100,
                    // entries from frames 96–99 are included.
                    if (chestHistoryFrame[i] >= Time.frameCount - chestHistory.Length)
                        rect = UnionRect(rect, chestHistory[i]);
                }
                // Also cover the last frame's change carried one step further
                if (chestHistoryFrame[nowIdx] == Time.frameCount - 1)
                {
                    Rect a = chestHistory[nowIdx];
                    // Carries last frame's movement one step further. For example, xMin moving
                    // 280→300 gives 320, so a sliding window is still covered next frame.
                    Rect prev = Rect.MinMaxRect(now.xMin + (now.xMin - a.xMin), now.yMin + (now.yMin - a.yMin), now.xMax + (now.xMax - a.xMax), now.yMax + (now.yMax - a.yMax));
                    if (prev.width > 0f && prev.height > 0f)
                        rect = UnionRect(rect, prev);
                }
                // The unexpanded rect is stored, so history never grows on its own unions.
                int nowCur = Time.frameCount % chestHistory.Length;
                chestHistory[nowCur] = now;
                chestHistoryFrame[nowCur] = Time.frameCount;
            }
            // The cache is written on failure as well, so same-frame calls don't recompute.
            chestRectCached = rect;
            return chestRectOk;
        }

        /// <summary>
        /// The smallest rect enclosing both a and b.
        /// </summary>
        private static Rect UnionRect(Rect a, Rect b) => Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));

        // ChestOnTop raises the container canvas above the backing while it's open; off while nav focus is held.
        private bool ChestOnTop => chestOverlap.Value == "ChestOnTop" && !navFocus;

        /// <summary>
        /// On the first raise of an object, records whether a canvas had to be added and the
        /// original sorting, so KeepChestOnTop can restore it. The entry is rebuilt if its canvas
        /// was destroyed.
        /// </summary>
        private void RaiseCanvas(GameObject go, int order, bool clickable) // clickable adds a raycaster
        {
            if (go == null)
                return;
            if (!raisedCanvases.TryGetValue(go, out RaisedCanvas r) || r.C == null)
            {
                Canvas c = go.GetComponent<Canvas>();
                r = new RaisedCanvas { C = c, Added = c == null };
                if (c == null)
                    r.C = go.AddComponent<Canvas>();
                else
                {
                    r.OrigOverride = c.overrideSorting;
                    r.OrigOrder = c.sortingOrder;
                }
                raisedCanvases[go] = r;
            }
            if (clickable && go.GetComponent<GraphicRaycaster>() == null)
                go.AddComponent<GraphicRaycaster>();
            if (!r.C.overrideSorting || r.C.sortingOrder != order)
            {
                r.C.overrideSorting = true;
                r.C.sortingOrder = order;
            }
        }

        private void KeepChestOnTop()
        {
            // raiseDone marks what this pass raised, and everything else in raisedCanvases is
            // restored below.
            raiseDone.Clear();
            try
            {
                // Above the backing's order, only while the container is open.
                RectTransform ct = modEnabled.Value && ChestOnTop && backingRoot != null && backingRoot.activeSelf ? ContainerTransform() : null;
                if (ct != null)
                {
                    int backSo = backingRootCanvas != null ? backingRootCanvas.sortingOrder : 0;
                    foreach (RectTransform rt in ContainerParts(ct))
                        if (rt == ct || !rt.IsChildOf(ct)) // a container inside another is already covered
                        {
                            // The container goes 150 above the backing, and the drag item and
                            // split dialog 170 above, so they stay over the container.
                            RaiseCanvas(rt.gameObject, backSo + 150, true);
                            raiseDone.Add(rt.gameObject);
                        }
                    // The drag ghost and the split dialog go above the container.
                    InventoryGui inv = InventoryGui.instance;
                    if (!dragFieldsLooked)
                    {
                        dragGoField = AccessTools.Field(typeof(InventoryGui), "m_dragGo");
                        splitDialogField = AccessTools.Field(typeof(InventoryGui), "m_splitDialog");
                        dragFieldsLooked = true;
                    }
                    GameObject dragGo = dragGoField != null ? dragGoField.GetValue(inv) as GameObject : null;
                    if (dragGo != null && dragGo.activeInHierarchy)
                    {
                        RaiseCanvas(dragGo, backSo + 170, false);
                        raiseDone.Add(dragGo);
                    }
                    object sd = splitDialogField != null ? splitDialogField.GetValue(inv) : null;
                    GameObject sdGo = sd is Component ? ((Component)sd).gameObject : sd as GameObject;
                    if (sdGo != null && sdGo.activeInHierarchy)
                    {
                        RaiseCanvas(sdGo, backSo + 170, true);
                        raiseDone.Add(sdGo);
                    }
                }
            }
            catch
            {
            }
            // Canvases not raised this pass get their prior sorting back.
            List<GameObject> dead = null;
            // Runs even if the raising block threw, so canvases are always restored when the chest
            // closes or the mode changes.
            foreach (KeyValuePair<GameObject, RaisedCanvas> p in raisedCanvases)
            {
                // Destroyed entries are collected and removed after the loop, since the dictionary
                // can't change while it is being enumerated.
                if (p.Key == null || p.Value.C == null) { (dead ?? (dead = new List<GameObject>())).Add(p.Key); continue; }
                if (raiseDone.Contains(p.Key)) continue; // raised this pass
                RaisedCanvas r = p.Value;
                // Canvases this code added get override off, with their order untouched. Canvases
                // that existed before get their original override and order back.
                bool wantOverride = !r.Added && r.OrigOverride;
                if (r.C.overrideSorting != wantOverride)
                    r.C.overrideSorting = wantOverride;
                if (!r.Added && r.C.sortingOrder != r.OrigOrder)
                    r.C.sortingOrder = r.OrigOrder;
            }
            if (dead != null)
                foreach (GameObject g in dead)
                    raisedCanvases.Remove(g);
        }

        /// <summary>
        /// Combines the health panel, the food icons and the m_gpRoot field into one rect. A field
        /// not found is looked up again on the next uncached call. Exceptions leave the result
        /// false.
        /// </summary>
        private bool VanillaHudBlock(out Rect block) // The whole vanilla player resource HUD as one GUI rect. Cached per frame.
        {
            if (hudBlockFrame == Time.frameCount)
            {
                block = hudBlockRect;
                return hudBlockOk;
            }
            hudBlockFrame = Time.frameCount;
            hudBlockOk = false;
            hudBlockRect = default;
            block = hudBlockRect;
            Hud hud = Hud.instance;
            if (hud == null || Player.m_localPlayer == null)
                return false;
            try
            {
                if (hudHealthPanelField == null)
                    hudHealthPanelField = AccessTools.Field(typeof(Hud), "m_healthPanel");
                if (hudFoodIconsField == null)
                    hudFoodIconsField = AccessTools.Field(typeof(Hud), "m_foodIcons");
                if (hudGpRootField == null)
                    hudGpRootField = AccessTools.Field(typeof(Hud), "m_gpRoot");
                var rects = new List<Rect>();
                if (hudHealthPanelField != null && GuiRectOf(AsComponent(hudHealthPanelField.GetValue(hud)), out Rect hr))
                    rects.Add(hr);
                if (hudGpRootField != null && GuiRectOf(AsComponent(hudGpRootField.GetValue(hud)), out Rect gr))
                    rects.Add(gr);
                var foodIcons = hudFoodIconsField != null ? hudFoodIconsField.GetValue(hud) as System.Collections.IList : null;
                if (foodIcons != null)
                    foreach (object fo in foodIcons)
                        if (GuiRectOf(AsComponent(fo), out Rect fr))
                            rects.Add(fr);
                // Keeps only pieces centred in the left 40 % and lower half of the screen. At
                // 1920×1080 that is centre x < 768 and GUI y > 540.
                rects = rects.Where(p => p.center.x < Screen.width * 0.4f && p.center.y > Screen.height * 0.5f).ToList();
                if (rects.Count == 0)
                    return false;
                Rect u = rects[0];
                foreach (Rect r in rects)
                    u = Rect.MinMaxRect(Mathf.Min(u.xMin, r.xMin), Mathf.Min(u.yMin, r.yMin), Mathf.Max(u.xMax, r.xMax), Mathf.Max(u.yMax, r.yMax));
                hudBlockRect = u;
                // The union must exceed 4 px each way to count.
                hudBlockOk = u.width > 4f && u.height > 4f;
            }
            catch
            {
                hudBlockOk = false;
            }
            block = hudBlockRect;
            return hudBlockOk;
        }

        // Moves a window off the vanilla player HUD: above it, or else to its right.
        private static void AvoidHud(WinEntry w, Rect block)
        {
            // Compares in scaled screen space and divides back by the scale when storing.
            Rect rr = ScaledRect(w.Rect, w.Scale);
            if (!rr.Overlaps(block))
                return;
            const float avGap = 8f;
            // For example, block.y 700 with a window 200 tall gives aboveY 492. A negative value
            // means it won't fit above, so the window moves 8 px right of the block instead.
            float aboveY = block.y - avGap - rr.height;
            if (aboveY >= 0f)
                w.Rect = new Rect(w.Rect.x, aboveY / w.Scale, w.Rect.width, w.Rect.height);
            else
                w.Rect = new Rect((block.xMax + avGap) / w.Scale, w.Rect.y, w.Rect.width, w.Rect.height);
        }

        /// <summary>
        /// Moves a window off the container: to its right if it fits on screen, else to its left.
        /// Failing both, it goes 8 px below, clamped so the bottom stays on screen.
        /// </summary>
        private static void AvoidRect(WinEntry w, Rect chest)
        {
            Rect rr = ScaledRect(w.Rect, w.Scale);
            if (!rr.Overlaps(chest))
                return;
            const float avGap = 8f;
            float x;
            // For example, chest xMax 900 on a 1920-wide screen with a 300-wide window gives x
            // 908, since 1208 ≤ 1920.
            if (chest.xMax + avGap + rr.width <= Screen.width)
                x = chest.xMax + avGap;
            else if (chest.x - avGap - rr.width >= 0f)
                x = chest.x - avGap - rr.width;
            else
            {
                float downY = Mathf.Min(chest.yMax + avGap, Screen.height - rr.height);
                w.Rect = new Rect(w.Rect.x, downY / w.Scale, w.Rect.width, w.Rect.height);
                return;
            }
            w.Rect = new Rect(x / w.Scale, w.Rect.y, w.Rect.width, w.Rect.height);
        }

        // First-launch spot for the panel and the menu until the player picks one, scaled to the screen height. Saved once, after that the player's move wins.
        private void ResolveDefaultPositions(float ms)
        {
            float w = Screen.width, h = Screen.height;
            // A negative coordinate means unset. Both x and y come from the screen height. At 1080
            // the panel lands at (28, 359).
            if (panelX.Value < 0f || panelY.Value < 0f)
            {
                panelX.Value = Mathf.Round(0.0263f * h);
                panelY.Value = Mathf.Round(0.3328f * h);
                Config.Save();
            }

            if (menuX.Value < 0f || menuY.Value < 0f)
            {
                // 0.937 × 1080 rounds to 1012, clamped so the menu at its current width and scale
                // stays on screen.
                menuX.Value = Mathf.Round(Mathf.Clamp(0.937f * h, 0f, Mathf.Max(0f, w - MenuCurrentWidth * ms)));
                menuY.Value = Mathf.Round(0.0222f * h);
                Config.Save();
            }
        }

        /// <summary>
        /// A failing input call reports the button as held.
        /// </summary>
        private static bool LeftMouseHeld()
        {
            try { return ZInput.GetMouseButton(0); } catch { return true; }
        }

        private static Rect SnapToOthers(WinEntry w, Rect moved, List<WinEntry> wins)
        {
            // The snap distance is 8 px at 1080 high, scaling with height with a floor of 4. At
            // 2160 high it is 16.
            float th = Mathf.Max(4f, 8f * Screen.height / 1080f);
            Rect rr = new Rect(moved.x * w.Scale, moved.y * w.Scale, moved.width * w.Scale, moved.height * w.Scale);
            // Starting the best distances at th + 1 means a candidate is taken only if within th.
            // Across all targets and edges, the closest candidate on each axis wins.
            float bestX = th + 1f, bestY = th + 1f, nx = rr.x, ny = rr.y;
            Action<float, float> tx = (c, d) => { if (d < bestX) { bestX = d; nx = c; } };
            Action<float, float> ty = (c, d) => { if (d < bestY) { bestY = d; ny = c; } };
            // Targets are the game's snap rects plus every other window in scaled screen space.
            var targets = new List<Rect>(vanillaSnapRects);
            foreach (WinEntry o in wins)
            {
                if (o == w)
                    continue;
                targets.Add(new Rect(o.Rect.x * o.Scale, o.Rect.y * o.Scale, o.Rect.width * o.Scale, o.Rect.height * o.Scale));
            }
            foreach (Rect t in targets)
            {
                // Horizontal snaps are tried only when the vertical spans are within th of each
                // other. Vertical snaps likewise need the horizontal spans within th.
                bool near = rr.yMax >= t.y - th && rr.y <= t.yMax + th;
                bool overlapV = rr.xMax >= t.x - th && rr.x <= t.xMax + th;
                if (near)
                {
                    // Four candidates per axis: butt against either side, or align the same edges.
                    tx(t.xMax, Mathf.Abs(rr.x - t.xMax));
                    tx(t.x - rr.width, Mathf.Abs(rr.xMax - t.x));
                    tx(t.x, Mathf.Abs(rr.x - t.x));
                    tx(t.xMax - rr.width, Mathf.Abs(rr.xMax - t.xMax));
                }
                if (overlapV)
                {
                    ty(t.yMax, Mathf.Abs(rr.y - t.yMax));
                    ty(t.y - rr.height, Mathf.Abs(rr.yMax - t.y));
                    ty(t.y, Mathf.Abs(rr.y - t.y));
                    ty(t.yMax - rr.height, Mathf.Abs(rr.yMax - t.yMax));
                }
            }
            // Screen edges are always candidates, regardless of targets.
            tx(0f, Mathf.Abs(rr.x));
            tx(Screen.width - rr.width, Mathf.Abs(rr.xMax - Screen.width));
            ty(0f, Mathf.Abs(rr.y));
            ty(Screen.height - rr.height, Mathf.Abs(rr.yMax - Screen.height));
            // Converts back to unscaled coordinates, keeping the moved width and height.
            return new Rect(nx / w.Scale, ny / w.Scale, moved.width, moved.height);
        }
    }
}
