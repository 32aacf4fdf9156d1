/*
 * Checks the plugin's editor lifecycle and window basics. It covers the single toolbar button,
 * which is gone on leaving, opening and closing the window, hiding it with the game UI or a
 * dialog, locking the editor mouse while the pointer is over the window, and the status line that
 * explains why groups can't run.
 */
using System.Linq;
using KSPStandIn;
using UnityEngine;
using Xunit;

namespace VABActionGroups.Tests
{
    public class EditorStartTests
    {
        [Fact]
        public void StartsInTheEditorWithOneButtonAndCleansUpOnLeaving()
        {
            Host.Start();
            Game.LoadEditor(EditorFacility.SPH, new ShipConstruct());
            Game.Frames(3);
            Assert.Equal(1, Game.ToolbarButtons);
            Assert.Contains(Game.Log, line => line.Contains("[VAG] Editor initialized, build "));
            // -1 remains if the launcher event never fires. The handler records the button count
            // when it does fire, and zero shows the button was already removed.
            int left = -1;
            GameEvents.onGUIApplicationLauncherUnreadifying.Add(scene => left = Game.ToolbarButtons);
            Game.LoadScene(GameScenes.SPACECENTER);
            Assert.Equal(0, left);
            Assert.Contains(Game.Log, line => line.Contains("[VAG] Editor cleaned up"));
        }

        [Fact]
        public void ToolbarOpensTheWindowWithGuideAndGroupsAndCloseTurnsItOff()
        {
            Host.Open(Host.Light());
            Assert.True(Host.Shows("VAB Action Groups - Test your Action Groups in the VAB!"));
            Assert.True(Host.Shows("Basic Guide"));
            // Expected rows are seven stock groups followed by Custom 01 to Custom 10, each with
            // its assigned count. Only Light has one, from Host.Light.
            var names = "Stage Gear Light RCS SAS Brakes Abort".Split(' ').Concat(Enumerable.Range(1, 10).Select(i => $"Custom {i:00}"));
            // Group rows end with the execute control. Everything from the last double space
            // onward is dropped, leaving the name and count.
            Assert.Equal(names.Select(name => $"[{name}]  {(name == "Light" ? 1 : 0)}"),
                Game.WindowText().Where(line => line.EndsWith("Execute)") || line.EndsWith("[Execute]"))
                    .Select(line => line.Substring(0, line.LastIndexOf("  "))));
            // A second toolbar click closes the window, and so does ×. Reopening shows the guide
            // again.
            Game.ClickToolbar();
            Assert.Empty(Game.WindowText());
            Game.ClickToolbar();
            Game.Click("×");
            Assert.Empty(Game.WindowText());
            Game.ClickToolbar();
            Assert.True(Host.Shows("Basic Guide"));
        }

        [Fact]
        public void HiddenUiAndOpenDialogHideTheWindow()
        {
            Host.Open(Host.Light());
            Game.HideUI();
            Game.Frame();
            Assert.Empty(Game.WindowText());
            Game.ShowUI();
            Game.Frame();
            Assert.True(Host.Shows("Basic Guide"));
            Game.OpenDialog();
            Game.Frame();
            Assert.Empty(Game.WindowText());
            Game.CloseDialog();
            Game.Frame();
            Assert.True(Host.Shows("Basic Guide"));
        }

        [Fact]
        public void PointerOverTheWindowLocksTheEditorMouse()
        {
            Host.Open(Host.Light());
            // The lock tracks the pointer frame by frame. At (600, 400) the pointer is over the
            // window and EDITOR_MOUSE is held, and at (100, 400) the lock is removed.
            Game.MoveMouse(600f, 400f);
            Game.Frame();
            Assert.Equal((ulong)ControlTypes.EDITOR_MOUSE, InputLockManager.lockStack["VABActionGroups.Window"]);
            Game.MoveMouse(100f, 400f);
            Game.Frame();
            Assert.False(InputLockManager.lockStack.ContainsKey("VABActionGroups.Window"));
        }

        [Fact]
        public void StatusLineTellsWhyNothingCanRun()
        {
            Host.Open();
            Assert.True(Host.Shows("Add a craft in the VAB or SPH."));
            // With no craft, the execute control appears in parentheses instead of brackets.
            Assert.Equal("(Execute)", Host.Line("[Gear]").Split("  ").Last());
            Host.Open(Host.Light());
            EditorLogic.fetch.currentStateName = "st_place";
            Game.Frame();
            Assert.True(Host.Shows("Finish the current editor tool or part placement."));
            EditorLogic.fetch.currentStateName = "st_idle";
            // A lock named Editor_outOfPartMode is not reported, while a lock from any other owner
            // is named in the status line.
            Game.SetInputLock("Editor_outOfPartMode", (ControlTypes)(1UL << 37));
            Game.Frame();
            Assert.False(Host.Shows("input-locked"));
            Game.SetInputLock("OtherMod", ControlTypes.EDITOR_MOUSE);
            Game.Frame();
            Assert.True(Host.Shows("The editor is input-locked (OtherMod)."));
            InputLockManager.RemoveControlLock("OtherMod");
            EditorLogic.fetch.textFieldFocused = true;
            Game.Frame();
            Assert.True(Host.Shows("Finish editing the focused text field."));
            EditorLogic.fetch.textFieldFocused = false;
            Game.Frame();
            // With every blocker cleared, the Light row offers [Execute] again.
            Assert.Equal("[Light]  1  [Execute]", Host.Line("[Light]"));
        }
    }
}
