/*
 * Keeps the group HUD's immediate-mode windows aligned and layered against the game's own
 * inventory UI. It collects the screen rectangles of inventory panels to snap against and cuts
 * window rectangles into pieces so windows can be drawn around a chest area. It caches menu
 * heights and panel backing items under string keys built from every layout-affecting setting. It
 * stores free card positions in a single config string and drives the menu's slide-in and
 * slide-out, following the inventory window's own motion once its rest position is known. While
 * another plugin reports an open window, `OnGUI` stops this HUD from receiving mouse input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;


namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds `vanillaSnapRects` from scratch on every call; the inventory fields are looked
        /// up by reflection once and then reused, and any that cannot be found or read are skipped.
        /// </summary>
        private void UpdateVanillaSnap()
        {
            // Clearing before the early return means the list is empty whenever snapping is off or
            // the inventory is hidden, so rectangles from an earlier open inventory never linger.
            vanillaSnapRects.Clear();
            InventoryGui gui = InventoryGui.instance;
            if (!snapToVanilla.Value || gui == null || !InventoryGui.IsVisible()) return;
            if (snapPlayerField == null) snapPlayerField = AccessTools.Field(typeof(InventoryGui), "m_player");
            if (snapCraftingField == null) snapCraftingField = AccessTools.Field(typeof(InventoryGui), "m_crafting");
            foreach (FieldInfo f in new[] { snapPlayerField, snapCraftingField })
            {
                if (f == null) continue;
                RectTransform rt = null;
                // A read failure or a value that is not a `RectTransform` leaves `rt` null, and
                // `ScreenRectOf` then decides whether any rectangle is added.
                try { rt = f.GetValue(gui) as RectTransform; } catch { }
                if (ScreenRectOf(rt, out Rect r)) vanillaSnapRects.Add(r);
            }
            Image bg = FindInventoryBackground();
            if (bg != null && ScreenRectOf(bg.rectTransform, out Rect bgr)) vanillaSnapRects.Add(bgr);
            if (ContainerScreenRect(out Rect cr)) vanillaSnapRects.Add(cr);
            if (VanillaHudBlock(out Rect hud)) vanillaSnapRects.Add(hud);
        }

        /// <summary>
        /// Remove-then-Add moves the key to the end of `zOrder`, or appends it if it was absent, so
        /// each key appears at most once.
        /// </summary>
        private void BringToTop(string key)
        {
            zOrder.Remove(key);
            zOrder.Add(key);
        }

        /// <summary>
        /// Splits each rectangle into at most four parts outside `cut`: full-width strips above and
        /// below it, then left and right strips limited to the shared vertical band. For example,
        /// r=(0,0,100,100) with cut=(40,30,20,20) gives (0,0,100,30), (0,50,100,50), (0,30,40,20)
        /// and (60,30,40,20). A cut covering r entirely yields nothing, and rectangles that only
        /// touch edges do not count as overlapping, so they are kept whole.
        /// </summary>
        private static List<Rect> SubtractRect(List<Rect> src, Rect cut)
        {
            List<Rect> outp = new List<Rect>();
            foreach (Rect r in src)
            {
                if (!r.Overlaps(cut)) { outp.Add(r); continue; }
                if (cut.y > r.y) outp.Add(new Rect(r.x, r.y, r.width, cut.y - r.y));
                if (cut.yMax < r.yMax) outp.Add(new Rect(r.x, cut.yMax, r.width, r.yMax - cut.yMax));
                float y1 = Mathf.Max(r.y, cut.y);
                float y2 = Mathf.Min(r.yMax, cut.yMax);
                if (cut.x > r.x) outp.Add(new Rect(r.x, y1, cut.x - r.x, y2 - y1));
                if (cut.xMax < r.xMax) outp.Add(new Rect(cut.xMax, y1, r.xMax - cut.xMax, y2 - y1));
            }
            return outp;
        }

        /// <summary>
        /// `UpdateBackingCache` compares this frame number with `Time.frameCount` to handle a
        /// layout change within the same frame.
        /// </summary>
        private void MarkResize() { backingHideFrame = Time.frameCount; }

        /// <summary>
        /// The configured scale is clamped to 0.5–2 and then scaled by screen height relative to
        /// 1080. For example, 1.0 at 2160 pixels gives 2.0, while 0.5 at 720 pixels gives 0.33,
        /// which is raised to the 0.5 floor.
        /// </summary>
        private float MenuScaleNow
        {
            get
            {
                float gs = Mathf.Clamp(menuScale.Value, 0.5f, 2f);
                return Mathf.Max(0.5f, gs * Screen.height / 1080f);
            }
        }

        /// <summary>
        /// The menu currently being drawn, or a null key, always uses the live measured height.
        /// Other layouts use their cached settled height when one exists, or fall back to the live
        /// height.
        /// </summary>
        private float MenuHeightNow(string key)
        {
            if (key != drawnMenuKey && key != null && menuHeightCache.TryGetValue(key, out float cached))
                return cached;
            return menuNaturalHeight;
        }

        /// <summary>
        /// Works in unscaled GUI units (pixels / ms) and clamps the saved position so the menu
        /// stays on screen. The height used for clamping is at least 40. For example, on 1920x1080
        /// with ms=1, w=300 and h=500, maxX=1620 and maxY=580, so a saved x of 2000 becomes 1620.
        /// maxX drops to 0 when the menu is wider than the screen.
        /// </summary>
        private Rect MenuBaseRect(float ms, float h)
        {
            float w = MenuCurrentWidth;
            float maxX = Mathf.Max(0f, Screen.width / ms - w);
            float maxY = Mathf.Max(0f, Screen.height / ms - Mathf.Max(40f, h));
            return new Rect(Mathf.Clamp(menuX.Value / ms, 0f, maxX), Mathf.Clamp(menuY.Value / ms, 0f, maxY), w, h);
        }

        /// <summary>
        /// A change in any panel setting, member count or resolution produces a different key, so
        /// cached backing items never match a different layout.
        /// </summary>
        private string PanelBackingKey()
        {
            return string.Join("|", new[]
            {
                panelLayout.Value, GlobalLevel.ToString(), panelLinked.Value.ToString(),
                hiddenCards.Value, collapsedCards.Value, foodCards.Value, effectCards.Value, cardPositions.Value,
                F(panelX.Value), F(panelY.Value), F(scale.Value), F(cardWidth.Value), F(panelHeight.Value),
                panelMemberCount.ToString(), Screen.width + "x" + Screen.height
            });
        }

        /// <summary>
        /// Includes invite presence and the member, online and hidden-effect counts, because each
        /// of these changes the menu's rows and therefore its height.
        /// </summary>
        private string MenuBackingKey()
        {
            return string.Join("|", new[]
            {
                menuLayout.Value, menuCollapsed.Value.ToString(), F(menuScale.Value),
                F(menuWidthV.Value), F(menuHeightV.Value), F(menuWidthH.Value), F(menuHeightH.Value),
                (pendingInvite != null).ToString(), group != null ? group.Members.Count.ToString() : "0", OnlinePlayers().Count.ToString(),
                HiddenEffectSet().Count.ToString(), Screen.width + "x" + Screen.height
            });
        }

        /// <summary>
        /// Runs once per frame while the inventory is open. A menu height is cached only when the
        /// same key measured within 0.5 of the previous call with the menu fully shown, so heights
        /// still settling mid-layout are never stored. The menu backing rectangle is refreshed from
        /// the current base rect. On a `MarkResize` frame the panel backing is swapped in from the
        /// cache for the new key, and the method returns before storing anything.
        /// </summary>
        private void UpdateBackingCache()
        {
            // Forgetting the last key means the first measurement after reopening never counts as
            // confirmed on its own.
            if (!InventoryGui.IsVisible()) { lastHeightKey = null; return; }
            if (drawnMenuKey != null && menuProgress >= 1f)
            {
                if (drawnMenuKey == lastHeightKey && Mathf.Abs(menuNaturalHeight - lastHeightValue) < 0.5f)
                {
                    // The cache is emptied wholesale once it holds more than 64 entries, so it
                    // never grows beyond 65.
                    if (menuHeightCache.Count > 64) menuHeightCache.Clear();
                    menuHeightCache[drawnMenuKey] = menuNaturalHeight;
                }
                lastHeightKey = drawnMenuKey;
                lastHeightValue = menuNaturalHeight;
            }
            if (menuProgress >= 1f && backingMenu.Count == 1 && !menuDrawnAside && showMenu.Value)
            {
                float ms = MenuScaleNow;
                Rect mb = MenuBaseRect(ms, MenuHeightNow(MenuBackingKey()));
                // The item is read, modified and written back; with value-type items, editing the
                // indexer result directly would only change a copy.
                BackingItem bmi = backingMenu[0];
                bmi.R = ScaledRect(mb, ms);
                bmi.Size = Mathf.Clamp(menuScale.Value, 0.5f, 2f);
                backingMenu[0] = bmi;
                backingMenuSeen = true;
            }
            if (backingHideFrame == Time.frameCount)
            {
                string pk = PanelBackingKey();
                // Only a key different from the one just drawn is restored, since the drawn key's
                // backing already matches the screen.
                if (pk != drawnPanelKey && panelBackingCache.TryGetValue(pk, out List<BackingItem> cached))
                {
                    backingPanel.Clear();
                    backingPanel.AddRange(cached);
                    backingPanelSeen = true;
                }
                return;
            }
            if (drawnPanelKey != null && backingPanelSeen && backingPanel.Count > 0)
                panelBackingCache[drawnPanelKey] = new List<BackingItem>(backingPanel);
            if (panelBackingCache.Count > 64) panelBackingCache.Clear();
        }

        /// <summary>
        /// Draws the window once per remaining piece, after converting piece pixels to GUI units by
        /// dividing by `w.Scale`. The outer group clips to the piece, and the inner group shifts
        /// the origin back so content lands where the unclipped window would be. For example, with
        /// w.Rect.x=100 and a piece at x=150, the inner group sits at -50. `clipFirstPiece` is true
        /// only on the first drawn piece; skipped slivers do not count.
        /// </summary>
        private void DrawClipped(WinEntry w)
        {
            drawingClipped = true;
            int n = 0;
            foreach (Rect piece in w.Pieces)
            {
                Rect r = new Rect(piece.x / w.Scale, piece.y / w.Scale,
                    piece.width / w.Scale, piece.height / w.Scale);
                if (r.width < 0.5f || r.height < 0.5f) continue;
                clipFirstPiece = (n == 0);
                GUI.BeginGroup(r);
                GUI.BeginGroup(new Rect(w.Rect.x - r.x, w.Rect.y - r.y, w.Rect.width, w.Rect.height));
                w.Func(w.Id);
                GUI.EndGroup();
                GUI.EndGroup();
                n++;
            }
            drawingClipped = false;
            clipFirstPiece = true;
        }

        /// <summary>
        /// A zero-width `chestScreenRect` means no chest area is known, so the mouse is never
        /// treated as inside one.
        /// </summary>
        private bool MouseInChest => chestScreenRect.width > 0f && chestScreenRect.Contains(screenMouse);

        /// <summary>
        /// Unlike `DrawClipped`, this runs inside the window function, so pieces are made relative
        /// to w.Rect. Repaint draws only the pieces. Other events run the function once in full,
        /// but mouse-down, scroll and move events over the chest are ignored unless a control
        /// already holds `hotControl`, which lets an ongoing drag continue across it.
        /// </summary>
        private void DrawChestCut(WinEntry w, int id)
        {
            Event e = Event.current;
            if (e.type == EventType.Repaint)
            {
                drawingClipped = true;
                chestClipping = true;
                int n = 0;
                foreach (Rect piece in w.Pieces)
                {
                    Rect r = new Rect(piece.x / w.Scale - w.Rect.x, piece.y / w.Scale - w.Rect.y,
                        piece.width / w.Scale, piece.height / w.Scale);
                    if (r.width < 0.5f || r.height < 0.5f) continue;
                    clipFirstPiece = (n == 0);
                    GUI.BeginGroup(r);
                    // The negative offset restores window-local coordinates inside the clipped
                    // piece.
                    GUI.BeginGroup(new Rect(-r.x, -r.y, w.Rect.width, w.Rect.height));
                    w.Func(id);
                    GUI.EndGroup();
                    GUI.EndGroup();
                    n++;
                }
                drawingClipped = false;
                chestClipping = false;
                clipFirstPiece = true;
            }
            else
            {
                if ((e.type == EventType.MouseDown || e.type == EventType.ScrollWheel || e.type == EventType.MouseMove)
                    && GUIUtility.hotControl == 0 && MouseInChest)
                    return;
                w.Func(id);
            }
        }

        /// <summary>
        /// Parses entries of the form name=x,y separated by ';' and caches the result against the
        /// raw string, so it reparses only after the config value changes. Entries with no name, no
        /// '=', a value count other than two, or unparsable numbers are skipped; for example,
        /// "card1=10,20;card2=5" keeps only card1. For duplicate names, the last entry wins. The
        /// returned dictionary is the cache itself, so callers copy it before editing.
        /// </summary>
        private Dictionary<string, Vector2> CardPos()
        {
            string raw = cardPositions.Value ?? "";
            if (cardPosCache != null && cardPosCacheRaw == raw) return cardPosCache;
            Dictionary<string, Vector2> d = new Dictionary<string, Vector2>();
            cardPosCacheRaw = raw;
            foreach (string part in raw.Split(';'))
            {
                int e = part.LastIndexOf('=');
                if (e <= 0) continue;
                string[] v = part.Substring(e + 1).Split(',');
                if (v.Length == 2 && TryF(v[0], out float x) && TryF(v[1], out float y))
                    d[part.Substring(0, e)] = new Vector2(x, y);
            }
            return cardPosCache = d;
        }

        private void SetCardPos(string name, Vector2 p)
        {
            // Copying keeps the cached dictionary untouched. Assigning the config value changes
            // the raw string, which makes the next `CardPos` call reparse.
            Dictionary<string, Vector2> d = new Dictionary<string, Vector2>(CardPos());
            d[name] = p;
            cardPositions.Value = string.Join(";", d.Select(kv =>
                kv.Key.Replace(";", "").Replace("=", "") + "=" + F(kv.Value.x) + "," + F(kv.Value.y)).ToArray());
        }

        private void ResetCardPos(string name)
        {
            Dictionary<string, Vector2> d = new Dictionary<string, Vector2>(CardPos());
            // An absent name returns early, so the config value is not rewritten.
            if (!d.Remove(name)) return;
            cardPositions.Value = string.Join(";", d.Select(kv =>
                kv.Key.Replace(";", "").Replace("=", "") + "=" + F(kv.Value.x) + "," + F(kv.Value.y)).ToArray());
        }

        /// <summary>
        /// A saved position wins. Otherwise cards are laid out left to right from the panel origin,
        /// with negative coordinates clamped to 0. For example, with panelX=10, PanelWidth=200 and
        /// s=1, index 2 gets x=10+2*206=422.
        /// </summary>
        private Vector2 CardPosition(string name, int index, float s)
        {
            Dictionary<string, Vector2> d = CardPos();
            if (d.TryGetValue(name, out Vector2 saved)) return saved;
            return new Vector2(Mathf.Max(0f, panelX.Value) + index * (PanelWidth + 6f) * s,
                Mathf.Max(0f, panelY.Value));
        }

        /// <summary>
        /// Unlinking converts each card's offset in the linked layout into an absolute saved
        /// position, (lastLinkedRect origin + offset) * scale, so the cards stay where they were.
        /// Linking only sets the flag. `MarkResize` runs first so `UpdateBackingCache` treats this
        /// frame as a layout change.
        /// </summary>
        private void TogglePanelLink()
        {
            MarkResize();
            if (panelLinked.Value)
            {
                float s = curPanelScale;
                foreach (KeyValuePair<string, Vector2> kv in linkedCardOffsets.ToList())
                    SetCardPos(kv.Key,
                        new Vector2((lastLinkedRect.x + kv.Value.x) * s, (lastLinkedRect.y + kv.Value.y) * s));
                panelLinked.Value = false;
            }
            else
                panelLinked.Value = true;
            Config.Save();
        }

        /// <summary>
        /// Sizes are in units of k = height/20, so a 20-pixel button gives k=1. Linked draws two
        /// 9x6 frames overlapping across two units at the centre; unlinked draws two 7x6 frames set
        /// apart diagonally.
        /// </summary>
        private void DrawChainIcon(Rect b, bool linked)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color c = IconColor(b);
            float k = b.height / 20f;
            float cx = b.x + b.width / 2f;
            float cy = b.y + b.height / 2f;
            float tk = Mathf.Max(1f, 1.5f * k);
            if (linked)
            {
                DrawFrame(new Rect(cx - 8 * k, cy - 3 * k, 9 * k, 6 * k), c, tk);
                DrawFrame(new Rect(cx - 1 * k, cy - 3 * k, 9 * k, 6 * k), c, tk);
            }
            else
            {
                DrawFrame(new Rect(cx - 9 * k, cy - 1 * k, 7 * k, 6 * k), c, tk);
                DrawFrame(new Rect(cx + 2 * k, cy - 5 * k, 7 * k, 6 * k), c, tk);
            }
        }

        /// <summary>
        /// The filled 10x7 body sits just below the centre. The shackle frame is centred over it
        /// when locked and shifted four pixels right when unlocked.
        /// </summary>
        private void DrawLockIcon(Rect b, bool locked)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color c = IconColor(b);
            float cx = b.x + b.width / 2f;
            float cy = b.y + b.height / 2f;
            GUI.color = c;
            GUI.DrawTexture(new Rect(cx - 5f, cy - 1f, 10f, 7f), Texture2D.whiteTexture);
            GUI.color = Fd(Color.white);
            DrawFrame(new Rect(locked ? cx - 3.5f : cx + 0.5f, cy - 7f, 7f, 8f), c, 1.5f);
        }

        /// <summary>
        /// Built once from `collapseButtonStyle`, so later changes to that style are not picked up.
        /// </summary>
        private GUIStyle CardButtonStyle()
        {
            return cardButtonStyleCache ?? (cardButtonStyleCache = new GUIStyle(collapseButtonStyle)
                { fontSize = 11 });
        }

        private float MenuInDuration => Mathf.Clamp(menuSlideIn.Value, 0f, 1f);
        /// <summary>
        /// Closing takes 55% of the opening time; for example, a 0.4 s slide-in closes in 0.22 s.
        /// </summary>
        private float MenuOutDuration => MenuInDuration * 0.55f;
        private bool MenuClosing => !menuTarget && menuProgress > 0f;
        private bool MenuOnScreen => menuProgress > 0f;

        /// <summary>
        /// Reads the inventory animator's bool parameter through reflection. It returns true when
        /// the animator, its field or the `GetBool` method is unavailable, or when the call throws,
        /// so the menu then follows `IsVisible` alone. The field lookup happens once, even when it
        /// finds nothing, and the method is resolved from the first active animator's type.
        /// </summary>
        private static bool InventoryOpening()
        {
            if (!InventoryGui.IsVisible()) return false;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return false;
            if (!invAnimatorLooked)
            {
                invAnimatorField = typeof(InventoryGui).GetField("m_animator",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                invAnimatorLooked = true;
            }
            try
            {
                Behaviour anim = invAnimatorField != null ? invAnimatorField.GetValue(gui) as Behaviour : null;
                if (anim != null && anim.isActiveAndEnabled)
                {
                    if (animatorGetBool == null)
                        animatorGetBool = anim.GetType().GetMethod("GetBool", new Type[] { typeof(string) });
                    if (animatorGetBool != null)
                        return (bool)animatorGetBool.Invoke(anim, visibleArg);
                }
            }
            catch { }
            return true;
        }

        private bool VanillaWindowPos(out Vector2 pos)
        {
            pos = Vector2.zero;
            if (InventoryGui.instance == null) return false;
            Image bg = FindInventoryBackground();
            if (bg == null || !bg.isActiveAndEnabled) return false;
            RectTransform rt = bg.rectTransform;
            Canvas cv = bg.canvas;
            // A screen-space overlay canvas needs a null camera for `WorldToScreenPoint`; other
            // render modes use the canvas camera.
            Camera cam = cv != null && cv.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? cv.rootCanvas.worldCamera : null;
            rt.GetWorldCorners(cornerBuffer);
            // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the panel's
            // centre.
            pos = RectTransformUtility.WorldToScreenPoint(cam, (cornerBuffer[0] + cornerBuffer[2]) * 0.5f);
            return true;
        }

        /// <summary>
        /// Called each frame. Progress moves by frame time divided by the duration, with the time
        /// capped at 0.05 s so a hitch cannot jump the slide; for example, a 0.4 s duration at
        /// 0.016 s per frame takes 25 frames. When following the inventory, progress is instead
        /// taken from how far the vanilla window has moved from its learned rest position.
        /// </summary>
        private void UpdateMenuProgress()
        {
            bool wasTarget = menuTarget;
            menuTarget = modEnabled.Value && showMenu.Value && InventoryOpening();
            if (menuTarget && !wasTarget) menuOpenedAt = Time.unscaledTime;
            menuSynced = false;
            float duration = menuTarget ? MenuInDuration : MenuOutDuration;
            if (duration <= 0.001f)
                menuProgress = menuTarget ? 1f : 0f;
            else
            {
                float step = Mathf.Min(Time.unscaledDeltaTime, 0.05f) / duration;
                menuProgress = Mathf.Clamp01(menuProgress + (menuTarget ? step : -step));
            }
            if (!menuFollowInventory.Value || MenuInDuration <= 0f || (!menuTarget && inventoryBackground == null)) return;
            // A resolution change invalidates the learned rest position and hidden distance,
            // because both are in pixels.
            if (invScreenW != Screen.width || invScreenH != Screen.height)
            {
                invScreenW = Screen.width;
                invScreenH = Screen.height;
                invRestKnown = false;
                invHiddenDist = 0f;
            }
            if (!VanillaWindowPos(out Vector2 pos)) return;
            // Stable means the window moved less than 0.5 pixels since the last frame.
            bool stable = (pos - invLastPos).sqrMagnitude < 0.25f;
            invLastPos = pos;
            invStableFrames = stable ? invStableFrames + 1 : 0;
            // The rest position is learned only once the window has held still for 3 frames and
            // 0.6 s have passed since opening, so the inventory's own opening slide is not taken
            // as rest.
            if (menuTarget && invStableFrames >= 3 && Time.unscaledTime - menuOpenedAt > 0.6f)
            {
                invRestPos = pos;
                invRestKnown = true;
            }
            if (!invRestKnown) return;
            Vector2 away = pos - invRestPos;
            float dist = away.magnitude;
            // The farthest displacement seen so far defines the fully hidden distance and the
            // direction the window travels.
            if (dist > invHiddenDist)
            {
                invHiddenDist = dist;
                invHiddenDir = away / dist;
            }
            // Movement under 2% of screen height (21.6 pixels at 1080) is too small to sync with,
            // so the timed progress stays in effect.
            if (invHiddenDist < 0.02f * Screen.height) return;
            float along = Mathf.Max(0f, Vector2.Dot(away, invHiddenDir));
            // Projects the current displacement onto the hidden direction. For example, a hidden
            // distance of 400 and 100 travelled gives progress 0.75.
            menuProgress = 1f - Mathf.Clamp01(along / invHiddenDist);
            menuSynced = true;
        }

        /// <summary>
        /// Moves stored menu backing rects by the change in slide offset since they were recorded,
        /// multiplying by `lastMenuScale` to turn GUI units into pixels.
        /// </summary>
        private void ShiftMenuBackingToCurrentSlide()
        {
            if (!lastMenuValid || backingMenu.Count == 0 || !MenuOnScreen) return;
            Vector2 off = MenuSlideOffset(lastMenuBase, lastMenuScale);
            Vector2 delta = (off - lastMenuSlide) * lastMenuScale;
            if (delta.sqrMagnitude < 0.01f) return;
            for (int i = 0; i < backingMenu.Count; i++)
            {
                BackingItem bmi = backingMenu[i];
                bmi.R = new Rect(bmi.R.x + delta.x, bmi.R.y + delta.y, bmi.R.width, bmi.R.height);
                backingMenu[i] = bmi;
            }
            lastMenuSlide = off;
            backingMenuSeen = true;
        }

        private Vector2 MenuSlideOffset(Rect r, float sc)
        {
            if (menuProgress >= 1f || MenuInDuration <= 0f) return Vector2.zero;
            // Timed progress is eased with a cubic ease-out; synced progress is already shaped by
            // the inventory's motion, so it is used as is.
            float p = menuSynced ? menuProgress : 1f - Mathf.Pow(1f - menuProgress, 3f);
            float W = Screen.width / sc, H = Screen.height / sc;
            float left = r.x, right = W - r.xMax, top = r.y, bottom = H - r.yMax;
            float m = Mathf.Min(Mathf.Min(left, right), Mathf.Min(top, bottom));
            Vector2 dir;
            // Slides toward the nearest screen edge, with ties resolved in the order left, right,
            // top, bottom. Each direction carries the menu fully past that edge plus
            // `LookInviteRange`. For example, unsynced progress 0.5 eases to 0.875, leaving 12.5%
            // of that distance.
            if (m == left) dir = new Vector2(-(r.xMax + LookInviteRange), 0f);
            else if (m == right) dir = new Vector2(W - r.x + LookInviteRange, 0f);
            else if (m == top) dir = new Vector2(0f, -(r.yMax + LookInviteRange));
            else dir = new Vector2(0f, H - r.y + LookInviteRange);
            return dir * (1f - p);
        }

        /// <summary>
        /// Looks for another loaded plugin exposing a bool `DisplayingWindow` property and caches
        /// the first one found. While none is found, the scan repeats at most every 5 seconds. Any
        /// exception reports the window as closed.
        /// </summary>
        private static bool ConfigManagerOpen()
        {
            try
            {
                if (cfgMgr == null)
                {
                    if (Time.unscaledTime < cfgMgrNextLook) return false;
                    cfgMgrNextLook = Time.unscaledTime + 5f;
                    foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                    {
                        object plugin = info != null ? info.Instance : null;
                        if (plugin == null || plugin == (object)instance) continue;
                        PropertyInfo shown = plugin.GetType().GetProperty("DisplayingWindow",
                            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        if (shown != null && shown.PropertyType == typeof(bool))
                        {
                            cfgMgr = plugin;
                            cfgMgrShown = shown;
                            break;
                        }
                    }
                    if (cfgMgr == null) return false;
                }
                return (bool)cfgMgrShown.GetValue(cfgMgr, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// While another plugin's window is open, mouse and scroll events are dropped entirely.
        /// Other events run with the mouse moved far off screen so nothing in this HUD reacts to
        /// hover. The real position is restored in `finally` so later `OnGUI` handlers still see
        /// it.
        /// </summary>
        private void OnGUI()
        {
            otherUiOnTop = ConfigManagerOpen();
            if (!otherUiOnTop)
            {
                OnGUIInner();
                return;
            }
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) return;
            Vector2 mouse = Event.current.mousePosition;
            Event.current.mousePosition = new Vector2(-100000f, -100000f);
            try
            {
                OnGUIInner();
            }
            finally
            {
                Event.current.mousePosition = mouse;
            }
        }
    }
}
