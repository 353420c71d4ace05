// Stand-in for another mod, Quick Stack - Store - Sort - Trash - Restock (goldenrevolver.quick_stack_store): only its controller handler, which GroupHUD holds back (the mod is not available here).
using System.Runtime.CompilerServices;

namespace QuickStackStore
{
    public static class KeybindChecker
    {
        public static class Player_Update_Patch
        {
            // Called by the stand-in game each frame for the local player; in the open inventory the
            // D-pad's left button stacks onto nearby chests.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void HandleControllerKeys(Player player)
            {
                if (InventoryGui.IsVisible() && ZInput.GetButtonDown("JoyDPadLeft"))
                    System.Console.WriteLine("[Quick Stack Store] quick stack to nearby chests");
            }
        }
    }
}
