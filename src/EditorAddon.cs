/*
 * Unity component created in each editor scene that owns one EditorSession and its PreviewWindow,
 * registers a toolbar button for the VAB and SPH, and forwards editor and UI game events to the
 * session. Update initialises lazily, keeps the button registered, runs previews only while the
 * window is open, the UI is shown and no popup dialog is up, and sets an editor mouse lock while
 * the pointer is over the window. TearDown runs on disable, on destroy and before hot reload, and
 * unregisters what Initialize registered.
 */
using System;
using UnityEngine;

namespace VABActionGroups
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class EditorAddon : MonoBehaviour
    {
        /// <summary>
        /// Built from the assembly version plus the first eight hex digits of the module's version
        /// id. It is appended to every log line so builds can be told apart.
        /// </summary>
        private static readonly string Build = typeof(EditorAddon).Assembly.GetName().Version +
                   " / " + typeof(EditorAddon).Module.ModuleVersionId.ToString("N").Substring(0, 8);

        private EditorSession session;
        private PreviewWindow window;
        private KSP.UI.Screens.ApplicationLauncherButton button;
        private Texture2D icon;
        private bool open;
        private bool uiHidden;
        private bool dialogOpen;
        /// <summary>
        /// Records whether this component holds the EditorCraft.WindowLock control lock, so
        /// SetPointerLock only touches the lock when the state changes.
        /// </summary>
        private bool pointerLocked;

        private void OnDisable() { TearDown(); }
        private void OnDestroy() { TearDown(); }
        private void OnBeforeHotReload() { TearDown(); }
        private void OnAfterHotReload()
        {
            Initialize();
            Debug.Log("[VAG] Hot reload ready, build " + Build);
        }

        /// <summary>
        /// Returns early if a session exists, so Update and hot reload can both call it. Every
        /// handler added here must be removed in TearDown.
        /// </summary>
        private void Initialize()
        {
            if (session != null) return;
            session = new EditorSession();
            window = new PreviewWindow(session, CloseFromWindow);
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherUnreadifying.Add(LauncherLeaving);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            GameEvents.onGameSceneLoadRequested.Add(SceneLeaving);
            GameEvents.onShowUI.Add(ShowUi);
            GameEvents.onHideUI.Add(HideUi);
            GameEvents.onEditorShipModified.Add(ShipModified);
            GameEvents.onEditorLoad.Add(ShipLoaded);
            GameEvents.onEditorRestart.Add(ResetCraft);
            GameEvents.onEditorUndo.Add(ShipReplaced);
            GameEvents.onEditorRedo.Add(ShipReplaced);
            AddButton();
            Debug.Log("[VAG] Editor initialized, build " + Build);
        }

        /// <summary>
        /// RemoveButton runs before session.Exit, and it closes the window, which cancels queued
        /// work and releases the pointer lock first.
        /// </summary>
        private void TearDown()
        {
            if (session == null) return;
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherUnreadifying.Remove(LauncherLeaving);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            GameEvents.onGameSceneLoadRequested.Remove(SceneLeaving);
            GameEvents.onShowUI.Remove(ShowUi);
            GameEvents.onHideUI.Remove(HideUi);
            GameEvents.onEditorShipModified.Remove(ShipModified);
            GameEvents.onEditorLoad.Remove(ShipLoaded);
            GameEvents.onEditorRestart.Remove(ResetCraft);
            GameEvents.onEditorUndo.Remove(ShipReplaced);
            GameEvents.onEditorRedo.Remove(ShipReplaced);
            RemoveButton();
            session.Exit();
            session = null;
            window?.Dispose();
            window = null;
            if (icon != null) Destroy(icon);
            icon = null;
            open = uiHidden = dialogOpen = false;
            Debug.Log("[VAG] Editor cleaned up, build " + Build);
        }

        /// <summary>
        /// All conditions must hold. Because Update calls this every frame, the button reappears
        /// once the launcher is ready again. The icon is created once and reused.
        /// </summary>
        private void AddButton()
        {
            if (button != null || session == null || session.Leaving ||
                !HighLogic.LoadedSceneIsEditor || !KSP.UI.Screens.ApplicationLauncher.Ready ||
                KSP.UI.Screens.ApplicationLauncher.Instance == null) return;
            if (icon == null) icon = CreateIcon();
            button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(OpenWindow, CloseWindow,
                null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.VAB | KSP.UI.Screens.ApplicationLauncher.AppScenes.SPH,
                icon);
            Debug.Log("[VAG] Toolbar button registered (" +
                      EditorDriver.editorFacility + "), build " + Build);
        }

        /// <summary>
        /// The field is cleared before removal, so a later AddButton can register a fresh button.
        /// </summary>
        private void RemoveButton()
        {
            CloseWindow();
            var current = button;
            button = null;
            if (current != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(current);
        }

        private void LauncherLeaving(GameScenes scene) { RemoveButton(); }
        /// <summary>
        /// Exiting the session first sets Leaving, which stops Update and AddButton from doing
        /// further work.
        /// </summary>
        private void SceneLeaving(GameScenes scene) { session?.Exit(); RemoveButton(); }
        private void ShipModified(ShipConstruct ship) { session?.MarkDirty(); }
        private void ShipLoaded(ShipConstruct ship, KSP.UI.Screens.CraftBrowserDialog.LoadType mode)
        { ResetCraft(); }
        private void ShipReplaced(ShipConstruct ship) { ResetCraft(); }
        private void ResetCraft() { session?.ResetCraft(); }

        private void OpenWindow()
        {
            open = true;
            session?.MarkDirty();
        }

        private void CloseWindow()
        {
            open = false;
            session?.CancelQueued();
            window?.ReleasePointer();
            SetPointerLock(false);
        }

        private void CloseFromWindow()
        {
            // Switches the toolbar button off so it matches the window the user closed.
            if (button != null) button.SetFalse(true);
            CloseWindow();
        }

        private void HideUi()
        {
            uiHidden = true;
            session?.CancelQueued();
            window?.ReleasePointer();
            SetPointerLock(false);
        }

        private void ShowUi() { uiHidden = false; }
        private bool Visible { get { return open && !uiHidden && session != null &&
                    !session.Leaving && HighLogic.LoadedSceneIsEditor; } }

        private void Update()
        {
            if (session == null) Initialize();
            if (session.Leaving) return;
            AddButton();
            // While a popup dialog is open, the preview is paused, queued work is cancelled and
            // the pointer is released.
            dialogOpen = Visible && PopupDialog.CheckForOpenDialogs();
            bool preview = Visible && !dialogOpen;
            if (dialogOpen)
            {
                session.CancelQueued();
                window.ReleasePointer();
            }
            // On an exception the preview is stopped, the craft state is reset and the window is
            // closed. Later frames keep calling Update with preview false until the user reopens
            // it.
            try { session.Update(preview); }
            catch (Exception exception)
            {
                Debug.LogError("[VAG] Editor preview stopped.\n" + exception);
                session.ResetCraft();
                button?.SetFalse(true);
                CloseWindow();
                return;
            }
            // Input.mousePosition has its origin at the bottom left, while GUI coordinates start
            // at the top left, so y is flipped. For example, y 100 on a 1080-high screen becomes
            // 980.
            var mouse = Input.mousePosition;
            bool overPanel = Visible && !dialogOpen && Application.isFocused && window.OwnsPointer(
                new Vector2(mouse.x, Screen.height - mouse.y), Input.GetMouseButton(0));
            SetPointerLock(overPanel);
        }

        private void SetPointerLock(bool enabled)
        {
            if (pointerLocked == enabled) return;
            pointerLocked = enabled;
            if (enabled)
                InputLockManager.SetControlLock(ControlTypes.EDITOR_MOUSE, EditorCraft.WindowLock);
            else
                InputLockManager.RemoveControlLock(EditorCraft.WindowLock);
        }

        private void OnGUI()
        {
            if (Visible && !dialogOpen) window.Draw(GetInstanceID());
        }

        /// <summary>
        /// A 38 by 38 icon filled with the background colour, with three 5 by 7 glyphs drawn at x
        /// 2, 14 and 26.
        /// </summary>
        private static Texture2D CreateIcon()
        {
            var texture = new Texture2D(38, 38, TextureFormat.ARGB32, false) { name = "VABActionGroups" };
            var pixels = new Color32[38 * 38];
            var background = new Color32(28, 47, 64, 255);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = background;
            DrawGlyph(pixels, 38, 2, new byte[] { 17, 17, 17, 17, 17, 10, 4 });
            DrawGlyph(pixels, 38, 14, new byte[] { 14, 17, 17, 31, 17, 17, 17 });
            DrawGlyph(pixels, 38, 26, new byte[] { 14, 17, 16, 23, 17, 17, 15 });
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Bit 4 of each row value is column 0 (16 &gt;&gt; column), and each set bit becomes a 2
        /// by 2 block. Texture rows count from the bottom, so row y is written at 24 - 2y: row 0 at
        /// 24 and row 6 at 12, spanning pixel rows 12 to 25. Column 4 at x 26 lands on pixels 34
        /// and 35, inside the width of 38.
        /// </summary>
        private static void DrawGlyph(Color32[] pixels, int stride, int x, byte[] rows)
        {
            var highlight = new Color32(212, 245, 228, 255);
            for (int y = 0; y < rows.Length; y++)
                for (int column = 0; column < 5; column++)
                {
                    if ((rows[y] & (16 >> column)) == 0) continue;
                    int index = (24 - 2 * y) * stride + x + 2 * column;
                    pixels[index] = pixels[index + 1] = pixels[index + stride] =
                        pixels[index + stride + 1] = highlight;
                }
        }
    }
}
