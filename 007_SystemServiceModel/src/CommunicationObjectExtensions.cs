namespace System.ServiceModel
{
    internal static class CommunicationObjectExtensions
    {
        /// <summary>
        /// Faulted channels cannot be closed, so they are aborted; any failure during Close also
        /// falls back to Abort.
        /// </summary>
        public static void CloseGracefully(this ICommunicationObject c)
        {
            if (c.State == CommunicationState.Faulted)
            {
                c.Abort();
            }
            else
            {
                try
                {
                    c.Close();
                }
                catch
                {
                    c.Abort();
                }
            }
        }
    }
}
