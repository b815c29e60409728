using System.Runtime.InteropServices;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Exports of the installed ZentaTia native (QuantumZentaTia.Native.dll). The bare name binds
    /// to the module SaEmbeddedNativeLoader has loaded from the verified runtime path, so a call
    /// made before that load throws DllNotFoundException.
    /// </summary>
    internal static class SaNative
    {
        internal const string DllName = "QuantumZentaTia.Native.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SA_SelfCheck();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SA_AntiDebugScore();
    }
}
