using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private static bool NameListHas(ConfigEntry<string> entry, string name)
        {
            foreach (string n in (entry.Value ?? "").Split(';'))
                if (n == name) return true;
            return false;
        }
        private static void NameListSet(ConfigEntry<string> entry, string name, bool on)
        {
            // Empty entries are dropped on every write.
            List<string> names = (entry.Value ?? "").Split(';').Where(n => n.Length > 0 && n != name).ToList();
            // The name is removed before it is added, so it is never listed twice. Semicolons are
            // stripped because they separate entries.
            if (on) names.Add(name.Replace(";", ""));
            entry.Value = string.Join(";", names.ToArray());
        }
        private bool IsCardHidden(string name)
        {
            return NameListHas(hiddenCards, name);
        }
        private void SetCardHidden(string name, bool hidden)
        {
            MarkResize();
            NameListSet(hiddenCards, name, hidden);
            Config.Save();
        }
        private int CardLevel(string name)
        {
            // With fitBarsOnly and a linked panel, every card is collapsed while the inventory is
            // closed, pop-ups included.
            if (fitBarsOnly && panelLinked.Value && !InventoryGui.IsVisible()) return 2;
            int stored = StoredCardLevel(name);
            // While a card is popped up, the parts that were switched on are added to its stored level.
            if (!InventoryGui.IsVisible() && AutoShowOn && cardWatch.TryGetValue(name, out CardWatch cw) && cw.Active)
            {
                // A level splits into two parts: 0 has food and effects, 1 food only, 3 effects
                // only, 2 neither. A pop-up only adds parts, so a stored 1 with cw.Effects becomes
                // 0, and a stored 0 stays 0.
                bool food = stored == 0 || stored == 1, effect = stored == 0 || stored == 3;
                food |= cw.Food;
                effect |= cw.Effects;
                stored = food && effect ? 0 : food ? 1 : effect ? 3 : 2;
            }
            return stored;
        }
        private bool AutoShowOn { get { return autoShow.Value != "Off"; } }
        // Per-card slot state: eased brightness, whether food/effects are up, and the pop-up stay time.
        private CardWatch WatchCard(string name, long peerId, bool isSelf)
        {
            CardWatch cw;
            if (!cardWatch.TryGetValue(name, out cw)) { cw = new CardWatch(); cardWatch[name] = cw; }
            // Runs once per card per frame; later calls in the same frame return the state
            // untouched, so easing and timers aren't applied twice.
            if (cw.Frame == Time.frameCount) return cw;
            // The first call uses a whole second, so the card lands on its target opacity at once.
            // Later steps are capped at 0.2 s, so a hitch can't skip most of a fade.
            float dt = cw.Frame < 0 ? 1f : Mathf.Clamp(Time.unscaledDeltaTime, 0f, 0.2f);
            cw.Frame = Time.frameCount;
            if (!AutoShowOn) { cw.Until = -1f; cw.Alpha = 1f; return cw; }
            Vitals v;
            // Vitals older than five seconds raise no pop-ups.
            if (Received.TryGetValue(peerId, out v) && Time.time - v.LastUpdate < 5f)
            {
                bool dead = v.Health <= 0f;
                // With a setting of 0.25, 20 of 100 health gives 0.2, which counts as low. A zero
                // setting or zero max health turns this off and avoids dividing by zero.
                bool low = !dead && lowHealthWarning.Value > 0f && v.MaxHealth > 0f && v.Health / v.MaxHealth <= lowHealthWarning.Value;
                bool inCombat = !dead && (v.State == 11 || v.State == 4);
                bool ateAny = !dead && v.Foods.Any(f => f.Time > 0f && f.Time < popUpFoodSeconds.Value);
                bool badFx = !dead && v.Effects.Any(e => e.Debuff);
                bool far = !isSelf && v.HasPosition && Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, v.Position) > popUpFarMeters.Value;
                bool wasUp = cw.Active;
                // Parts are cleared only when the card wasn't already up, so parts switched on
                // earlier stay for the rest of the pop-up.
                if (!wasUp) { cw.Food = false; cw.Effects = false; }
                // States 6, 2 and 1 cancel a pop-up unless the player is in combat, low or dead.
                // The checks below still run afterwards, so food, bad effects or distance can
                // raise it again in the same frame.
                if (v.State == 6 || v.State == 2 || v.State == 1)
                    if (!inCombat && !low && !dead) { cw.Until = -1f; cw.Food = false; cw.Effects = false; }
                PopUp(cw, inCombat, popUpCombat.Value);
                PopUp(cw, low, popUpLowHealth.Value);
                PopUp(cw, dead, popUpDeath.Value);
                PopUp(cw, ateAny, popUpFood.Value);
                PopUp(cw, badFx, popUpBadEffect.Value);
                PopUp(cw, far, popUpFarAway.Value);
            }
            string hl;
            // Chat and pings raise the bars only.
            if (CardChat(name, out hl)) PopUp(cw, true, "Bars");
            if (pings.ContainsKey(peerId)) PopUp(cw, true, "Bars");
            float target = InventoryGui.IsVisible() || cw.Active || autoShow.Value == "PopUp" ? 1f : autoShow.Value == "Fade" ? Mathf.Clamp01(fadeOpacity.Value) : 0f;
            // Fades in at 6 per second, about 0.17 s from hidden to full, and out at 1.5 per
            // second, about 0.67 s.
            cw.Alpha = Mathf.MoveTowards(cw.Alpha, target, dt * (target > cw.Alpha ? 6f : 1.5f));
            return cw;
        }
        // Show the slot a little while and switch on what happened — Bars is just the bars, Food / Effects
        // that one part, Full, both.
        private void PopUp(CardWatch cw, bool happening, string view)
        {
            if (!happening || view == "Off") return;
            // Every trigger restarts the timer from now and lasts at least one second, so
            // popUpSeconds 0.3 still gives 1 s.
            cw.Until = Time.time + Mathf.Max(1f, popUpSeconds.Value);
            if (view == "Food" || view == "Full") cw.Food = true;
            if (view == "Effects" || view == "Full") cw.Effects = true;
        }
        private static Color Fd(Color c) { c.a *= uiFade; return c; }
        // The card's own level only (0 full, 1 food, 2 collapsed, 3 effects), as stored for the panel
        // or for the card by name.
        private int StoredCardLevel(string name)
        {
            int level = StoredLevel;
            if (!panelLinked.Value && level == 0)
            {
                // With an unlinked panel at level 0 the per-card lists decide, collapsed first,
                // then food, then effects. At any other panel level only a collapsed entry
                // overrides it.
                if (NameListHas(collapsedCards, name)) level = 2;
                else if (NameListHas(foodCards, name)) level = 1;
                else if (NameListHas(effectCards, name)) level = 3;
            }
            else if (!panelLinked.Value && NameListHas(collapsedCards, name)) level = 2;
            return level;
        }
        // What the card is drawn as right now: your own card also shows its effects while Status Effects
        // is on and the inventory is open. Drawing only; none of this changes what the card stores.
        private int DisplayLevel(string name)
        {
            int level = CardLevel(name);
            if (level == 1 || level == 2)
                if (showEffects.Value && InventoryGui.IsVisible() && name == OwnName())
                    level = level == 2 ? 3 : 0;
            return level;
        }
        private void CycleCardView(string name)
        {
            MarkResize();
            // A linked panel, or a panel level other than full, cycles the whole panel instead of
            // this card.
            if (panelLinked.Value || StoredLevel != 0) { CyclePanelView(); return; }
            int next = NextLevel(StoredCardLevel(name));
            // The name ends up in at most one of the three lists; level 0 leaves it in none.
            NameListSet(collapsedCards, name, next == 2);
            NameListSet(foodCards, name, next == 1);
            NameListSet(effectCards, name, next == 3);
            Config.Save();
        }
        private int OwnCardLevel()
        {
            if (group == null || !showPanel.Value) return -1;
            long own = Own;
            foreach (KeyValuePair<long, string> m in Members(own))
                if (m.Key == own) return DisplayLevel(m.Value);
            // Also -1 when your own card is hidden or showSelf is off.
            return -1;
        }
        // Cards to show, in panel order: the visible members, then any demo cards.
        private List<KeyValuePair<long, string>> Members(long own)
        {
            List<KeyValuePair<long, string>> cards = new List<KeyValuePair<long, string>>();
            if (group != null)
                foreach (GroupMember m in OrderedMembers())
                    if (m.Peer != own || showSelf.Value)
                        if (!IsCardHidden(m.Name)) cards.Add(new KeyValuePair<long, string>(m.Peer, m.Name));
            for (int i = 0; i < demoCount; i++)
            {
                string nm = DemoNames[i % DemoNames.Length];
                // Demo ids count down from DemoPeerBase. Past DemoNames.Length the names repeat,
                // and repeated names share hidden and pop-up state, which are keyed by name.
                if (!IsCardHidden(nm)) cards.Add(new KeyValuePair<long, string>(DemoPeerBase - i, nm));
            }
            return cards;
        }
        private List<GroupMember> OrderedMembers()
        {
            List<GroupMember> result = new List<GroupMember>();
            if (group == null) return result;
            if (leaderFirst.Value)
            {
                GroupMember leader = group.Find(group.Leader);
                if (leader != null) result.Add(leader);
                foreach (GroupMember m in group.Members)
                    if (!ReferenceEquals(m, leader)) result.Add(m);
            }
            else result.AddRange(group.Members);
            return result;
        }
        private bool VanillaHudVisible()
        {
            Hud h = Hud.instance;
            if (h == null || h.m_rootObject == null || !h.IsVisible()) return false;
            // A loading screen that is still showing counts as a hidden hud.
            if (h.m_loadingScreen != null && h.m_loadingScreen.gameObject.activeSelf && h.m_loadingScreen.alpha > 0.01f) return false;
            return true;
        }
        private static Rect ScaledRect(Rect r, float sc)
        {
            return new Rect(r.x * sc, r.y * sc, r.width * sc, r.height * sc);
        }
        private void BeginWin(int id)
        {
            curWinId = id;
            // An unknown window id gets an empty rectangle, scale 1 and order 0.
            curWinRect = winRects.TryGetValue(id, out Rect r) ? r : default(Rect);
            curWinScale = winScales.TryGetValue(id, out float isc) ? isc : 1f;
            curWinZ = winZ.TryGetValue(id, out int iz) ? iz : 0;
        }

        // ---- Keep the vanilla Valheim tooltip above GroupHUD ----
        // GroupHUD's overlay canvas sorts above the vanilla HUD canvas, so the native UITooltip would be drawn
        // behind GroupHUD elements. The tooltip object gets its own canvas with overrideSorting, raised above
        // GroupHUD's canvas. Only the canvas sorting is changed, never anything visual.
        private static GameObject VanillaTooltip()
        {
            // A flag rather than a null check, so a missing field isn't searched for again.
            if (!vanillaTooltipLooked) { vanillaTooltipField = typeof(UITooltip).GetField("m_tooltip", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); vanillaTooltipLooked = true; }
            GameObject t = vanillaTooltipField != null ? vanillaTooltipField.GetValue(null) as GameObject : null;
            return t != null && t.activeInHierarchy ? t : null;
        }
        private void KeepVanillaTooltipOnTop()
        {
            GameObject t = VanillaTooltip();
            if (t == null) return;
            try
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c == null) c = t.AddComponent<Canvas>();
                // The tooltip sits 200 above GroupHUD's root canvas order.
                int wanted = (backingRootCanvas != null ? backingRootCanvas.sortingOrder : 0) + 200;
                if (!c.overrideSorting || c.sortingOrder != wanted) { c.overrideSorting = true; c.sortingOrder = wanted; }
            }
            catch { }
        }
        // Where the vanilla tooltip is on screen, in the same top-left space the GroupHUD windows use, taken
        // from the tooltip's first child (its background) rather than the whole hierarchy.
        private bool VanillaTooltipRect(out Rect rect)
        {
            rect = default(Rect);
            GameObject t = VanillaTooltip();
            if (t == null || t.transform.childCount == 0) return false;
            RectTransform bg = t.transform.GetChild(0) as RectTransform;
            if (bg == null) return false;
            Canvas root = bg.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for WorldToScreenPoint.
            Camera cam = root != null && root.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? root.rootCanvas.worldCamera : null;
            bg.GetWorldCorners(cornerBuffer);
            Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[0]);
            Vector2 p2 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[2]);
            // Screen y grows upward, so it is flipped. With a height of 1080, corners at y 100 and
            // 300 give a rect from 780 to 980.
            rect = Rect.MinMaxRect(Mathf.Min(p0.x, p2.x), Screen.height - Mathf.Max(p0.y, p2.y), Mathf.Max(p0.x, p2.x), Screen.height - Mathf.Min(p0.y, p2.y));
            // A rect 4 px or smaller counts as no tooltip.
            return rect.width > 4f && rect.height > 4f;
        }

        // ---- Move GroupHUD windows off the open Container ----
        // The open container is measured here on screen, in the same top-left space the windows use:
        // the container frame plus any extra container parts the game has.
        private RectTransform ContainerTransform()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible()) return null;
            if (!containerFieldLooked)
            {
                containerField = typeof(InventoryGui).GetField("m_container", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Fields missing from the running game build are skipped.
                containerExtras = containerExtraFields.Select(n => AccessTools.Field(typeof(InventoryGui), n)).Where(f => f != null).ToArray();
                containerFieldLooked = true;
            }
            RectTransform t = containerField != null ? containerField.GetValue(gui) as RectTransform : null;
            return t != null && t.gameObject.activeInHierarchy ? t : null;
        }
        // The game's container frame plus whatever other active container parts are found. The frame is
        // always first, so a caller that only wants the frame's own corners can still use element zero.
        private List<RectTransform> ContainerParts(RectTransform main)
        {
            // One shared list is cleared on each call, so a caller must be done with it before the
            // next call.
            containerParts.Clear();
            containerParts.Add(main);
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || containerExtras == null) return containerParts;
            foreach (FieldInfo fi in containerExtras)
            {
                object val = null;
                try { val = fi.GetValue(gui); } catch { }
                // A field may hold a component or a GameObject; both resolve to the GameObject.
                GameObject go = val as Component != null ? ((Component)val).gameObject : val as GameObject;
                RectTransform rt = go != null ? go.transform as RectTransform : null;
                if (rt != null && go.activeInHierarchy && !containerParts.Contains(rt)) containerParts.Add(rt);
            }
            return containerParts;
        }
        private bool ContainerScreenRect(out Rect rect)
        {
            // Measured once per frame. Later calls in that frame get the cached answer, a failure
            // included.
            if (chestRectFrame == Time.frameCount) { rect = chestRectCached; return chestRectOk; }
            chestRectFrame = Time.frameCount;
            chestRectOk = false;
            rect = default(Rect);
            RectTransform t = ContainerTransform();
            if (t == null) { chestRectCached = rect; return false; }
            Canvas root = t.GetComponentInParent<Canvas>();
            Camera cam = root != null && root.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? root.rootCanvas.worldCamera : null;
            bool got = false;
            float minx = 0f, miny = 0f, maxx = 0f, maxy = 0f;
            foreach (RectTransform rt in ContainerParts(t))
            {
                rt.GetWorldCorners(cornerBuffer);
                Vector2 p0 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[0]);
                Vector2 p2 = RectTransformUtility.WorldToScreenPoint(cam, cornerBuffer[2]);
                Rect part = Rect.MinMaxRect(Mathf.Min(p0.x, p2.x), Screen.height - Mathf.Max(p0.y, p2.y), Mathf.Max(p0.x, p2.x), Screen.height - Mathf.Min(p0.y, p2.y));
                // Parts without size are left out of the union.
                if (part.width < 1f || part.height < 1f) continue;
                if (!got)
                {
                    minx = part.xMin; miny = part.yMin; maxx = part.xMax; maxy = part.yMax; got = true;
                }
                else
                {
                    minx = Mathf.Min(minx, part.xMin); miny = Mathf.Min(miny, part.yMin);
                    maxx = Mathf.Max(maxx, part.xMax); maxy = Mathf.Max(maxy, part.yMax);
                }
            }
            if (got) rect = Rect.MinMaxRect(minx, miny, maxx, maxy);
            // The container counts only when it is over 10 px each way.
            chestRectOk = got && rect.width > 10f && rect.height > 10f;
            if (chestRectOk)
            {
                // Union the recent frames and the predicted next position, so a window clears the chest
                // while it is still moving into place.
                Rect now = rect;
                // chestHistory is a ring buffer indexed by frame number modulo its length. An
                // entry counts only while its stored frame is within the last chestHistory.Length
                // frames, so slots left from an earlier opening are ignored.
                int prev = (Time.frameCount - 1) % chestHistory.Length;
                for (int hi = 0; hi < chestHistory.Length; hi++)
                    if (chestHistoryFrame[hi] >= Time.frameCount - chestHistory.Length) rect = UnionRect(rect, chestHistory[hi]);
                if (chestHistoryFrame[prev] == Time.frameCount - 1)
                {
                    Rect moved = chestHistory[prev];
                    // Each edge is pushed on by last frame's movement. An xMin that went from 500
                    // to 520 is predicted at 540.
                    Rect predicted = Rect.MinMaxRect(now.xMin + (now.xMin - moved.xMin), now.yMin + (now.yMin - moved.yMin), now.xMax + (now.xMax - moved.xMax), now.yMax + (now.yMax - moved.yMax));
                    if (predicted.width > 0f && predicted.height > 0f) rect = UnionRect(rect, predicted);
                }
                // The raw rectangle is stored, not the widened one, so the union never feeds back
                // into itself and keeps growing.
                int slot = Time.frameCount % chestHistory.Length;
                chestHistory[slot] = now;
                chestHistoryFrame[slot] = Time.frameCount;
            }
            chestRectCached = rect;
            return chestRectOk;
        }
        private static Rect UnionRect(Rect a, Rect b)
        {
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }
        // With ChestOnTop the open container, the dragged item and the split dialog are raised above
        // GroupHUD's overlay canvas; otherwise any raised canvas is put back as it was.
        private bool ChestOnTop { get { return chestOverlap.Value == "ChestOnTop" && !navFocus; } }
        private void RaiseCanvas(GameObject go, int order, bool clickable)
        {
            if (go == null) return;
            RaisedCanvas saved;
            // The original sorting is captured only on the first raise, or again if that canvas
            // was destroyed, so later raises never overwrite what gets restored.
            if (!raisedCanvases.TryGetValue(go, out saved) || saved.C == null)
            {
                Canvas found = go.GetComponent<Canvas>();
                saved = new RaisedCanvas { C = found, Added = found == null };
                if (found == null) saved.C = go.AddComponent<Canvas>();
                else { saved.OrigOverride = found.overrideSorting; saved.OrigOrder = found.sortingOrder; }
                raisedCanvases[go] = saved;
            }
            // Clickable parts get a GraphicRaycaster so clicks still reach them on their own
            // canvas.
            if (clickable && go.GetComponent<GraphicRaycaster>() == null) go.AddComponent<GraphicRaycaster>();
            if (!saved.C.overrideSorting || saved.C.sortingOrder != order) { saved.C.overrideSorting = true; saved.C.sortingOrder = order; }
        }
        private void KeepChestOnTop()
        {
            // raiseDone holds what was raised this frame; everything missing from it is restored
            // below.
            raiseDone.Clear();
            try
            {
                // Nothing is raised while the mod is off, ChestOnTop is off or the overlay root is
                // hidden, so everything raised earlier falls back to its old sorting.
                RectTransform cont = modEnabled.Value && ChestOnTop && backingRoot != null && backingRoot.activeSelf ? ContainerTransform() : null;
                if (cont != null)
                {
                    int gg = backingRootCanvas != null ? backingRootCanvas.sortingOrder : 0;
                    foreach (RectTransform rt in ContainerParts(cont))
                    {
                        // Parts nested inside the container frame already move up with its canvas,
                        // so only the frame and parts outside it get a canvas of their own.
                        if (!ReferenceEquals(rt, cont) && rt.IsChildOf(cont)) continue;
                        RaiseCanvas(rt.gameObject, gg + 150, true);
                        raiseDone.Add(rt.gameObject);
                    }
                    InventoryGui gui = InventoryGui.instance;
                    if (!dragFieldsLooked) { dragGoField = AccessTools.Field(typeof(InventoryGui), "m_dragGo"); splitDialogField = AccessTools.Field(typeof(InventoryGui), "m_splitDialog"); dragFieldsLooked = true; }
                    GameObject dragGo = dragGoField != null ? dragGoField.GetValue(gui) as GameObject : null;
                    if (dragGo != null && dragGo.activeInHierarchy)
                    {
                        // The dragged item and the split dialog sit at +170, above the container's
                        // +150.
                        RaiseCanvas(dragGo, gg + 170, false);
                        raiseDone.Add(dragGo);
                    }
                    object dlg = splitDialogField != null ? splitDialogField.GetValue(gui) : null;
                    GameObject dlgGo = dlg is Component ? ((Component)dlg).gameObject : dlg as GameObject;
                    if (dlgGo != null && dlgGo.activeInHierarchy)
                    {
                        RaiseCanvas(dlgGo, gg + 170, true);
                        raiseDone.Add(dlgGo);
                    }
                }
            }
            catch { }
            // Anything raised on an earlier frame but not on this one is restored. A canvas added
            // here loses its override sorting; a canvas the game already had gets back its own
            // override flag and order.
            List<GameObject> dead = null;
            foreach (KeyValuePair<GameObject, RaisedCanvas> kv in raisedCanvases)
            {
                // Destroyed objects are gathered and removed after the loop, because the
                // dictionary can't change while it is enumerated.
                if (kv.Key == null || kv.Value.C == null) { (dead ?? (dead = new List<GameObject>())).Add(kv.Key); continue; }
                if (raiseDone.Contains(kv.Key)) continue;
                RaisedCanvas saved = kv.Value;
                bool want = !saved.Added && saved.OrigOverride;
                if (saved.C.overrideSorting != want) saved.C.overrideSorting = want;
                if (!saved.Added && saved.C.sortingOrder != saved.OrigOrder) saved.C.sortingOrder = saved.OrigOrder;
            }
            if (dead != null) foreach (GameObject d in dead) raisedCanvases.Remove(d);
        }
        // The health block, food row and guardian row drawn by the game's hud, as a rectangle in the
        // top-left space the windows use, for keeping your open windows clear of the stats. Off unless
        // your own player is loaded, memoised for one frame.
        private bool VanillaHudBlock(out Rect block)
        {
            if (hudBlockFrame == Time.frameCount) { block = hudBlockRect; return hudBlockOk; }
            hudBlockFrame = Time.frameCount;
            hudBlockOk = false;
            hudBlockRect = default(Rect);
            block = hudBlockRect;
            Hud h = Hud.instance;
            if (h == null || Player.m_localPlayer == null) return false;
            try
            {
                if (hudHealthPanelField == null) hudHealthPanelField = AccessTools.Field(typeof(Hud), "m_healthPanel");
                if (hudFoodIconsField == null) hudFoodIconsField = AccessTools.Field(typeof(Hud), "m_foodIcons");
                if (hudGpRootField == null) hudGpRootField = AccessTools.Field(typeof(Hud), "m_gpRoot");
                List<Rect> parts = new List<Rect>();
                Rect pr;
                if (hudHealthPanelField != null && GuiRectOf(AsComponent(hudHealthPanelField.GetValue(h)), out pr)) parts.Add(pr);
                if (hudGpRootField != null && GuiRectOf(AsComponent(hudGpRootField.GetValue(h)), out pr)) parts.Add(pr);
                System.Collections.IList foods = hudFoodIconsField != null ? hudFoodIconsField.GetValue(h) as System.Collections.IList : null;
                if (foods != null)
                    foreach (object fo in foods)
                        if (GuiRectOf(AsComponent(fo), out pr)) parts.Add(pr);
                // Keep only the ones down in the bottom-left stack, so a stray icon elsewhere on screen
                // can't stretch the block.
                parts = parts.Where(p => p.center.x < Screen.width * 0.4f && p.center.y > Screen.height * 0.5f).ToList();
                if (parts.Count == 0) return false;
                Rect outer = parts[0];
                foreach (Rect p in parts) outer = Rect.MinMaxRect(Mathf.Min(outer.xMin, p.xMin), Mathf.Min(outer.yMin, p.yMin), Mathf.Max(outer.xMax, p.xMax), Mathf.Max(outer.yMax, p.yMax));
                hudBlockRect = outer;
                hudBlockOk = outer.width > 4f && outer.height > 4f;
            }
            catch { hudBlockOk = false; }
            block = hudBlockRect;
            return hudBlockOk;
        }
        // The screen rect (top-left origin) of a UI element, as ScreenRectOf measures it.
        private static bool GuiRectOf(Component c, out Rect r)
        {
            return ScreenRectOf(c != null ? c.transform as RectTransform : null, out r);
        }
        // A value read by reflection may be a component or a GameObject; both give a component.
        private static Component AsComponent(object o)
        {
            return o is GameObject go ? go.transform : o as Component;
        }
        // Put an open window straight above the stats when they overlap, or beside them when it doesn't
        // fit above, so the moved position is what gets saved, like AvoidRect below.
        private static void AvoidHud(WinEntry w, Rect block)
        {
            Rect wr = ScaledRect(w.Rect, w.Scale);
            if (!wr.Overlaps(block)) return;
            float gap = 8f;
            float y = block.y - gap - wr.height;
            // w.Rect is stored unscaled, so screen positions are divided by the scale. With scale
            // 2, stats at y 900 and a window 200 px tall on screen, the window goes to 692 on
            // screen, 346 stored.
            if (y >= 0f) { w.Rect = new Rect(w.Rect.x, y / w.Scale, w.Rect.width, w.Rect.height); return; }
            float x = block.xMax + gap;
            w.Rect = new Rect(x / w.Scale, w.Rect.y, w.Rect.width, w.Rect.height);
        }
        // Moves a window to stay clear of the chest's rectangle (screen coordinates, top-left origin):
        // to its right when that fits, else to its left, else below it.
        private static void AvoidRect(WinEntry w, Rect chest)
        {
            Rect wr = ScaledRect(w.Rect, w.Scale);
            if (!wr.Overlaps(chest)) return;
            float gap = 8f;
            float x = chest.xMax + gap;
            if (x + wr.width <= Screen.width) { w.Rect = new Rect(x / w.Scale, w.Rect.y, w.Rect.width, w.Rect.height); return; }
            x = chest.x - gap - wr.width;
            if (x >= 0f) { w.Rect = new Rect(x / w.Scale, w.Rect.y, w.Rect.width, w.Rect.height); return; }
            // Below the chest, clamped so the window's bottom stays on screen.
            float y = Mathf.Min(chest.yMax + gap, Screen.height - wr.height);
            w.Rect = new Rect(w.Rect.x, y / w.Scale, w.Rect.width, w.Rect.height);
        }
        // Windows without a saved position (stored as -1) are placed from the screen size: the group
        // panel on the left and the menu further right, both a little under the top edge.
        private void ResolveDefaultPositions(float ms)
        {
            float sw = Screen.width, sh = Screen.height;
            bool changed = false;
            // At a screen height of 1080 the panel goes to 28, 359 and the menu to 1012, 24. The
            // menu's x is clamped so it fits the screen width, or 0 if the menu is wider than the
            // screen.
            if (panelX.Value < 0f || panelY.Value < 0f) { panelX.Value = Mathf.Round(0.0263f * sh); panelY.Value = Mathf.Round(0.3328f * sh); changed = true; }
            if (menuX.Value < 0f || menuY.Value < 0f) { menuX.Value = Mathf.Round(Mathf.Clamp(0.9370f * sh, 0f, Mathf.Max(0f, sw - MenuCurrentWidth * ms))); menuY.Value = Mathf.Round(0.0222f * sh); changed = true; }
            if (changed) Config.Save();
        }
        private static bool LeftMouseHeld()
        {
            // Read through ZInput, as the game's own click handling does; if that fails, treat the
            // button as held.
            try { return ZInput.GetMouseButton(0); }
            catch { return true; }
        }
    }
}
