/*
 * Lays out and draws the plugin's IMGUI windows around the vanilla inventory. UpdateVanillaSnap
 * collects screen rects of vanilla panels into vanillaSnapRects, and SnapToOthers pulls a dragged
 * window onto those, onto the other windows and onto the screen edges. UpdateMenuProgress moves
 * menuProgress toward the inventory's open state, or follows the real inventory window's travel,
 * and MenuSlideOffset and ShiftMenuBackingToCurrentSlide turn that value into a slide. Backing
 * rect lists and menu heights are cached under keys built from every layout setting. Card
 * positions live in one "name=x,y;..." config string, and OnGUI hides the mouse from all drawing
 * while ConfigurationManager's window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        private static Rect SnapToOthers(WinEntry w, Rect moved, List<WinEntry> wins)   // snaps to vanilla windows, the other windows and the screen edges
        {
            // Snap distance scales with screen height, with a floor of 4 pixels: 8 at 1080, about
            // 5.3 at 720, and 4 for any height below 540.
            float snap = Mathf.Max(4f, 8f * Screen.height / 1080f);
            // Window rects are kept in unscaled window units, so all snapping is done in screen
            // pixels by multiplying by Scale.
            Rect me = new Rect(moved.x * w.Scale, moved.y * w.Scale, moved.width * w.Scale, moved.height * w.Scale);
            // Both axes start just beyond the snap distance, so only a candidate closer than
            // snap+1 pixels is taken, and the nearest one wins on each axis independently.
            float bestX = snap + 1f, bestY = snap + 1f, nx = me.x, ny = me.y;
            Action<float, float> tryX = (cand, dist) => { if (dist < bestX) { bestX = dist; nx = cand; } };
            Action<float, float> tryY = (cand, dist) => { if (dist < bestY) { bestY = dist; ny = cand; } };
            var targets = new List<Rect>(vanillaSnapRects);
            foreach (WinEntry o in wins)
                if (o != w) targets.Add(new Rect(o.Rect.x * o.Scale, o.Rect.y * o.Scale, o.Rect.width * o.Scale, o.Rect.height * o.Scale));
            foreach (Rect t in targets)
            {
                // An edge only attracts on one axis when the two rects overlap, within the snap
                // margin, on the other axis, so a window far above a target is not pulled sideways
                // by it.
                bool overlapsY = me.yMax >= t.y - snap && me.y <= t.yMax + snap, overlapsX = me.xMax >= t.x - snap && me.x <= t.xMax + snap;
                if (overlapsY) { tryX(t.xMax, Mathf.Abs(me.x - t.xMax)); tryX(t.x - me.width, Mathf.Abs(me.xMax - t.x)); tryX(t.x, Mathf.Abs(me.x - t.x)); tryX(t.xMax - me.width, Mathf.Abs(me.xMax - t.xMax)); }
                if (overlapsX) { tryY(t.yMax, Mathf.Abs(me.y - t.yMax)); tryY(t.y - me.height, Mathf.Abs(me.yMax - t.y)); tryY(t.y, Mathf.Abs(me.y - t.y)); tryY(t.yMax - me.height, Mathf.Abs(me.yMax - t.yMax)); }
            }
            // Screen edges are tried last and only replace a target snap that is strictly farther
            // away, so ties keep the window-to-window snap.
            tryX(0f, Mathf.Abs(me.x)); tryX(Screen.width - me.width, Mathf.Abs(me.xMax - Screen.width));
            tryY(0f, Mathf.Abs(me.y)); tryY(Screen.height - me.height, Mathf.Abs(me.yMax - Screen.height));
            // Converted back to window units; the size is returned untouched, so only the position
            // can change.
            return new Rect(nx / w.Scale, ny / w.Scale, moved.width, moved.height);
        }

        private void UpdateVanillaSnap()
        {
            // Cleared first so that when snapping is off or the inventory is hidden, no stale
            // rects remain to snap against.
            vanillaSnapRects.Clear();
            InventoryGui inv = InventoryGui.instance;
            if (!snapToVanilla.Value || inv == null || !InventoryGui.IsVisible()) return;
            // The private fields are looked up by name once and the FieldInfo kept; a name that
            // cannot be found stays null and is skipped below.
            if (snapPlayerField == null) snapPlayerField = AccessTools.Field(typeof(InventoryGui), "m_player");
            if (snapCraftingField == null) snapCraftingField = AccessTools.Field(typeof(InventoryGui), "m_crafting");
            foreach (FieldInfo f in new[] { snapPlayerField, snapCraftingField })
            {
                if (f == null) continue;
                // A failing read leaves rt as null rather than throwing out of the per-frame
                // update.
                RectTransform rt = null; try { rt = f.GetValue(inv) as RectTransform; } catch {}
                if (ScreenRectOf(rt, out Rect r)) vanillaSnapRects.Add(r);
            }
            Image ib = FindInventoryBackground();
            if (ib != null && ScreenRectOf(ib.rectTransform, out Rect ibr)) vanillaSnapRects.Add(ibr);
            if (ContainerScreenRect(out Rect cr)) vanillaSnapRects.Add(cr);
            if (VanillaHudBlock(out Rect vhb)) vanillaSnapRects.Add(vhb);
        }


        private void BringToTop(string key)
        {
            // Removing before adding keeps a single entry per key and moves it to the end; a key
            // not yet present is simply appended.
            zOrder.Remove(key);
            zOrder.Add(key);
        }

        private static List<Rect> SubtractRect(List<Rect> src, Rect cut)   // src minus cut, as up to 4 rects per source rect
        {
            List<Rect> r = new List<Rect>();
            foreach (Rect x in src)
            {
                // Rect.Overlaps compares strictly, so a rect that only touches the cut's edge
                // passes through whole.
                if (!x.Overlaps(cut)) { r.Add(x); continue; }
                // Top and bottom strips span the full source width, while the side strips cover
                // only the cut's vertical band, so the pieces never overlap. Example: source
                // (0,0,100,100) minus cut (20,30,10,10) gives top (0,0,100,30), bottom
                // (0,40,100,60), left (0,30,20,10) and right (30,30,70,10).
                if (cut.y > x.y) r.Add(new Rect(x.x, x.y, x.width, cut.y - x.y));
                if (cut.yMax < x.yMax) r.Add(new Rect(x.x, cut.yMax, x.width, x.yMax - cut.yMax));
                float miny = Mathf.Max(x.y, cut.y), maxy = Mathf.Min(x.yMax, cut.yMax);
                if (cut.x > x.x) r.Add(new Rect(x.x, miny, cut.x - x.x, maxy - miny));
                if (cut.xMax < x.xMax) r.Add(new Rect(cut.xMax, miny, x.xMax - cut.xMax, maxy - miny));
            }
            return r;
        }

        /// <summary>
        /// Only the exact frame number is stored; UpdateBackingCache treats windows as hidden for
        /// that frame alone.
        /// </summary>
        private void MarkResize() => backingHideFrame = Time.frameCount;

        /// <summary>
        /// The setting is clamped to 0.5–2 and then scaled by screen height with a floor of 0.5:
        /// setting 1 at 720 pixels gives about 0.67, and setting 1 at 500 pixels gives 0.46, raised
        /// to 0.5.
        /// </summary>
        private float MenuScaleNow => Mathf.Max(0.5f, Mathf.Clamp(menuScale.Value, 0.5f, 2f) * Screen.height / 1080f);
        private float MenuHeightNow(string key) => (key != drawnMenuKey && key != null && menuHeightCache.TryGetValue(key, out float h)) ? h : menuNaturalHeight;   // cached height for a key other than the drawn one, else the drawn height
        private Rect MenuBaseRect(float ms, float h)
        {
            float w = MenuCurrentWidth;
            // menuX and menuY are stored in screen pixels and divided by the scale here. The clamp
            // keeps the whole width and at least 40 units of height on screen; for example, screen
            // 1920 at scale 1 with width 300 allows x from 0 to 1620.
            float maxX = Mathf.Max(0f, Screen.width / ms - w);
            float maxY = Mathf.Max(0f, Screen.height / ms - Mathf.Max(40f, h));
            return new Rect(Mathf.Clamp(menuX.Value / ms, 0f, maxX), Mathf.Clamp(menuY.Value / ms, 0f, maxY), w, h);
        }

        /// <summary>
        /// Every setting that changes the panel's layout, plus the screen size, goes into the key,
        /// so a cached backing list is only reused for an identical layout. Floats pass through F
        /// so equal values give equal strings.
        /// </summary>
        private string PanelBackingKey() => string.Join("|", panelLayout.Value, GlobalLevel, lastPlanKey, panelLinked.Value, hiddenCards.Value, collapsedCards.Value, foodCards.Value, effectCards.Value, cardPositions.Value, F(panelX.Value), F(panelY.Value), F(panelScale.Value), F(cardWidth.Value), F(panelHeight.Value), panelMemberCount, Screen.width + "x" + Screen.height);
        private string MenuBackingKey() => string.Join("|", menuLayout.Value, menuCollapsed.Value, F(menuScale.Value), F(menuWidthVertical.Value), F(menuHeightVertical.Value), F(menuWidthHorizontal.Value), F(menuHeightHorizontal.Value), pendingInvite != null, group != null ? group.Members.Count : 0, OnlinePlayers().Count, HiddenEffectSet().Count, Screen.width + "x" + Screen.height);

        // The HiddenEffects entries as a lookup set (any case), rebuilt only when the setting
        // changes. An entry "Rested [$se_rested]" also adds "Rested" and "$se_rested" on their own.
        private HashSet<string> HiddenEffectSet()
        {
            string raw = hiddenEffects == null ? "" : hiddenEffects.Value ?? "";
            // Reused as long as the raw setting string is unchanged; any edit rebuilds the whole
            // set.
            if (hiddenEffectSet != null && raw == hiddenEffectSource) return hiddenEffectSet;
            hiddenEffectSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in HiddenEffectEntries())
            {
                hiddenEffectSet.Add(entry);
                // The last '[' is used. For "Rested [$se_rested]", open is 7, giving "Rested"
                // before it and "$se_rested" from index 8 for 10 characters, with the closing
                // bracket dropped.
                int open = entry.LastIndexOf('[');
                if (open < 0 || !entry.EndsWith("]")) continue;
                foreach (string part in new[] { entry.Substring(0, open).Trim(), entry.Substring(open + 1, entry.Length - open - 2).Trim() })
                    if (part.Length > 0) hiddenEffectSet.Add(part);
            }
            hiddenEffectSource = raw;
            return hiddenEffectSet;
        }

        private void UpdateBackingCache()   // refreshes the menu height cache and the panel backing cache
        {
            // Forgetting the last key while the inventory is closed makes the two-frame stability
            // check start over at the next opening.
            if (!InventoryGui.IsVisible()) { lastHeightKey = null; return; }
            if (drawnMenuKey != null && menuProgress >= 1f)   // fully open: record this config's real height
            {
                // A height is stored only after the same key showed a height within 0.5 units on
                // two consecutive passes, so heights caught mid-layout are not cached.
                if (drawnMenuKey == lastHeightKey && Mathf.Abs(menuNaturalHeight - lastHeightValue) < 0.5f)   // stable for a frame: record
                {
                    // Once the cache holds more than 64 entries it is emptied outright rather than
                    // trimmed.
                    if (menuHeightCache.Count > 64) menuHeightCache.Clear();
                    menuHeightCache[drawnMenuKey] = menuNaturalHeight;
                }
                lastHeightKey = drawnMenuKey;
                lastHeightValue = menuNaturalHeight;
            }
            // With the menu fully open and drawn in its normal place, the single menu backing is
            // rebuilt from the settings and the cached height, instead of waiting for the menu to
            // be drawn.
            if (menuProgress >= 1f && backingMenu.Count == 1 && !menuDrawnAside && showMenu.Value)
            {
                float ms = MenuScaleNow;
                BackingItem bm = backingMenu[0];
                Rect menuBase = MenuBaseRect(ms, MenuHeightNow(MenuBackingKey()));
                bm.R = ScaledRect(menuBase, ms);
                bm.Size = Mathf.Clamp(menuScale.Value, 0.5f, 2f);
                backingMenu[0] = bm;
                backingMenuSeen = true;
            }
            if (backingHideFrame == Time.frameCount) { string key = PanelBackingKey(); if (key != drawnPanelKey && panelBackingCache.TryGetValue(key, out var cached)) { backingPanel.Clear(); backingPanel.AddRange(cached); backingPanelSeen = true; } return; }   // windows hidden this frame: use the cached copy for the new settings, and capture nothing
            if (drawnPanelKey != null && backingPanelSeen && backingPanel.Count > 0)
            {
                // A copy is stored so that later edits to backingPanel do not change the cached
                // entry.
                panelBackingCache[drawnPanelKey] = new List<BackingItem>(backingPanel);
            }
            if (panelBackingCache.Count > 64) panelBackingCache.Clear();
        }

        private void DrawClipped(WinEntry w)   // draw a GroupHUD window through its parts: full-size content, group-clipped, nothing can render outside
        {
            drawingClipped = true;
            int i = 0;
            foreach (Rect piece in w.Pieces)
            {
                // Pieces are in screen pixels and are converted to window units here; slivers
                // thinner than half a unit are skipped.
                Rect p = new Rect(piece.x / w.Scale, piece.y / w.Scale, piece.width / w.Scale, piece.height / w.Scale);
                if (p.width < 0.5f || p.height < 0.5f) continue;
                // i counts drawn pieces only, so clipFirstPiece is true for the first piece that
                // is actually drawn, even when earlier slivers were skipped.
                clipFirstPiece = i == 0;
                GUI.BeginGroup(p);
                // The outer group clips to the piece, and the inner group shifts back by the
                // piece's offset, so the window function draws at its usual origin and only the
                // piece's area shows.
                GUI.BeginGroup(new Rect(w.Rect.x - p.x, w.Rect.y - p.y, w.Rect.width, w.Rect.height));
                w.Func(w.Id);
                GUI.EndGroup();
                GUI.EndGroup();
                i++;
            }
            // The flags are reset after the loop so that drawing outside this method sees
            // unclipped defaults.
            drawingClipped = false;
            clipFirstPiece = true;
        }

        private bool MouseInChest => chestScreenRect.width > 0 && chestScreenRect.Contains(screenMouse);

        private void DrawChestCut(WinEntry w, int id)   // as DrawClipped, minus the container window's bounds
        {
            Event cur = Event.current;
            // Only Repaint is split into pieces. Piece coordinates are made relative to the
            // window's own rect, since this runs inside the window's drawing context.
            if (cur.type == EventType.Repaint)
            {
                drawingClipped = true;
                chestClipping = true;
                int i = 0;
                foreach (Rect piece in w.Pieces)
                {
                    Rect p = new Rect(piece.x / w.Scale - w.Rect.x, piece.y / w.Scale - w.Rect.y, piece.width / w.Scale, piece.height / w.Scale);
                    if (p.width < 0.5f || p.height < 0.5f) continue;
                    clipFirstPiece = i == 0;
                    GUI.BeginGroup(p);
                    GUI.BeginGroup(new Rect(-p.x, -p.y, w.Rect.width, w.Rect.height));
                    w.Func(id);
                    GUI.EndGroup();
                    GUI.EndGroup();
                    i++;
                }
                drawingClipped = false;
                chestClipping = false;
                clipFirstPiece = true;
            }
            else
            {
                // While no control is held, mouse presses, scroll and moves over the container are
                // not passed on, so the container gets them; a drag already in progress keeps
                // receiving events.
                if ((cur.type == EventType.MouseDown || cur.type == EventType.ScrollWheel || cur.type == EventType.MouseMove) && GUIUtility.hotControl == 0 && MouseInChest) return;   // the mouse is over the open container
                w.Func(id);
            }
        }

        private Dictionary<string, Vector2> CardPos()
        {
            string raw = cardPositions.Value ?? "";
            // Parsed once per distinct setting string and reused until the string changes.
            if (cardPosCache != null && cardPosCacheRaw == raw) return cardPosCache;
            cardPosCache = new Dictionary<string, Vector2>();
            cardPosCacheRaw = raw;
            foreach (string part in raw.Split(';'))
            {
                // The last '=' splits name from value. Parts with no '=' or an empty name are
                // skipped, as are values that are not exactly two parseable numbers, and a
                // repeated name keeps its later value.
                int eq = part.LastIndexOf('=');
                if (eq <= 0) continue;
                string[] xy = part.Substring(eq + 1).Split(',');
                if (xy.Length == 2 && TryF(xy[0], out float x) && TryF(xy[1], out float y))
                    cardPosCache[part.Substring(0, eq)] = new Vector2(x, y);
            }
            return cardPosCache;
        }

        private void SetCardPos(string name, Vector2 p)
        {
            // Copied because CardPos returns the shared cache. Writing the setting changes the raw
            // string, so the next CardPos call reparses.
            var dict = new Dictionary<string, Vector2>(CardPos());
            dict[name] = p;
            // ';' and '=' are removed from names so the string still splits back into the same
            // entries.
            cardPositions.Value = string.Join(";", dict.Select(kv => kv.Key.Replace(";", "").Replace("=", "") + "=" + F(kv.Value.x) + "," + F(kv.Value.y)).ToArray());
        }

        private void ResetCardPos(string name)
        {
            var dict = new Dictionary<string, Vector2>(CardPos());
            // Nothing is written when the card had no stored position, so the setting is left
            // untouched.
            if (!dict.Remove(name)) return;
            cardPositions.Value = string.Join(";", dict.Select(kv => kv.Key.Replace(";", "").Replace("=", "") + "=" + F(kv.Value.x) + "," + F(kv.Value.y)).ToArray());
        }

        private Vector2 CardPosition(string name, int index, float s)
        {
            if (CardPos().TryGetValue(name, out Vector2 p)) return p;
            // Cards without a stored position are laid out in a row from the panel origin, with
            // negative origins clamped to 0. Example: index 2, PanelWidth 200, scale 1 gives x =
            // panelX + 412.
            return new Vector2(Mathf.Max(0f, panelX.Value) + index * (PanelWidth + 6f) * s, Mathf.Max(0f, panelY.Value));
        }

        private void TogglePanelLink()   // linking absorbs the cards side by side into one window; unlinking reseeds each card from where it sits now
        {
            MarkResize();
            if (panelLinked.Value)
            {
                float s = curPanelScale;   // scale this frame (lastLinkedRect is at scale 1)
                foreach (var kv in linkedCardOffsets.ToList())
                    SetCardPos(kv.Key, new Vector2((lastLinkedRect.x + kv.Value.x) * s, (lastLinkedRect.y + kv.Value.y) * s));
                panelLinked.Value = false;
            }
            else panelLinked.Value = true;
            Config.Save();
        }

        private void DrawChainIcon(Rect b, bool linked)   // a matching pair of chain links: two touching (linked) or disconnected (unlinked)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color c = IconColor(b);
            // Sizes are drawn against a 20-pixel reference height, so k scales the icon to the
            // button.
            float k = b.height / 20f, cx = b.x + b.width / 2f, cy = b.y + b.height / 2f;
            float th = Mathf.Max(1f, 1.5f * k);
            if (linked)
            {
                // The two links overlap by 2k around the centre, so they read as interlocked; in
                // the unlinked pair, a 4k gap separates them and they sit at different heights.
                DrawFrame(new Rect(cx - 8f * k, cy - 3f * k, 9f * k, 6f * k), c, th);
                DrawFrame(new Rect(cx - 1f * k, cy - 3f * k, 9f * k, 6f * k), c, th);
            }
            else
            {
                DrawFrame(new Rect(cx - 9f * k, cy - 1f * k, 7f * k, 6f * k), c, th);
                DrawFrame(new Rect(cx + 2f * k, cy - 5f * k, 7f * k, 6f * k), c, th);
            }
        }

        private void DrawLockIcon(Rect b, bool locked)   // padlock: filled body with a shackle above it, shifted to one side when open
        {
            if (Event.current.type != EventType.Repaint) return;
            Color c = IconColor(b);
            float cx = b.x + b.width / 2f, cy = b.y + b.height / 2f;
            GUI.color = c;
            // Body and shackle use fixed pixel sizes, so unlike the chain icon this one does not
            // scale with the button.
            GUI.DrawTexture(new Rect(cx - 5f, cy - 1f, 10f, 7f), Texture2D.whiteTexture);   // body
            GUI.color = Fd(Color.white);
            DrawFrame(new Rect(locked ? cx - 3.5f : cx + 0.5f, cy - 7f, 7f, 8f), c, 1.5f);   // shackle
        }

        private GUIStyle CardButtonStyle()
        {
            if (cardButtonStyleCache == null)
                cardButtonStyleCache = new GUIStyle(collapseButtonStyle) { fontSize = 11 };
            return cardButtonStyleCache;
        }

        private float MenuInDuration => Mathf.Clamp(menuSlideIn.Value, 0f, 1f);
        /// <summary>
        /// Closing takes 55% of the opening time: a 0.4 s slide-in closes in 0.22 s.
        /// </summary>
        private float MenuOutDuration => MenuInDuration * 0.55f;
        private bool MenuClosing => !menuTarget && menuProgress > 0f;   // heading off-screen
        private bool MenuOnScreen => menuProgress > 0f;   // anything of the menu is visible

        private static bool InventoryOpening()   // vanilla's inventory Animator is already playing its Visible clip (or has nothing to animate)
        {
            if (!InventoryGui.IsVisible()) return false;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null) return false;
            // The flag makes the reflection lookup happen once even when it finds no field.
            if (!invAnimatorLooked)
            {
                invAnimatorField = typeof(InventoryGui).GetField("m_animator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                invAnimatorLooked = true;
            }
            try
            {
                Behaviour an = invAnimatorField != null ? invAnimatorField.GetValue(inv) as Behaviour : null;
                if (an != null && an.isActiveAndEnabled)
                {
                    // GetBool is resolved by reflection on the Animator's runtime type and cached.
                    if (animatorGetBool == null) animatorGetBool = an.GetType().GetMethod("GetBool", new[] { typeof(string) });
                    if (animatorGetBool != null)
                        return (bool)animatorGetBool.Invoke(an, visibleArg);
                }
            }
            catch {}
            return true;   // no Animator (or it fights the call): nothing to sync against
        }

        private bool VanillaWindowPos(out Vector2 pos)   // Screen coords of the vanilla inventory window's center
        {
            pos = Vector2.zero;
            if (InventoryGui.instance == null) return false;
            Image bg = FindInventoryBackground();
            if (bg == null || !bg.isActiveAndEnabled) return false;
            RectTransform rt = bg.rectTransform;
            Canvas c = bg.canvas;
            // Overlay canvases take a null camera. For the other render modes, the root canvas's
            // camera maps world corners to pixels.
            Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
            rt.GetWorldCorners(cornerBuffer);
            // Corners 0 and 2 are opposite corners, so their midpoint is the centre. The result
            // uses Unity screen coordinates, with the origin at the bottom left.
            pos = RectTransformUtility.WorldToScreenPoint(cam, (cornerBuffer[0] + cornerBuffer[2]) * 0.5f);
            return true;
        }

        private void UpdateMenuProgress()
        {
            bool was = menuTarget;
            menuTarget = modEnabled.Value && showMenu.Value && InventoryOpening();   // tracks the Visible state of vanilla's inventory Animator
            if (menuTarget && !was) menuOpenedAt = Time.unscaledTime;   // start of the current opening
            // Cleared every pass; it is set again at the end only when the real window's motion
            // drives the progress.
            menuSynced = false;
            float dur = menuTarget ? MenuInDuration : MenuOutDuration;
            if (dur <= 0.001f)
                menuProgress = menuTarget ? 1f : 0f;
            else
            {
                // Example: a 0.4 s duration at 60 fps advances about 0.04 per frame. A 0.2 s hitch
                // counts as 0.05 s, or 0.125 of the way.
                float step = Mathf.Min(Time.unscaledDeltaTime, 0.05f) / dur;   // capped so hitches don't complete the animation instantly
                menuProgress = Mathf.Clamp01(menuProgress + (menuTarget ? step : -step));
            }
            // Track the real window's motion: its position is measured every frame, and while it
            // is away from its learnt rest position the openness follows its travel.
            // Screen size changes invalidate the measured rest position first.
            if (!menuFollowInventory.Value || MenuInDuration <= 0f || (!menuTarget && inventoryBackground == null)) return;
            if (invScreenW != Screen.width || invScreenH != Screen.height) { invScreenW = Screen.width; invScreenH = Screen.height; invRestKnown = false; invHiddenDist = 0f; }
            if (!VanillaWindowPos(out Vector2 wp)) return;
            // A move of under half a pixel counts as still; three still frames in a row are needed
            // before a rest position is learnt.
            bool still = (wp - invLastPos).sqrMagnitude < 0.25f;
            invLastPos = wp;
            invStableFrames = still ? invStableFrames + 1 : 0;
            if (menuTarget && invStableFrames >= 3 && Time.unscaledTime - menuOpenedAt > 0.6f)   // settled after the opening: take the rest position
            {
                invRestPos = wp;
                invRestKnown = true;
            }
            if (!invRestKnown) return;
            Vector2 d = wp - invRestPos;
            float dist = d.magnitude;
            if (dist > invHiddenDist) { invHiddenDist = dist; invHiddenDir = d / dist; }   // the farthest travel seen sets the hidden distance and direction
            if (invHiddenDist < 0.02f * Screen.height) return;   // barely moved: too weak a signal to drive the animation with
            // Progress comes from the window's current travel along the farthest direction seen.
            // Example: with a hidden distance of 400 and 100 travelled, the menu is 0.75 open.
            float progressAlongDir = Mathf.Max(0f, Vector2.Dot(d, invHiddenDir));
            menuProgress = 1f - Mathf.Clamp01(progressAlongDir / invHiddenDist);
            menuSynced = true;
        }

        // Moves the menu backing by the change of the slide offset since the last drawn menu pass.
        private void ShiftMenuBackingToCurrentSlide()
        {
            if (!lastMenuValid || backingMenu.Count == 0 || !MenuOnScreen) return;
            Vector2 slide = MenuSlideOffset(lastMenuBase, lastMenuScale);
            // The slide offset is in window units, so it is multiplied by the scale to shift
            // backing rects that are stored in pixels.
            Vector2 delta = (slide - lastMenuSlide) * lastMenuScale;
            // Changes below 0.1 pixel are ignored and leave lastMenuSlide unchanged, so small
            // changes add up until they pass the threshold.
            if (delta.sqrMagnitude < 0.01f) return;
            for (int k = 0; k < backingMenu.Count; k++)
            {
                BackingItem bi = backingMenu[k];
                bi.R = new Rect(bi.R.x + delta.x, bi.R.y + delta.y, bi.R.width, bi.R.height);
                backingMenu[k] = bi;
            }
            lastMenuSlide = slide;
            backingMenuSeen = true;
        }

        private Vector2 MenuSlideOffset(Rect r, float sc)   // offset (window units) carrying the GroupHUD window from beyond the nearest of the four screen edges to its rest spot
        {
            if (menuProgress >= 1f || MenuInDuration <= 0f) return Vector2.zero;
            // While synced with the window, its own eased motion is used as is; otherwise the
            // timer's progress is eased out with a cubic.
            float eased = menuSynced ? menuProgress : 1f - Mathf.Pow(1f - menuProgress, 3f);
            // Distances to the four screen edges are measured in window units, and ties go to
            // left, then right, top and bottom.
            float winW = Screen.width / sc, winH = Screen.height / sc;
            float dL = r.x, dR = winW - r.xMax, dT = r.y, dB = winH - r.yMax;
            float minD = Mathf.Min(Mathf.Min(dL, dR), Mathf.Min(dT, dB));
            Vector2 offset;
            // Each offset moves the rect fully past its nearest edge with a 10-unit margin.
            // Example: at progress 0.5 unsynced, the eased value is 0.875, so 12.5% of the offset
            // remains.
            if (minD == dL) offset = new Vector2(-(r.xMax + 10f), 0f);
            else if (minD == dR) offset = new Vector2(winW - r.x + 10f, 0f);
            else if (minD == dT) offset = new Vector2(0f, -(r.yMax + 10f));
            else offset = new Vector2(0f, winH - r.y + 10f);
            return offset * (1f - eased);
        }

        private static bool ConfigManagerOpen()
        {
            try
            {
                // The found plugin and property are cached, so later calls only read the property.
                if (cfgMgr == null)
                {
                    if (Time.unscaledTime < cfgMgrNextLook) return false;
                    cfgMgrNextLook = Time.unscaledTime + 5f;   // not installed is the common case; look again at most every 5s
                    foreach (PluginInfo info in Chainloader.PluginInfos.Values)   // found by its DisplayingWindow property, whatever its name
                    {
                        object inst = info != null ? info.Instance : null;
                        // The plugin skips itself, so its own properties are never mistaken for
                        // the config window.
                        if (inst == null || inst == instance) continue;
                        PropertyInfo p = inst.GetType().GetProperty("DisplayingWindow", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (p != null && p.PropertyType == typeof(bool)) { cfgMgr = inst; cfgMgrShown = p; break; }
                    }
                    if (cfgMgr == null) return false;
                }
                return (bool)cfgMgrShown.GetValue(cfgMgr, null);
            }
            catch { return false; }
        }

        private void OnGUI()
        {
            otherUiOnTop = ConfigManagerOpen();   // ConfigurationManager's own config window is open: stand aside, mouse and backing both
            if (!otherUiOnTop) { OnGUIInner(); return; }
            // Mouse and scroll events are dropped entirely, so no window can react to clicks or
            // scroll.
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) return;   // nothing of ours may see the mouse this pass
            Vector2 mp = Event.current.mousePosition;
            // Other events still draw, but with the pointer moved far off-screen, so no hover
            // state shows; finally puts the real position back even if drawing throws.
            Event.current.mousePosition = new Vector2(-100000f, -100000f);
            try { OnGUIInner(); } finally { Event.current.mousePosition = mp; }
        }
    }
}
