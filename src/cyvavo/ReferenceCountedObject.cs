using System.Runtime.InteropServices;

namespace cyvavo
{
    /// <summary>
    /// Base of the COM classes served by this exe: each living object holds a lock on the local
    /// server, which ends when the last one is released.
    /// </summary>
    [ComVisible(false)]
    public class ReferenceCountedObject
    {
        public ReferenceCountedObject()
        {
            ComServer.Lock();
        }

        ~ReferenceCountedObject()
        {
            ComServer.Unlock();
        }
    }
}
