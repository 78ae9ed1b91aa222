/*
 * Holds two context values named like those the Wake class exposes.
 */
namespace DaltaLin.Common
{
    public class ContextInfo
    {
        public int MaxSecondsInS0 { get; set; }
        public int SecondsNextNoWakeDuration { get; set; }
    }
}
