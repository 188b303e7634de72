/*
 * Ends a communication object's life without letting shutdown errors escape: a faulted object is
 * aborted, any other is closed, and Abort is the fallback if Close throws.
 */
namespace System.ServiceModel
{
    internal static class CommunicationObjectExtensions
    {
        public static void CloseGracefully(this ICommunicationObject communicationObject)
        {
            // Closing a faulted object throws, so go straight to Abort.
            if (communicationObject.State == CommunicationState.Faulted)
            {
                communicationObject.Abort();
            }
            else
            {
                try
                {
                    communicationObject.Close();
                }
                catch
                {
                    communicationObject.Abort();
                }
            }
        }
    }
}
