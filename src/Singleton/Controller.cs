/*
 * Detects a first running instance by creating a named system mutex with initial ownership;
 * IsNewInstance is true only when this call created the mutex. Recreate disposes the held mutex
 * and tries again. If creation throws, no mutex is held and IsNewInstance is false.
 */
using System.Threading;

namespace LorveDor.Installer.Singleton
{
    public class Controller : IDisposable
    {
        private readonly string instanceName;
        private Mutex? mutex;
        private bool isNewInstance;

        public Controller(string instanceName)
        {
            this.instanceName = instanceName;
            Recreate();
        }

        public bool IsNewInstance => isNewInstance;

        public void Dispose()
        {
            mutex?.Dispose();
        }

        public void Recreate()
        {
            mutex?.Dispose();
            mutex = CreateMutex(instanceName, out isNewInstance);
        }

        private static Mutex CreateMutex(string instanceName, out bool created)
        {
            try
            {
                return new Mutex(true, instanceName, out created);
            }
            catch
            {
                created = false;
                return null;
            }
        }
    }
}
