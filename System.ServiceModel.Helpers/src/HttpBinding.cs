/*
 * Builds one shared BasicHttpBinding in the static constructor: HTTPS transport security with no
 * client credentials, a 20-second send timeout and an unlimited receive timeout.
 */
using System;

namespace System.ServiceModel
{
    public static class HttpBinding
    {
        static HttpBinding()
        {
            Default = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            Default.SendTimeout = TimeSpan.FromSeconds(20);
            Default.ReceiveTimeout = TimeSpan.MaxValue;
            Default.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
        }

        public static BasicHttpBinding Default { get; }
    }
}
