using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GroupHUD
{
  public partial class GroupHUDPlugin : BaseUnityPlugin
  {
    private void OnGUIInner()
    {
      if (Event.current.type == EventType.Repaint)
      {
        // Per-frame state resets on the Repaint pass. IMGUI calls OnGUI several times per frame
        // (Layout, input, Repaint), so clearing here lets the other passes of the next frame fill
        // it again.
        NavSwap();
        backingPanelSeen = false;
        backingMenuSeen = false;
        backingAlertsSeen = false;
        backingPanel.Clear();
        backingMenu.Clear();
        // A hover title lasts only if something set it since the previous Repaint. Otherwise it is
        // dropped.
        if (!hoverSetThisFrame) hoverTitle = null;
        hoverSetThisFrame = false;
      }
      screenMouse = Event.current.mousePosition;
      if (Player.m_localPlayer == null || !modEnabled.Value) return;

      HandleResizeDrag();
      HandleScrollDrag();

      // Alerts cut out of the other windows; drawn first, on top
      alertScreenRects.Clear();
      if (alerts.Count > 0) { EnsureStyles(); DrawAlerts(); }

      if (mapCloseButton.Value) DrawMapCloseButton();

      // Hidden together with the vanilla HUD
      if (followVanillaHud.Value && !VanillaHudVisible()) return;
      DrawLookInviteHint();
      DrawPings();

      // Never draw over the game menu, so its mouse and wheel events can't fall through to us.
      if (Menu.IsVisible())
      {
        // While the game menu is visible, only mouse and wheel events stop here. Layout and
        // Repaint still continue.
        if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) return;
      }
      // Keyboard events are left to the game.
      if (Event.current.isKey) return;

      DrawVanillaHudTooltip();
      DrawExtraSlotsFrame();

      var own = Own;
      var members = Members(own);
      panelMemberCount = members.Count;
      bool panelShown = showPanel.Value && members.Count > 0 && (showPanelOnMap.Value || !LargeMapOpen());
      bool menuShown = showMenu.Value && MenuOnScreen;
      if (!panelShown && !menuShown)
      {
        lastVisible.Clear();
        return;
      }

      EnsureStyles();
      float panelScale = EffectiveScale();
      float menuScale = MenuScaleNow;
      curPanelScale = panelScale;
      curMenuScale = menuScale;
      if (menuShown && Event.current.type == EventType.Layout) UpdateMenuColumns();
      panelTargetHeight = panelNaturalHeight;
      menuTargetHeight = MenuHeightNow(MenuBackingKey());

      // Forget drag state when the button is no longer physically down
      if (Event.current.rawType == EventType.MouseUp || Event.current.rawType == EventType.MouseDown)
      { dragRawKey = null; pressedKey = null; manualKey = null; manualMoving = false; }
      // A MouseUp can be missed, for example when it is consumed before reaching us. Checking the
      // physical button on Repaint keeps a stale drag or press from sticking.
      if (Event.current.type == EventType.Repaint
          && (pressedKey != null || dragRawKey != null || manualKey != null || manualMoving)
          && !LeftMouseHeld())
      { dragRawKey = null; pressedKey = null; manualKey = null; manualMoving = false; }

      // Top window under the cursor gets the raise on MouseDown (GUI.Window handles its own)
      if (Event.current.rawType == EventType.MouseDown)
        for (int i = lastVisible.Count - 1; i >= 0; i--)
          if (lastVisible[i].Value.Any(r => r.Contains(screenMouse)))
          {
            // lastVisible is in draw order, so scanning from the end finds the topmost window.
            // Testing its cut pieces, not its full rect, sends a click on a covered part to the
            // window that covers it.
            BringToTop(lastVisible[i].Key);
            pressedKey = lastVisible[i].Key;
            // Manual-move fallback while the inventory is open: the clicked window follows the
            // mouse delta from press to release; released without crossing the drag threshold
            // it stays a plain click.
            if (Event.current.button == 0 && !lockWindows.Value && InventoryGui.IsVisible())
            {
              manualKey = lastVisible[i].Key;
              manualMouse = screenMouse;
              manualStartSet = false;
              manualMoving = false;
            }
            break;
          }

      ResolveDefaultPositions(menuScale);

      var wins = new List<WinEntry>();
      if (panelShown)
      {
        if (panelLinked.Value)
          PlanPanel(members, panelScale);
        else
        {
          planActive = false; fitBarsOnly = false; fitScale = 1f;
        }
        if (panelLinked.Value && planActive)
        {
          float eff = panelScale * fitScale; // fit pass may shrink below the slider scale
          curPanelScale = eff;                // scale the rows draw at inside the window
          // planRectScreen is in screen pixels, and dividing by eff gives window units under the
          // scaled matrix. For example, x = 300 at eff 1.5 becomes 200.
          var screenR = new Rect(planRectScreen.x / eff, planRectScreen.y / eff, planW, planH);
          panelRect = screenR;               // screen rect for overlap checks
          var baseR = new Rect(panelX.Value / eff, panelY.Value / eff, planW, planH);
          wins.Add(new WinEntry { Key = "panel", Id = WindowId, Rect = screenR, BaseRect = baseR, Scale = eff, Func = DrawWindow });
        }
        else if (panelLinked.Value)
        {
          // No plan: draw at the stored position, clamped to the screen
          float maxX = Mathf.Max(0f, Screen.width / panelScale - panelNaturalWidth);
          // A minimum of 20 units of height is used for clamping, so a zero-height panel still
          // stays on screen.
          float maxY = Mathf.Max(0f, Screen.height / panelScale - Mathf.Max(20f, panelTargetHeight));
          var fbR = new Rect(Mathf.Clamp(panelX.Value / panelScale, 0, maxX), Mathf.Clamp(panelY.Value / panelScale, 0, maxY),
            panelNaturalWidth, panelTargetHeight);
          panelRect = fbR;
          wins.Add(new WinEntry { Key = "panel", Id = WindowId, Rect = fbR, BaseRect = fbR, Scale = panelScale, Func = DrawWindow });
        }
        else
        {
          cardWindows.Clear();
          for (int i = 0; i < members.Count; i++)
          {
            var player = members[i].Value;
            if (!cardHeights.TryGetValue(player, out var h)) h = 60f;
            var pos = CardPosition(player, i, panelScale);
            // Max(0, …) keeps the clamp range valid when a card is larger than the screen; the
            // card then pins to 0.
            var cardRect = new Rect(Mathf.Clamp(pos.x / panelScale, 0, Mathf.Max(0, Screen.width  / panelScale - PanelWidth)),
                                    Mathf.Clamp(pos.y / panelScale, 0, Mathf.Max(0, Screen.height / panelScale - h)), PanelWidth, h);
            // Card ids follow member order, so an id can point to another member after the order
            // changes. cardWindows is rebuilt every frame to map ids back.
            var id = CardWindowBase + i;
            cardWindows[id] = members[i];
            wins.Add(new WinEntry { Key = "card:" + player, Id = id, Rect = cardRect, BaseRect = cardRect, Scale = panelScale, Func = DrawCardWindow });
          }
        }
      }
      if (menuShown)
      {
        // Menu slides out beside the inventory
        var baseBox = MenuBaseRect(menuScale, menuTargetHeight);
        var slide = MenuSlideOffset(baseBox, menuScale);
        if (Event.current.type == EventType.Repaint)
        {
          lastMenuBase = baseBox; lastMenuScale = menuScale; lastMenuSlide = slide; lastMenuValid = true;
        }
        var menuRectS = new Rect(baseBox.x + slide.x, baseBox.y + slide.y, baseBox.width, baseBox.height);
        menuRect = menuRectS;
        wins.Add(new WinEntry { Key = "menu", Id = MenuWindowId, Rect = menuRectS, BaseRect = baseBox, Scale = menuScale, Func = DrawMenu });
      }

      // Chest-vs-window overlap: cut the window out of the chest overlap, or push the window aside.
      Rect chestR = default; bool chestThere = chestOverlap.Value != "Off" && ContainerScreenRect(out chestR);
      // The rect is reset when there is no chest, so no stale value from the out parameter is
      // used.
      if (!chestThere) chestR = default;
      // Windows step aside from the top HUD elements (minimap etc.)
      if (avoidVanillaHud.Value && VanillaHudBlock(out var hudR))
        foreach (var w in wins) if (!(planActive && w.Key == "panel")) AvoidHud(w, hudR);
      if (chestThere && chestOverlap.Value == "MoveAside")
        foreach (var w in wins) if (!(planActive && w.Key == "panel")) AvoidRect(w, chestR);
      // Inventory open: cards additionally clear the inventory's UI blockers
      if (InventoryGui.IsVisible() && wins.Any(w => w.Key.StartsWith("card:")))
      {
        var invS = new List<Rect>(); var invCut = new List<Rect>();
        UiBlockers(true, invS, invCut);
        foreach (var w in wins) if (w.Key.StartsWith("card:")) foreach (var b in invCut) AvoidRect(w, b);
      }

      bool chestOnTop = chestThere && ChestOnTop;
      if (Event.current.type == EventType.Repaint)
        foreach (var w in wins) if (w.Key == "menu") menuDrawnAside = w.Rect != w.BaseRect && menuProgress >= 1f;
      chestScreenRect = chestOnTop ? chestR : default;

      if (manualMoving || dragRawKey != null || Event.current.type == EventType.Layout) UpdateVanillaSnap();

      // New windows enter the stack at the bottom; the menu enters on top
      foreach (var w in wins.Where(x => !zOrder.Contains(x.Key)))
      {
        // The sort puts lower zOrder indices first and draws them first. Inserting at 0 therefore
        // puts new windows at the bottom, while adding the menu at the end puts it on top.
        if (w.Key == "menu") zOrder.Add(w.Key); else zOrder.Insert(0, w.Key);
      }
      wins.Sort((a, b) => zOrder.IndexOf(a.Key).CompareTo(zOrder.IndexOf(b.Key)));

      lastVisible.Clear();
      menuScreenKnown = false;

      var vTip = VanillaTooltipRect(out var tipR);
      for (int i = 0; i < wins.Count; i++)
      {
        var w = wins[i];
        var s = ScaledRect(w.Rect, w.Scale);
        var pieces = new List<Rect> { s };

        // A dragged or pressed window is cut only by alerts. It stays whole over the other windows
        // and the chest.
        bool onTop = (dragRawKey == w.Key || pressedKey == w.Key); // window dragged or pressed this frame
        if (onTop)
        {
          foreach (var ar in alertScreenRects)
            if (s.Overlaps(ar)) { w.ChestCut = true; pieces = SubtractRect(pieces, ar); }
          w.Pieces = pieces;
          if (w.Key == "menu") { menuScreenRect = s; menuScreenKnown = true; }
          winRects[w.Id] = w.Rect;
          winScales[w.Id] = w.Scale;
          winZ[w.Id] = i;
          lastVisible.Add(new KeyValuePair<string, List<Rect>>(w.Key, pieces));
        }
        else
        {
          if (chestOnTop && s.Overlaps(chestR))
          {
            w.ChestCut = true;
            pieces = SubtractRect(pieces, chestR);
          }
          foreach (var ar in alertScreenRects)
            if (s.Overlaps(ar)) { w.Covered = true; pieces = SubtractRect(pieces, ar); }
          // Vanilla tooltip under the cursor is cut out of our windows like another window
          if (vTip && s.Overlaps(tipR)) { w.Covered = true; pieces = SubtractRect(pieces, tipR); }
          // Only windows later in the list, which are higher in the stack, cut this one.
          for (int j = i + 1; j < wins.Count; j++)
          {
            var other = ScaledRect(wins[j].Rect, wins[j].Scale);
            if (s.Overlaps(other)) { w.Covered = true; pieces = SubtractRect(pieces, other); }
          }
          w.Pieces = pieces;
          if (w.Key == "menu") { menuScreenRect = s; menuScreenKnown = true; }
          winRects[w.Id] = w.Rect;
          winScales[w.Id] = w.Scale;
          winZ[w.Id] = i;
          lastVisible.Add(new KeyValuePair<string, List<Rect>>(w.Key, pieces));
        }
      }

      if (Event.current.type == EventType.Repaint)
      {
        drawnPanelKey = PanelBackingKey(); // the backing for what was just drawn (DrawWindow)
        drawnMenuKey = MenuBackingKey();   // next frame's height animation reads the backing
      }

      var saved = GUI.matrix;
      // Pad move: candidates in draw order (menu last); the selected window steps on Layout
      if (Event.current.type == EventType.Layout)
      {
        padMoveCandidates.Clear();
        // Pad candidates run left to right, then top to bottom, with the menu always last.
        foreach (var w in wins.Where(x => x.Key != "menu").OrderBy(x => x.Rect.x).ThenBy(x => x.Rect.y))
          padMoveCandidates.Add(w.Key);
        if (wins.Any(x => x.Key == "menu")) padMoveCandidates.Add("menu");
        if (padMoveKey != null)
        {
          if (!padMoveCandidates.Contains(padMoveKey))
          {
            // If the selected window has vanished, selection falls back to the first candidate and
            // the raw pad position is reset.
            padMoveKey = padMoveCandidates.Count > 0 ? padMoveCandidates[0] : null;
            padRawSet = false;
          }
          var padWin = wins.FirstOrDefault(x => x.Key == padMoveKey);
          if (padWin != null) PadMoveStep(padWin, wins);
        }
      }

      foreach (var w in wins)
      {
        // Each window draws under its own scale, and its rects are in unscaled window units.
        GUI.matrix = Matrix4x4.Scale(new Vector3(w.Scale, w.Scale, 1f));
        if (w.Key == "menu") UpdateMenuBackground(); // sits on the window's own matrix
        if (w.Covered)
        {
          // Window (partly) covered: draw its visible pieces directly, no window.
          if (Event.current.type == EventType.Repaint) DrawClipped(w);
          if (manualKey == w.Key && !otherUiOnTop) ManualDragStep(w, wins);
        }
        else
        {
          var fn = w.Func;
          if (w.ChestCut) // chest hole baked in
          {
            var cut = w;
            // This wrapper draws the window with the chest hole cut out.
            fn = (id) => DrawChestCut(cut, id);
          }
          // GUI.Window returns the rect after its own drag handling. A changed position means
          // IMGUI dragged the window in this event.
          var prev = GUI.Window(w.Id, w.Rect, fn, GUIContent.none, GUIStyle.none);
          if (otherUiOnTop) GUI.BringWindowToBack(w.Id); // vanilla inventory etc. stays over the HUD
          else if (manualKey == w.Key) ManualDragStep(w, wins);
          else if (prev.x != w.Rect.x || prev.y != w.Rect.y)
          {
            configDirty = true;
            BringToTop(w.Key);
            // dragRaw is the grab offset in window units, taken once per drag so the window keeps
            // its grab point. For example, mouse (450,300) at scale 1.5 gives (300,200); with the
            // window at (280,190), the offset is (20,10).
            if (dragRawKey != w.Key) { dragRawKey = w.Key; dragRaw = screenMouse / w.Scale - new Vector2(prev.x, prev.y); }
            var r = SnapToOthers(w, new Rect(screenMouse.x / w.Scale - dragRaw.x, screenMouse.y / w.Scale - dragRaw.y, prev.width, prev.height), wins);
            // The snapped move is applied to BaseRect, so the stored position excludes avoidance
            // and slide offsets. It is then multiplied back to screen pixels.
            float bx = w.BaseRect.x + r.x - w.Rect.x, by = w.BaseRect.y + r.y - w.Rect.y;
            if (w.Key == "panel") { panelX.Value = bx * w.Scale; panelY.Value = by * w.Scale; }
            else if (w.Key == "menu") { menuX.Value = bx * menuScale; menuY.Value = by * menuScale; }
            else SetCardPos(w.Key.Substring(5), new Vector2(bx * panelScale, by * panelScale));
          }
        }
      }
      // Alerts sit above all windows unless other UI is on top
      if (alertScreenRects.Count > 0 && !otherUiOnTop) GUI.BringWindowToFront(AlertWindowId);
      if (panelShown && showTooltips.Value)
      {
        GUI.matrix = Matrix4x4.Scale(new Vector3(panelScale, panelScale, 1f));
        DrawTooltipWindow(panelScale);
      }
      DrawHintWindow();
      GUI.matrix = saved;
      DrawControllerKeyHint(menuScale);

      // Config is saved once on release, not on every drag event.
      if (configDirty && Event.current.rawType == EventType.MouseUp) { Config.Save(); configDirty = false; }
    }

    // Manual window drag: while a pressed window hasn't crossed the drag threshold, this only
    // watches the mouse. Past the threshold the window follows absolutely — start rect + (mouse now −
    // mouse at press) ÷ scale — and saves like a regular drag; the event is consumed while moving.
    private void ManualDragStep(WinEntry w, List<WinEntry> wins)
    {
      // The start rect is captured on the first step after a press, because the press resets
      // manualStartSet.
      if (!manualStartSet) { manualStart = w.Rect; manualStartSet = true; }
      var delta = screenMouse - manualMouse;
      // Never start a move while another control, scroll or resize owns the mouse
      bool otherUi = GUIUtility.hotControl != 0 || activeScroll != null || panelResize.Active || menuResize.Active;
      // A move starts past 4 pixels (16 squared). Once it is moving, other controls can no longer
      // stop it.
      if (Event.current.rawType == EventType.MouseDrag && (manualMoving
          || (!otherUi && delta.sqrMagnitude > 16f)))
      {
        manualMoving = true;
        dragRawKey = w.Key;
        BringToTop(w.Key);
        // The 0.1 floor keeps the delta division finite at a zero scale.
        float deffS = Mathf.Max(0.1f, w.Scale);
        var r = new Rect(manualStart.x + delta.x / deffS, manualStart.y + delta.y / deffS, w.Rect.width, w.Rect.height);
        r = SnapToOthers(w, r, wins);
        float bx = w.BaseRect.x + r.x - w.Rect.x, by = w.BaseRect.y + r.y - w.Rect.y;
        if (w.Key == "panel") { panelX.Value = bx * deffS; panelY.Value = by * deffS; }
        else if (w.Key == "menu") { menuX.Value = bx * deffS; menuY.Value = by * deffS; }
        else SetCardPos(w.Key.Substring(5), new Vector2(bx * deffS, by * deffS));
        configDirty = true;
        // Consuming the event keeps other controls from acting on the same drag.
        Event.current.Use();
      }
    }

    // ----- invite keys -----

    private bool InviteKeysActive
    {
      get
      {
        if (pendingInvite == null || !modEnabled.Value || Player.m_localPlayer == null) return false;
        if (Menu.IsVisible() || TypingInText() || LargeMapOpen()) return false;
        // open inventory: keyboard keys still count
        if (InventoryGui.IsVisible() && ControllerInUse()) return false;
        // On a controller the keys are always active. On a keyboard a bound key is required.
        return ControllerInUse() ? true : inviteKey.Value.MainKey != KeyCode.None;
      }
    }

    // Inventory open: the invite key is swallowed so an accept or decline doesn't also toggle
    // the inventory; a release still draining after an accept/decline keeps the swallow going.
    private bool InviteKeyHeldInInventory()
    {
      if (inviteSwallowUntil > 0f && InventoryGui.IsVisible())
      {
        var k = inviteKey.Value;
        // Each frame the key is held or released, the deadline moves forward. The swallow ends
        // only once the key has been idle past it.
        if (k.MainKey != KeyCode.None && (k.IsPressed() || k.IsUp())) inviteSwallowUntil = Time.unscaledTime + 0.3f;
        if (Time.unscaledTime < inviteSwallowUntil) return true;
        inviteSwallowUntil = -1f;
      }
      if (!InventoryGui.IsVisible() || !InviteKeysActive) return false;
      var key = inviteKey.Value;
      return key.MainKey != KeyCode.None && (key.IsPressed() || key.IsUp());
    }

    private string InviteKeyHint()
    {
      return string.Format(Tr("[{0}] accept · hold [{0}] decline", "[{0}] annehmen · [{0}] halten ablehnen"), LookInviteKeyText());
    }

    // Key tag in vanilla's hover-text look; on a controller the game's localized Use key
    private string VanillaKeyTag()
    {
      string key = inviteKey.Value.ToString();
      if (ControllerInUse())
      {
        key = "A";
        try
        {
          if (Localization.instance != null)
          {
            var loc = Localization.instance.Localize("$KEY_Use");
            // A result equal to the token is treated as unresolved, so "A" is kept.
            if (!string.IsNullOrEmpty(loc) && loc != "$KEY_Use") key = loc;
          }
        }
        catch { }
      }
      // a sprite tag stands on its own, without brackets and color
      return ("[<color=yellow><b>" + key + "</b></color>]")
        .Replace("[<color=yellow><b><sprite=", "<sprite=").Replace("\"></b></color>]", "\">");
    }

    private void UpdateInviteKeys()
    {
      // Invite alert sub line tracks the key and the remaining time
      if (pendingInvite != null)
      {
        // The sub line is rebuilt on every call so the countdown stays current.
        var sub = InviteKeyHint()
          + " · " + Tr("or in the inventory", "oder im Inventar") + " · " + SecondsLeft(pendingInvite.Time, InviteTimeout);
        foreach (var a in alerts) if (a.Key == InviteAlertKey) a.Sub = sub;
      }

      // Leaving the active state drops any press in flight.
      if (!InviteKeysActive) { inviteKeyDownTime = -1f; return; }
      bool pad = ControllerInUse();
      var key = inviteKey.Value;
      bool down = pad ? ZInput.GetButtonDown("JoyUse") : key.MainKey != KeyCode.None && key.IsDown();
      bool held = pad ? ZInput.GetButton("JoyUse") : key.MainKey != KeyCode.None && key.IsPressed();
      if (down) inviteKeyDownTime = Time.time;
      // Only a press that began while the keys were active counts. A key already held before that
      // does not accept on release.
      if (inviteKeyDownTime < 0f) return; // no press of ours in flight
      // Hold = decline; release before the threshold = accept
      if (held)
      {
        if (Time.time - inviteKeyDownTime >= InviteDeclineHold)
        {
          inviteKeyDownTime = -1f;
          SwallowInviteKey();     // else the inventory toggles on the same key
          DeclineInvite();
        }
      }
      else
      {
        // The first frame without the key held, before the hold threshold, accepts the invite.
        inviteKeyDownTime = -1f;
        SwallowInviteKey();
        AcceptInvite();
      }
    }
    /// <summary>
    /// The 0.4 s swallow applies only with the inventory open.
    /// </summary>
    private void SwallowInviteKey() { if (InventoryGui.IsVisible()) inviteSwallowUntil = Time.unscaledTime + 0.4f; }

    // Look-to-invite: with an open invite, looking at the inviter arms accept/decline; otherwise
    // the player looked at (not yet in the group) is invited with the key.
    private void UpdateLookInvite()
    {
      lookTarget = null;
      lookAccept = false;
      if (InviteKeysActive)
      {
        var me = Player.m_localPlayer;
        var inviter = me != null ? LookedAtPlayer(me) : null;
        // Accept or decline is armed only when the looked-at player's name equals the inviter's
        // name.
        if (inviter != null && inviter.GetPlayerName() == pendingInvite.Name)
        {
          lookTarget = inviter;
          lookName = pendingInvite.Name;
          lookPeer = pendingInvite.Leader;
          lookAccept = true;
        }
        // While an invite is pending, no outgoing invite is offered.
        return;
      }
      var key = inviteKey.Value;
      bool pad = ControllerInUse();
      if ((key.MainKey == KeyCode.None && !pad) || !modEnabled.Value) return;
      var local = Player.m_localPlayer;
      if (local == null || InventoryGui.IsVisible() || Menu.IsVisible() || TypingInText() || LargeMapOpen()) return;
      if (VanillaHoverBusy(local)) return;
      // only a leader (or someone without a group) invites
      if (group != null && group.Leader != Own) return;
      var target = LookedAtPlayer(local);
      if (target == null) return;
      string name = target.GetPlayerName();
      long peer = 0L;
      foreach (var op in OnlinePlayers())
        if (op.Value == name && op.Key != Own) { peer = op.Key; break; }
      // 0 means no online peer has that name.
      if (peer == 0L) return;
      if (group != null && group.Find(peer) != null) return; // already a member
      lookTarget = target;
      lookPeer = peer;
      lookName = name;
      bool pressed = pad ? ZInput.GetButtonDown("JoyUse") : key.MainKey != KeyCode.None && key.IsDown();
      // A positive remaining time is a cooldown for an invite already sent to this peer.
      if (pressed && OutgoingRemaining(peer) <= 0f) Invite(peer, name);
    }

    private bool ControllerInUse()
    {
      // If the gamepad query throws, it counts as no controller.
      try { return controllerSupport.Value && ZInput.IsGamepadActive(); }
      catch { return false; }
    }

    // Short key name for hint lines: the bound key, or on a controller the Use button's name
    // taken out of the game's sprite tag
    private string LookInviteKeyText()
    {
      if (!ControllerInUse()) return inviteKey.Value.ToString();
      try
      {
        if (Localization.instance != null)
        {
          var loc = Localization.instance.Localize("$KEY_Use");
          if (!string.IsNullOrEmpty(loc) && loc != "$KEY_Use")
          {
            // Plain text is used as it is. Rich text has its name attribute parsed.
            if (loc.IndexOf('<') < 0) return loc;
            var m = Regex.Match(loc, "name=\"([^\"]+)\"");
            if (m.Success)
            {
              var btn = m.Groups[1].Value;
              // Prefixes are tried in order, each stripped at most once. For example, "JoyButtonA"
              // becomes "ButtonA" and then "A". Names longer than 8 fall back to "X".
              foreach (var prefix in new[] { "Joy", "joy", "Button", "button", "_" })
                if (btn.StartsWith(prefix) && btn.Length > prefix.Length) btn = btn.Substring(prefix.Length);
              if (btn.Length > 0 && btn.Length <= 8) return btn;
            }
          }
        }
      }
      catch { }
      return "X";
    }

    // A vanilla hover object with hover text (door, chest, …) keeps the Use key for itself
    private static bool VanillaHoverBusy(Player me)
    {
      // The reflection lookup runs once. A missing method means the hover is never busy.
      if (!hoverObjectLooked)
      {
        hoverObjectMethod = AccessTools.Method(typeof(Player), "GetHoverObject");
        hoverObjectLooked = true;
      }
      if (hoverObjectMethod == null) return false;
      try
      {
        var obj = hoverObjectMethod.Invoke(me, null) as GameObject;
        // Looking at a player's collider does not count as a busy hover.
        if (obj == null || obj.GetComponentInParent<Player>() != null) return false;
        var hov = obj.GetComponentInParent<Hoverable>();
        return hov != null && !string.IsNullOrEmpty(hov.GetHoverText());
      }
      catch { return false; }
    }

    private static Player LookedAtPlayer(Player me)
    {
      var cam = Camera.main;
      if (cam == null) return null;
      // Nearest hits first: a player directly under the crosshair within 10 m
      var hits = Physics.RaycastAll(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), 60f, -1, QueryTriggerInteraction.Ignore);
      // RaycastAll returns hits in no particular order, so they are sorted nearest first.
      Array.Sort(hits, (p, q) => p.distance.CompareTo(q.distance));
      foreach (var h in hits)
      {
        if (h.collider == null) continue;
        var pl = h.collider.GetComponentInParent<Player>();
        if (pl == me) continue;
        if (pl != null && Vector3.Distance(pl.transform.position, me.transform.position) <= LookInviteRange) return pl;
        // Only the nearest non-self hit is checked. Anything else, including a player beyond 10 m,
        // ends the ray test.
        break; // nearest blocker isn't a player in range
      }
      // Otherwise the nearby player whose name heights sit closest to the screen centre
      float aspect = cam.pixelHeight > 0 ? (float)cam.pixelWidth / cam.pixelHeight : (float)Screen.width / Mathf.Max(1, Screen.height);
      Player best = null;
      float bestDist = float.MaxValue;
      foreach (var p in Player.GetAllPlayers())
      {
        if (p == null || p == me) continue;
        var pos = p.transform.position;
        if (Vector3.Distance(pos, me.transform.position) > LookInviteRange) continue;
        foreach (var height in lookNameHeights)
        {
          var vp = cam.WorldToViewportPoint(pos + Vector3.up * height);
          // Points behind the camera are skipped.
          if (vp.z <= 0f) continue;
          float d = new Vector2((vp.x - 0.5f) * aspect, vp.y - 0.5f).magnitude;
          // The accepted radius is 0.035 of the viewport height around the centre.
          if (d < 0.035f && d < bestDist) { bestDist = d; best = p; }
        }
      }
      // The fallback pick must also pass the InSight check.
      if (best == null || !InSight(cam, me, best)) return null;
      return best;
    }

    private string LookInviteHoverText()
    {
      if (lookTarget == null) return null;
      string tag = VanillaKeyTag();
      if (lookAccept)
        return lookName + "\n" + tag + " " + T("Annehmen", "Accept") + "\n" + tag + " " + Tr("Decline (hold)", "Ablehnen (halten)");
      float wait = OutgoingRemaining(lookPeer);
      if (wait > 0f)
        return lookName + "\n" + string.Format(T("Wartet {0}s", "Waiting {0}s"), Mathf.CeilToInt(wait));
      return lookName + "\n" + tag + " " + T("Einladen", "Invite");
    }

    // The look-at invite hint in the game's own hover text next to the crosshair, when the
    // crosshair shows nothing else; DrawLookInviteHint then stays away.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    private static class CrosshairInviteHintPatch
    {
      private static void Postfix(Hud __instance) { if (instance != null) instance.ShowLookInviteAtCrosshair(__instance); }
    }

    private void ShowLookInviteAtCrosshair(Hud hud)
    {
      if (!hoverNameLooked)
      {
        hoverNameField = AccessTools.Field(typeof(Hud), "m_hoverName");
        hoverNameTextProp = hoverNameField != null ? AccessTools.Property(hoverNameField.FieldType, "text") : null;
        hoverNameLooked = true;
      }
      object label = hoverNameTextProp != null ? hoverNameField.GetValue(hud) : null;
      string text = label != null ? LookInviteHoverText() : null;
      if (string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(hoverNameTextProp.GetValue(label) as string)) return;
      hoverNameTextProp.SetValue(label, text);
      lookHintVanillaFrame = Time.frameCount;
    }

    private static bool InSight(Camera cam, Player me, Player target)
    {
      Vector3 from = cam.transform.position;
      Vector3 to = target.transform.position + Vector3.up * 1.2f;
      Vector3 seg = to - from;
      float len = seg.magnitude;
      if (len < 0.01f) return true;
      foreach (RaycastHit h in Physics.RaycastAll(from, seg / len, len, ~0, QueryTriggerInteraction.Ignore))
      {
        Player p = h.collider != null ? h.collider.GetComponentInParent<Player>() : null;
        // Any hit that is neither oneself nor the target blocks the line of sight.
        if (p != me && p != target) return false;
      }
      return true;
    }

    private void DrawLookInviteHint()
    {
      if (lookTarget == null || Event.current.type != EventType.Repaint) return;
      // The hint is skipped for two frames after a vanilla tooltip so the two do not flicker
      // against each other.
      if (lookHintVanillaFrame >= Time.frameCount - 2) return; // vanilla tooltip this frame outranks the hint
      EnsureStyles();
      if (lookHintStyle == null)
      {
        lookHintStyle = new GUIStyle(nameStyle) { fontSize = 16, alignment = TextAnchor.UpperLeft, richText = true, wordWrap = false };
        lookHintStyle.normal.textColor = Color.white;
        lookHintShadow = new GUIStyle(lookHintStyle);
        lookHintShadow.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
      }
      string text = LookInviteHoverText();
      if (string.IsNullOrEmpty(text)) return;
      // The IMGUI label cannot show sprite tags, so they are replaced with a bracketed key
      // name, and the shadow copy is drawn with all markup removed.
      text = Regex.Replace(text, "<sprite[^>]*>", "[" + LookInviteKeyText() + "]");
      string plain = Regex.Replace(text, "<.*?>", "");
      Matrix4x4 old = GUI.matrix;
      // The hint scales with screen height relative to 1080, but never below half size.
      float u = Mathf.Max(0.5f, Screen.height / 1080f);
      GUI.matrix = Matrix4x4.Scale(new Vector3(u, u, 1f));
      Rect r = new Rect(Screen.width / u / 2f + 18f, Screen.height / u / 2f - 10f, 400f, 44f);
      GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), plain, lookHintShadow);
      GUI.Label(r, text, lookHintStyle);
      GUI.matrix = old;
    }

    // Blocks vanilla tooltips while a window is being dragged or resized.
    private static bool TooltipsAllowed()
    {
      if (instance != null && (instance.dragRawKey != null || instance.manualMoving || instance.panelResize.Active || instance.menuResize.Active))
        return false;
      // Outside a drag, vanilla tooltips are allowed only while the inventory is open.
      return InventoryGui.IsVisible();
    }

    // ----- tooltips -----

    // The card tooltip that HoverCheck picked this frame; called under the panel's scale.
    private void DrawTooltipWindow(float scale)
    {
      if (hoverTitle == null || !TooltipsAllowed()) return;
      DrawTooltip(TooltipWindowId, hoverRect, hoverTitle, hoverBody, scale);
    }

    // A tooltip window beside its anchor (screen pixels): right of it when it fits, else left,
    // kept on screen; TooltipScale on top of the given scale.
    private void DrawTooltip(int id, Rect anchor, string title, string body, float scale)
    {
      if (tooltipStyle == null)
      {
        EnsureStyles();
        tooltipStyle = new GUIStyle(textStyle) { fontSize = 12, wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft };
        tooltipTitleStyle = new GUIStyle(tooltipStyle) { fontSize = 14, fontStyle = FontStyle.Bold };
        tooltipTitleStyle.normal.textColor = HeaderGold;
        tooltipBodyStyle = new GUIStyle(tooltipStyle);
        tooltipBodyStyle.normal.textColor = new Color(0.9f, 0.88f, 0.82f);
      }
      float s = scale * Mathf.Clamp(tooltipScale.Value, 0.8f, 2f);
      float w = TooltipWidth, inner = TooltipWidth - 16f;
      float th = Mathf.Ceil(tooltipTitleStyle.CalcHeight(new GUIContent(title), inner));
      float bh = string.IsNullOrEmpty(body) ? 0f : Mathf.Ceil(tooltipBodyStyle.CalcHeight(new GUIContent(body), inner)) + 4f;
      float h = th + bh + 12f;
      Rect a = new Rect(anchor.x / s, anchor.y / s, anchor.width / s, anchor.height / s);
      float x = a.xMax + 8f + w <= Screen.width / s ? a.xMax + 8f : a.x - 8f - w;
      x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width / s - w));
      float y = Mathf.Clamp(a.y, 0f, Mathf.Max(0f, Screen.height / s - h));
      Matrix4x4 old = GUI.matrix;
      GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
      GUI.Window(id, new Rect(x, y, w, h), wid =>
      {
        DrawCard(new Rect(0f, 0f, w, h), 0.95f);
        GUI.Label(new Rect(8f, 6f, inner, th), title, tooltipTitleStyle);
        if (bh > 0f) GUI.Label(new Rect(8f, 10f + th, inner, bh - 4f), body, tooltipBodyStyle);
      }, GUIContent.none, GUIStyle.none);
      if (otherUiOnTop) GUI.BringWindowToBack(id); else GUI.BringWindowToFront(id);
      GUI.matrix = old;
    }

    // Tooltips over the game HUD's own food, guardian power and status icons while the inventory is
    // open: Always, or NoOwnCard for the parts your own card (OwnCardLevel) doesn't show.
    private void DrawVanillaHudTooltip()
    {
      string mode = vanillaHudTooltips.Value;
      Player p = Player.m_localPlayer;
      Hud hud = Hud.instance;
      if (mode == "Off" || p == null || hud == null || !TooltipsAllowed()) return;
      int level = OwnCardLevel();
      bool food = mode == "Always" || !((level == 0 || level == 1) && (showFood.Value || showGuardianPower.Value));
      bool effects = mode == "Always" || !((level == 0 || level == 3) && showEffects.Value);
      if (!hudFieldsLooked)
      {
        hudFoodIconsField = AccessTools.Field(typeof(Hud), "m_foodIcons");
        hudGpRootField = AccessTools.Field(typeof(Hud), "m_gpRoot");
        hudStatusRectsField = AccessTools.Field(typeof(Hud), "m_statusEffects");
        hudStatusListField = AccessTools.Field(typeof(Hud), "m_statusEffectListRoot");
        hudFieldsLooked = true;
      }
      string title = null;
      Func<string> body = null;
      Rect r = default;
      try
      {
        if (food)
        {
          var icons = hudFoodIconsField != null ? hudFoodIconsField.GetValue(hud) as System.Collections.IList : null;
          var foods = p.GetFoods();
          for (int i = 0; icons != null && i < icons.Count && i < foods.Count; i++)
            if (foods[i] != null && foods[i].m_item != null && GuiRectOf(AsComponent(icons[i]), out r) && r.Contains(screenMouse))
            {
              var f = new FoodInfo { Name = foods[i].m_item.m_shared.m_name, Time = foods[i].m_time };
              title = L(f.Name);
              body = () => FoodTooltip(f);
              break;
            }
          p.GetGuardianPowerHUD(out StatusEffect gp, out float gpCooldown);
          if (title == null && gp != null && hudGpRootField != null
              && GuiRectOf(AsComponent(hudGpRootField.GetValue(hud)), out r) && r.Contains(screenMouse))
          {
            float cd = p.m_guardianPowerCooldown;
            title = L(gp.m_name);
            body = () => GuardianTooltip(gp, cd);
          }
        }
        var rects = effects && title == null && hudStatusRectsField != null ? hudStatusRectsField.GetValue(hud) as System.Collections.IList : null;
        var listRoot = hudStatusListField != null ? AsComponent(hudStatusListField.GetValue(hud)) : null;
        if (rects != null && (listRoot == null || listRoot.gameObject.activeInHierarchy))
        {
          // The HUD lists the effects that have an icon, in the player's order.
          int i = 0;
          foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
          {
            if (se == null || se.m_icon == null) continue;
            if (i >= rects.Count) break;
            if (GuiRectOf(AsComponent(rects[i++]), out r) && r.Contains(screenMouse))
            {
              var ef = new EffectInfo { Name = se.m_name, Hash = se.NameHash(), Remaining = se.m_ttl > 0f ? se.GetRemaningTime() : 0f,
                Ttl = se.m_ttl, IconName = se.m_icon.name, Debuff = IsDebuff(se) };
              title = L(se.m_name);
              body = () => EffectTooltip(ef, false);
              break;
            }
          }
        }
      }
      catch { return; }
      if (title == null) return;
      DrawTooltip(VanillaTooltipWindowId, r, title, body(), Mathf.Max(0.5f, Screen.height / 1080f));
    }
  }
}
