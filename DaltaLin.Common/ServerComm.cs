namespace DaltaLin.Common
{
    public class ServerComm
    {
        /// <summary>
        /// The packet's action: the server adds or updates a client on Update (0) and removes it
        /// on Delete (1).
        /// </summary>
        public enum Mode
        {
            Update = 0,
            Delete = 1
        }
    }
}
