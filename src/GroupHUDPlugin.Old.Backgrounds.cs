/*
 * Draws the plugin's inventory-style backgrounds and panel cards, keeps a Unity UI layer of images
 * behind its IMGUI windows so clicks there are caught, builds a crown texture, copies bar looks
 * from the game HUD, and encodes the local player's state as text. During Repaint, drawing code
 * adds screen rectangles to backingPanel and the other backing lists. LateUpdate clears each list
 * whose seen flag is false, then ApplyBacking sorts the rectangles by Z and fits a pool of Images
 * under a canvas that EnsureBackingRoot creates on first use. TrackActivity updates static
 * timestamps that CurrentState reads to choose the PlayerState that BuildPayload writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GroupHUD
{
    public partial class GroupHUDPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws the sprite of the found inventory background Image as a nine-slice into r by hand:
        /// four edges per axis give 3×3 pieces, and each piece gets its own UV rectangle, so
        /// corners keep their size while edges and center stretch.
        /// </summary>
        private void DrawInventoryBackground(Rect r)
        {
            // Only the Repaint pass draws; the other IMGUI event passes return at once.
            if (Event.current.type != EventType.Repaint) return;

            var img = FindInventoryBackground();
            if (img == null || img.sprite == null) return;

            var sp = img.sprite;
            var tex = sp.texture;
            if (tex == null) return;

            // If reading textureRect throws, inventoryBackground is cleared and nothing is drawn
            // in this call.
            Rect tr;
            try { tr = sp.textureRect; }
            catch
            {
                Logger.LogWarning("Inventar-Look: Sprite '" + sp.name + "' lässt sich nicht zeichnen – normaler Look.");
                inventoryBackground = null;
                return;
            }

            // Borders are capped at a third of the target size so opposite corners never overlap;
            // e.g. a left border of 40 on a 90-wide rect becomes 30.
            var b = sp.border; // x=left, y=bottom, z=right, w=top
            float l = Mathf.Min(b.x, r.width / 3f);
            float rr = Mathf.Min(b.z, r.width / 3f);
            float bo = Mathf.Min(b.y, r.height / 3f);
            float to = Mathf.Min(b.w, r.height / 3f);

            // GUI y grows downward, so sy goes top, below top border, above bottom border, bottom,
            // which is why the top border `to` is added to r.y.
            float[] sx = { r.x, r.x + l, r.xMax - rr, r.xMax };
            float[] sy = { r.y, r.y + to, r.yMax - bo, r.yMax };

            // Quelle (oben = xMax/yMax, wie OGL-UVs)
            float[] tu =
            {
                tr.x / tex.width,
                (tr.x + b.x) / tex.width,
                (tr.xMax - b.z) / tex.width,
                tr.xMax / tex.width,
            };
            // Texture v grows upward, so tv runs from the top of the sprite down, giving the same
            // top-to-bottom order as sy.
            float[] tv =
            {
                tr.yMax / tex.height,
                (tr.yMax - b.w) / tex.height,
                (tr.y + b.y) / tex.height,
                tr.y / tex.height,
            };

            // Sprite-Alpha × Image-Alpha × Canvas-Gruppen-Alpha
            Color prev = GUI.color;
            // The final tint is the current GUI.color times the Image color, with alpha also
            // multiplied by every parent CanvasGroup alpha.
            Color c = img.color;
            float groupA = 1f;
            foreach (var cg in img.GetComponentsInParent<CanvasGroup>())
                groupA *= cg.alpha;
            GUI.color = new Color(prev.r * c.r, prev.g * c.g, prev.b * c.b, prev.a * c.a * groupA);

            // i picks the column and j the row; pieces with zero width or height, such as a side
            // with border 0, are skipped.
            for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
            {
                var dst = new Rect(sx[i], sy[j], sx[i + 1] - sx[i], sy[j + 1] - sy[j]);
                if (dst.width <= 0f || dst.height <= 0f) continue;
                // The UV rect starts at the lower v (tv[j+1]) so its height tv[j] - tv[j+1] is
                // positive.
                var uv = new Rect(tu[i], tv[j + 1], tu[i + 1] - tu[i], tv[j] - tv[j + 1]);
                GUI.DrawTextureWithTexCoords(dst, tex, uv, true);
            }
            // GUI.color is restored so later IMGUI drawing is not tinted.
            GUI.color = prev;
        }

        /// <summary>
        /// Registers the card as a click-blocking rectangle in screen pixels (window offset plus
        /// rect, times curPanelScale), only on Repaint with the inventory open, when not clipped or
        /// on the first clipped piece, and not while scrolling, then draws the card in the style
        /// for the current mode; with the inventory look and a Vanilla frame nothing is drawn here.
        /// </summary>
        private void DrawPanelCard(Rect rect)
        {
            // Registriert die Kartenfläche als Unterlage, die Klicks dahinter abfängt.
            if (Event.current.type == EventType.Repaint && InventoryGui.IsVisible()
                && (!drawingClipped || clipFirstPiece) && !panelScrolling)
                backingPanel.Add(new BackingItem
                {
                    R = new Rect((curWinRect.x + rect.x) * curPanelScale, (curWinRect.y + rect.y) * curPanelScale, rect.width * curPanelScale, rect.height * curPanelScale),
                    Alpha = 1f, Size = Mathf.Clamp(scale.Value, 0.5f, 2f), Block = true, Z = curWinZ,
                });

            // Outside the inventory the card is inset by e; e.g. cardPadding 10 gives e = (6 + 10)
            // / 2 = 8, shrinking width and height by 16.
            if (!InventoryGui.IsVisible())
            {
                // ausserhalb des Inventars: Karte um den Rand eingerückt
                float e = (2f * 3f + Mathf.Clamp(cardPadding.Value, 0f, 40f)) / 2f;
                DrawCard(new Rect(rect.x + e, rect.y + e, rect.width - 2f * e, rect.height - 2f * e),
                    panelOpacity.Value * VanillaOpacity, false);
            }
            else if (!InventoryLookActive())
            {
                // Inventory open but its look inactive: default card.
                DrawCard(rect);
            }
            else if (SmoothFrame)
            {
                // Inventory look with a smooth frame: DrawCard is given 0f.
                DrawCard(rect, 0f);
            }
        }

        /// <summary>
        /// Any inventoryFrame value other than "Vanilla" counts as a smooth frame.
        /// </summary>
        private bool SmoothFrame { get { return inventoryFrame.Value != "Vanilla"; } }

        // --- Unterlage hinter anklickbaren Fenstern -------------------------------------------
        // Eine eigene Unity-UI-Fläche hinter den Fenstern, die Klicks innerhalb der Rechtecke abfängt.
        private bool EnsureBackingRoot()
        {
            // The root is built once and reused while it exists.
            if (backingRoot != null) return true;
            try
            {
                // Without an InventoryGui and its canvas this returns false, and the next call
                // tries again.
                var anchor = InventoryGui.instance != null ? InventoryGui.instance.GetComponentInParent<Canvas>() : null;
                if (anchor == null) return false;
                var c = anchor.rootCanvas;
                // The root is stretched to fill the whole root canvas, so its local space covers
                // the full screen.
                backingRoot = new GameObject("GroupHUD_Backing", typeof(RectTransform));
                backingRoot.transform.SetParent(c.transform, false);
                var rt = (RectTransform)backingRoot.transform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                rt.pivot = new Vector2(0.5f, 0.5f);
                var bc = backingRoot.AddComponent<Canvas>();
                // sortingOrder is set 100 above the root canvas.
                bc.overrideSorting = true;               // über dem Vanilla-Canvas
                bc.sortingOrder = c.sortingOrder + 100;
                backingRoot.AddComponent<GraphicRaycaster>();
                // Kept so ApplyBacking can pick the canvas camera for coordinate conversion.
                backingRootCanvas = c;
                return true;
            }
            catch (Exception e)
            {
                // The warning is logged only on the first failure.
                if (!backingWarned)
                {
                    backingWarned = true;
                    Logger.LogWarning("Unterlage konnte nicht erstellt werden: " + e.Message);
                }
                backingRoot = null;
                return false;
            }
        }

        // Mittelteil des Sprites ohne Rand (2 Pixel Abstand zum Rand), zwischengespeichert
        private UnityEngine.Sprite InnerSprite(UnityEngine.Sprite sp)
        {
            // Null input gives null and is not cached.
            if (sp == null) return null;
            UnityEngine.Sprite inner;
            // Results are cached per sprite, including null, so a sprite that failed or was too
            // small is not tried again.
            if (innerSprites.TryGetValue(sp, out inner)) return inner;
            inner = null;
            try
            {
                var tex = sp.textureRect;
                var b = sp.border;
                // Each border grows by 2 pixels; e.g. a 100×100 textureRect with 10-pixel borders
                // gives the inner rect (x+12, y+12, 76, 76).
                float left = b.x + 2f;
                float right = b.z + 2f;
                float bottom = b.y + 2f;
                float top = b.w + 2f;
                var rect = new Rect(tex.x + left, tex.y + bottom, tex.width - left - right, tex.height - bottom - top);
                // Centers of 8 pixels or less in either direction give no inner sprite, and null
                // is cached.
                if (rect.width > 8f && rect.height > 8f)
                {
                    // The new sprite uses the same texture and pixelsPerUnit with a centered
                    // pivot.
                    inner = Sprite.Create(sp.texture, rect, new Vector2(0.5f, 0.5f), sp.pixelsPerUnit);
                    inner.name = sp.name + "_GroupHUD_inner";
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Inventar-Look: Mittelteil von '" + sp.name + "' nicht nutzbar (" + ex.Message + ") – Rand bleibt.");
            }
            innerSprites[sp] = inner;
            return inner;
        }

        /// <summary>
        /// Runs after the frame's IMGUI drawing has filled the backing lists; the order matters
        /// because the lists are cleared before ApplyBacking reads them.
        /// </summary>
        private void LateUpdate()
        {
            UpdateMenuProgress();
            HoldInventorySelection();
            ShiftMenuBackingToCurrentSlide();
            KeepVanillaTooltipOnTop();
            // Nur wer in diesem Frame gezeichnet hat, behält seine Rechtecke.
            if (!backingPanelSeen) backingPanel.Clear();
            if (!backingMenuSeen) backingMenu.Clear();
            if (!backingAlertsSeen) backingAlerts.Clear();
            // Because clearing comes first, a window that stopped drawing loses its click-blocking
            // images in this same frame.
            UpdateBackingCache();
            ApplyBacking();
            KeepChestOnTop();
            FreezeFramesWhileClosing();
        }

        /// <summary>
        /// Rebuilds backingApplied each frame and fits one pooled Image to each rectangle in it;
        /// when the mod is off, the inventory is closed and no menu is closing, nothing is listed,
        /// or neither click blocking nor a look is active, the backing root is hidden instead.
        /// </summary>
        private void ApplyBacking()
        {
            backingApplied.Clear();
            // LINQ OrderBy is stable, so on equal Z panel rectangles come before menu rectangles
            // and later Images sort on top.
            backingApplied.AddRange(backingPanel.Concat(backingMenu).OrderBy(b => b.Z));
            backingApplied.AddRange(backingAlerts); // Meldungen liegen immer ganz oben
            if (modEnabled.Value && (InventoryGui.IsVisible() || MenuClosing) && backingApplied.Count > 0 && (blockClicksBehind.Value || InventoryLookActive() || MenuLookActive()))
            {}
            else
            {
                if (backingRoot != null && backingRoot.activeSelf) backingRoot.SetActive(false);
                return;
            }
            // If the root cannot be built, nothing is shown this frame.
            if (!EnsureBackingRoot()) return;
            if (!backingRoot.activeSelf) backingRoot.SetActive(true);

            backingImages.RemoveAll(im => im == null); // Image mit übergeordnetem Canvas zerstört

            // Without an active look panelImg is null and every image is left fully transparent,
            // only catching clicks.
            var panelImg = (InventoryLookActive() || MenuLookActive()) ? FindInventoryBackground() : null;
            var brt = (RectTransform)backingRoot.transform;
            // For an overlay canvas the camera must be null for RectTransformUtility.
            var cam = backingRootCanvas != null && backingRootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? backingRootCanvas.worldCamera : null;

            // The pool only grows; Images beyond the current count are deactivated below.
            while (backingImages.Count < backingApplied.Count)
            {
                var go = new GameObject("GroupHUD_BackingImage", typeof(RectTransform));
                go.transform.SetParent(backingRoot.transform, false);
                var im = go.AddComponent<Image>();
                var irt = im.rectTransform;
                irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 0.5f);
                irt.pivot = new Vector2(0f, 0f); // links unten
                backingImages.Add(im);
            }

            for (int i = 0; i < backingImages.Count; i++)
            {
                var im = backingImages[i];
                if (i >= backingApplied.Count)
                {
                    if (im.gameObject.activeSelf) im.gameObject.SetActive(false);
                    continue;
                }
                if (!im.gameObject.activeSelf) im.gameObject.SetActive(true);
                var bi = backingApplied[i];

                // barva takes the panel Image color, with alpha scaled by the item's Alpha clamped
                // to 0..1.
                Color barva = panelImg != null ? panelImg.color : new Color(0f, 0f, 0f, 0f);
                barva.a *= Mathf.Clamp01(bi.Alpha);
                // With a smooth frame the border-free inner sprite is stretched as a Simple image
                // over the card.
                var innerSp = panelImg != null && SmoothFrame ? InnerSprite(panelImg.sprite) : null;
                if (innerSp != null)
                {
                    im.sprite = innerSp;
                    im.type = Image.Type.Simple;
                    im.material = panelImg.material;
                    im.color = barva;
                    im.preserveAspect = false; // Box folgt der Karte
                }
                else if (panelImg != null)
                {
                    // Without an inner sprite the panel sprite is copied with its type and fill.
                    im.sprite = panelImg.sprite;
                    im.type = panelImg.type;
                    im.material = panelImg.material;
                    im.color = barva;
                    im.fillCenter = panelImg.fillCenter;
                    // A lower pixelsPerUnitMultiplier draws sliced borders larger, so dividing by
                    // Size follows the HUD scale; e.g. multiplier 1 and Size 2 give 0.5.
                    im.pixelsPerUnitMultiplier = Mathf.Max(0.01f, panelImg.pixelsPerUnitMultiplier / Mathf.Max(0.1f, bi.Size));
                }
                else
                {
                    // Still active with a clear color, so it can catch clicks.
                    im.sprite = null;
                    im.color = new Color(0f, 0f, 0f, 0f);
                }
                // Only raycast targets catch clicks, and only when blockClicksBehind is on and the
                // item has Block set.
                im.raycastTarget = blockClicksBehind.Value && bi.Block;

                // Rechteck: GUI-Koordinaten (oben links) → Backing-Root-Koordinaten
                Rect r = bi.R;
                Vector2 lo, hi;
                // GUI y starts at the top, screen y at the bottom; with Screen.height 1080 and r =
                // (100, 50, 200, 100), lo comes from (100, 930) and hi from (300, 980).
                RectTransformUtility.ScreenPointToLocalPointInRectangle(brt, new Vector2(r.x, Screen.height - r.yMax), cam, out lo);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(brt, new Vector2(r.xMax, Screen.height - r.y), cam, out hi);
                // The pivot is the lower-left corner, so lo is the position; both anchors are at
                // the same point, so sizeDelta is the full size.
                im.transform.localPosition = new Vector3(lo.x, lo.y, 0f);
                im.rectTransform.sizeDelta = hi - lo;
            }
        }

        // --- Menü: abgerundet, transparent --------------------------------------------------

        private void UpdateMenuBackground()
        {
            // The texture is rebuilt only when none exists or the clamped opacity changed.
            float a = Mathf.Clamp01(panelOpacity.Value * VanillaOpacity);
            if (menuTexture != null && Mathf.Approximately(menuStyleOpacity, a)) return;
            if (menuTexture != null)
            {
                // The old texture is taken out of uiTextures and destroyed before it is replaced.
                uiTextures.Remove(menuTexture);
                UnityEngine.Object.Destroy(menuTexture);
            }
            menuTexture = MakeRoundedTexture(new Color(CardFill.r, CardFill.g, CardFill.b, a), CardBorder);
            // All four window states get the texture so focus changes do not swap the background.
            menuWindowStyle.normal.background = menuTexture;
            menuWindowStyle.onNormal.background = menuTexture;
            menuWindowStyle.focused.background = menuTexture;
            menuWindowStyle.onFocused.background = menuTexture;
            menuStyleOpacity = a;
        }

        /// <summary>
        /// Reads the showSeparators mode; any value other than the three named ones hides
        /// separators.
        /// </summary>
        private bool SeparatorsVisible
        {
            get
            {
                string m = showSeparators.Value;
                // Counts as inside the inventory also while drawingWindow is 2 and the menu is
                // closing.
                bool inv = InventoryGui.IsVisible() || (drawingWindow == 2 && MenuClosing);
                if (m == "Always") return true;
                if (m == "OutsideInventory") return !inv;
                if (m == "InsideInventory") return inv;
                return false;
            }
        }

        /// <summary>
        /// Returns y + 9 whether or not a line is drawn, so hiding separators does not shift the
        /// layout; force ignores the setting.
        /// </summary>
        private float DrawSeparator(float x, float y, float w, bool draw = true, bool force = false)
        {
            if (!draw) return y + 9f;
            if (force || SeparatorsVisible)
                if (Event.current.type == EventType.Repaint)
                {
                    GUI.color = Fd(new Color(Gold.r, Gold.g, Gold.b, 0.35f));
                    // The line is 1 pixel high at y + 4, drawn only on Repaint.
                    GUI.DrawTexture(new Rect(x, y + 4, w, 1f), Texture2D.whiteTexture);
                    GUI.color = Fd(Color.white);
                }
            return y + 9f;
        }

        // --- Krone mit Juwelen ------------------------------------------------------------

        private Texture2D GetCrown()
        {
            // Built once and then returned from the cache.
            if (crownTexture != null) return crownTexture;
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color clear = new Color(0, 0, 0, 0);
            Color gold = new Color(1f, 0.78f, 0.25f, 1f);
            Color edge = new Color(0.55f, 0.35f, 0.05f, 1f);
            Color gem = new Color(0.85f, 0.15f, 0.15f, 1f);

            // xs and hs are control points of a piecewise-linear top edge; e.g. x = 8 lies between
            // 6 and 11, u = 0.4, h = Lerp(27, 17, 0.4) = 23, so column 8 is filled from y 4 to 23.
            float[] xs = { 3f, 6f, 11f, 16f, 21f, 26f, 29f };
            float[] hs = { 4f, 27f, 17f, 30f, 17f, 27f, 4f };

            var grid = new bool[32, 32];
            for (int x = 3; x <= 29; x++)
            {
                float h = 4f;
                for (int i = 0; i < xs.Length - 1; i++)
                    if (x >= xs[i] && x <= xs[i + 1])
                    {
                        float uA = (x - xs[i]) / (xs[i + 1] - xs[i]);
                        h = Mathf.Lerp(hs[i], hs[i + 1], uA);
                        break;
                    }
                int top = Mathf.RoundToInt(h);
                // Every column from x 3 to 29 is filled from y 4 up to its rounded height.
                for (int y = 4; y <= top; y++) grid[x, y] = true;
            }

            for (int x = 0; x < 32; x++)
                for (int y = 0; y < 32; y++)
                {
                    if (!grid[x, y]) { t.SetPixel(x, y, clear); continue; }
                    // A filled pixel with any empty neighbor gets the edge color; the checks
                    // against 0 and 31 come first and keep the neighbor lookups inside the array.
                    bool rand = x == 0 || y == 0 || x == 31 || y == 31
                        || !grid[x - 1, y] || !grid[x + 1, y] || !grid[x, y - 1] || !grid[x, y + 1];
                    t.SetPixel(x, y, rand ? edge : gold);
                }

            // Pixels in rows 5 to 8 with filled left and right neighbors get a darker band color.
            for (int x = 4; x <= 28; x++)
                for (int y = 5; y <= 8; y++)
                    if (grid[x, y] && grid[x - 1, y] && grid[x + 1, y])
                        t.SetPixel(x, y, new Color(0.9f, 0.65f, 0.15f, 1f));

            // Three 3×3 gem squares are drawn over the band, each centered on its coordinate pair.
            int[,] gems = { { 9, 7 }, { 16, 7 }, { 23, 7 } };
            for (int i = 0; i < 3; i++)
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        t.SetPixel(gems[i, 0] + dx, gems[i, 1] + dy, gem);

            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            // Apply uploads the SetPixel changes to the GPU.
            t.Apply();
            crownTexture = t;
            return crownTexture;
        }

        // Balken-Aussehen aus dem HUD übernehmen (Sprites & Farben)
        private void TryLoadHudBars()
        {
            // nextBarTry is set first, so a return for a missing Hud still waits 2 seconds before
            // the next try.
            nextBarTry = Time.time + 2f;
            var hud = UnityEngine.Object.FindObjectOfType<Hud>();
            if (hud == null)
                return;
            // The private original-color field is looked up by name and may be null.
            var origField = typeof(GuiBar).GetField("m_originalColor",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var fields = typeof(Hud).GetFields(System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            foreach (var f in fields)
            {
                if (f.FieldType != typeof(GuiBar))
                    continue;
                var nm = f.Name.ToLowerInvariant();
                // A field is used only if its lower-cased name contains "fast" and not "mount".
                if (!nm.Contains("fast") || nm.Contains("mount"))
                    continue; // nur die Spieler-Balken, nicht das Reittier
                BarLook look = null;
                if (nm.Contains("health"))
                    look = lookHealth;
                else if (nm.Contains("stamina"))
                    look = lookStamina;
                else if (nm.Contains("eitr"))
                    look = lookEitr;
                else if (nm.Contains("adrenaline"))
                    look = lookAdrenaline;
                // Fields that match none of the four stats are skipped.
                if (look == null)
                    continue;
                var bar = f.GetValue(hud) as GuiBar;
                if (bar == null)
                    continue;
                // Startfarbe bevorzugen, sonst GetColor()
                Color col = origField != null ? (Color)origField.GetValue(bar) : new Color(0f, 0f, 0f, 0f);
                // If the stored color is missing or has zero alpha, GetColor() is used; the color
                // is taken only if its alpha is above zero.
                if (col.a <= 0f)
                    col = bar.GetColor();
                if (col.a > 0f)
                    look.Color = col;
                var img = bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;
                if (img != null && img.sprite != null)
                    look.Sprite = img.sprite;
            }
            // barsLoaded is set once a Hud was found, even if no field matched.
            barsLoaded = true;
            Logger.LogInfo("Balken-Aussehen aus dem HUD übernommen.");
        }

        // --- Datenpaket des eigenen Spielers ------------------------------------------------

        private static string F(float f)
        {
            // "R" with invariant culture writes a value that TryF reads back unchanged, and never
            // uses ',' as the decimal mark, which would clash with the field separator.
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        private static bool TryF(string s, out float f)
        {
            // Parses with invariant culture, the counterpart of F.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        }

        // Trennzeichen des Pakets entfernen
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Strips all four payload separators so a name cannot split a field; null or empty
            // gives "".
            return s.Replace("|", "").Replace("#", "").Replace(",", "").Replace(";", "");
        }

        // Werte | Essen | Kraft | Effekte | Position | Zustand | Station oder Emote
        private static string BuildPayload(Player p)
        {
            // BuildPayload sections are split by '|', list items by '#', item fields by ',' and
            // numbers by ';'; the eight stats come in pairs of current and maximum.
            float[] stats =
            {
                p.GetHealth(), p.GetMaxHealth(), p.GetStamina(), p.GetMaxStamina(),
                p.GetEitr(), p.GetMaxEitr(), p.GetAdrenaline(), p.GetMaxAdrenaline(),
            };
            var sb = new StringBuilder();
            // E.g. full 25 health and 50 stamina with no eitr or adrenaline starts
            // "25;25;50;50;0;0;0;0|".
            sb.Append(string.Join(";", stats.Select(v => F(v)).ToArray()));
            sb.Append('|');

            bool first = true;
            foreach (var food in p.GetFoods())
            {
                if (food == null || food.m_item == null) continue;
                // The shared item name is used, else the food's own name.
                string name = !string.IsNullOrEmpty(food.m_item.m_shared.m_name) ? food.m_item.m_shared.m_name : food.m_name;
                UnityEngine.Sprite icon = null;
                // An exception from GetIcon leaves the icon name empty.
                try { icon = food.m_item.GetIcon(); } catch { }
                if (!first) sb.Append('#');
                first = false;
                // Each food is name, time, burn time, icon name.
                sb.Append(Clean(name)).Append(',').Append(F(food.m_time)).Append(',')
                    .Append(F(food.m_item.m_shared.m_foodBurnTime)).Append(',')
                    .Append(Clean(icon != null ? icon.name : ""));
            }
            sb.Append('|');

            StatusEffect power;
            float powerCooldown;
            // The power section is name and m_guardianPowerCooldown, or empty when there is no
            // power.
            p.GetGuardianPowerHUD(out power, out powerCooldown);
            if (power != null)
                sb.Append(Clean(power.m_name)).Append(',').Append(F(p.m_guardianPowerCooldown));
            sb.Append('|');

            first = true;
            foreach (var se in p.GetSEMan().GetStatusEffects())
            {
                if (se == null || se.m_hidden || string.IsNullOrEmpty(se.m_name)) continue;
                // Effects with m_ttl of 0 or less report 0 remaining time.
                float remaining = se.m_ttl > 0f ? se.GetRemaningTime() : 0f;
                string iconName = se.m_icon != null ? se.m_icon.name : "";
                if (!first) sb.Append('#');
                first = false;
                // Each effect is name, name hash, remaining time, total time, icon name, and "1"
                // or "0" for debuff.
                sb.Append(Clean(se.m_name)).Append(',')
                    .Append(se.NameHash().ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(F(remaining)).Append(',').Append(F(se.m_ttl)).Append(',')
                    .Append(Clean(iconName)).Append(',').Append(IsDebuff(se) ? "1" : "0");
                // Each internal effect name is logged only when Add returns true, that is the
                // first time it is seen.
                if (instance != null && instance.logEffectNames.Value && instance.loggedEffectNames.Add(se.name))
                    instance.Logger.LogInfo("Effekt: intern='" + se.name + "' typ=" + se.GetType().Name
                        + " anzeige='" + se.m_name + "' debuff=" + IsDebuff(se));
            }

            Vector3 pos = p.transform.position;
            // Position is x;y;z.
            sb.Append('|').Append(F(pos.x)).Append(';').Append(F(pos.y)).Append(';').Append(F(pos.z));
            PlayerState state = CurrentState(p);
            // The state is written as its integer value.
            sb.Append('|').Append(((int)state).ToString(CultureInfo.InvariantCulture));
            // Station state sends the station name set by CurrentState, any other state the emote;
            // only '|' and '#' are removed from this last section.
            string token = state == PlayerState.Station ? currentStationToken : CurrentEmote(p);
            sb.Append('|').Append((token ?? "").Replace("|", "").Replace("#", ""));
            return sb.ToString();
        }

        private static string CurrentEmote(Player p)
        {
            try
            {
                // The reflection lookup runs once; a null result is kept and makes every later
                // call return "".
                if (!emoteVarLookedUp)
                {
                    emoteVarField = typeof(ZDOVars).GetField("s_emote", System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    emoteVarLookedUp = true;
                }
                if (emoteVarField == null) return "";
                var nview = p.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return "";
                // Reads the emote string from the player's ZDO under the key held in that static
                // field, with "" as default.
                return nview.GetZDO().GetString((int)emoteVarField.GetValue(null), "") ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the weapon's skill type name, such as "Pickaxes", or "" when there is no weapon.
        /// </summary>
        private static string WeaponSkill(Player p)
        {
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return "";
            return weapon.m_shared.m_skillType.ToString();
        }

        // parameterlose Player-Methode per Reflexion aufrufen (einmal nachgeschlagen)
        private static object CallPlayer(Player p, string method)
        {
            System.Reflection.MethodInfo mi;
            // The method is looked up once per name, null included, and the found or not-found
            // result is logged once.
            if (!playerMethods.TryGetValue(method, out mi))
            {
                mi = typeof(Player).GetMethod(method, System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                playerMethods[method] = mi;
                if (instance != null)
                {
                    if (mi == null)
                        instance.Logger.LogWarning("Zustand: Player." + method + "() nicht gefunden – dieser Zustand wird nicht angezeigt.");
                    else
                        instance.Logger.LogInfo("Zustand: Player." + method + "() gefunden.");
                }
            }
            if (mi == null) return null;
            // Exceptions from the call give null.
            try { return mi.Invoke(p, null); }
            catch { return null; }
        }

        private static bool PlayerFlag(Player p, string method)
        {
            object r = CallPlayer(p, method);
            // True only if the method returned a boxed bool true.
            return r is bool && (bool)r;
        }

        /// <summary>
        /// Updates the static combat, mining, wood and movement timestamps that CurrentState
        /// compares against Time.time; errors are swallowed.
        /// </summary>
        private static void TrackActivity(Player p)
        {
            try
            {
                float now = Time.time;
                bool building = PlayerFlag(p, "InPlaceMode");
                string skill = WeaponSkill(p);

                // Kampf: Lebenspunkte sinken, ohne dass das Maximum sinkt
                float health = p.GetHealth();
                float maxHealth = p.GetMaxHealth();
                // A health drop of more than 0.5 counts as combat only if max health did not also
                // drop; e.g. 100 to 90 with max 100 is combat, while a drop because max fell from
                // 110 to 100 is not. A negative lastHealth skips the first sample.
                if (lastHealth >= 0f && health < lastHealth - 0.5f && maxHealth >= lastMaxHealth - 0.5f)
                    lastCombatTime = now;
                lastHealth = health;
                lastMaxHealth = maxHealth;
                if (PlayerFlag(p, "IsBlocking"))
                    lastCombatTime = now;
                // Attacks outside build mode mark mining with pickaxes, wood with axes, and combat
                // for any skill but fishing.
                if (p.InAttack() && !building)
                {
                    if (skill == "Pickaxes") lastMiningTime = now;
                    else if (skill == "Axes") lastWoodTime = now;
                    else if (skill != "Fishing") lastCombatTime = now;
                }
                Vector3 posWell = p.transform.position;
                Quaternion rotWell = p.transform.rotation;
                // Moving more than 0.2 units (squared 0.04), turning more than 2 degrees,
                // attacking or having the inventory open resets the idle timer.
                if ((posWell - lastAfkPos).sqrMagnitude > 0.04f || Quaternion.Angle(rotWell, lastAfkRot) > 2f
                    || p.InAttack() || InventoryGui.IsVisible())
                {
                    lastMoveTime = now;
                    lastAfkPos = posWell;
                    lastAfkRot = rotWell;
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks states in a fixed priority order and returns the first match; with no match or an
        /// exception it returns None.
        /// </summary>
        private static PlayerState CurrentState(Player p)
        {
            try
            {
                float now = Time.time;
                bool building = PlayerFlag(p, "InPlaceMode");
                string skill = WeaponSkill(p);
                // Without an instance the defaults are 8 seconds of combat and 180 seconds until
                // idle.
                float combatHold = instance != null ? instance.combatStateSeconds.Value : 8f;
                float afkHold = instance != null ? instance.afkMinutes.Value * 60f : 180f;

                if (p.IsSleeping()) return PlayerState.Sleeping;
                if (p.InBed()) return PlayerState.InBed;
                // A combatHold of 0 or less turns the combat state off.
                if (combatHold > 0f && now - lastCombatTime < combatHold) return PlayerState.Combat;
                if (CallPlayer(p, "GetControlledShip") != null) return PlayerState.Helm;
                if (PlayerFlag(p, "IsRiding")) return PlayerState.Riding;
                if (p.IsSwimming()) return PlayerState.Swimming;
                // The station is looked up only while the inventory is open; its name is stored
                // for BuildPayload.
                CraftingStation st = InventoryGui.IsVisible()
                    ? CallPlayer(p, "GetCurrentCraftingStation") as CraftingStation : null;
                if (st != null && !string.IsNullOrEmpty(st.m_name)) { currentStationToken = st.m_name; return PlayerState.Station; }
                if (building)
                {
                    ItemDrop.ItemData bw = p.GetCurrentWeapon();
                    // Build mode counts as Cultivating when the held item is "$item_cultivator",
                    // otherwise Building.
                    return bw != null && bw.m_shared != null && bw.m_shared.m_name == "$item_cultivator"
                        ? PlayerState.Cultivating : PlayerState.Building;
                }
                if (skill == "Fishing") return PlayerState.Fishing;
                // Mining and woodcutting last 4 seconds after the last such attack.
                if (now - lastMiningTime < 4f) return PlayerState.Mining;
                if (now - lastWoodTime < 4f) return PlayerState.Woodcutting;
                // Idle when no movement for afkHold seconds; an afkHold of 0 or less turns this
                // off.
                if (afkHold > 0f && now - lastMoveTime >= afkHold) return PlayerState.Afk;
                if (p.IsSitting()) return PlayerState.Sitting;
                if (CurrentEmote(p).Length > 0) return PlayerState.Emote;
            }
            catch { }
            return PlayerState.None;
        }
    }
}
