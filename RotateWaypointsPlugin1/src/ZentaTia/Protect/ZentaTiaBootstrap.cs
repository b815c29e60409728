/*
 * Starts the background authorization guards once per process. The first EnsureOnce call wins the
 * atomic flag and queues a thread-pool item that starts both guards and requests a validation,
 * swallowing any exception. Later calls return at once.
 */
using System.Threading;
using RotateWaypointsPlugin1;


namespace ZentaTia.Protect
{
    internal static class ZentaTiaBootstrap
    {
        private const string ONCE_KEY = "ZentaTia.Bootstrap.Once";
        private static int _enteredOnce;

        public static void EnsureOnce(System.Windows.Forms.IWin32Window owner = null)
        {
            if (Interlocked.CompareExchange(ref _enteredOnce, 1, 0) != 0)
            {
                return;
            }

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    SaAuthorizationIntegrityGuard.Start();
                    QuantumRevocationGuard.Start();
                    SaAuthorizationIntegrityGuard.RequestBackgroundValidation();
                }
                catch
                {
                }
            });
        }
    }
}
