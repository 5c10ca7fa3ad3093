using Zorro.UI;

namespace PEAKSaveManager;

// The save manager's page in the pause menu: entering it shows the window, leaving it hides it.
public sealed class SaveManagerPausePage : UIPage
{
    internal SaveManagerPlugin plugin;
    public override void OnPageEnter() { if (plugin != null) plugin.ShowWindow(true); }
    public override void OnPageExit() { if (plugin != null) plugin.ShowWindow(false); }
}
