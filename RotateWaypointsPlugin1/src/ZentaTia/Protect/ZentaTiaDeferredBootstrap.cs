using System.Windows.Forms;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Runs ZentaTiaBootstrap once the host's main window has been shown, so the guards start
    /// after plug-in Init rather than inside it. Without a window, or once it is up, it runs at
    /// once. Repeated calls are harmless: EnsureOnce runs its work only the first time.
    /// </summary>
    internal static class ZentaTiaDeferredBootstrap
    {
        internal static void StartDeferred(Form owner)
        {
            if (owner == null || owner.IsDisposed || owner.Visible)
            {
                ZentaTiaBootstrap.EnsureOnce(owner);
                return;
            }
            owner.Shown += delegate { ZentaTiaBootstrap.EnsureOnce(owner); };
        }
    }
}
