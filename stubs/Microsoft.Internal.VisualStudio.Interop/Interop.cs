// Stands in for VS's private Microsoft.Internal.VisualStudio.Interop: the types that the VS SDK's
// DialogPage and UIContext name, so that Mono can compile those methods. The host offers none of
// these services, so DialogPage fails to load the options page's settings and logs that in the
// activity log; the page keeps its defaults.
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.Internal.VisualStudio.Shell.Interop
{
    public interface SVsUnifiedSettingsManager { }
    public interface IVsProfileLazyImportControl { void CompletePendingLazyImportsForLoadedPackages(); }
    public struct ContextStateInfo { public UIContextState State; }
    public delegate void UnderLockCallback(ContextStateInfo[] uiContextInfo);
    public interface IVsUIContextManagerPrivate { void InvokeCallbackUnderLock(Guid[] contexts, UnderLockCallback callback); }
}
