namespace DaltaLin.Common
{
    public class Constants
    {
        /// <summary>
        /// A session's status as the wake request service gives it; only SLEEPING can be woken.
        /// </summary>
        public enum Status
        {
            UNKNOWN = 0,
            SLEEPING = 1
        }
    }
}
