/*
 * A single shared monitor; ReadUpdates locks it while changing client entries.
 */
using System;

namespace DaltaLin.AppServer
{
    public class LockHolder
    {
        public static Object Lock = new Object();
    }
}
